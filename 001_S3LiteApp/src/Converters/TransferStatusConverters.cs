/*
 * Turns a transfer status into a flag for XAML bindings that decides which row actions are
 * offered. The groupings match TransferFilter, where Failed and Cancelled count together. Each
 * converter has a shared Instance and works one way only, so ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using S3Lite.Core.Models;

namespace S3Lite.App.Converters;

/// <summary>排队或传输中的任务可取消。</summary>
public class IsCancellableConverter : IValueConverter
{
    public static readonly IsCancellableConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TransferStatus.Queued or TransferStatus.InProgress;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>已结束（完成 / 失败 / 取消）的任务可移除记录。</summary>
public class IsRemovableConverter : IValueConverter
{
    public static readonly IsRemovableConverter Instance = new();

    /// <summary>
    /// A finished task offers removal but not cancellation; Completed tasks are removable yet not
    /// retryable.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>失败或已取消的任务可重试（与「全部重试」一致）。</summary>
public class IsRetryableConverter : IValueConverter
{
    public static readonly IsRetryableConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TransferStatus.Failed or TransferStatus.Cancelled;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>数值为 0 时为 true（空列表提示）。</summary>
public class IsZeroConverter : IValueConverter
{
    public static readonly IsZeroConverter Instance = new();

    /// <summary>
    /// Only a boxed int matches, so a zero long, a zero double or null yields false; the bound
    /// count must be an int.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int n && n == 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
