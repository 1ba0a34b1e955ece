/*
 * Replaces the application's shared brush resources with one of three fixed palettes chosen by
 * health grade, and a palette the user pinned overrides the grade. Apply runs on the UI dispatcher
 * and assigns a new SolidColorBrush to each named resource key, so elements that use these keys as
 * dynamic resources pick up the change. Fair and Bad each have their own set, and any other grade
 * uses the last set. When no Application is running, the call does nothing.
 */
namespace StreamBoost;
using System.Windows;
using System.Windows.Media;

public sealed class ThemeService
{
    /// <summary>
    /// The palette the user chose; when set, Apply shows it whatever grade it is given.
    /// </summary>
    public HealthGrade? FixedPalette { get; set; }

    /// <summary>
    /// Each branch sets the same 19 keys, so switching palettes never leaves a brush from the
    /// previous palette behind.
    /// </summary>
    public void Apply(HealthGrade grade)
    {
        // A pinned palette replaces the incoming grade before anything else, so new evaluations no
        // longer change the colors.
        grade = FixedPalette ?? grade;
        var application = Application.Current;
        if (application == null) return;
        // Invoke is synchronous, so Apply returns only after every brush has been replaced; a
        // caller on a background thread waits for the UI thread.
        application.Dispatcher.Invoke(() =>
        {
        if (grade == HealthGrade.Fair)
        {
            Set("BgBrush", "#F4F5F6"); Set("CardBrush", "#FFFFFF"); Set("CardAltBrush", "#ECEFF2"); Set("TextBrush", "#22272D");
            Set("MutedBrush", "#69727C"); Set("AccentBrush", "#68788B"); Set("GoodBrush", "#229B5B"); Set("WarnBrush", "#A66A00");
            Set("DangerBrush", "#D84C4C"); Set("BorderBrush", "#D9DEE3"); Set("ProgressPanelBrush", "#FAFBFC");
            Set("ProgressTrackBrush", "#E0E5EA"); Set("ControlChromeBrush", "#E8ECEF"); Set("ControlBorderBrush", "#CED5DC");
            Set("ScrollBackgroundBrush", "#EEF1F3"); Set("ScrollThumbBrush", "#AAB3BC"); Set("AccentSoftBrush", "#E5E9ED");
            Set("HealthBadgeBrush", "#E8ECEF"); Set("HealthBadgeTextBrush", "#4E5A67");
        }
        else if (grade == HealthGrade.Bad)
        {
            Set("BgBrush", "#FFF4F4"); Set("CardBrush", "#FFFFFF"); Set("CardAltBrush", "#FDE7E8"); Set("TextBrush", "#27191A");
            Set("MutedBrush", "#80676A"); Set("AccentBrush", "#D84C55"); Set("GoodBrush", "#229B5B"); Set("WarnBrush", "#B97908");
            Set("DangerBrush", "#D63E49"); Set("BorderBrush", "#F0C9CD"); Set("ProgressPanelBrush", "#FFF9F9");
            Set("ProgressTrackBrush", "#F2DADD"); Set("ControlChromeBrush", "#F8E5E7"); Set("ControlBorderBrush", "#E9C1C5");
            Set("ScrollBackgroundBrush", "#FAECEE"); Set("ScrollThumbBrush", "#C99EA3"); Set("AccentSoftBrush", "#FBE1E4");
            Set("HealthBadgeBrush", "#FADADD"); Set("HealthBadgeTextBrush", "#A72731");
        }
        else
        {
            Set("BgBrush", "#F2F7FB"); Set("CardBrush", "#FFFFFF"); Set("CardAltBrush", "#EAF2F8"); Set("TextBrush", "#17212B");
            Set("MutedBrush", "#637383"); Set("AccentBrush", "#3E8EDE"); Set("GoodBrush", "#229B5B"); Set("WarnBrush", "#BE7A0A");
            Set("DangerBrush", "#D84C4C"); Set("BorderBrush", "#D5E0E8"); Set("ProgressPanelBrush", "#F8FBFD");
            Set("ProgressTrackBrush", "#DCE7EF"); Set("ControlChromeBrush", "#DFEAF2"); Set("ControlBorderBrush", "#C6D4DE");
            Set("ScrollBackgroundBrush", "#E8F0F5"); Set("ScrollThumbBrush", "#9FADB8"); Set("AccentSoftBrush", "#DCECF9");
            Set("HealthBadgeBrush", "#DDF4E7"); Set("HealthBadgeTextBrush", "#177542");
        }
        // ColorConverter parses each hex string, and a new brush is assigned to the key on every
        // call instead of changing the existing brush.
        void Set(string key, string hex) => application.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        });
    }
}
