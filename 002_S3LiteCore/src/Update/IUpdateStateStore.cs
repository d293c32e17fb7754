namespace S3Lite.Core.Update;

/// <summary>
/// Persistence seam for update-check state.
/// </summary>
public interface IUpdateStateStore
{
    /// <summary>
    /// Load and Save take the whole state at once; callers read, change and write it back.
    /// </summary>
    UpdateCheckState Load();
    void Save(UpdateCheckState state);
}
