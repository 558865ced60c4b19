/*
 * Reads and sets screen brightness through the root\wmi monitor brightness classes; the read goes
 * through SystemInfo.Query.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace ReviewBench;

/// <summary>Screen brightness via the WMI video-display brightness classes.</summary>
public static class Display
{
    public static int? GetBrightness()
    {
        int? value = null;
        SystemInfo.Query(
            "SELECT CurrentBrightness FROM WmiMonitorBrightness",
            o => value ??= Convert.ToInt32(o["CurrentBrightness"]),
            @"root\wmi");
        return value;
    }

    public static bool SetBrightness(int percent)
    {
        var ok = false;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM WmiMonitorBrightnessMethods");
            using var monitors = searcher.Get();
            foreach (ManagementObject monitor in monitors)
                using (monitor)
                {
                    // WmiSetBrightness takes a timeout and a brightness byte. The result is true
                    // if at least one monitor accepted the call, even when a later one throws.
                    monitor.InvokeMethod("WmiSetBrightness", [1u, (byte)Math.Clamp(percent, 0, 100)]);
                    ok = true;
                }
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
            Log.Warn($"Could not set brightness: {ex.Message}");
        }
        return ok;
    }
}
