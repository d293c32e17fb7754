/*
 * Update state to display, where Unknown is zero, the default.
 */
namespace S3Lite.Core.Update;

public enum UpdateIndicator
{
    Unknown = 0,
    UpToDate,
    UpdateAvailable
}
