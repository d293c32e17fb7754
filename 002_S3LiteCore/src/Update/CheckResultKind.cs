/*
 * Outcome of an update check, where Cooldown is zero, the default.
 */
namespace S3Lite.Core.Update;

public enum CheckResultKind
{
    Cooldown = 0,
    Success = 1,
    Failed = 2
}
