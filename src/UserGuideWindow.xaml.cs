/*
 * Code-behind for a guide window whose content lives entirely in its markup; it only loads that
 * markup.
 */
using System.Windows;

namespace StreamBoost {
    // ====================================================================
    // UserGuideWindow - behind-code.
    // ====================================================================
    public partial class UserGuideWindow : Window {
        
        public UserGuideWindow() {
            this.InitializeComponent();
        }
    }
}
