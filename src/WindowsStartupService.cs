/*
 * Lists the programs Windows launches at sign-in, switches them off or back on, and manages this
 * app's own Run value. GetPrograms reads live entries from the Run and RunOnce registry keys and
 * from both Startup folders, then merges in remembered disabled entries that the caller supplies.
 * TryDisable deletes a registry value or renames a folder file and returns a
 * DisabledStartupProgramEntry. TryEnable needs that same entry to write the value back or undo the
 * rename, because nothing else here keeps the removed command. Every listed entry must resolve to
 * an existing .exe outside the Windows folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace StreamBoost;

public sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKeyPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string ValueName = "StreamBoost";
    private const string DisabledSuffix = ".streamboost-disabled";

    /// <summary>
    /// Live entries are collected first and remembered entries are appended last, so when
    /// DistinctBy meets a repeated Id it keeps the live one. A failure reading one location is
    /// logged and skipped, and the rest of the list is still built.
    /// </summary>
    public IReadOnlyList<StartupProgramInfo> GetPrograms(IEnumerable<DisabledStartupProgramEntry> disabledEntries)
    {
        var programs = new List<StartupProgramInfo>();
        AddRegistryEntries(Registry.CurrentUser, RegistryHive.CurrentUser, RegistryView.Default, RunKeyPath, "현재 사용자 · 레지스트리", programs);
        AddRegistryEntries(Registry.CurrentUser, RegistryHive.CurrentUser, RegistryView.Default, RunOnceKeyPath, "현재 사용자 · 한 번 실행", programs);

        // Both machine-wide views are read, and the view is part of each entry's label and Id. A
        // failure opening one view is logged and does not stop the other.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                var label = view == RegistryView.Registry64 ? "64비트" : "32비트";
                AddRegistryEntries(root, RegistryHive.LocalMachine, view, RunKeyPath, $"모든 사용자 · 레지스트리 ({label})", programs);
                AddRegistryEntries(root, RegistryHive.LocalMachine, view, RunOnceKeyPath, $"모든 사용자 · 한 번 실행 ({label})", programs);
            }
            catch (Exception ex) { LoggingService.Instance.Warn("시스템 시작 프로그램 목록을 읽지 못했습니다: " + ex.Message); }
        }

        var currentUserStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        var allUsersStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        AddStartupFolder(currentUserStartup, "현재 사용자 · 시작프로그램 폴더", programs);
        AddStartupFolder(allUsersStartup, "모든 사용자 · 시작프로그램 폴더", programs);

        var activeIds = new HashSet<string>(programs.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
        // A remembered entry is added back as disabled only if it is not live again and still
        // points at something usable. That means a registry command that resolves to an existing
        // application, or a folder entry whose renamed file is still on disk. Entries with a blank
        // Id are dropped.
        foreach (var entry in disabledEntries.Where(x => !string.IsNullOrWhiteSpace(x.Id))
                                             .Where(x => IsApplicationExecutableCommand(x.Command) || IsDisabledFolderFile(x.Registration))
                                             .Where(x => !activeIds.Contains(x.Id)))
        {
            programs.Add(new StartupProgramInfo(
                entry.Id,
                entry.Name,
                entry.Command,
                entry.Source,
                false,
                true,
                entry.Registration));
        }

        // The second filter is what keeps disabled folder entries. Their Command is the original
        // path, which no longer exists after the rename, so only IsDisabledFolderFile lets them
        // through. The result lists enabled entries first, then sorts by name ignoring case.
        return programs
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Where(x => IsApplicationExecutableCommand(x.Command) || IsDisabledFolderFile(x.Registration))
            .DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.IsEnabled)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The disabled entry is filled in before any check, so the out value is set even when the
    /// method fails. It is meaningful only when the method returns true.
    /// </summary>
    public bool TryDisable(StartupProgramInfo program, out DisabledStartupProgramEntry disabled, out string error)
    {
        disabled = new DisabledStartupProgramEntry(program.Id, program.Name, program.Command, program.Source, program.Registration);
        error = "";

        // Only live, toggleable entries can be disabled. Remembered entries carry IsEnabled false
        // and are refused here.
        if (!program.IsEnabled || !program.CanToggle)
        {
            error = "이 시작 프로그램은 지금 변경할 수 없습니다.";
            return false;
        }

        try
        {
            if (program.Registration.Kind == "Registry")
            {
                using var root = OpenRegistryRoot(program.Registration);
                using var key = root?.OpenSubKey(program.Registration.RegistryPath, writable: true);
                if (key == null || string.IsNullOrWhiteSpace(program.Registration.RegistryValueName))
                {
                    error = "시작 프로그램 레지스트리 항목을 찾지 못했습니다.";
                    return false;
                }

                // Deleting the value is the whole disable step for a registry entry. The Command
                // and RegistryValueKind in the returned entry are the only record left to recreate
                // it. A value that is already missing is not treated as an error.
                key.DeleteValue(program.Registration.RegistryValueName, throwOnMissingValue: false);
                return true;
            }

            if (program.Registration.Kind == "StartupFolder")
            {
                var source = program.Registration.FilePath;
                var target = program.Registration.DisabledFilePath;
                if (!File.Exists(source))
                {
                    error = "시작프로그램 파일을 찾지 못했습니다.";
                    return false;
                }

                // Checking the target first keeps File.Move from throwing on an existing file left
                // by another program with the same file name.
                if (File.Exists(target))
                {
                    error = "같은 이름의 비활성화 파일이 이미 있습니다.";
                    return false;
                }

                // Disabling a folder entry renames it with the disabled suffix; the new name no
                // longer ends in .exe, so the folder scan skips it and it shows up only through
                // the remembered entry, kept while its disabled file exists.
                File.Move(source, target);
                return true;
            }

            error = "지원하지 않는 시작 프로그램 위치입니다.";
            return false;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("시작 프로그램을 끄지 못했습니다.", ex);
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reverses TryDisable using only the stored entry. CreateSubKey recreates the Run or RunOnce
    /// key if it is gone. The value is written back with its recorded kind, so an ExpandString
    /// command keeps its unexpanded %VARIABLES%, since it was read with
    /// DoNotExpandEnvironmentNames.
    /// </summary>
    public bool TryEnable(DisabledStartupProgramEntry disabled, out string error)
    {
        error = "";
        try
        {
            var registration = disabled.Registration;
            if (registration.Kind == "Registry")
            {
                using var root = OpenRegistryRoot(registration);
                using var key = root?.CreateSubKey(registration.RegistryPath, writable: true);
                if (key == null || string.IsNullOrWhiteSpace(registration.RegistryValueName))
                {
                    error = "시작 프로그램 레지스트리 위치를 열지 못했습니다.";
                    return false;
                }

                var kind = (RegistryValueKind)registration.RegistryValueKind;
                key.SetValue(registration.RegistryValueName, disabled.Command, kind);
                return true;
            }

            if (registration.Kind == "StartupFolder")
            {
                // Both paths are checked so the rename never overwrites a file that now sits at
                // the original name. A missing disabled file produces a readable error instead of
                // an exception.
                if (!File.Exists(registration.DisabledFilePath))
                {
                    error = "비활성화된 시작프로그램 파일을 찾지 못했습니다.";
                    return false;
                }

                if (File.Exists(registration.FilePath))
                {
                    error = "복원할 위치에 같은 이름의 파일이 이미 있습니다.";
                    return false;
                }

                File.Move(registration.DisabledFilePath, registration.FilePath);
                return true;
            }

            error = "지원하지 않는 시작 프로그램 위치입니다.";
            return false;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("시작 프로그램을 켜지 못했습니다.", ex);
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports only whether this app's value under the current user's Run key is a non-blank
    /// string. It does not check that the value points at the running executable.
    /// </summary>
    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("Windows 시작 프로그램 상태를 읽지 못했습니다: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Disabling removes the value and treats an absent value as success. Enabling writes the
    /// current process path in quotes, e.g. "C:\Apps\app.exe", so a path containing spaces is read
    /// as one program. It returns false if the process path is unknown or the file is missing.
    /// </summary>
    public bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null) return false;
            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return true;
            }

            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return false;
            key.SetValue(ValueName, $"\"{executable}\"");
            return true;
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Windows 시작 프로그램 설정을 저장하지 못했습니다.", ex);
            return false;
        }
    }

    private static void AddRegistryEntries(RegistryKey root, RegistryHive hive, RegistryView view, string keyPath, string source, ICollection<StartupProgramInfo> programs)
    {
        try
        {
            using var key = root.OpenSubKey(keyPath, writable: false);
            if (key == null) return;

            foreach (var name in key.GetValueNames())
            {
                // Values are read without expanding environment variables, so the stored Command
                // matches the registry text exactly. Non-string values are skipped, and so are
                // commands that do not resolve to an application outside the Windows folder.
                if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw || string.IsNullOrWhiteSpace(raw)) continue;
                if (!IsApplicationExecutableCommand(raw)) continue;
                var valueKind = key.GetValueKind(name);
                // Only value kinds that TryEnable can write back from the Command string are
                // marked toggleable.
                var canToggle = valueKind is RegistryValueKind.String or RegistryValueKind.ExpandString;
                var registration = new StartupProgramRegistration(
                    "Registry",
                    hive.ToString(),
                    (int)view,
                    keyPath,
                    name,
                    "",
                    "",
                    (int)valueKind);
                // The Id joins hive, view, key path and value name, e.g.
                // Registry|CurrentUser|Default|Software\...\Run|Foo. The same value name under Run
                // and RunOnce, or under different views, therefore stays distinct.
                programs.Add(new StartupProgramInfo(
                    RegistryId(hive, view, keyPath, name),
                    name,
                    raw.Trim(),
                    source,
                    true,
                    canToggle,
                    registration));
            }
        }
        catch (Exception ex) { LoggingService.Instance.Warn("시작 프로그램 레지스트리를 읽지 못했습니다: " + ex.Message); }
    }

    private static void AddStartupFolder(string folder, string source, ICollection<StartupProgramInfo> programs)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            // Only .exe files are listed, so shortcuts in the folder and files already renamed
            // with the disabled suffix are not picked up by this scan.
            foreach (var file in Directory.EnumerateFiles(folder, "*.exe"))
            {
                if (!IsApplicationExecutableCommand(file)) continue;
                // The disabled path is the file name plus the suffix, e.g. tool.exe becomes
                // tool.exe.streamboost-disabled in the same folder. The Id is the full path
                // prefixed with Folder|.
                var disabledFile = file + DisabledSuffix;
                var registration = new StartupProgramRegistration("StartupFolder", "", 0, "", "", file, disabledFile, 0);
                programs.Add(new StartupProgramInfo($"Folder|{file}", Path.GetFileNameWithoutExtension(file), file, source, true, true, registration));
            }
        }
        catch (Exception ex) { LoggingService.Instance.Warn("시작프로그램 폴더를 읽지 못했습니다: " + ex.Message); }
    }

    private static RegistryKey? OpenRegistryRoot(StartupProgramRegistration registration)
    {
        // An unrecognized hive name gives null, which both callers report as a key they could not
        // find or open.
        if (!Enum.TryParse<RegistryHive>(registration.RegistryHive, out var hive)) return null;
        return RegistryKey.OpenBaseKey(hive, (RegistryView)registration.RegistryView);
    }

    private static bool IsDisabledFolderFile(StartupProgramRegistration registration)
        => registration.Kind == "StartupFolder" && File.Exists(registration.DisabledFilePath);

    private static string RegistryId(RegistryHive hive, RegistryView view, string keyPath, string valueName)
        => $"Registry|{hive}|{view}|{keyPath}|{valueName}";

    /// <summary>
    /// A command qualifies only if a program path can be parsed from it, the file exists now, and
    /// the file is not under the Windows directory. This drops entries that launch tools from
    /// System32.
    /// </summary>
    private static bool IsApplicationExecutableCommand(string command)
    {
        if (!TryGetExecutablePath(command, out var executable)) return false;
        if (!File.Exists(executable)) return false;

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return !IsPathInside(executable, windows);
    }

    private static bool TryGetExecutablePath(string command, out string executable)
    {
        executable = "";
        if (string.IsNullOrWhiteSpace(command)) return false;

        // Environment variables are expanded first, so a command such as
        // %ProgramFiles%\App\app.exe becomes a real path before matching.
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        // A quoted command must start with a quoted path ending in .exe, e.g. "C:\Tools\x.exe" /s
        // gives C:\Tools\x.exe. An unquoted one must begin with a drive letter or UNC prefix and
        // stops at the first .exe followed by whitespace or the end. So C:\Program
        // Files\App\app.exe --min gives C:\Program Files\App\app.exe, and a bare app.exe is
        // rejected.
        var quoted = Regex.Match(expanded, "^\\s*\"(?<path>[^\"]+\\.exe)\"", RegexOptions.IgnoreCase);
        var unquoted = quoted.Success ? null : Regex.Match(expanded, "^\\s*(?<path>(?:[A-Za-z]:\\\\|\\\\\\\\).+?\\.exe)(?:\\s|$)", RegexOptions.IgnoreCase);
        var rawPath = quoted.Success ? quoted.Groups["path"].Value : unquoted?.Success == true ? unquoted.Groups["path"].Value : "";
        if (string.IsNullOrWhiteSpace(rawPath)) return false;

        try
        {
            // GetFullPath normalizes segments such as .. before the extension is checked.
            // Malformed paths make it throw, and this method then returns false.
            executable = Path.GetFullPath(rawPath);
            return string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    private static bool IsPathInside(string path, string parent)
    {
        if (string.IsNullOrWhiteSpace(parent)) return false;
        var full = Path.GetFullPath(path);
        // Appending a separator to the parent makes the prefix test match whole folders, so
        // C:\Windows does not claim C:\WindowsApps\x.exe. A blank parent matches nothing.
        var root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
