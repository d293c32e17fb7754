/*
 * Holds a probe result built only through Ok or Fail, so Error is null when reachable and set when
 * not.
 */
namespace S3Lite.Core.Services;

/// <summary><see cref="AccountProbe"/> 的结果：可达，或不可达及原因。</summary>
public sealed class ProbeOutcome
{
    public bool Reachable { get; }
    public string? Error { get; }

    private ProbeOutcome(bool reachable, string? error)
    {
        Reachable = reachable;
        Error = error;
    }

    public static ProbeOutcome Ok() => new(true, null);
    public static ProbeOutcome Fail(string error) => new(false, error);
}
