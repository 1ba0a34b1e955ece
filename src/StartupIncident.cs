using System.Text;

namespace StreamBoost;

/// <summary>
/// One reported problem: how the last run ended, a protected program that crashed, hung or closed,
/// or a Windows event. Shown by StartupIncidentWindow and stored by IncidentHistoryService.
/// </summary>
public sealed class StartupIncident
{
    public StartupIncidentKind Kind { get; init; }

    /// <summary>The program or part the incident is about; empty for StreamBoost's own runs.</summary>
    public string Subject { get; init; } = "";
    public string Headline { get; init; } = "";
    public string Summary { get; init; } = "";
    public string WhenText { get; init; } = "";
    public IReadOnlyList<string> Situation { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LikelyCauses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Advice { get; init; } = Array.Empty<string>();
    public string TechnicalDetail { get; init; } = "";
    public string LogDirectory { get; init; } = "";

    public bool HasLikelyCauses => LikelyCauses.Count > 0;

    /// <summary>
    /// Plain text of the incident in the order the incident window shows it, for the clipboard and
    /// the history detail pane. The cause section is left out when there are no causes.
    /// </summary>
    public string BuildShareText()
    {
        var nl = Environment.NewLine;
        var sb = new StringBuilder();
        sb.Append("StreamBoost 문제 기록 (").Append(AppVersionInfo.Display).Append(')').Append(nl);
        sb.Append(Headline).Append(nl);
        sb.Append(Summary).Append(nl);
        sb.Append(WhenText).Append(nl);
        AppendSection(sb, "그때 상황", Situation);
        if (HasLikelyCauses)
        {
            AppendSection(sb, "짐작되는 원인", LikelyCauses);
        }
        AppendSection(sb, "이렇게 해보세요", Advice);
        if (!string.IsNullOrWhiteSpace(TechnicalDetail))
        {
            sb.Append(nl).Append("자세한 기록").Append(nl).Append(TechnicalDetail.TrimEnd()).Append(nl);
        }
        if (!string.IsNullOrWhiteSpace(LogDirectory))
        {
            sb.Append(nl).Append("로그 폴더: ").Append(LogDirectory).Append(nl);
        }
        return sb.ToString();
    }

    private static void AppendSection(StringBuilder sb, string title, IReadOnlyList<string> items)
    {
        var nl = Environment.NewLine;
        sb.Append(nl).Append(title).Append(nl);
        foreach (var item in items)
        {
            sb.Append("• ").Append(item).Append(nl);
        }
    }
}
