/*
 * A modal dialog for choosing the live widget's position, size and hotkey (modifiers plus key).
 * The constructor puts the incoming values into the four properties and the four combo boxes, and
 * falls back to fixed defaults in any combo that has no matching item. Save copies the combo
 * values back into the properties and closes with a true result. Cancel and the title-bar close
 * button close with a false result, so callers read the properties only after a true result.
 */
using System.Windows;
using System.Windows.Media;

namespace StreamBoost;

public partial class LiveWidgetSettingsWindow : Window {
    public string SelectedPosition { get; private set; }
    public string SelectedSize { get; private set; }
    public string SelectedModifiers { get; private set; }
    public string SelectedKey { get; private set; }

    public LiveWidgetSettingsWindow(string position, string size, string modifiers, string key) {
        InitializeComponent();
        SelectedPosition = position;
        SelectedSize = size;
        SelectedModifiers = modifiers;
        SelectedKey = key;

        PositionCombo.SelectedValue = position;
        SizeCombo.SelectedValue = size;
        ModifierCombo.SelectedValue = modifiers;
        KeyCombo.SelectedValue = key;

        // SelectedIndex stays -1 when the passed value matches no item, for example an unknown
        // position string, so the combo shows the default instead. The property still holds the
        // unmatched value until Save overwrites it.
        if (PositionCombo.SelectedIndex < 0) {
            PositionCombo.SelectedValue = "TopLeft";
        }
        if (SizeCombo.SelectedIndex < 0) {
            SizeCombo.SelectedValue = "Medium";
        }
        if (ModifierCombo.SelectedIndex < 0) {
            ModifierCombo.SelectedValue = "Ctrl+Shift";
        }
        if (KeyCombo.SelectedIndex < 0) {
            KeyCombo.SelectedValue = "L";
        }
    }

    /// <summary>
    /// The custom title bar lets the user drag the borderless window, but clicks that land on a
    /// title-bar button are skipped so the button still gets its click.
    /// </summary>
    private void OnTitleBarPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) {
            return;
        }

        if (IsTitleBarButton(e.OriginalSource as DependencyObject)) {
            return;
        }

        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) {
            return;
        }

        // DragMove throws InvalidOperationException if the left button is no longer held, and that
        // case is ignored.
        try {
            DragMove();
            e.Handled = true;
        } catch (System.InvalidOperationException) {
        }
    }

    private static bool IsTitleBarButton(DependencyObject? source) {
        // Walks from the clicked element up through its visual parents, so a click on text or an
        // icon inside a button still counts as a button click.
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
            if (current is System.Windows.Controls.Primitives.ButtonBase) {
                return true;
            }
        }

        return false;
    }

    private void OnTitleBarCloseClick(object sender, RoutedEventArgs e) {
        // Setting DialogResult on a window shown with ShowDialog closes it.
        DialogResult = false;
    }

    private void OnSave(object sender, RoutedEventArgs e) {
        // A null selection falls back to the same defaults the constructor uses.
        SelectedPosition = PositionCombo.SelectedValue?.ToString() ?? "TopLeft";
        SelectedSize = SizeCombo.SelectedValue?.ToString() ?? "Medium";
        SelectedModifiers = ModifierCombo.SelectedValue?.ToString() ?? "Ctrl+Shift";
        SelectedKey = KeyCombo.SelectedValue?.ToString() ?? "L";
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) {
        DialogResult = false;
    }
}
