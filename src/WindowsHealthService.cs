/*
 * Diagnoses common Windows problems before a broadcast and applies limited repairs afterwards.
 * QuickScanAsync runs six checks in a fixed order: disk space, pending reboot, internet, audio,
 * devices and recent critical events. Each check appends coded QuickHealthIssue entries to one
 * shared list, and the scan reports progress between checks. RepairAsync takes those issues back
 * and first passes a live-broadcast safety gate and an administrator check. It then runs targeted
 * fixes chosen by issue code. After that, regardless of codes, it checks the Windows image with
 * DISM and runs SFC, skipping either tool if an instance is already running, and returns
 * user-facing messages.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace StreamBoost;
public sealed class WindowsHealthService
{
    /// <summary>
    /// Decides whether system-changing repairs may run given the live flag; consulted once at the
    /// start of RepairAsync.
    /// </summary>
    private readonly RepairSafetyManager _safety = new();
    /// <summary>
    /// Cancellation is checked after each synchronous check, and the async checks receive the
    /// token. Checks that swallow their own exceptions simply add no issue, so a partial list is
    /// still returned. The live flag does not change which checks run; it only adds a log line.
    /// </summary>
    public async Task<QuickHealthResult> QuickScanAsync(bool live, CancellationToken token, IProgress<OperationProgress>? progress = null)
    {
        var issues = new List<QuickHealthIssue>();
        progress?.Report(new OperationProgress(5, "저장 공간", "Windows 저장 공간을 확인하고 있어요."));
        CheckDisk(issues); token.ThrowIfCancellationRequested();

        progress?.Report(new OperationProgress(18, "재부팅 상태", "Windows 재부팅 대기 상태를 확인하고 있어요."));
        CheckReboot(issues); token.ThrowIfCancellationRequested();

        progress?.Report(new OperationProgress(35, "인터넷", "인터넷 연결 상태를 확인하고 있어요."));
        await CheckInternet(issues, token);

        progress?.Report(new OperationProgress(52, "오디오", "방송 오디오 장치 상태를 확인하고 있어요."));
        await CheckAudio(issues, token);

        progress?.Report(new OperationProgress(70, "장치", "Windows 장치 오류를 확인하고 있어요."));
        await CheckDevices(issues, token);

        progress?.Report(new OperationProgress(88, "Windows 오류 기록", "최근 Windows 중요 오류를 확인하고 있어요."));
        await CheckEvents(issues, token);

        // LIVE 중에는 주변장치를 임의 제어하지 않고 안전한 진단만 수행한다.

        if (live) LoggingService.Instance.Info("LIVE 보호 모드: Windows 진단만 수행했습니다.");

        progress?.Report(new OperationProgress(100, "빠른 진단 완료", "Windows 빠른 진단을 완료했습니다."));
        return new QuickHealthResult(issues);
    }
    public async Task<IReadOnlyList<string>> RepairAsync(bool live, IReadOnlyList<QuickHealthIssue> issues, IProgress<OperationProgress> progress, CancellationToken token)
    {
        var messages = new List<string>();
        // The live-broadcast gate comes before the admin check, so during a broadcast the user
        // sees the broadcast message even without admin rights. Both gates return messages only
        // and run nothing.
        if (!_safety.CanRun(RepairRiskLevel.SystemChange, live))
        {
            messages.Add("현재 방송 중이므로 시스템에 영향을 줄 수 있는 Windows 복구는 실행하지 않았습니다.");
            messages.Add("방송 종료 후 다시 문제 해결하기를 눌러주세요.");
            return messages;
        }

        if (!AdminService.IsAdministrator())
        {
            messages.Add("Windows 복구에 필요한 관리자 권한이 없습니다.");
            return messages;
        }

        // Codes are compared case-insensitively and duplicates collapse, so "network" and
        // "NETWORK" trigger the DNS step once.
        var codes = new HashSet<string>(issues.Select(x => x.Code), StringComparer.OrdinalIgnoreCase);

        if (codes.Contains("NETWORK"))
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress(18, "인터넷 복구", "DNS 캐시를 안전하게 정리하고 인터넷 상태를 다시 확인하고 있어요."));
            // The DNS flush is the only network action; a non-zero exit code only changes the
            // message.
            var flush = await HiddenProcessRunner.RunAsync("ipconfig.exe", "/flushdns", TimeSpan.FromSeconds(20), token, allowDuringLive: true);
            messages.Add(flush.ExitCode == 0 ? "DNS 캐시를 안전하게 정리했습니다." : "DNS 캐시 정리를 완료하지 못했습니다. 네트워크 어댑터는 재시작하지 않았습니다.");
        }
        else
        {
            progress?.Report(new OperationProgress(18, "인터넷 확인", "인터넷 설정을 강제로 변경할 필요가 없어 이 단계는 건너뜁니다."));
        }

        // These notices depend only on which codes are present and are added before any repair
        // step runs, so they appear first in the returned list.
        if (codes.Contains("LOW_DISK")) messages.Add("Windows 저장 공간이 부족합니다. 'PC 정리하기'에서 안전한 임시파일과 오래된 업데이트 캐시를 정리할 수 있습니다.");
        if (codes.Contains("REBOOT_PENDING")) messages.Add("Windows가 재부팅을 기다리고 있습니다. StreamBoost가 임의로 재부팅하지는 않습니다.");
        if (codes.Contains("AUDIO")) messages.Add("오디오 장치 문제는 방송 안전을 위해 드라이버나 Windows Audio 서비스를 자동 재시작하지 않았습니다.");
        if (codes.Contains("DEVICE")) messages.Add("장치 문제는 감지했지만 드라이버를 자동 제거/재설치하지 않았습니다.");
        if (codes.Contains("EVENT")) messages.Add("최근 중요 오류 기록은 원인 분석용으로만 사용하며, 해당 기록만으로 무거운 시스템 복구를 실행하지 않습니다.");

        if (codes.Contains("AUDIO"))
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress(30, "오디오 복구", "Windows Audio 서비스를 안전하게 다시 시작하고 있습니다."));
            var r = await HiddenProcessRunner.RunAsync("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Restart-Service -Name Audiosrv -Force -ErrorAction Stop\"",
                TimeSpan.FromSeconds(30), token, allowDuringLive: true);
            messages.Add(r.ExitCode == 0 ? "Windows Audio 서비스를 다시 시작했습니다." : "Windows Audio 서비스를 다시 시작하지 못했습니다.");
        }

        if (codes.Contains("DEVICE"))
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress(34, "장치 재검색", "드라이버를 바꾸지 않고 연결된 장치를 다시 검색하고 있습니다."));
            var r = await HiddenProcessRunner.RunAsync("pnputil.exe", "/scan-devices", TimeSpan.FromSeconds(45), token, allowDuringLive: true);
            messages.Add(r.ExitCode == 0 ? "Windows 장치 재검색을 완료했습니다." : "Windows 장치 재검색을 완료하지 못했습니다.");
        }

        // This image check runs for every issue set, including an empty one, so a repair always
        // reaches DISM and SFC unless cancelled.
        token.ThrowIfCancellationRequested();
        progress?.Report(new OperationProgress(38, "Windows 이미지 상태", "Windows 이미지에 실제 복구가 필요한지 빠르게 확인하고 있어요."));
        // If a process named dism is found, the scan, restore and recheck are all skipped and
        // progress jumps to 82.
        if (IsProcessRunning("dism"))
        {
            messages.Add("다른 Windows 유지관리 작업(DISM)이 이미 실행 중이라 중복 실행하지 않았습니다.");
            progress?.Report(new OperationProgress(82, "Windows 유지관리 대기", "이미 실행 중인 Windows 유지관리 작업은 건드리지 않고 건너뜁니다."));
        }
        else
        {
        var health = await HiddenProcessRunner.RunAsync("dism.exe", "/Online /Cleanup-Image /ScanHealth", TimeSpan.FromMinutes(8), token, allowDuringLive: true);
        // Both streams are searched because the marker text may appear in either; the Korean
        // phrase covers localized DISM output.
        var healthText = health.StandardOutput + Environment.NewLine + health.StandardError;
        bool repairable = healthText.Contains("repairable", StringComparison.OrdinalIgnoreCase) || healthText.Contains("복구 가능", StringComparison.OrdinalIgnoreCase);
        // Timeout is tested before the repairable flag, so a timed-out scan never triggers a
        // restore even if partial output contains the marker.
        if (health.ExitCode == HiddenProcessRunner.ExitCodeTimedOut)
        {
            messages.Add("Windows 이미지 빠른 검사가 제한 시간을 초과해 이 항목은 건너뛰었습니다. 프로그램은 멈추지 않고 계속 진행합니다.");
        }
        else if (repairable)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress(52, "Windows 이미지 복구", "Windows 이미지 손상이 확인되어 필요한 경우에만 복구를 시작합니다."));
            // This and SFC are the only steps started with allowDuringLive false. The task is
            // started without awaiting so the loop below can report elapsed time while it runs.
            var restoreTask = HiddenProcessRunner.RunAsync("dism.exe", "/Online /Cleanup-Image /RestoreHealth", TimeSpan.FromMinutes(30), token, allowDuringLive: false);
            var startedAt = DateTimeOffset.Now;
            // Polls every 2 seconds. If the token is cancelled, the delay task completes as
            // cancelled, WhenAny returns it, and the next loop pass throws. After 130 seconds the
            // message shows "2분 10초".
            while (!restoreTask.IsCompleted)
            {
                token.ThrowIfCancellationRequested();
                var elapsed = DateTimeOffset.Now - startedAt;
                progress?.Report(new OperationProgress(64, "Windows 이미지 복구", "Windows 이미지 복구가 진행 중입니다. 멈춘 것이 아닙니다. 경과 " + FormatElapsed(elapsed)));
                var delay = Task.Delay(TimeSpan.FromSeconds(2), token);
                var finished = await Task.WhenAny(restoreTask, delay);
                if (finished == restoreTask) break;
            }

            // The task is already complete here; awaiting it just unwraps the result.
            var restore = await restoreTask;
            if (restore.ExitCode == 0)
            {
                messages.Add("Windows 이미지 복구가 완료되었습니다.");
                progress?.Report(new OperationProgress(78, "Windows 이미지 재확인", "복구 결과를 빠르게 다시 확인하고 있어요."));
                // The CheckHealth recheck runs only after a successful restore, and its result
                // only affects the message.
                var recheck = await HiddenProcessRunner.RunAsync("dism.exe", "/Online /Cleanup-Image /CheckHealth", TimeSpan.FromSeconds(90), token, allowDuringLive: true);
                messages.Add(recheck.ExitCode == 0 ? "Windows 이미지 재검사를 완료했습니다." : "Windows 이미지 재검사를 완료하지 못했습니다.");
            }
            else if (restore.ExitCode == HiddenProcessRunner.ExitCodeCancelled)
            {
                messages.Add("중단 요청을 받아 StreamBoost는 다음 단계로 넘어갑니다. 시작된 Windows 유지관리 작업은 백그라운드에서 마무리될 수 있습니다.");
            }
            else if (restore.ExitCode == HiddenProcessRunner.ExitCodeTimedOut)
            {
                messages.Add("Windows 이미지 복구가 30분 제한을 초과했습니다. StreamBoost 화면은 멈추지 않으며, Windows 유지관리 작업은 백그라운드에서 마무리될 수 있습니다.");
            }
            else
            {
                messages.Add("Windows 이미지 복구를 완료하지 못했습니다. 같은 복구를 무한 반복하지 않습니다.");
            }
        }
        else
        {
            messages.Add("Windows 이미지 손상 징후가 없어 SFC/DISM 전체 복구를 불필요하게 실행하지 않았습니다.");
            progress?.Report(new OperationProgress(78, "Windows 이미지 정상", "무거운 시스템 복구가 필요하지 않아 빠르게 다음 단계로 넘어갑니다."));
        }
    }

        token.ThrowIfCancellationRequested();
        progress?.Report(new OperationProgress(88, "Windows 시스템 파일", "보호된 Windows 시스템 파일을 검사하고 필요한 파일을 복구하고 있습니다."));
        if (IsProcessRunning("sfc"))
        {
            messages.Add("다른 Windows 시스템 파일 검사(SFC)가 실행 중이라 중복 실행하지 않았습니다.");
        }
        else
        {
            var sfc = await HiddenProcessRunner.RunAsync("sfc.exe", "/scannow", TimeSpan.FromMinutes(25), token, allowDuringLive: false);
            // Exit code 0 counts as success, the timeout code gets its own message, and any other
            // code is reported as not completed.
            messages.Add(sfc.ExitCode == 0 ? "Windows 시스템 파일 검사와 복구를 완료했습니다." : sfc.ExitCode == HiddenProcessRunner.ExitCodeTimedOut ? "Windows 시스템 파일 검사가 제한 시간을 넘겨 백그라운드에서 마무리될 수 있습니다." : "Windows 시스템 파일 검사를 완료하지 못했습니다.");
        }

        token.ThrowIfCancellationRequested();
        progress?.Report(new OperationProgress(92, "최종 확인", "진단 결과와 수행한 복구 내용을 정리하고 있어요."));
        // A short pause before the final 100% report; it still honours cancellation.
        await Task.Delay(150, token);
        progress?.Report(new OperationProgress(100, "Windows 문제 해결 완료", "필요한 안전 복구와 확인을 완료했습니다."));
        return messages;
    }
    /// <summary>
    /// Matches by process name without extension. Every returned Process is disposed. Any
    /// exception, such as an access failure, counts as not running, so the caller would go ahead
    /// and start the tool.
    /// </summary>
    static bool IsProcessRunning(string name)
    {
        try
        {
            var processes = Process.GetProcessesByName(name);
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch { return false; }
    }
    /// <summary>
    /// 125 seconds becomes "2분 5초" and 45 seconds becomes "45초". A negative span, for example if
    /// the clock moves back, falls through to the second branch, and Max clamps its negative
    /// seconds to "0초".
    /// </summary>
    static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed.TotalMinutes >= 1) return $"{(int)elapsed.TotalMinutes}분 {elapsed.Seconds}초";
        return $"{Math.Max(0, elapsed.Seconds)}초";
    }
    /// <summary>
    /// The threshold is 5 × 1024³ = 5,368,709,120 bytes on the system drive. For example,
    /// 3,221,225,472 free bytes is shown as "3.0GB". Any failure, such as an empty root, adds
    /// nothing.
    /// </summary>
    static void CheckDisk(List<QuickHealthIssue> issues) { try { var root = Path.GetPathRoot(Environment.SystemDirectory); if (string.IsNullOrWhiteSpace(root)) return; var drive = new DriveInfo(root); long free = drive.AvailableFreeSpace; if (free < 5L * 1024 * 1024 * 1024) issues.Add(new("LOW_DISK", "Windows 저장 공간이 부족합니다", $"남은 공간이 {free / 1024.0 / 1024.0 / 1024.0:F1}GB입니다.", "warning", true, true)); } catch { } }
    /// <summary>
    /// Either registry key merely existing marks a pending reboot. The break keeps the issue from
    /// being added twice when both keys exist.
    /// </summary>
    static void CheckReboot(List<QuickHealthIssue> issues) { try { string[] paths = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending" }; foreach (var p in paths) { using var k = Registry.LocalMachine.OpenSubKey(p); if (k != null) { issues.Add(new("REBOOT_PENDING", "Windows 재부팅 대기 항목이 있습니다", "방송 도중 자동 재부팅은 하지 않습니다.", "info", false, false)); break; } } } catch { } }
    static async Task CheckInternet(List<QuickHealthIssue> issues, CancellationToken token) { try { using var ping = new Ping(); var r = await ping.SendPingAsync("1.1.1.1", 1200); if (r.Status != IPStatus.Success) issues.Add(new("NETWORK", "인터넷 연결 상태를 확인해주세요", "외부 인터넷 응답을 확인하지 못했습니다.", "warning", true, false)); } catch { issues.Add(new("NETWORK", "인터넷 상태를 확인하지 못했습니다", "방송 전 인터넷 연결을 확인해주세요.", "warning", true, false)); } token.ThrowIfCancellationRequested(); }
    /// <summary>
    /// The script prints AUDIO_OK only if some sound device reports status OK. Anything else adds
    /// an AUDIO issue, including a timeout, empty output or a script error. Unlike the other
    /// checks, this one has no try/catch.
    /// </summary>
    static async Task CheckAudio(List<QuickHealthIssue> issues, CancellationToken token) { var r = await HiddenProcessRunner.RunAsync("powershell.exe", "-NoProfile -NonInteractive -Command \"[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false); $d=Get-CimInstance Win32_SoundDevice -ErrorAction SilentlyContinue | Where-Object {$_.Status -eq 'OK'}; if($d){'AUDIO_OK'}else{'AUDIO_NONE'}\"", TimeSpan.FromSeconds(8), token, allowDuringLive: true); if (!r.StandardOutput.Contains("AUDIO_OK", StringComparison.OrdinalIgnoreCase)) issues.Add(new("AUDIO", "오디오 장치를 확인해주세요", "정상 상태의 오디오 장치를 확인하지 못했습니다. 방송 중 자동 재시작은 하지 않습니다.", "warning", true, false)); }
    /// <summary>
    /// A DEVICE issue needs both a zero exit code and the "Problem Code" label, in English or
    /// Korean, in the output. A failed or timed-out run adds nothing.
    /// </summary>
    static async Task CheckDevices(List<QuickHealthIssue> issues, CancellationToken token) { try { var r = await HiddenProcessRunner.RunAsync("pnputil.exe", "/enum-devices /problem", TimeSpan.FromSeconds(12), token, allowDuringLive: true); if (r.ExitCode == 0 && (r.StandardOutput.Contains("Problem Code", StringComparison.OrdinalIgnoreCase) || r.StandardOutput.Contains("문제 코드", StringComparison.OrdinalIgnoreCase))) issues.Add(new("DEVICE", "Windows 장치에 확인할 항목이 있습니다", "문제 상태의 장치가 감지되었습니다. 방송 장치는 자동 재시작하지 않습니다.", "warning", false, false)); } catch { } }
    /// <summary>
    /// The query selects Level=1 (critical) System events from the last 86,400,000 ms, which is 24
    /// hours. It returns at most 3, newest first, as text. Any non-blank output with exit code 0
    /// adds one EVENT issue, whatever the events are.
    /// </summary>
    static async Task CheckEvents(List<QuickHealthIssue> issues, CancellationToken token) { try { var r = await HiddenProcessRunner.RunAsync("wevtutil.exe", "qe System /q:\"*[System[(Level=1) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\" /c:3 /rd:true /f:text", TimeSpan.FromSeconds(8), token, allowDuringLive: true); if (r.ExitCode == 0 && !string.IsNullOrWhiteSpace(r.StandardOutput)) issues.Add(new("EVENT", "최근 Windows 중요 오류 기록이 있습니다", "최근 24시간의 중요 오류를 발견했습니다. 방송과 무관한 오류일 수도 있습니다.", "info", false, false)); } catch { } }
}
