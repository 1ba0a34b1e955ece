/*
 * Decides whether a process is a game by checking its name against executable names read from the
 * current user's GameConfigStore registry keys. IsWindowsGame first checks the caller's normalized
 * name, then the normalized file name of the process's main module. GetKnownGames rebuilds the
 * name set under a lock at most once every 20 seconds and returns the cached set in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace StreamBoost;

/// <summary>
/// Windows 설정 > 게임에 등록된 게임 실행 파일 목록을 레지스트리에서 읽어, 실행 중인 프로그램이 게임인지 확인한다.
/// </summary>
public sealed class WindowsGameModeDetector
{
    /// <summary>
    /// Each child key is checked for all of these value names; every string found is cut to a file
    /// name without extension and normalized, so a full path and a bare name give the same entry.
    /// </summary>
    private static readonly string[] ExecutableValueNames = new[]
    {
        "ExecutablePath",
        "MatchedExeFullPath",
        "ExecutableName",
        "GameExecutable",
        "GameExe",
        "Path",
    };

    private readonly object _sync = new();
    /// <summary>
    /// Replaced by a new set on each refresh rather than changed in place, so a set already
    /// returned to a caller is not modified while that caller reads it.
    /// </summary>
    private HashSet<string> _knownGames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first call read the registry.
    /// </summary>
    private DateTimeOffset _refreshAfter = DateTimeOffset.MinValue;

    /// <summary>Windows가 게임으로 등록한 프로그램인지 확인합니다.</summary>
    public bool IsWindowsGame(Process process, string normalizedProcessName)
    {
        var knownGames = GetKnownGames();
        if (knownGames.Contains(normalizedProcessName))
        {
            return true;
        }

        try
        {
            var path = process.MainModule?.FileName;
            var normalized = string.IsNullOrWhiteSpace(path)
                ? ""
                : DetectionCatalog.Normalize(Path.GetFileNameWithoutExtension(path));
            // An empty name never counts as a match, even if the set were to contain one.
            return normalized.Length > 0 && knownGames.Contains(normalized);
        }
        catch
        {
            // 관리자 권한 프로세스나 이미 종료된 프로세스는 경로를 읽지 못할 수 있습니다.
            return false;
        }
    }

    private HashSet<string> GetKnownGames()
    {
        lock (_sync)
        {
            // Within 20 seconds of the last refresh the cached set is returned without touching
            // the registry.
            if (DateTimeOffset.Now < _refreshAfter)
            {
                return _knownGames;
            }

            var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var root = Registry.CurrentUser.OpenSubKey(
                    @"System\GameConfigStore\Children",
                    writable: false);
                // A missing key gives an empty set, which is cached for 20 seconds like any other
                // result.
                if (root is null)
                {
                    _knownGames = games;
                    _refreshAfter = DateTimeOffset.Now.AddSeconds(20);
                    return _knownGames;
                }

                foreach (var childName in root.GetSubKeyNames())
                {
                    using var child = root.OpenSubKey(childName, writable: false);
                    if (child is null)
                    {
                        continue;
                    }

                    foreach (var valueName in ExecutableValueNames)
                    {
                        if (child.GetValue(valueName) is not string value || string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        var normalized = DetectionCatalog.Normalize(Path.GetFileNameWithoutExtension(value));
                        if (normalized.Length > 0)
                        {
                            games.Add(normalized);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On a registry error, names collected before the failure are kept and cached as
                // if the read were complete.
                LoggingService.Instance.Warn($"Windows 게임 모드 목록 확인을 건너뜁니다: {ex.Message}");
            }

            _knownGames = games;
            _refreshAfter = DateTimeOffset.Now.AddSeconds(20);
            return _knownGames;
        }
    }

}
