using ReviewBench.Core;
using Microsoft.Win32;
using System.Text.Json;

namespace ReviewBench;

/// <summary>Finds what Review Bench has installed and removes it on request.</summary>
public static class Uninstaller
{
    private static string RecordPath => Path.Combine(PackageManager.RootDir, "installed.json");

    /// <summary>Record that we installed this ourselves, so the uninstall screen offers it and leaves other apps alone.</summary>
    /// <remarks>The package id is stored by hand: reading it back off the uninstall-registry entry name only worked while the display name was the bare product name.</remarks>
    public static void RecordInstall(string id)
    {
        var ours = ReadRecord();
        if (!ours.Add(id)) return;
        Directory.CreateDirectory(PackageManager.RootDir);
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(ours.Order().ToList()));
    }

    private static HashSet<string> ReadRecord()
    {
        try
        {
            return !File.Exists(RecordPath) ? []
                : JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(RecordPath)) ?? [];
        }
        catch (JsonException) { return []; }
    }

    private static void ForgetInstall(string id)
    {
        var ours = ReadRecord();
        if (!ours.Remove(id)) return;
        // Only while the record's directory still exists: an uninstall that silently recreated it would leave a stray folder behind.
        if (Directory.Exists(PackageManager.RootDir))
            File.WriteAllText(RecordPath, JsonSerializer.Serialize(ours.Order().ToList()));
    }

    public static List<RemovableItem> Discover()
    {
        var ours = ReadRecord();
        var found = new List<RemovableItem>();

        // Removing one of these runs its own uninstaller silently. Matched by display-name prefix rather than
        // rebuilding the product strings, so this stays right when point releases renumber.
        (string id, string prefix)[] skus = [(Utility.Geekbench6, "Geekbench 6"), (Utility.Geekbench7, "Geekbench 7"), (Utility.SevenZip, "7-Zip")];
        foreach (var (id, prefix) in skus)
            foreach (var entry in UninstallEntries().Where(e => e.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                found.Add(new(id, entry.DisplayName, entry.InstallLocation ?? "", ours.Contains(id),
                              Remove: ct => RunUninstallerAsync(id, entry, ct)));

        foreach (var year in new[] { 2024, 2026 })
        {
            var dir = Path.Combine(PackageManager.ToolsDir, $"Cinebench{year}");
            if (!Directory.Exists(dir)) continue;
            var id = $"cinebench{year}";
            found.Add(new(id, $"Cinebench {year}", dir, InstalledByReviewBench: true, Remove: _ =>
            {
                Directory.Delete(dir, recursive: true);
                ForgetInstall(id);
                Log.Info($"Deleted {dir}");
                return Task.CompletedTask;
            }));
        }

        if (Directory.Exists(PackageManager.DownloadsDir) && Directory.EnumerateFileSystemEntries(PackageManager.DownloadsDir).Any())
        {
            var bytes = new DirectoryInfo(PackageManager.DownloadsDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            found.Add(new("downloads", "Downloaded installers", $"{PackageManager.DownloadsDir} ({bytes / 1024.0 / 1024 / 1024:F1} GB)", InstalledByReviewBench: true,
                          Remove: _ => { Directory.Delete(PackageManager.DownloadsDir, recursive: true); Log.Info($"Deleted {PackageManager.DownloadsDir}"); return Task.CompletedTask; }));
        }

        return found;
    }

    /// <summary>Delete the empty <c>Tools</c> directory, and the root directory once nothing but the record is left.</summary>
    public static void CleanUpRoot()
    {
        try
        {
            if (Directory.Exists(PackageManager.ToolsDir) && !Directory.EnumerateFileSystemEntries(PackageManager.ToolsDir).Any())
                Directory.Delete(PackageManager.ToolsDir);

            // The record file that Review Bench writes on install doesn't count once it lists nothing, so the root goes once everything
            // else has been uninstalled; a record still naming an app installed elsewhere keeps it. Installing any of the apps again rewrites both.
            if (Directory.Exists(PackageManager.RootDir) && ReadRecord().Count == 0
                && Directory.EnumerateFileSystemEntries(PackageManager.RootDir).All(p => Path.GetFileName(p) == "installed.json"))
            {
                Directory.Delete(PackageManager.RootDir, recursive: true);
                Log.Info($"Removed {PackageManager.RootDir}");
            }
        }
        catch (IOException ex) { Log.Warn($"Could not tidy {PackageManager.RootDir}: {ex.Message}"); }
    }

    private sealed record UninstallEntry(RegistryView View, string KeyName, string DisplayName, string UninstallString, string? QuietUninstallString, string? InstallLocation);

    private static IEnumerable<UninstallEntry> UninstallEntries()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var root = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (root is null) continue;

            foreach (var keyName in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(keyName);
                if (key?.GetValue("DisplayName") is not string name) continue;
                if (key.GetValue("UninstallString") is not string uninstall) continue;
                yield return new(view, keyName, name, uninstall, key.GetValue("QuietUninstallString") as string, key.GetValue("InstallLocation") as string);
            }
        }
    }

    private static bool EntryExists(UninstallEntry entry)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, entry.View);
        using var key = hklm.OpenSubKey(@$"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{entry.KeyName}");
        return key is not null;
    }

    /// <summary>Run an app's own uninstaller silently and wait until Windows has dropped the registry entry.</summary>
    private static async Task RunUninstallerAsync(string id, UninstallEntry entry, CancellationToken ct)
    {
        var (exe, args) = SplitCommand(entry.QuietUninstallString ?? entry.UninstallString);
        if (entry.QuietUninstallString is null && !args.Contains("/S", StringComparison.Ordinal)) args = $"{args} /S".Trim();

        Log.Info($"Uninstalling {entry.DisplayName}…");
        await ProcessRunner.RunInstallerAsync(exe, args, ct);

        // Some uninstallers spawn the real uninstaller and exit early, so the entry outlives it: wait for it to go.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (EntryExists(entry) && sw.Elapsed < TimeSpan.FromMinutes(3)) await Task.Delay(1000, ct);
        if (EntryExists(entry)) throw new InvalidOperationException($"{entry.DisplayName} is still installed after its uninstaller ran.");
        ForgetInstall(id);
        Log.Info($"Uninstalled {entry.DisplayName}");
    }

    /// <summary>Split an <c>UninstallString</c> into executable and arguments, which are usually packaged as one quoted string.</summary>
    internal static (string Exe, string Args) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            if (close >= 0) return (command[1..close], command[(close + 1)..].Trim());
            return (command.Trim('"'), "");
        }

        var dotExe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (dotExe >= 0) return (command[..(dotExe + 4)], command[(dotExe + 4)..].Trim());
        return (command, "");
    }
}

/// <summary>Which installed items to remove.</summary>
public sealed class UninstallForm : Form
{
    private readonly CheckedListBox _list = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly List<RemovableItem> _items;

    /// <summary>The ticked rows, in list order.</summary>
    public IReadOnlyList<RemovableItem> Selected => [.. _list.CheckedIndices.Cast<int>().Select(i => _items[i])];

    public UninstallForm(List<RemovableItem> items)
    {
        _items = items;
        Text = "Uninstall benchmark tools";
        Size = new Size(640, 400);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;

        var note = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8),
            MaximumSize = new Size(600, 0),
            Text = "Choose what to remove. Items Review Bench installed are ticked; anything that was already on this PC is left unticked. Benchmark results in Documents are kept.",
        };
        foreach (var item in items)
            _list.Items.Add($"{item.Name}   {item.Detail}{(item.InstalledByReviewBench ? "" : "   (not installed by Review Bench)")}", item.InstalledByReviewBench);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8),
        };
        var okButton = new Button { Text = "Remove selected", AutoSize = true, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { okButton, cancelButton });
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(note);
    }
}
