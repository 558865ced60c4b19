// Stands in for System.Windows.Forms.SystemInformation.PowerStatus, which Mono throws on under X11.
// On Windows the real one is used. Derived from the BatteryStatus / BatteryFullChargedCapacity
// instances of the machine file (MachineFile.cs), so one edit there changes what both this and the
// WMI battery readings report. Callers in namespace ReviewBench pick this class up before the
// System.Windows.Forms one.
namespace ReviewBench;

public static class SystemInformation
{
    public static PowerStatus PowerStatus => PowerStatus.Read();
}

public sealed class PowerStatus
{
    public BatteryChargeStatus BatteryChargeStatus { get; private set; }

    /// <summary>0–1 fraction, like the real one.</summary>
    public float BatteryLifePercent { get; private set; }

    public PowerLineStatus PowerLineStatus { get; private set; }

    internal static PowerStatus Read()
    {
        var machine = MachineFile.Load();
        var batteries = MachineFile.Instances(machine, "BatteryStatus") ?? [];
        if (batteries.Count == 0)
            return new PowerStatus
            {
                BatteryChargeStatus = BatteryChargeStatus.NoSystemBattery,
                BatteryLifePercent = 1f,
                PowerLineStatus = PowerLineStatus.Online,
            };

        var online = batteries.Any(b => MachineFile.Value(b, "PowerOnline") is true);
        double remaining = batteries.Sum(b => MachineFile.Value(b, "RemainingCapacity") as uint? ?? 0);
        double full = (MachineFile.Instances(machine, "BatteryFullChargedCapacity") ?? [])
            .Sum(b => MachineFile.Value(b, "FullChargedCapacity") as uint? ?? 0);
        var fraction = full > 0 ? (float)Math.Clamp(remaining / full, 0, 1) : 0f;

        // Windows' flags: High above 66%, Low below 33%, Critical below 5%, Charging on AC when not full.
        var status = fraction > 0.66f ? BatteryChargeStatus.High
            : fraction < 0.33f ? BatteryChargeStatus.Low : 0;
        if (fraction < 0.05f) status |= BatteryChargeStatus.Critical;
        if (online && fraction < 1f) status |= BatteryChargeStatus.Charging;

        return new PowerStatus
        {
            BatteryChargeStatus = status,
            BatteryLifePercent = fraction,
            PowerLineStatus = online ? PowerLineStatus.Online : PowerLineStatus.Offline,
        };
    }
}
