using System.Security.Cryptography;

namespace ReviewBench.Core;

public static class Hashing
{
    /// <summary>SHA-256 of a file as lower-case hex.</summary>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        var buffer = new byte[1 << 16];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            sha.TransformBlock(buffer, 0, read, null, 0);
        sha.TransformFinalBlock(buffer, 0, 0);
        return string.Concat(sha.Hash!.Select(b => b.ToString("x2")));
    }

    /// <summary>Case does not matter; an empty published hash never matches.</summary>
    public static bool Matches(string actual, string? published) =>
        !string.IsNullOrWhiteSpace(published) && string.Equals(actual.Trim(), published!.Trim(), StringComparison.OrdinalIgnoreCase);
}
