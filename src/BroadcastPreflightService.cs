/*
 * Evaluate grades readiness for a broadcast by running ten independent checks. They read a system
 * snapshot, the OBS status, the audio devices, a network result, a quick health result and the
 * recording folder. Each check maps its readings through Item to a level of "good", "check" or
 * "warning". A reading that cannot be taken yields "check" rather than an exception. Thresholds
 * are tested from the most severe band down, so the first band matched decides the item. The class
 * keeps no state between calls.
 */
using System.IO;
namespace StreamBoost;
public sealed class BroadcastPreflightService
{
    /// <summary>
    /// Bytes in one binary gigabyte, used by Storage to turn free bytes into GB.
    /// </summary>
    private const long Gb=1024L*1024L*1024L;
    public BroadcastPreflightResult Evaluate(SystemSnapshot snapshot,ObsStatus obs,IReadOnlyList<AudioDeviceInfo> audioDevices,NetworkOptimizationResult network,QuickHealthResult health,string recordingDirectory)
    {
        // The items reach BroadcastPreflightResult in the order they appear in this list.
        var checks=new List<PreflightCheckItem>{Cpu(snapshot),Gpu(snapshot),Vram(snapshot),Ram(snapshot),Internet(snapshot,network),Obs(obs),Audio(audioDevices),Storage(snapshot,recordingDirectory),ObsFrames(obs),Windows(health)};
        return new(checks);
    }

