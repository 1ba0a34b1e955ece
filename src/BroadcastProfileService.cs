/*
 * Supplies the fixed set of four built-in profiles; each sets only an id, name and mode, and
 * leaves ProtectedProcesses empty.
 */
namespace StreamBoost
{
    public static class BroadcastProfileService
    {
        public static IReadOnlyList<BroadcastProfileDefinition> BuiltIns()
        {
            // A new array and new instances are built on every call, so callers may change the
            // returned profiles without affecting later calls. Three of these names are the exact
            // strings RecommendProfile returns, so renaming one breaks that match.
            return new[]
            {
                new BroadcastProfileDefinition
                {
                    Id = "builtin-auto",
                    Name = "자동 안정형",
                    Mode = OptimizationMode.Auto,
                    IsBuiltIn = true
                },
                new BroadcastProfileDefinition
                {
                    Id = "builtin-game",
                    Name = "게임 방송",
                    Mode = OptimizationMode.Balanced,
                    IsBuiltIn = true
                },
                new BroadcastProfileDefinition
                {
                    Id = "builtin-vtuber",
                    Name = "버츄얼 방송",
                    Mode = OptimizationMode.Balanced,
                    IsBuiltIn = true
                },
                new BroadcastProfileDefinition
                {
                    Id = "builtin-low",
                    Name = "저사양 안정형",
                    Mode = OptimizationMode.Minimum,
                    IsBuiltIn = true
                }
            };
        }
    }
}
