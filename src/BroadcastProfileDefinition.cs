/*
 * Describes one broadcast profile: its display name, optimization mode and list of protected
 * process names, plus derived Korean labels for the mode and a one-line summary.
 */
namespace StreamBoost
{
    public sealed class BroadcastProfileDefinition
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public OptimizationMode Mode { get; set; }
        public List<string> ProtectedProcesses { get; set; } = new();
        public bool IsBuiltIn { get; set; }

        public string ModeText => Mode switch
        {
            OptimizationMode.Minimum => "최소",
            OptimizationMode.Balanced => "중간",
            OptimizationMode.Maximum => "최대",
            _ => "자동"
        };

        /// <summary>
        /// Built-in profiles describe the default protection list instead of giving a process
        /// count.
        /// </summary>
        public string Summary => IsBuiltIn
            ? $"{ModeText} 모드 · 기본 보호 목록 유지"
            : $"{ModeText} 모드 · 저장된 보호 프로그램 {ProtectedProcesses.Count}개";
    }
}
