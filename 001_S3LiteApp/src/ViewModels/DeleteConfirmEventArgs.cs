/*
 * Event data carrying the object items for a delete confirmation; the list is stored as passed,
 * not copied.
 */
using System;
using System.Collections.Generic;
using S3Lite.Core.Models;

namespace S3Lite.App.ViewModels;

public class DeleteConfirmEventArgs : EventArgs
{
    public List<S3ObjectItem> Items { get; }

    public DeleteConfirmEventArgs(List<S3ObjectItem> items)
    {
        Items = items;
    }
}
