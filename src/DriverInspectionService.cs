/*
 * Runs one hidden PowerShell script that lists signed drivers in the DISPLAY, MEDIA, NET and
 * SYSTEM device classes, attaches each device's Plug and Play status and problem code, and asks
 * the Windows Update agent for driver updates that are not installed, all returned as one compact
 * JSON object. GetAsync parses that JSON and turns each driver row into a DriverStatusInfo through
 * Create, which flags an available update when any update entry matches the device and picks a
 * download page. The list is then ordered so that devices that are not working and devices with
 * updates come first. Any failure other than cancellation is logged and yields an empty list.
 */
namespace StreamBoost;
using System.Text.Json;

/// <summary>
/// 스트리밍에 필요한 그래픽·오디오·네트워크·칩셋 계열 장치의 정상 상태와
/// Windows Update의 설치 가능한 드라이버 업데이트 존재 여부를 확인합니다.
/// </summary>
public sealed class DriverInspectionService
{
    /// <summary>
    /// Fallback page that OfficialPage returns when neither the manufacturer nor the device name
    /// contains any of its keywords.
    /// </summary>
    private const string WindowsUpdateUrl = "https://support.microsoft.com/windows/update-windows";

    public async Task<IReadOnlyList<DriverStatusInfo>> GetAsync(CancellationToken token)
    {
        // The script first builds a lookup of PnP entities keyed by device ID, so each driver can
        // take that entity's Status and ConfigManagerErrorCode; a driver with no matching entity
        // is reported as OK with problem 0. Only rows that have a device name are kept, sorted by
        // class and name and capped at 40. The update search has its own try/catch, so a failing
        // COM session leaves Updates as an empty array instead of losing the driver list.
        const string script =
            "[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);" +
            "$pnp=@{}; Get-CimInstance Win32_PnPEntity -ErrorAction SilentlyContinue | ForEach-Object {$pnp[$_.PNPDeviceID]=@{Status=$_.Status;Problem=[int]$_.ConfigManagerErrorCode}};" +
            "$d=@(Get-CimInstance Win32_PnPSignedDriver -ErrorAction SilentlyContinue | Where-Object {$_.DeviceName -and $_.DeviceClass -in @('DISPLAY','MEDIA','NET','SYSTEM')} | ForEach-Object {$p=$pnp[$_.DeviceID]; [pscustomobject]@{Name=$_.DeviceName;Manufacturer=$_.Manufacturer;Version=$_.DriverVersion;Date=if($_.DriverDate){$_.DriverDate.ToString('yyyy-MM-dd')}else{''};Class=$_.DeviceClass;Status=if($p){$p.Status}else{'OK'};Problem=if($p){$p.Problem}else{0}}} | Sort-Object Class,Name | Select-Object -First 40);" +
            "$u=@(); try {$s=New-Object -ComObject Microsoft.Update.Session; $u=@($s.CreateUpdateSearcher().Search('IsInstalled=0 and Type=''Driver''').Updates | ForEach-Object {[pscustomobject]@{Title=$_.Title;Model=$_.DriverModel;Manufacturer=$_.DriverManufacturer}})} catch {};" +
            "[pscustomobject]@{Drivers=$d;Updates=$u} | ConvertTo-Json -Compress -Depth 5";

        try
        {
            // The script gets 35 seconds, and the token is passed through so that cancellation is
            // rethrown below rather than logged.
            var result = await HiddenProcessRunner.RunAsync("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"", TimeSpan.FromSeconds(35), token);
            // A nonzero exit code or blank output counts as nothing found rather than as an error.
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput)) return Array.Empty<DriverStatusInfo>();
            using var document = JsonDocument.Parse(result.StandardOutput.Trim());
            var root = document.RootElement;
            // Updates are read once here, then scanned again for every driver in Create.
            var updates = ReadItems(root, "Updates");
            // Sort order: devices that are not working come first (sorting !IsWorking descending
            // puts true before false), then devices with an update, then the category label, then
            // the name ignoring case.
            return ReadItems(root, "Drivers")
                .Select(item => Create(item, updates))
                .OrderByDescending(x => !x.IsWorking)
                .ThenByDescending(x => x.UpdateAvailable)
                .ThenBy(x => x.Category)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            // Parse errors and runner errors end up here, and the caller sees the same empty list
            // it gets from a failed script.
            LoggingService.Instance.Warn("드라이버 점검 실패: " + exception.Message);
            return Array.Empty<DriverStatusInfo>();
        }
    }

    /// <summary>
    /// Fills a placeholder for every missing string field; problem becomes 0 when Problem is
    /// absent.
    /// </summary>
    private static DriverStatusInfo Create(JsonElement item, IReadOnlyList<JsonElement> updates)
    {
        string name = Text(item, "Name", "알 수 없는 장치");
        string manufacturer = Text(item, "Manufacturer", "제조사 정보 없음");
        string version = Text(item, "Version", "버전 정보 없음");
        // The script already writes dates as yyyy-MM-dd, or as an empty string when DriverDate is
        // missing; FormatDate turns that empty string into the no-date placeholder.
        string date = FormatDate(Text(item, "Date", ""));
        string status = Text(item, "Status", "Unknown");
        string category = Category(Text(item, "Class", ""));
        int problem = Number(item, "Problem");
        // Every update is tested against every driver, so the work grows as drivers times updates,
        // with at most 40 drivers.
        bool available = updates.Any(x => MatchesUpdate(x, name, manufacturer));
        var page = OfficialPage(manufacturer, name);
        return new(category, name, manufacturer, version, date, status, problem, available, page.Url, page.Label);
    }

    /// <summary>
    /// Matches when the update title or model and the device name contain one another. It also
    /// matches when the manufacturer equals the update's vendor (ignoring case) and that
    /// manufacturer also appears in the title or model. Example: the name "Audio Device" matches
    /// the title "X Audio Device Driver" because the title contains the name.
    /// </summary>
    private static bool MatchesUpdate(JsonElement update, string name, string manufacturer)
    {
        string title = Text(update, "Title", "");
        string model = Text(update, "Model", "");
        string vendor = Text(update, "Manufacturer", "");
        return ContainsEither(title, name) || ContainsEither(model, name) || (!string.IsNullOrWhiteSpace(manufacturer) && manufacturer.Equals(vendor, StringComparison.OrdinalIgnoreCase) && (ContainsEither(title, manufacturer) || ContainsEither(model, manufacturer)));
    }

    /// <summary>
    /// Containment is checked in both directions, so the shorter string may sit on either side.
    /// Blank strings never match; without that check, any string would "contain" an empty title.
    /// </summary>
    private static bool ContainsEither(string left, string right) => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && (left.Contains(right, StringComparison.OrdinalIgnoreCase) || right.Contains(left, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Joins manufacturer and name with a space and tests the keywords in a fixed order,
    /// case-insensitively, as substrings; the first hit wins, so the order decides which page is
    /// chosen when several keywords appear.
    /// </summary>
    private static (string Url, string Label) OfficialPage(string manufacturer, string name)
    {
        string combined = manufacturer + " " + name;
        if (combined.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return ("https://www.nvidia.com/en-us/drivers/", "NVIDIA 공식 드라이버");
        if (combined.Contains("AMD", StringComparison.OrdinalIgnoreCase) || combined.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)) return ("https://www.amd.com/en/support/download/drivers.html", "AMD 공식 드라이버");
        if (combined.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return ("https://www.intel.com/content/www/us/en/support/detect.html", "Intel 공식 업데이트");
        if (combined.Contains("Realtek", StringComparison.OrdinalIgnoreCase)) return ("https://www.realtek.com/en/downloads", "Realtek 공식 다운로드");
        if (combined.Contains("ASUSTeK", StringComparison.OrdinalIgnoreCase) || combined.Contains("ASUS", StringComparison.OrdinalIgnoreCase)) return ("https://www.asus.com/support/download-center/", "ASUS 공식 지원");
        if (combined.Contains("Micro-Star", StringComparison.OrdinalIgnoreCase) || combined.Contains("MSI", StringComparison.OrdinalIgnoreCase)) return ("https://www.msi.com/support/download", "MSI 공식 지원");
        if (combined.Contains("Gigabyte", StringComparison.OrdinalIgnoreCase)) return ("https://www.gigabyte.com/Support", "GIGABYTE 공식 지원");
        if (combined.Contains("ASRock", StringComparison.OrdinalIgnoreCase)) return ("https://www.asrock.com/support/", "ASRock 공식 지원");
        return (WindowsUpdateUrl, "Microsoft Windows Update");
    }

    /// <summary>
    /// Maps the PnP class to a label, ignoring case. Because the script keeps only four classes,
    /// the default label shows up only when Class is missing or unexpected.
    /// </summary>
    private static string Category(string value) => value.ToUpperInvariant() switch
    {
        "DISPLAY" => "그래픽", "MEDIA" => "오디오", "NET" => "네트워크", "SYSTEM" => "시스템/칩셋", _ => "기타"
    };

    /// <summary>
    /// Turns a missing or null property, a single object, or an array into a list, so callers can
    /// enumerate it without checking its shape; any other value kind gives an empty list.
    /// </summary>
    private static IReadOnlyList<JsonElement> ReadItems(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return Array.Empty<JsonElement>();
        if (value.ValueKind == JsonValueKind.Array) return value.EnumerateArray().ToArray();
        return value.ValueKind == JsonValueKind.Object ? new[] { value } : Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Returns the fallback unless the property exists and is a JSON string; an empty string is
    /// returned as it is.
    /// </summary>
    private static string Text(JsonElement item, string property, string fallback)
        => item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// A missing property, or a number that does not fit an Int32, gives 0.
    /// </summary>
    private static int Number(JsonElement item, string property)
        => item.TryGetProperty(property, out var value) && value.TryGetInt32(out int result) ? result : 0;

    /// <summary>
    /// Parses with the current culture and reformats as yyyy-MM-dd; empty or unparseable input
    /// gives the no-date placeholder.
    /// </summary>
    private static string FormatDate(string raw)
        => DateTime.TryParse(raw, out var date) ? date.ToString("yyyy-MM-dd") : "날짜 정보 없음";
}
