/*
 * Holds one driver's status and derives display texts from it.
 */
namespace StreamBoost;

public sealed record DriverStatusInfo(
    string Category,
    string Name,
    string Manufacturer,
    string Version,
    string Date,
    string Status,
    int ProblemCode,
    bool UpdateAvailable,
    string UpdateUrl,
    string UpdateSiteLabel)
{
    public bool IsWorking => ProblemCode == 0 && Status.Equals("OK", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For example, code 28 gives the problem-code text, and code 0 with a status other than OK
    /// falls to the check-needed text.
    /// </summary>
    public string DetectionText => IsWorking
        ? "정상 인식"
        : ProblemCode > 0 ? $"장치 문제 코드 {ProblemCode}" : "상태 확인 필요";
    public string UpdateText => UpdateAvailable
        ? "Windows Update에서 드라이버 업데이트 감지"
        : "제조사 공식 페이지에서 최신 버전 확인";
}
