/*
 * Pairs a transfer task with the kind of change it underwent, as read-only event data.
 */
using System;
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

public class TransferTaskEventArgs : EventArgs
{
    public TransferTask Task { get; }
    public TransferChangeKind Kind { get; }

    /// <summary>
    /// Stores both arguments exactly as passed, without validation.
    /// </summary>
    public TransferTaskEventArgs(TransferTask task, TransferChangeKind kind)
    {
        Task = task;
        Kind = kind;
    }
}
