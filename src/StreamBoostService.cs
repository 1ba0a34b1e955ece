/*
 * Tunes a Windows PC for streaming and reports on its health, in three independent services.
 * NetworkOptimizationService checks connectivity and DNS, and flushes the DNS cache only when a
 * lookup fails. BottleneckAnalyzer turns one system snapshot and OBS status into a single warning
 * or an all-clear. OptimizationService raises the CPU priority of protected streaming, audio and
 * game processes and, in Maximum mode, lowers matching background processes. It records each
 * process's first-seen priority in memory and in a JSON session file, so RestoreAsync, or
 * RecoverPreviousSessionAsync after a crash, can put the priorities back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StreamBoost
{
    // ==================== Optimization services ====================

    public sealed class NetworkOptimizationService
    {
        /// <summary>
        /// Escalates in steps: no network returns at once with both flags false, a healthy DNS
        /// lookup returns both true, and only a failed lookup leads to an ipconfig /flushdns and a
        /// second lookup. The live flag changes only the message; neither branch resets the
        /// adapter.
        /// </summary>
        public async Task<NetworkOptimizationResult> QuickOptimizeAsync(bool live, IProgress<string> progress, CancellationToken token)
        {
            progress?.Report("인터넷 연결과 DNS 상태를 확인하고 있어요.");
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return new NetworkOptimizationResult(false, false, "인터넷 연결을 확인할 수 없습니다.");
            }

            if (await DnsHealthy(token))
            {
                return new NetworkOptimizationResult(true, true, "인터넷 연결과 DNS 상태가 정상입니다.");
            }

            progress?.Report("인터넷 주소 확인 캐시를 안전하게 정리하고 있어요.");
            var flush = await HiddenProcessRunner.RunAsync("ipconfig.exe", "/flushdns", TimeSpan.FromSeconds(15), token, true);
            // A flush that exits nonzero skips the recheck and is reported as DNS still unhealthy.
            bool healthy = flush.ExitCode == 0;
            if (healthy)
            {
                healthy = await DnsHealthy(token);
            }

            if (healthy)
            {
                return new NetworkOptimizationResult(true, true, "DNS 캐시를 정리한 뒤 정상화되었습니다.");
            }

            return new NetworkOptimizationResult(
                true,
                false,
                live
                    ? "DNS 상태를 완전히 확인하지 못했습니다. 방송 중이므로 네트워크 어댑터를 재시작하지 않습니다."
                    : "DNS 상태를 완전히 확인하지 못했습니다. 위험한 네트워크 변경은 적용하지 않았습니다.");
        }

        /// <summary>
        /// Treats DNS as healthy only if the lookup returns at least one address within three
        /// seconds. Any failure other than cancellation maps to false.
        /// </summary>
        private static async Task<bool> DnsHealthy(CancellationToken token)
        {
            try
            {
                // Cancellation is only thrown from this check. If the token fires during the wait,
                // the delay task completes as cancelled and WhenAny returns it, so the method
                // returns false rather than throwing.
                token.ThrowIfCancellationRequested();
                var lookup = Dns.GetHostAddressesAsync("www.microsoft.com");
                var finished = await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(3), token));
                if (finished != lookup)
                {
                    return false;
                }

                // The lookup has already finished here, so awaiting it does not block. A faulted
                // lookup throws into the general catch below.
                return (await lookup).Length != 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }
    }

    public sealed class BottleneckAnalyzer
    {
        /// <summary>
        /// Rules are checked in a fixed order and the first match wins, so only one issue is
        /// reported at a time. For example, 3% packet loss together with 99% GPU and rendering lag
        /// reports only the network warning.
        /// </summary>
        public BottleneckResult Analyze(SystemSnapshot snapshot, ObsStatus obsStatus)
        {
            if (snapshot.PacketLossPercent > 2)
            {
                return new BottleneckResult("warning", "인터넷 상태 확인 필요", "인터넷 데이터 손실이 감지되었습니다. 방송 연결은 끊지 않고 계속 감시합니다.");
            }

            // Both conditions must hold: high GPU alone, or rendering lag alone, is not flagged.
            if (obsStatus.RenderingLagPercent >= 2 && snapshot.GpuPercent >= 95)
            {
                return new BottleneckResult("warning", "그래픽카드 사용량이 높습니다", "게임과 방송 화면 처리가 그래픽카드를 많이 사용하고 있습니다.");
            }

            if (obsStatus.EncodingLagPercent >= 2 && snapshot.CpuPercent >= 92)
            {
                return new BottleneckResult("warning", "CPU 사용량이 높습니다", "방송 영상 변환에 필요한 CPU 여유가 부족할 수 있습니다.");
            }

            // Requires both a high percentage and under 1.5 GB free, so a machine with a lot of
            // RAM at 92% use but 4 GB free passes.
            if (snapshot.MemoryPercent >= 92 && snapshot.AvailableMemoryGb < 1.5)
            {
                return new BottleneckResult("warning", "메모리 여유가 부족합니다", "방송 필수 프로그램은 종료하지 않고 메모리 압박을 계속 감시합니다.");
            }

            if (snapshot.VramUsedGb.HasValue && snapshot.VramTotalGb.HasValue)
            {
                double used = snapshot.VramUsedGb.Value;
                double total = snapshot.VramTotalGb.Value;
                // The zero check avoids dividing by zero. Example: 7.7 of 8 GB gives 0.9625, which
                // is at least 0.95 and triggers the warning.
                if (total > 0 && used / total >= 0.95)
                {
                    return new BottleneckResult("warning", "그래픽 메모리 여유가 부족합니다", "게임·버츄얼·OBS는 그대로 보호합니다.");
                }
            }

            // The threshold is 5 GiB (5,368,709,120 bytes). A value of zero is treated as unknown
            // and skipped.
            if (snapshot.SystemDriveFreeBytes > 0 && snapshot.SystemDriveFreeBytes < 5L * 1024 * 1024 * 1024)
            {
                return new BottleneckResult("warning", "Windows 저장 공간이 부족합니다", "PC 정리하기를 사용하면 안전한 임시파일을 정리할 수 있습니다.");
            }

            return new BottleneckResult("good", "현재 상태 좋음", "방송에 영향을 줄 만한 큰 문제가 감지되지 않았습니다.");
        }
    }

    public sealed class OptimizationService
    {
        /// <summary>
        /// Streaming and audio processes get High while games get only AboveNormal, keeping
        /// encoding and audio ahead of the game.
        /// </summary>
        private const ProcessPriorityClass BroadcastPriority = ProcessPriorityClass.High;
        private const ProcessPriorityClass GamePriority = ProcessPriorityClass.AboveNormal;

        private readonly DetectionCatalog _catalog;
        private readonly SettingsService _settings;
        private readonly string _sessionPath;
        private readonly SafetyManager _safety = new SafetyManager();
        private readonly object _priorityLock = new object();
        /// <summary>
        /// Maps process id to the start time and the priority it had before this service first
        /// changed it. The start time lets restore code tell the recorded process apart from a
        /// later one that reuses the same id. All access goes through _priorityLock because the
        /// Task.Run bodies may run alongside each other.
        /// </summary>
        private readonly Dictionary<int, (DateTime StartTime, ProcessPriorityClass Priority)> _originalPriorities =
            new Dictionary<int, (DateTime StartTime, ProcessPriorityClass Priority)>();

        public OptimizationService(DetectionCatalog catalog, SettingsService settings)
        {
            _catalog = catalog;
            _settings = settings;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamBoost");
            Directory.CreateDirectory(folder);
            _sessionPath = Path.Combine(folder, "session_state.json");
        }

        /// <summary>
        /// Raises priorities of protected broadcast and game processes in every mode. Only Maximum
        /// goes on to lower background processes, and Auto never resolves to Maximum. The session
        /// file is written after the work so that a crash leaves a record to undo.
        /// </summary>
        public async Task ApplyAsync(
            OptimizationMode requested,
            SystemSnapshot snapshot,
            IReadOnlyCollection<ProtectedProcessInfo> protectedProcesses,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            var mode = Resolve(requested, snapshot);
            // Names are normalized the same way as running process names below, and empties are
            // dropped, so the lookup compares like with like regardless of case.
            var userProtectedNames = new HashSet<string>(
                _settings.Load().UserProtectedProcesses
                    .Select(name => DetectionCatalog.Normalize(name))
                    .Where(name => name.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            progress?.Report("현재 PC 상태에 맞춰 " + Label(mode) + " 모드로 준비하고 있어요.");
            await Task.Run(() =>
            {
                foreach (var item in protectedProcesses.Where(x => x.Level == ProtectionLevel.BroadcastCritical || x.Level == ProtectionLevel.GameProtected))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RaiseBroadcastProcess(item, mode);
                }

                if (mode != OptimizationMode.Maximum)
                {
                    return;
                }

                // Skipping by id as well as by name keeps every process already handled as
                // protected from being lowered.
                var protectedIds = new HashSet<int>(protectedProcesses.Select(x => x.ProcessId));
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (process.HasExited || protectedIds.Contains(process.Id))
                        {
                            continue;
                        }

                        // A background process is lowered only if it passes every filter: not
                        // exited, not protected by id, not protected by the user's names, matched
                        // in the Sync list of the catalog, and allowed by the safety manager.
                        string name = DetectionCatalog.Normalize(process.ProcessName);
                        if (userProtectedNames.Contains(name))
                        {
                            continue;
                        }

                        if (!DetectionCatalog.Matches(name, _catalog.Sync))
                        {
                            continue;
                        }

                        if (!_safety.IsAllowed(OptimizationAction.LowerKnownBackgroundPriority, ProtectionLevel.Optimizable, true, true))
                        {
                            continue;
                        }

                        var previous = process.PriorityClass;
                        // Only the first-seen priority is kept. Running Apply again would
                        // otherwise overwrite the real original with BelowNormal and make restore
                        // a no-op.
                        lock (_priorityLock)
                        {
                            if (!_originalPriorities.ContainsKey(process.Id))
                            {
                                _originalPriorities[process.Id] = (process.StartTime, previous);
                            }
                        }

                        if (previous != ProcessPriorityClass.BelowNormal)
                        {
                            process.PriorityClass = ProcessPriorityClass.BelowNormal;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Process.GetProcesses returns new Process objects that this loop owns, so
                        // each one is disposed even on skip or error.
                        process.Dispose();
                    }
                }
            }, cancellationToken);

            SaveSession();
            progress?.Report("방송 필수 프로그램을 보호하면서 안전한 최적화를 적용했습니다.");
        }

        /// <summary>
        /// Same priority raise as ApplyAsync without progress reporting or background lowering,
        /// meant for re-applying to protected programs that are running now.
        /// </summary>
        public async Task ApplyToRunningProgramsAsync(
            OptimizationMode requested,
            SystemSnapshot snapshot,
            IReadOnlyCollection<ProtectedProcessInfo> protectedProcesses,
            CancellationToken cancellationToken)
        {
            var mode = Resolve(requested, snapshot);
            await Task.Run(() =>
            {
                foreach (var item in protectedProcesses.Where(x => x.Level == ProtectionLevel.BroadcastCritical || x.Level == ProtectionLevel.GameProtected))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RaiseBroadcastProcess(item, mode);
                }
            }, cancellationToken);

            SaveSession();
        }

        /// <summary>
        /// Restores only the recorded processes whose normalized name matches, and drops those
        /// entries so a later full restore leaves them alone. A blank name does nothing.
        /// </summary>
        public Task RestoreUserProtectedProcessAsync(string processName)
        {
            string normalized = DetectionCatalog.Normalize(processName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return Task.CompletedTask;
            }

            return Task.Run(() =>
            {
                // Loops over a copy because entries are removed from the dictionary inside the
                // loop.
                foreach (var entry in SnapshotOriginals())
                {
                    try
                    {
                        using (var process = Process.GetProcessById(entry.Key))
                        {
                            // A different start time means the id now belongs to another process,
                            // so its priority is left alone.
                            if (process.HasExited || process.StartTime != entry.Value.StartTime)
                            {
                                continue;
                            }

                            if (!DetectionCatalog.Normalize(process.ProcessName).Equals(normalized, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            process.PriorityClass = entry.Value.Priority;
                            lock (_priorityLock)
                            {
                                _originalPriorities.Remove(entry.Key);
                            }

                            LoggingService.Instance.Info("사용자 보호 프로그램 우선순위 즉시 복원: " + process.ProcessName);
                        }
                    }
                    catch
                    {
                    }
                }

                SaveSession();
            });
        }

        /// <summary>
        /// Best-effort full undo: each live, unchanged process gets its original priority back.
        /// Then every entry is cleared and the session file deleted, whether or not each restore
        /// succeeded.
        /// </summary>
        public Task RestoreAsync()
        {
            return Task.Run(() =>
            {
                foreach (var entry in SnapshotOriginals())
                {
                    try
                    {
                        using (var process = Process.GetProcessById(entry.Key))
                        {
                            if (process.HasExited || process.StartTime != entry.Value.StartTime)
                            {
                                continue;
                            }

                            process.PriorityClass = entry.Value.Priority;
                        }
                    }
                    catch
                    {
                    }
                }

                lock (_priorityLock)
                {
                    _originalPriorities.Clear();
                }

                try
                {
                    if (File.Exists(_sessionPath))
                    {
                        File.Delete(_sessionPath);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Undoes priorities left by a previous run that ended without RestoreAsync. It works only
        /// from the file and does not touch _originalPriorities.
        /// </summary>
        public async Task RecoverPreviousSessionAsync()
        {
            if (!File.Exists(_sessionPath))
            {
                return;
            }

            try
            {
                string json = await File.ReadAllTextAsync(_sessionPath);
                var entries = JsonSerializer.Deserialize<List<PrioritySessionEntry>>(json) ?? new List<PrioritySessionEntry>();
                foreach (var entry in entries)
                {
                    try
                    {
                        using (var process = Process.GetProcessById(entry.Pid))
                        {
                            // The file stores start times as UTC ticks, so the live start time is
                            // converted the same way before comparing. A process started later
                            // under a reused id is skipped.
                            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != entry.StartTicks)
                            {
                                continue;
                            }

                            process.PriorityClass = entry.Priority;
                        }
                    }
                    catch
                    {
                    }
                }

                // Reached only if reading and parsing succeeded, so a corrupt or unreadable file
                // is logged and kept on disk.
                File.Delete(_sessionPath);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("이전 세션 복원 실패", ex);
            }
        }

        /// <summary>
        /// Returns a copy made under the lock so callers can loop over it and modify _originalPriorities
        /// while doing so.
        /// </summary>
        private KeyValuePair<int, (DateTime StartTime, ProcessPriorityClass Priority)>[] SnapshotOriginals()
        {
            lock (_priorityLock)
            {
                return _originalPriorities.ToArray();
            }
        }

        /// <summary>
        /// Raises one protected process to its target priority if it is a game, matches the
        /// streaming or audio catalogs, or has "audio" or "asio" in its name. Other protected
        /// processes are left unchanged.
        /// </summary>
        private void RaiseBroadcastProcess(ProtectedProcessInfo item, OptimizationMode mode)
        {
            try
            {
                using (var process = Process.GetProcessById(item.ProcessId))
                {
                    if (process.HasExited)
                    {
                        return;
                    }

                    string name = DetectionCatalog.Normalize(process.ProcessName);
                    bool isStreaming = DetectionCatalog.Matches(name, _catalog.Streaming);
                    bool isAudio = DetectionCatalog.Matches(name, _catalog.Audio)
                        || name.Contains("audio", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("asio", StringComparison.OrdinalIgnoreCase);
                    bool isGame = item.Level == ProtectionLevel.GameProtected;
                    if (!isStreaming && !isAudio && !isGame)
                    {
                        return;
                    }

                    if (!_safety.IsAllowed(OptimizationAction.RaiseBroadcastPriority, item.Level, true, true))
                    {
                        return;
                    }

                    var target = isGame ? GamePriority : BroadcastPriority;
                    var previous = process.PriorityClass;
                    // The original priority is recorded even when it already equals the target.
                    // Restoring such an entry just writes back the same value.
                    lock (_priorityLock)
                    {
                        if (!_originalPriorities.ContainsKey(process.Id))
                        {
                            _originalPriorities[process.Id] = (process.StartTime, previous);
                        }
                    }

                    if (previous == target)
                    {
                        return;
                    }

                    process.PriorityClass = target;
                    LoggingService.Instance.Info($"{(isGame ? "게임" : "OBS/오디오")} CPU 우선순위 적용: {item.DisplayName} ({previous} -> {target})");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Expected failures, such as a process that exited or access denied, are logged as
                // warnings and skipped so the other processes are still handled.
                LoggingService.Instance.Warn("Priority 변경 건너뜀: " + item.DisplayName + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the current map to disk as UTF-8 without a BOM, storing start times as UTC ticks
        /// to match RecoverPreviousSessionAsync. A failed write is logged but not thrown.
        /// </summary>
        private void SaveSession()
        {
            try
            {
                var entries = SnapshotOriginals()
                    .Select(x => new PrioritySessionEntry
                    {
                        Pid = x.Key,
                        StartTicks = x.Value.StartTime.ToUniversalTime().Ticks,
                        Priority = x.Value.Priority
                    })
                    .ToArray();
                File.WriteAllText(_sessionPath, JsonSerializer.Serialize(entries), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("세션 저장 실패", ex);
            }
        }

        /// <summary>
        /// Only Auto is resolved; any explicit mode passes through unchanged. Example: memory 80%
        /// gives Balanced, while 50% memory, 50% CPU and 50% GPU gives Minimum.
        /// </summary>
        private static OptimizationMode Resolve(OptimizationMode mode, SystemSnapshot snapshot)
        {
            if (mode != OptimizationMode.Auto)
            {
                return mode;
            }

            if (snapshot.MemoryPercent >= 75 || snapshot.CpuPercent >= 80 || snapshot.GpuPercent >= 95)
            {
                return OptimizationMode.Balanced;
            }

            return OptimizationMode.Minimum;
        }

        private static string Label(OptimizationMode mode)
        {
            switch (mode)
            {
                case OptimizationMode.Minimum:
                    return "최소";
                case OptimizationMode.Balanced:
                    return "중간";
                case OptimizationMode.Maximum:
                    return "최대";
                // Any mode not listed above, Auto included, gets the Auto label.
                default:
                    return "자동";
            }
        }

        /// <summary>
        /// Serialized shape of one session-file entry, kept apart from the in-memory tuple so the
        /// start time can be stored as ticks.
        /// </summary>
        private sealed class PrioritySessionEntry
        {
            public int Pid { get; set; }
            public long StartTicks { get; set; }
            public ProcessPriorityClass Priority { get; set; }
        }
    }
}
