// TEMPORARY (branch app): minimal signatures of the update types the app calls, so the app compiles
// before the update branch lands. Delete this file when merging the real UpdateCheckService,
// VersionTriple and PreferencesUpdateStateStore.
using S3Lite.Core.Services;

namespace S3Lite.Core.Update;

public readonly record struct VersionTriple(int Major, int Minor, int Patch)
{
    public static bool TryParse(string? text, out VersionTriple version)
    {
        version = default;
        var parts = text?.Split('.');
        if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var a) || !int.TryParse(parts[1], out var b)
            || !int.TryParse(parts[2], out var c)) return false;
        version = new VersionTriple(a, b, c);
        return true;
    }
    public static VersionTriple Parse(string text) => TryParse(text, out var v) ? v : throw new FormatException(text);
    public string ToDisplay() => $"{Major}.{Minor}.{Patch}";
}

public sealed record UpdateCheckResult(CheckResultKind Kind, string? LatestVersion);

public class UpdateCheckService
{
    public UpdateCheckService(IUpdateStateStore store, HttpClient http, string versionJsonUrl, string? fallbackUrl = null)
        => State = store.Load();
    public UpdateCheckState State { get; }
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct) => Task.FromResult(new UpdateCheckResult(CheckResultKind.Cooldown, null));
    public void CleanupAfterLocalUpgrade(VersionTriple local) { }
    public UpdateIndicator ResolveIndicator(VersionTriple local) => UpdateIndicator.Unknown;
    public VersionTriple? GetPromptCandidate(VersionTriple local) => null;
    public void MarkPrompted(VersionTriple version) { }
    public void Dismiss(VersionTriple version) { }
}

public class PreferencesUpdateStateStore(AccountService accountService) : IUpdateStateStore
{
    public UpdateCheckState Load() => new();
    public void Save(UpdateCheckState state) { }
}
