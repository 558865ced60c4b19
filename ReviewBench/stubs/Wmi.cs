// Stands in for WMI (System.Management), whose Mono version throws NotImplementedException.
// On Windows the real System.Management is used. Queries of the form "SELECT a, b FROM Class" or
// "SELECT * FROM Class" are answered from the machine file (MachineFile.cs), read afresh each Get().
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ReviewBench;

namespace System.Management;

public class ManagementException(string message) : Exception(message);

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    /// <summary>The scope (root\cimv2, root\wmi) is not looked at: the file is keyed by class.</summary>
    public ManagementObjectSearcher(string scope, string query) => _query = query;

    public ManagementObjectCollection Get()
    {
        var m = Regex.Match(_query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new ManagementException("Invalid query");
        var className = m.Groups[2].Value;
        var columns = m.Groups[1].Value.Trim() == "*"
            ? null
            : m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();

        var instances = MachineFile.Instances(MachineFile.Load(), className)
            ?? throw new ManagementException("Invalid class ");
        var result = new List<ManagementBaseObject>();
        foreach (var instance in instances)
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in instance!.AsObject())
                if (columns is null || columns.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    values[p.Key] = MachineFile.AsCim(p.Key, p.Value);
            result.Add(new ManagementObject(className, values));
        }
        return new(result);
    }

    public void Dispose() { }
}

/// <summary>The instances one Get() found; disposable, as WMI's own collection is.</summary>
public sealed class ManagementObjectCollection(List<ManagementBaseObject> items) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class ManagementBaseObject(string className, Dictionary<string, object?> values) : IDisposable
{
    internal string ClassName { get; } = className;

    /// <summary>The property's value, or null when the instance does not have it.</summary>
    public object? this[string name] => values.TryGetValue(name, out var v) ? v : null;

    public void Dispose() { }
}

public class ManagementObject(string className, Dictionary<string, object?> values)
    : ManagementBaseObject(className, values)
{
    /// <summary>Only WmiMonitorBrightnessMethods.WmiSetBrightness(timeout, brightness) exists here:
    /// it writes the level into every WmiMonitorBrightness instance of the machine file.</summary>
    public object? InvokeMethod(string methodName, object[] args)
    {
        if (ClassName != "WmiMonitorBrightnessMethods" || methodName != "WmiSetBrightness")
            throw new ManagementException("Invalid method ");
        var machine = MachineFile.Load();
        foreach (var monitor in MachineFile.Instances(machine, "WmiMonitorBrightness") ?? [])
            monitor!["CurrentBrightness"] = Convert.ToByte(args[1]);
        MachineFile.Save(machine);
        return null;
    }
}
