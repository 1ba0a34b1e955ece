/*
 * Wraps a registered broadcast program's executable path; the availability text checks the file on
 * disk each time it is read.
 */
using System.IO;

namespace StreamBoost;

public sealed record RegisteredBroadcastProgram(string ExecutablePath)
{
    public string Name => Path.GetFileNameWithoutExtension(ExecutablePath);
    public string FileName => Path.GetFileName(ExecutablePath);
    public string AvailabilityText => File.Exists(ExecutablePath) ? "EXE 확인됨 · 방송 보호 적용" : "EXE 경로를 찾을 수 없음 · 경로를 다시 등록하세요";
}
