// Stand-in support: the machine file that the WMI and power-status stand-ins (Wmi.cs,
// PowerStatus.cs) answer from. On Windows the real framework parts are used and this is not built.
// The file is a JSON object: WMI class name -> array of instances -> property name -> value.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ReviewBench;

internal static class MachineFile
{
    /// <summary>REVIEWBENCH_MACHINE if set, else machine.json beside the exe.</summary>
    public static string FilePath =>
        Environment.GetEnvironmentVariable("REVIEWBENCH_MACHINE") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "machine.json");

    /// <summary>Reads the file afresh, so edits take effect at the next query.</summary>
    public static JsonObject Load() => JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();

    public static void Save(JsonObject machine) =>
        File.WriteAllText(FilePath, machine.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>The instances of a class, or null when the file has no such class.</summary>
    public static JsonArray? Instances(JsonObject machine, string className) =>
        machine.TryGetPropertyValue(className, out var list) ? list!.AsArray() : null;

    /// <summary>The CIM types the real WMI schema gives the properties the program reads;
    /// any other property is a string.</summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TotalPhysicalMemory"] = "uint64",
        ["NumberOfCores"] = "uint32",
        ["NumberOfLogicalProcessors"] = "uint32",
        ["RemainingCapacity"] = "uint32",
        ["FullChargedCapacity"] = "uint32",
        ["DischargeRate"] = "sint32",
        ["PowerOnline"] = "boolean",
        ["Charging"] = "boolean",
        ["Discharging"] = "boolean",
        ["CurrentBrightness"] = "uint8",
    };

    public static object? AsCim(string name, JsonNode? value)
    {
        if (value is null) return null;
        return Types.GetValueOrDefault(name, "string") switch
        {
            "uint64" => value.GetValue<ulong>(),
            "uint32" => value.GetValue<uint>(),
            "sint32" => value.GetValue<int>(),
            "uint8" => value.GetValue<byte>(),
            "boolean" => value.GetValue<bool>(),
            _ => value is JsonValue v && v.TryGetValue<string>(out var s) ? s : value.ToJsonString(),
        };
    }

    /// <summary>A property of one instance, as the CIM type; null when absent.</summary>
    public static object? Value(JsonNode? instance, string name) => AsCim(name, instance?[name]);
}