    /// <summary>
    /// A reading of 95% or more warns, 85% up to 95% checks, and anything lower is good; for
    /// example, 90% gives "check".
    /// </summary>
    private static PreflightCheckItem Cpu(SystemSnapshot s)=>s.CpuPercent>=95?Item("CPU","주의",$"현재 {s.CpuPercent:F0}% · 방송 중 처리 여유가 부족할 수 있습니다.","warning"):s.CpuPercent>=85?Item("CPU","확인",$"현재 {s.CpuPercent:F0}% · 방송 시작 후 사용률을 계속 감시합니다.","check"):Item("CPU","정상",$"현재 {s.CpuPercent:F0}% · 충분한 처리 여유가 있습니다.","good");
    private static PreflightCheckItem Gpu(SystemSnapshot s)
    {
        // A null GPU reading gives "check" instead of assuming a value.
        if(s.GpuPercent is not double gpu)
            return Item("GPU","확인 필요","GPU 사용률을 읽지 못했습니다. 방송 중 자동 감시는 계속됩니다.","check");
        return gpu>=98?Item("GPU","주의",$"현재 {gpu:F0}% · 게임 그래픽 부하를 낮추는 것이 안전합니다.","warning"):gpu>=92?Item("GPU","확인",$"현재 {gpu:F0}% · 방송 시작 후 렌더링 지연을 함께 감시합니다.","check"):Item("GPU","정상",$"현재 {gpu:F0}% · 그래픽 처리 여유가 있습니다.","good");
    }
    private static PreflightCheckItem Vram(SystemSnapshot s)
    {
        // A missing used or total value, or a total of zero or less, returns before the division
        // below.
        if(s.VramUsedGb is not double used || s.VramTotalGb is not double total || total<=0)
            return Item("VRAM","확인 필요","그래픽 메모리 사용량을 읽지 못했습니다. 자동 감시는 계속됩니다.","check");
        // For example, 7.2 of 8 GB is 90%, which falls in the "check" band from 88% up to 95%.
        double percent=used/total*100;
        return percent>=95?Item("VRAM","주의",$"{used:F1}/{total:F1}GB · 그래픽 메모리 여유가 매우 적습니다.","warning"):percent>=88?Item("VRAM","확인",$"{used:F1}/{total:F1}GB · 방송 시작 후 사용량을 계속 확인합니다.","check"):Item("VRAM","정상",$"{used:F1}/{total:F1}GB · 그래픽 메모리 여유가 있습니다.","good");
    }
    /// <summary>
    /// The warning fires at 93% use or below 1.5 GB available, so a machine with a large total but
    /// little free memory still warns. A total of zero or less is treated as unreadable.
    /// </summary>
    private static PreflightCheckItem Ram(SystemSnapshot s)=>s.TotalMemoryGb<=0?Item("RAM","확인 필요","메모리 용량을 확인하지 못했습니다.","check"):s.MemoryPercent>=93||s.AvailableMemoryGb<1.5?Item("RAM","주의",$"{s.UsedMemoryGb:F1}/{s.TotalMemoryGb:F0}GB · 사용 가능한 메모리가 부족합니다.","warning"):s.MemoryPercent>=85?Item("RAM","확인",$"{s.UsedMemoryGb:F1}/{s.TotalMemoryGb:F0}GB · 방송 중 메모리 압박을 감시합니다.","check"):Item("RAM","정상",$"{s.UsedMemoryGb:F1}/{s.TotalMemoryGb:F0}GB · 메모리 여유가 있습니다.","good");
    private static PreflightCheckItem Internet(SystemSnapshot s,NetworkOptimizationResult network)
    {
        // The checks run in strict priority: no connection, then DNS, then packet loss above 2%,
        // then ping. The first one that fails decides the item.
        if(!network.Connected)
            return Item("인터넷","주의","인터넷 연결을 확인하지 못했습니다. 방송 시작 전 연결 상태를 확인해주세요.","warning");
        if(!network.DnsHealthy)
            return Item("인터넷","확인","인터넷은 연결되어 있지만 DNS 상태를 완전히 확인하지 못했습니다.","check");
        if(s.PacketLossPercent is double loss && loss>2)
            return Item("인터넷","주의",$"패킷 손실 {loss:F1}% · 방송 연결이 불안정할 수 있습니다.","warning");
        // A ping above 150 ms warns, above 80 ms checks, and 80 ms or less is good. With no ping
        // reading, passing the connection and DNS checks is enough to mark the item good.
        if(s.PingMs is long ping)
            return ping>150
                ? Item("인터넷","주의",$"응답속도 {ping}ms · 방송 연결 지연이 큽니다.","warning")
                : ping>80
                    ? Item("인터넷","확인",$"응답속도 {ping}ms · 방송 중 네트워크 상태를 계속 감시합니다.","check")
                    : Item("인터넷","정상",$"응답속도 {ping}ms · 기본 연결 상태가 안정적입니다.","good");
        return Item("인터넷","정상","인터넷 연결과 DNS 상태가 정상입니다.","good");
    }
    private static PreflightCheckItem Obs(ObsStatus obs)
    {
        if(!obs.Running)
            return Item("방송 프로그램","확인 필요","OBS가 아직 실행되지 않았습니다. OBS를 실행하면 자동 보호됩니다.","check");
        // OBS is running here, but its detailed status could not be reached.
        if(!obs.Connected)
            return Item("방송 프로그램","확인","OBS는 실행 중이며 기본 보호 중입니다. 상세 상태 연결은 사용할 수 없습니다.","check");
        return Item("방송 프로그램","정상","OBS 연결 정상 · "+(obs.Streaming?"현재 LIVE 상태":obs.Recording?"현재 녹화 중":"실행 준비 완료"),"good");
    }
    /// <summary>
    /// A device with a blank Status counts as fine. Only a non-blank status other than "OK"
    /// (compared case-insensitively) counts toward "check", and an empty device list warns.
    /// </summary>
    private static PreflightCheckItem Audio(IReadOnlyList<AudioDeviceInfo> devices)=>devices.Count==0?Item("오디오 장치","주의","Windows 오디오 장치를 확인하지 못했습니다. 방송 시작 전 입력 장치를 확인해주세요.","warning"):devices.Count(x=>!string.IsNullOrWhiteSpace(x.Status)&&!x.Status.Equals("OK",StringComparison.OrdinalIgnoreCase))>0?Item("오디오 장치","확인",$"{devices.Count}개 장치 중 {devices.Count(x=>!string.IsNullOrWhiteSpace(x.Status)&&!x.Status.Equals("OK",StringComparison.OrdinalIgnoreCase))}개 상태를 추가 확인해주세요.","check"):Item("오디오 장치","정상",$"{devices.Count}개 오디오 장치를 확인했고 모두 보호합니다.","good");
    private static PreflightCheckItem Storage(SystemSnapshot snapshot,string recordingDirectory)
    {
        // Starts from the system drive and switches only when the recording folder's drive
        // resolves and is ready.
        long freeBytes=snapshot.SystemDriveFreeBytes;
        string label="Windows 드라이브";
        if(!string.IsNullOrWhiteSpace(recordingDirectory))
        {
            try
            {
                string expanded=Environment.ExpandEnvironmentVariables(recordingDirectory);
                // A relative path has an empty root, so the system drive figure is kept.
                string? root=Path.GetPathRoot(expanded);
                if(!string.IsNullOrWhiteSpace(root))
                {
                    var drive=new DriveInfo(root);
                    if(drive.IsReady)
                    {
                        freeBytes=drive.AvailableFreeSpace;
                        // A drive name such as "D:\" becomes "D:" in the label.
                        label=drive.Name.TrimEnd('\\')+" 녹화 드라이브";
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure while resolving the drive is logged, and the system drive value
                // stays in place.
                LoggingService.Instance.Warn("OBS 녹화 드라이브 여유 공간 확인 생략: "+ex.Message);
            }
        }
        // Zero or negative free bytes are reported as unknown.
        if(freeBytes<=0)
            return Item("녹화 저장공간","확인 필요","저장장치의 남은 공간을 확인하지 못했습니다.","check");
        // For example, 16,106,127,360 bytes is 15.0 GB, which lands in the "check" band from 10 GB
        // up to 20 GB.
        double gb=freeBytes/(double)Gb;
        return gb<10?Item("녹화 저장공간","주의",$"{label} · {gb:F1}GB 여유 · 녹화 전에 공간을 확보해주세요.","warning"):gb<20?Item("녹화 저장공간","확인",$"{label} · {gb:F1}GB 여유 · 장시간 녹화 시 확인이 필요합니다.","check"):Item("녹화 저장공간","정상",$"{label} · {gb:F1}GB 여유","good");
    }
    private static PreflightCheckItem ObsFrames(ObsStatus obs)
    {
        if(!obs.Running)
            return Item("OBS 프레임 안정성","확인 필요","OBS 실행 후 렌더링·인코딩 지연을 자동 감시합니다.","check");
        if(!obs.Connected)
            return Item("OBS 프레임 안정성","확인","OBS 상세 통계를 읽지 못해 기본 보호 모드로 감시합니다.","check");
        double render=obs.RenderingLagPercent;
        double encode=obs.EncodingLagPercent;
        // The worse of rendering and encoding lag decides the result: 5% or more warns, and 2% or
        // more checks.
        double worst=Math.Max(render,encode);
        return worst>=5?Item("OBS 프레임 안정성","주의",$"렌더링 {render:F1}% · 인코딩 {encode:F1}% 지연이 감지되었습니다.","warning"):worst>=2?Item("OBS 프레임 안정성","확인",$"렌더링 {render:F1}% · 인코딩 {encode:F1}% · 방송 중 계속 감시합니다.","check"):Item("OBS 프레임 안정성","정상",$"렌더링 {render:F1}% · 인코딩 {encode:F1}% · 현재 안정적입니다.","good");
    }
    private static PreflightCheckItem Windows(QuickHealthResult health)
    {
        // Issues flagged BroadcastCritical give a warning; any other issues only give "check".
        int critical=health.Issues.Count(x=>x.BroadcastCritical);
        if(critical>0)
            return Item("Windows","주의",$"방송에 영향을 줄 수 있는 Windows 항목 {critical}건을 확인해주세요.","warning");
        if(health.Issues.Count>0)
            return Item("Windows","확인",$"빠른 점검에서 확인할 항목 {health.Issues.Count}건이 있습니다.","check");
        return Item("Windows","정상","빠른 점검에서 방송을 방해할 문제가 발견되지 않았습니다.","good");
    }
    /// <summary>
    /// Every caller in this class passes a level of "good", "check" or "warning".
    /// </summary>
    private static PreflightCheckItem Item(string title,string status,string detail,string level)=>new(title,status,detail,level);
    public BroadcastPreflightService()
    {
    }
}
