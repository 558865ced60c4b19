/*
 * Combines WMI battery classes from root\wmi with the Windows Forms power status into one
 * BatteryReading. Readings from every battery are summed, so a machine with two packs reports
 * their total.
 */
using System.Management;
using System.Windows.Forms;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>
/// What the battery gives us: the standard power-status for "how full", plus the
/// Wh remaining / full-charge / discharge rate from the ACPI WMI classes.
/// </summary>
public sealed record BatteryReading(
    double Percent, double? RemainingWh, double? FullChargeWh, double? DischargeWatts, bool OnAc);

public static class BatteryReader
{
    public static bool HasBattery => SystemInformation.PowerStatus.BatteryChargeStatus
        != BatteryChargeStatus.NoSystemBattery;

    public static BatteryReading? Read()
    {
        double remaining = 0, full = 0, rate = 0;
        bool haveRemaining = false, haveFull = false;
        bool? online = null;

        // Capacities arrive in mWh and rates in mW; only positive discharge rates are added, so a
        // charging or idle pack contributes no rate.
        SystemInfo.Query("SELECT RemainingCapacity, DischargeRate, PowerOnline FROM BatteryStatus", o =>
        {
            if (o["RemainingCapacity"] is uint r) { remaining += r; haveRemaining = true; }
            if (o["DischargeRate"] is int d && d > 0) rate += d;     // mW, negative while charging
            // AC counts as online if any battery reports it.
            if (o["PowerOnline"] is bool p) online = (online ?? false) || p;
        }, @"root\wmi");

        SystemInfo.Query("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", o =>
        {
            if (o["FullChargedCapacity"] is uint f) { full += f; haveFull = true; }
        }, @"root\wmi");

        var ps = SystemInformation.PowerStatus;
        // Prefer the pack-level capacity reading over Windows' rounded percentage.
        double percent = Math.Clamp(
            haveRemaining && haveFull && full > 0
                ? 100.0 * remaining / full
                : ps.BatteryLifePercent * 100.0,
            0, 100);
        // Dividing by 1000 turns mWh and mW into Wh and W; if no battery reported PowerOnline, the
        // power line status decides.
        return new BatteryReading(
            percent,
            haveRemaining ? remaining / 1000.0 : null,
            haveFull ? full / 1000.0 : null,
            rate > 0 ? rate / 1000.0 : null,
            online ?? ps.PowerLineStatus == PowerLineStatus.Online);
    }
}
