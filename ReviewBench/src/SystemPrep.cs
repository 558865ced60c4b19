/*
 * Quiets the machine for a measurement and puts it back afterwards: the Windows power mode
 * overlay, the battery saver threshold, the brightness, background services and apps, and a power
 * request that keeps the system and the display awake. Each change is recorded in a PrepState file
 * under AppSettings.DataDir before it is made, so RestoreLeftovers can undo a run that died. A step
 * that Windows refuses or that this system lacks is logged as a warning and the rest goes on.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>Prepares the system for a run and restores what it changed.</summary>
public sealed class SystemPrep : IDisposable
{
    /// <summary>The tabs' power mode names and the overlay schemes they stand for; "Unchanged" is absent.</summary>
    private static readonly Dictionary<string, Guid> Overlays = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BestPerformance"] = new("ded574b5-45a0-4f42-8737-46345c09c238"),
        ["Balanced"] = Guid.Empty,
        ["BestEfficiency"] = new("961cc777-2547-4f9d-8174-7d86181b8a7a"),
    };

    private const int PowerRequestDisplayRequired = 0, PowerRequestSystemRequired = 1;

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetEffectiveOverlayScheme(out Guid overlay);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveOverlayScheme(Guid overlay);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;           // 1 = POWER_REQUEST_CONTEXT_SIMPLE_STRING
        public string Reason;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint request, int type);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Where the record of changes lives until Restore or RestoreLeftovers puts them back.</summary>
    private static string StatePath => Path.Combine(AppSettings.DataDir, "prep-state.json");

    private readonly PrepState _state = new();
    private Guid? _overlay;                   // the mode Apply set, for Reassert
    private List<string> _services = [], _apps = [];
    private nint _request;

    /// <summary>
    /// Sets the power mode, stops the named running services, closes the named apps and, when
    /// asked, keeps the system and the display awake until Restore or Dispose.
    /// </summary>
    public void Apply(bool stopServices, IEnumerable<string> services, bool closeApps, IEnumerable<string> apps,
        string powerMode, bool suspendOtherSleepTimeouts)
    {
        _services = stopServices ? [.. services] : [];
        _apps = closeApps ? [.. apps] : [];
        _overlay = Overlays.TryGetValue(powerMode, out var overlay) ? overlay : null;
        if (suspendOtherSleepTimeouts) StayAwake();
        Reassert();
    }

    /// <summary>Applies the power mode again and stops or closes whatever came back.</summary>
    public void Reassert()
    {
        if (_overlay is { } overlay) SetOverlay(overlay);
        foreach (var name in _services) StopService(name);
        foreach (var name in _apps) CloseApp(name);
    }

    /// <summary>Sets the energy saver's battery threshold to 0 for the test, so battery saver never kicks in.</summary>
    public void DisableBatterySaverThreshold()
    {
        if (_state.PreviousBatterySaverThreshold is null)
        {
            var now = ReadBatterySaverThreshold();
            if (now is null) return;
            _state.PreviousBatterySaverThreshold = now;
            Save();
        }
        if (SetBatterySaverThreshold(0)) Log.Info("Battery saver threshold set to 0%");
    }

    /// <summary>Records the brightness before the caller changes it; null (unreadable) records nothing.</summary>
    public void RememberBrightness(int? percent)
    {
        if (percent is null || _state.PreviousBrightness is not null) return;
        _state.PreviousBrightness = percent;
        Save();
    }

    /// <summary>Puts back everything Apply and the other calls changed, then deletes the state file.</summary>
    public void Restore()
    {
        ReleaseRequest();
        Restore(_state);
        File.Delete(StatePath);
    }

    /// <summary>At start: puts back what a run that died left changed, if it left a state file.</summary>
    public static void RestoreLeftovers()
    {
        if (!File.Exists(StatePath)) return;
        try
        {
            var state = JsonSerializer.Deserialize<PrepState>(File.ReadAllText(StatePath), Manifest.JsonOptions);
            Log.Info("Putting back system settings left changed by a run that did not finish");
            if (state is not null) Restore(state);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Log.Warn($"Could not read {StatePath}: {ex.Message}");
        }
        File.Delete(StatePath);
    }

    /// <summary>
    /// Samples the total CPU load each second and returns once it has stayed below the threshold
    /// for settleSeconds in a row; past timeoutSeconds it logs a warning and returns anyway.
    /// </summary>
    public static async Task WaitForIdleAsync(int thresholdPercent, int settleSeconds, int timeoutSeconds,
        Action<string> status, CancellationToken ct)
    {
        using var cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        cpu.NextValue();   // the first sample only sets the baseline
        var clock = Stopwatch.StartNew();
        for (var quiet = 0; quiet < settleSeconds;)
        {
            if (clock.Elapsed.TotalSeconds >= timeoutSeconds)
            {
                Log.Warn($"CPU load did not stay below {thresholdPercent}% for {settleSeconds} s within {timeoutSeconds} s; going on");
                return;
            }
            await Task.Delay(1000, ct);
            var load = cpu.NextValue();
            quiet = load < thresholdPercent ? quiet + 1 : 0;
            status($"Waiting for the system to idle: CPU {load:F0}%, below {thresholdPercent}% for {quiet} of {settleSeconds} s");
        }
        status("System is idle.");
    }

    /// <summary>Releases the power request; it does not restore anything.</summary>
    public void Dispose() => ReleaseRequest();

    private void Save()
    {
        Directory.CreateDirectory(AppSettings.DataDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(_state, Manifest.JsonOptions));
    }

    private static void Restore(PrepState state)
    {
        if (state.PreviousOverlay is { } overlay)
        {
            // Windows keeps one power mode for AC and one for battery and sets the current one.
            if (state.OverlayWasOnAc == OnAc()) RestoreOverlay(overlay);
            else Log.Warn($"The power mode was changed on {(state.OverlayWasOnAc == true ? "AC" : "battery")} power; " +
                          $"set it back to {NameOf(overlay)} there by hand");
        }
        if (state.PreviousBatterySaverThreshold is { } threshold && SetBatterySaverThreshold(threshold))
            Log.Info($"Battery saver threshold put back to {threshold}%");
        if (state.PreviousBrightness is { } brightness && Display.SetBrightness(brightness))
            Log.Info($"Brightness put back to {brightness}%");
        foreach (var name in state.StoppedServices)
        {
            try
            {
                using var service = new ServiceController(name);
                service.Start();
                Log.Info($"Started service {name} again");
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotImplementedException)
            {
                Log.Warn($"Could not start service {name} again: {ex.Message}");
            }
        }
    }

    private void SetOverlay(Guid overlay)
    {
        try
        {
            if (_state.PreviousOverlay is null)
            {
                var result = PowerGetEffectiveOverlayScheme(out var previous);
                if (result != 0) { Log.Warn($"Could not read the power mode (error {result})"); return; }
                _state.PreviousOverlay = previous;
                _state.OverlayWasOnAc = OnAc();
                Save();
            }
            var set = PowerSetActiveOverlayScheme(overlay);
            if (set != 0) Log.Warn($"Could not set the power mode to {NameOf(overlay)} (error {set})");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn($"Power mode left alone: {ex.Message}");
        }
    }

    private static void RestoreOverlay(Guid overlay)
    {
        try
        {
            var result = PowerSetActiveOverlayScheme(overlay);
            if (result == 0) Log.Info($"Power mode put back to {NameOf(overlay)}");
            else Log.Warn($"Could not put the power mode back to {NameOf(overlay)} (error {result})");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn($"Power mode not put back: {ex.Message}");
        }
    }

    private static string NameOf(Guid overlay) =>
        Overlays.FirstOrDefault(o => o.Value == overlay).Key ?? overlay.ToString();

    private static bool OnAc() => SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;

    private void StopService(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status != ServiceControllerStatus.Running) return;
            if (!_state.StoppedServices.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                _state.StoppedServices.Add(name);
                Save();
            }
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            Log.Info($"Stopped service {name}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotImplementedException
                                       or System.ServiceProcess.TimeoutException)
        {
            Log.Warn($"Could not stop service {name}: {ex.Message}");
        }
    }

    private static void CloseApp(string name)
    {
        foreach (var process in Process.GetProcessesByName(name))
            using (process)
            {
                try
                {
                    // A polite close first; whatever has not exited a few seconds later is killed.
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                    Log.Info($"Closed {name} (process {process.Id})");
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    Log.Warn($"Could not close {name}: {ex.Message}");
                }
            }
    }

    private void StayAwake()
    {
        if (_request != 0) return;
        try
        {
            var reason = new ReasonContext { Version = 0, Flags = 1, Reason = "Review Bench is measuring" };
            var request = PowerCreateRequest(ref reason);
            if (request == -1) { Log.Warn($"Could not keep the system awake (error {Marshal.GetLastWin32Error()})"); return; }
            _request = request;
            if (!PowerSetRequest(request, PowerRequestSystemRequired) || !PowerSetRequest(request, PowerRequestDisplayRequired))
                Log.Warn($"Could not keep the system awake (error {Marshal.GetLastWin32Error()})");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn($"Sleep timeouts left alone: {ex.Message}");
        }
    }

    private void ReleaseRequest()
    {
        if (_request == 0) return;
        PowerClearRequest(_request, PowerRequestSystemRequired);
        PowerClearRequest(_request, PowerRequestDisplayRequired);
        CloseHandle(_request);
        _request = 0;
    }

    private static int? ReadBatterySaverThreshold()
    {
        // The DC index is the last hex value in the output, whatever the display language.
        var output = PowerCfg("/query SCHEME_CURRENT SUB_ENERGYSAVER ESBATTTHRESHOLD");
        var values = output is null ? null : Regex.Matches(output, @"0x([0-9a-fA-F]+)");
        if (values is { Count: > 0 }) return Convert.ToInt32(values[values.Count - 1].Groups[1].Value, 16);
        if (output is not null) Log.Warn("Could not read the battery saver threshold");
        return null;
    }

    private static bool SetBatterySaverThreshold(int percent) =>
        PowerCfg($"/setdcvalueindex SCHEME_CURRENT SUB_ENERGYSAVER ESBATTTHRESHOLD {percent}") is not null
        && PowerCfg("/setactive SCHEME_CURRENT") is not null;

    /// <summary>Runs powercfg and returns what it printed, or null (with a warning) if it failed.</summary>
    private static string? PowerCfg(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powercfg", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode == 0) return output;
            Log.Warn($"powercfg {arguments} failed: {output.Trim()}");
        }
        catch (Win32Exception ex)
        {
            Log.Warn($"powercfg {arguments} could not run: {ex.Message}");
        }
        return null;
    }
}
