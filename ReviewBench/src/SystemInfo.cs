/*
 * Builds a label-to-text description of the machine, mostly from WMI queries run through Query,
 * plus registry values and the Windows Forms power status. Query logs WMI failures and swallows
 * them, so any label may be missing and callers must not expect a fixed set of keys.
 */
using System.Management;
using Microsoft.Win32;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>What we know about the machine.</summary>
public static class SystemInfo
{
    public static Dictionary<string, string> Collect()
    {
        var info = new Dictionary<string, string>();

        Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", o =>
        {
            info["Manufacturer"] = S(o["Manufacturer"]);
            info["Model"] = S(o["Model"]);
            // Total bytes become binary gigabytes with one decimal, e.g. 17179869184 gives 16.0
            // GB; the label is skipped if the value is not a ulong.
            if (o["TotalPhysicalMemory"] is ulong bytes)
                info["Memory"] = $"{bytes / 1024.0 / 1024 / 1024:F1} GB";
        });

        Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", o =>
        {
            info["CPU"] = S(o["Name"]).Trim();
            info["Cores / threads"] = $"{o["NumberOfCores"]} / {o["NumberOfLogicalProcessors"]}";
        });

        var gpus = new List<string>();
        Query("SELECT Name, DriverVersion FROM Win32_VideoController", o => gpus.Add($"{S(o["Name"])} (driver {S(o["DriverVersion"])})"));
        if (gpus.Count > 0) info["GPU"] = string.Join("; ", gpus);

        Query("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", o => info["BIOS"] = S(o["SMBIOSBIOSVersion"]));

        Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem", o =>
        {
            var dv = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "DisplayVersion", null) as string;
            var ubr = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null);
            // The update build number from the registry is appended to the WMI build, e.g. build
            // 12345 with UBR 678 gives build 12345.678.
            info["OS"] = $"{S(o["Caption"])} {dv} (build {S(o["BuildNumber"])}.{ubr})".Trim();
        });

        info["Architecture"] = PackageManager.Arch;

        var power = SystemInformation.PowerStatus;
        // Any line status other than Online, Unknown included, is reported as Battery;
        // BatteryLifePercent is a 0–1 fraction, so 0.87 shows as 87%.
        info["Power source"] = power.PowerLineStatus == PowerLineStatus.Online ? "AC" : "Battery";
        if (power.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery)
            info["Battery charge"] = $"{power.BatteryLifePercent * 100:F0}%";

        return info;
    }

    /// <summary>"Manufacturer | Model" flattened into one friendly name.</summary>
    public static string FriendlyModel(Dictionary<string, string> info)
    {
        var maker = info.GetValueOrDefault("Manufacturer", "");
        var model = info.GetValueOrDefault("Model", "PC");
        // The maker is prefixed only when the model does not already start with it, ignoring case:
        // maker Acme with model Book 14 gives Acme Book 14, while ACME Book 14 stays as it is; a
        // missing model falls back to PC.
        return model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) || maker.Length == 0
            ? model : $"{maker} {model}";
    }

    internal static void Query(string wql, Action<ManagementBaseObject> each, string scope = @"root\cimv2")
    {
        try
        {
            // Each result object is disposed after its callback, and the collection after the
            // last. The listed exception types are logged and swallowed whether they come from the
            // query or from the callback, so a failed query just contributes nothing.
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            foreach (var obj in results)
                using (obj) each(obj);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            Log.Warn($"WMI query failed ({wql}): {ex.Message}");
        }
    }

    private static string S(object? o) => o?.ToString() ?? "";
}
