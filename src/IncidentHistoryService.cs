/*
 * Keeps a capped history of startup incidents in a JSON file under local application data and
 * shows it in a WPF window. The singleton IncidentHistoryService reads the whole file, changes the
 * list and rewrites it on every Append, all under one lock. A read error is logged and treated as
 * an empty list, and a failed save is logged and skipped. IncidentLogEntry is the stored shape: it
 * converts to and from StartupIncident by copying the lists and supplies the display texts.
 * IncidentHistoryWindow loads the entries, filters them through a combo box, and shows the
 * selected entry for reading, copying or opening the log folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace StreamBoost;

/// <summary>
/// 감지된 문제를 디스크에 누적 보관해 나중에 원인·조치를 다시 볼 수 있게 합니다.
/// JSON 파일 읽기·쓰기는 잠금으로 직렬화합니다.
/// </summary>
public sealed class IncidentHistoryService
{
    /// <summary>
    /// Each Append keeps only the 100 newest entries by OccurredUtc.
    /// </summary>
    private const int MaxEntries = 100;
    private readonly string _path;
    private readonly object _sync = new();
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public static IncidentHistoryService Instance { get; } = new();

    /// <summary>
    /// Runs once, when Instance is first used; unlike reads and writes, creating the folder is not
    /// inside a try.
    /// </summary>
    private IncidentHistoryService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamBoost");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "incidents.json");
    }

    public void Append(StartupIncident incident)
    {
        Append(incident, DateTime.UtcNow);
    }

    public void Append(StartupIncident incident, DateTime occurredUtc)
    {
        lock (_sync)
        {
            try
            {
                var entry = IncidentLogEntry.From(incident);
                // From stamps the current time, and this line replaces it with the caller's time,
                // so an incident found later can carry the time it happened.
                entry.OccurredUtc = occurredUtc;
                // Read-modify-write under the lock; if the existing file cannot be read,
                // ReadNoLock yields an empty list and the save writes only the new entry.
                var list = ReadNoLock();
                list.Add(entry);
                // 너무 오래된 기록은 정리해 파일이 무한히 커지지 않게 합니다.
                list = list.OrderByDescending(x => x.OccurredUtc).Take(MaxEntries).ToList();
                // The list is stored newest first, which lets Load return it in that order without
                // sorting; the file is written as UTF-8 without a byte order mark.
                File.WriteAllText(_path, JsonSerializer.Serialize(list, _options), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("문제 기록을 저장하지 못했습니다: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Matches on the same kind, the subject ignoring case, and a time within the window in either
    /// direction: with a 10-minute window and an entry stored at 12:00, a query at 12:08 or 11:52
    /// matches, while 12:11 does not.
    /// </summary>
    public bool HasSimilarRecent(StartupIncidentKind kind, string subject, DateTime occurredUtc, TimeSpan window)
    {
        lock (_sync)
        {
            return ReadNoLock().Any(x =>
                x.Kind == kind &&
                string.Equals(x.Subject, subject, StringComparison.OrdinalIgnoreCase) &&
                (x.OccurredUtc - occurredUtc).Duration() <= window);
        }
    }

    /// <summary>최신순(새로 발생한 문제가 위)으로 기록을 반환합니다.</summary>
    public IReadOnlyList<IncidentLogEntry> Load()
    {
        lock (_sync) return ReadNoLock();
    }

    private List<IncidentLogEntry> ReadNoLock()
    {
        try
        {
            if (!File.Exists(_path)) return new List<IncidentLogEntry>();
            var text = File.ReadAllText(_path);
            // A file holding JSON null deserializes to null and is turned into an empty list.
            return JsonSerializer.Deserialize<List<IncidentLogEntry>>(text, _options) ?? new List<IncidentLogEntry>();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("문제 기록을 읽지 못했습니다: " + ex.Message);
            return new List<IncidentLogEntry>();
        }
    }
}

/// <summary>디스크에 저장되는 문제 기록 한 항목입니다.</summary>
public sealed class IncidentLogEntry
{
    /// <summary>UTC로 저장된 발생 시각</summary>
    public DateTime OccurredUtc { get; set; }
    public StartupIncidentKind Kind { get; set; }
    public string Subject { get; set; } = "";
    public string Headline { get; set; } = "";
    public string Summary { get; set; } = "";
    public string WhenText { get; set; } = "";
    public List<string> Situation { get; set; } = new();
    public List<string> LikelyCauses { get; set; } = new();
    public List<string> Advice { get; set; } = new();
    public string TechnicalDetail { get; set; } = "";

    /// <summary>원인을 단정하지 않는 짧은 표지</summary>
    public string KindText => Kind switch
    {
        StartupIncidentKind.AppError => "StreamBoost 오류",
        StartupIncidentKind.SystemRestart => "PC 다시 시작",
        StartupIncidentKind.ForcedStop => "StreamBoost 갑자기 종료됨",
        StartupIncidentKind.ProgramCrash => "갑자기 종료됨",
        StartupIncidentKind.ProgramHang => "멈춤 (응답 없음)",
        StartupIncidentKind.ProgramClosedDuringBroadcast => "방송 중 종료됨",
        _ => "확인 필요"
    };

    /// <summary>
    /// A subject "Game.exe" with Kind ProgramHang gives "Game.exe · 멈춤 (응답 없음)"; a blank subject
    /// gives only KindText.
    /// </summary>
    public string ProblemText => string.IsNullOrWhiteSpace(Subject)
        ? KindText
        : Subject + " · " + KindText;

    /// <summary>
    /// The default DateTime, for example from an entry saved without the field, shows a
    /// placeholder; any other time is converted to local time and shown to the minute.
    /// </summary>
    public string OccurredText => OccurredUtc == default
        ? "시각 미상"
        : OccurredUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string ListText => OccurredText + " - " + ProblemText;

    /// <summary>
    /// The lists are copied, so the view cannot change the stored entry; LogDirectory is not stored
    /// and comes from the current logging service.
    /// </summary>
    public StartupIncident ToIncident() => new()
    {
        Kind = Kind,
        Subject = Subject,
        Headline = Headline,
        Summary = Summary,
        WhenText = WhenText,
        Situation = new List<string>(Situation),
        LikelyCauses = new List<string>(LikelyCauses),
        Advice = new List<string>(Advice),
        TechnicalDetail = TechnicalDetail,
        LogDirectory = LoggingService.Instance.LogDirectory
    };

    public static IncidentLogEntry From(StartupIncident incident) => new()
    {
        OccurredUtc = DateTime.UtcNow,
        Kind = incident.Kind,
        Subject = incident.Subject,
        Headline = incident.Headline,
        Summary = incident.Summary,
        WhenText = incident.WhenText,
        Situation = new List<string>(incident.Situation),
        LikelyCauses = new List<string>(incident.LikelyCauses),
        Advice = new List<string>(incident.Advice),
        TechnicalDetail = incident.TechnicalDetail
    };
}

/// <summary>지난 문제 기록을 보여 주는 창입니다. 원본 내역은 바꾸지 않습니다.</summary>
public partial class IncidentHistoryWindow : Window
{
    private StartupIncidentView? _selected;

    public IncidentHistoryWindow()
    {
        InitializeComponent();
        LoadEntries();
    }

    /// <summary>
    /// Crash, hang and closed-during-broadcast count as program incidents; filter index 1 shows
    /// only these, and index 2 shows the rest.
    /// </summary>
    private static bool IsProgramIncident(IncidentLogEntry entry) =>
        entry.Kind is StartupIncidentKind.ProgramCrash or StartupIncidentKind.ProgramHang or StartupIncidentKind.ProgramClosedDuringBroadcast;

    private void LoadEntries()
    {
        var entries = IncidentHistoryService.Instance.Load();
        // A null FilterCombo or index 0 falls to the default arm and shows every entry.
        var list = FilterCombo?.SelectedIndex switch
        {
            1 => entries.Where(IsProgramIncident).ToList(),
            2 => entries.Where(x => !IsProgramIncident(x)).ToList(),
            _ => entries.ToList()
        };
        EntryList.ItemsSource = list;
        var empty = list.Count == 0;
        // The message tells an empty history apart from a filter that matches nothing.
        EmptyLabel.Text = entries.Count == 0 ? "아직 기록된 문제가 없습니다." : "이 조건에 맞는 기록이 없습니다.";
        EmptyLabel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

        // Selecting the first item makes the detail pane show the newest matching entry.
        if (!empty) EntryList.SelectedIndex = 0;
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // The filter event can fire while InitializeComponent is still building controls, before
        // EntryList exists; loading is skipped in that case.
        if (EntryList is null) return;
        LoadEntries();
    }

    private void OnEntrySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also reached when a new ItemsSource clears the selection; the detail pane is then hidden
        // and copying is disabled.
        if (EntryList.SelectedItem is not IncidentLogEntry entry)
        {
            _selected = null;
            CopyButton.IsEnabled = false;
            DetailScroll.Visibility = Visibility.Collapsed;
            DetailPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        _selected = new StartupIncidentView(entry.ToIncident());
        DetailScroll.DataContext = _selected;
        DetailScroll.Visibility = Visibility.Visible;
        DetailPlaceholder.Visibility = Visibility.Collapsed;
        DetailScroll.ScrollToTop();
        CopyButton.IsEnabled = true;
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        try
        {
            // If setting the clipboard throws, the error is logged and no confirmation is shown.
            Clipboard.SetText(_selected.ShareText);
            MessageBox.Show(this, "기록을 복사했습니다. 필요한 곳에 붙여넣기 하세요.",
                "StreamBoost", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("기록 복사 실패: " + ex.Message);
        }
    }

    private void OnOpenLogFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dir = LoggingService.Instance.LogDirectory;
            if (!Directory.Exists(dir)) return;
            // UseShellExecute opens the folder through the shell; a folder that does not exist is
            // silently ignored by the check above.
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("로그 폴더 열기 실패: " + ex.Message);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
