/*
 * Each nullable property stays null until a prior value is recorded, and StoppedServices starts as
 * an empty list.
 */
namespace ReviewBench;

/// <summary>What we changed and must put back.</summary>
public sealed class PrepState
{
    public Guid? PreviousOverlay { get; set; }
    public bool? OverlayWasOnAc { get; set; }
    public int? PreviousBatterySaverThreshold { get; set; }
    public int? PreviousBrightness { get; set; }
    public List<string> StoppedServices { get; set; } = [];
}
