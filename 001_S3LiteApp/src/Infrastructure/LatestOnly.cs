namespace S3Lite.App.Infrastructure;

/// <summary>
/// "Latest request wins" gate for preview/extract flows. Each call to <see cref="Begin"/> hands out a
/// ticket; by the time an awaited result returns, <see cref="IsCurrent"/> is false if a newer request
/// started in the meantime — so a slow stale preview can never overwrite the newest one.
/// </summary>
public sealed class LatestOnly
{
    private int _latest;

    /// <summary>
    /// Tickets start at 1, so a ticket of 0 is never current.
    /// </summary>
    public int Begin() => Interlocked.Increment(ref _latest);

    /// <summary>
    /// Only an exact match counts.
    /// </summary>
    public bool IsCurrent(int ticket) => Volatile.Read(ref _latest) == ticket;
}
