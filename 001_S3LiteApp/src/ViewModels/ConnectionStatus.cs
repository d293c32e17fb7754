namespace S3Lite.App.ViewModels;

/// <summary>
/// Connection-status values.
/// </summary>
public enum ConnectionStatus { Disconnected, Connecting, Connected }
