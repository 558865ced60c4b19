namespace ReviewBench;

/// <summary>One thing the uninstall dialog offers, with the way to remove it.</summary>
public sealed record RemovableItem(string Id, string Name, string Detail, bool InstalledByReviewBench,
    Func<CancellationToken, Task> Remove)
{
    public Task RemoveAsync(CancellationToken ct) => Remove(ct);
}
