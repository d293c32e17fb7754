/*
 * Drives a side panel that previews one S3 object at a time as text or as an image, or shows a
 * summary when several items are selected. PreviewAsync clears the per-item state and then tries
 * four sources in order: the in-memory pretty cache, the recent-text snapshots, the shared
 * PreviewCache (checked against object size and last-modified time), and finally a fetch through
 * PreviewService via LoadSegmentAsync or LoadImageAsync. Text arrives in segments. The first
 * request asks for TextInitialBytes, and LoadMore appends TextChunkBytes starting at
 * _loadedLength, with _textBuilder collecting all of it. The async loaders capture CurrentItem
 * before awaiting and drop their result if the selection has changed. Zoom is refitted whenever
 * the view reports its viewport size through FitIfNeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.Core.Models;
using S3Lite.Core.Preview;

namespace S3Lite.App.ViewModels;

public partial class PreviewPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared byte cache. Entries are matched on tab id, bucket, key, object size, last-modified
    /// time and offset, so an object that has changed on the server misses.
    /// </summary>
    private readonly PreviewCache _cache;
    private readonly PreviewSettings _settings;
    /// <summary>
    /// Set by PreviewAsync. While it is null, the loaders and commands return without doing
    /// anything.
    /// </summary>
    private IPreviewSource? _s3;
    private string _bucket = "";
    /// <summary>
    /// Holds all the text shown for the current item. TextContent receives a fresh copy of it after
    /// each change, which raises the property notification.
    /// </summary>
    private readonly StringBuilder _textBuilder = new();

    public bool ShowTypeSubBadge
    {
        get
        {
            // True only when a badge exists and differs from the category. For example,
            // "data.json" gets badge "JSON" under category "文本" and shows the sub-badge, while a
            // decoded picture has badge and category both "图片" and hides it.
            return !string.IsNullOrEmpty(TypeBadge) && TypeBadge != TypeCategory;
        }
    }

    /// <summary>
    /// Rounds to a whole percent, e.g. a factor of 1.5625 gives "156%".
    /// </summary>
    public string ZoomText => $"{Math.Round(ZoomFactor * 100)}%";
    public bool CanZoom => Image != null;
    /// <summary>
    /// Pixel size times zoom, rounded and kept at 1 or more. A 4-pixel-wide image at MinZoom gives
    /// 0.4, which rounds to 0 and is then raised to 1.
    /// </summary>
    public double ImageDisplayWidth => Image != null ? Math.Max(1, Math.Round(Image.PixelSize.Width * ZoomFactor)) : 0;
    public double ImageDisplayHeight => Image != null ? Math.Max(1, Math.Round(Image.PixelSize.Height * ZoomFactor)) : 0;
    /// <summary>
    /// True while the zoom follows the viewport. SetZoom clears it and ApplyZoomFit sets it again.
    /// </summary>
    public bool IsFitToWindow { get; private set; } = true;

    public const double MinZoom = 0.1;
    public const double MaxZoom = 8.0;
    /// <summary>
    /// ZoomIn multiplies by this step and ZoomOut divides by it. Two steps in from 1.0 give 1.5625,
    /// and the result is always clamped to the 0.1 to 8.0 range.
    /// </summary>
    private const double ZoomStep = 1.25;
    /// <summary>
    /// Viewport size assumed for fitting until the view has reported its real size through
    /// FitIfNeeded.
    /// </summary>
    public const double NominalViewportWidth = 290;
    public const double NominalViewportHeight = 360;
    /// <summary>
    /// Last viewport size reported by the view; null until the first FitIfNeeded call.
    /// </summary>
    private double? _viewportWidth;
    private double? _viewportHeight;
    public bool HasImageOrError
    {
        get
        {
            return Image != null || !string.IsNullOrEmpty(ErrorText);
        }
    }

    public IRelayCommand CloseCommand { get; }

    [RelayCommand]
    private void ZoomIn() => SetZoom(ZoomFactor * ZoomStep);

    [RelayCommand]
    private void ZoomOut() => SetZoom(ZoomFactor / ZoomStep);

    [RelayCommand]
    private void ZoomReset() => SetZoom(1.0);

    [RelayCommand]
    private void ZoomFit() => ApplyZoomFit(_viewportWidth ?? NominalViewportWidth, _viewportHeight ?? NominalViewportHeight);

    /// <summary>
    /// Always records the size so that later ZoomFit calls and new images use it. It refits only
    /// while still in fit mode, so a manual zoom survives window resizes.
    /// </summary>
    public void FitIfNeeded(double viewportWidth, double viewportHeight)
    {
        _viewportWidth = viewportWidth;
        _viewportHeight = viewportHeight;
        if (!IsFitToWindow) return;
        ApplyZoomFit(viewportWidth, viewportHeight);
    }

    private void FitNewImage() => ApplyZoomFit(_viewportWidth ?? NominalViewportWidth, _viewportHeight ?? NominalViewportHeight);

    /// <summary>
    /// NaN and infinite factors are ignored. Any other value leaves fit mode and is clamped, e.g.
    /// 10 becomes 8.0 and 0.05 becomes 0.1.
    /// </summary>
    public void SetZoom(double factor)
    {
        if (double.IsNaN(factor) || double.IsInfinity(factor)) return;
        IsFitToWindow = false;
        ZoomFactor = Math.Clamp(factor, MinZoom, MaxZoom);
    }

    /// <summary>
    /// Takes the smaller of the two axis ratios and never enlarges past 100%. A 1000×500 image in
    /// 290×360 gives min(0.29, 0.72) = 0.29, while a 100×100 image gives 2.9, capped to 1.0. Very
    /// large images stop at MinZoom. Nothing happens without an image or with a non-positive size.
    /// </summary>
    public void ApplyZoomFit(double viewportWidth, double viewportHeight)
    {
        if (Image == null || viewportWidth <= 0 || viewportHeight <= 0) return;
        var w = Image.PixelSize.Width;
        var h = Image.PixelSize.Height;
        if (w <= 0 || h <= 0) return;
        IsFitToWindow = true;
        ZoomFactor = Math.Clamp(Math.Min(1.0, Math.Min(viewportWidth / w, viewportHeight / h)), MinZoom, MaxZoom);
    }

    /// <summary>
    /// Replaces the shown text. Used for the first segment and for every cache or pretty restore.
    /// </summary>
    private void SetPreviewText(string text)
    {
        _textBuilder.Clear();
        _textBuilder.Append(text);
        TextContent = _textBuilder.ToString();
    }

    /// <summary>
    /// Adds a later segment after the text already shown, as LoadMore does.
    /// </summary>
    private void AppendPreviewText(string text)
    {
        _textBuilder.Append(text);
        TextContent = _textBuilder.ToString();
    }

    [NotifyPropertyChangedFor(nameof(HasImageOrError))]
    [ObservableProperty]
    private string? _errorText;

    [ObservableProperty]
    private bool _isAnimatedGif;

    /// <summary>
    /// Extension of the current key without the dot, or null if the key has none. It drives pretty
    /// formatting, the highlight language, the type badge and the GIF flag.
    /// </summary>
    private string? _extension;

    [ObservableProperty] private bool _canPretty;
    [ObservableProperty] private bool _isPrettyLoading;
    [ObservableProperty] private bool _isPretty;
    [ObservableProperty] private string? _highlightLanguage;

    private const int MaxHighlightBytes = 64 * 1024;
    /// <summary>
    /// 2 MiB limit. Larger objects are never pretty-formatted, and PreviewAsync does not probe the
    /// text hot cache for them.
    /// </summary>
    private const long MaxPrettyBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Raw text of the whole object, kept after a successful format so switching pretty off needs
    /// no new fetch. It is cleared for each new item.
    /// </summary>
    private string? _fullText;
    /// <summary>
    /// These three dictionaries, keyed by object key only, hold the formatted text, its language
    /// and the object size. They outlive item switches and are emptied only by Close.
    /// </summary>
    private readonly Dictionary<string, string> _prettyCache = new();
    private readonly Dictionary<string, string> _prettyLangCache = new();
    private readonly Dictionary<string, long> _prettySizeCache = new();
    /// <summary>
    /// Metadata of the current item, reset by PreviewAsync and filled by the first loader that
    /// fetches it.
    /// </summary>
    private ObjectMetadata? _meta;
    private readonly ConcurrentDictionary<(string Bucket, string Key), (DateTime Time, ObjectMetadata Meta)> _metaCache = new();
    private static readonly TimeSpan MetaCacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// At most five snapshots are kept, and text whose Length exceeds RecentTextCacheMaxBytes is
    /// not stored.
    /// </summary>
    private const int RecentTextCacheMax = 5;
    private const long RecentTextCacheMaxBytes = 8L * 1024 * 1024;
    private readonly Dictionary<string, (DateTime Time, string Text, long Loaded, long Total, bool HasMore)> _recentTextCache = new();

    /// <summary>
    /// Storing under an existing key overwrites it with a new time. Then the entry with the oldest
    /// Time is removed until five remain, so adding a sixth key evicts the least recently stored or
    /// touched one.
    /// </summary>
    private void CacheRecentSnapshot(string key, string text, long loaded, long total, bool hasMore)
    {
        if (text.Length > RecentTextCacheMaxBytes) return;
        _recentTextCache[key] = (DateTime.UtcNow, text, loaded, total, hasMore);
        while (_recentTextCache.Count > RecentTextCacheMax)
        {
            var oldest = _recentTextCache.Aggregate((a, b) => a.Value.Time < b.Value.Time ? a : b);
            _recentTextCache.Remove(oldest.Key);
        }
    }

    /// <summary>
    /// Refreshes the timestamp so that reading a snapshot counts as use for eviction.
    /// </summary>
    private void TouchRecent(string key)
    {
        if (_recentTextCache.TryGetValue(key, out var v))
            _recentTextCache[key] = (DateTime.UtcNow, v.Text, v.Loaded, v.Total, v.HasMore);
    }

    public void ClearRecentTextCache() => _recentTextCache.Clear();

    [ObservableProperty]
    private bool _canCopyContent;

    /// <summary>
    /// The single tab id used for every cache put and lookup in this view model.
    /// </summary>
    private const string CacheTabId = "tab";

    /// <summary>
    /// Raised by PreviewAsync after its reset so the view can scroll back to the top.
    /// </summary>
    public event Action? ScrollResetRequested;

    private async Task<ObjectMetadata> GetMetaCachedAsync(IPreviewSource s3, string bucket, string key)
    {
        // Metadata is reused for up to 30 seconds per bucket and key and then fetched again. The
        // cache is concurrent because formatting reads it from a pool thread.
        if (_metaCache.TryGetValue((bucket, key), out var entry) && DateTime.UtcNow - entry.Time < MetaCacheTtl)
            return entry.Meta;

        // After ConfigureAwait(false) the store below may run on a pool thread. Two concurrent
        // misses both fetch, and the last write wins.
        var meta = await s3.GetMetadataAsync(bucket, key).ConfigureAwait(false);
        _metaCache[(bucket, key)] = (DateTime.UtcNow, meta);
        return meta;
    }

    [RelayCommand]
    private async Task PrettyAsync()
    {
        // Also ignored while a formatting run is in flight, which prevents overlapping toggles.
        if (_s3 == null || CurrentItem == null || IsPrettyLoading) return;

        // This branch switches formatting off. The raw text is restored from the full text fetched
        // in this session; a view restored from the pretty cache reads it again from the start.
        if (IsPretty)
        {
            IsPretty = false;
            HighlightLanguage = null;
            if (_fullText != null)
            {
                SetPreviewText(_fullText);
                // The whole text is shown again, so loaded equals total and LoadMore stays off.
                _loadedLength = _totalSize;
                HasMore = false;
            }
            else { await LoadSegmentAsync(0); return; }
            StatusText = $"已显示全部 {FormatSize(_totalSize)}";
            return;
        }

        // A formatted text stored by an earlier toggle for this key is reused without fetching.
        if (TryRestorePretty(CurrentItem.Key)) return;

        IsPrettyLoading = true;
        IsLoading = true;

        try
        {
            // Captured so that a result arriving after the selection has moved is discarded.
            var prettyItem = CurrentItem;
            var key = prettyItem.Key;
            // Fetching and parsing run on a pool thread so that large JSON or XML does not block
            // the UI. The lambda returns a null pretty text for empty objects, objects over 2 MiB,
            // and non-text results.
            var (pretty, fullText, size, lastModified) = await Task.Run(async () =>
            {
                var s = new PreviewService(_settings);
                // Uses metadata already loaded for this item, and falls back to the 30-second
                // cache.
                var meta = _meta ?? await GetMetaCachedAsync(_s3!, _bucket, key).ConfigureAwait(false);

                if (meta.Size == 0 || meta.Size > MaxPrettyBytes)
                    return ((string?)null, (string?)null, meta.Size, meta.LastModified);

                // Requests the whole object in one piece, from offset 0 with a length of
                // meta.Size.
                var result = await s.PreviewAsync(_s3!, new PreviewRequest(_bucket, key, 0, meta.Size, _extension),
                    meta).ConfigureAwait(false);
                if (result.Type != "text" || result.Text == null)
                    return ((string?)null, (string?)null, meta.Size, meta.LastModified);

                var formatted = FormatPretty(result.Text, _extension);
                return ((string?)formatted, (string?)result.Text, meta.Size, meta.LastModified);
            });

            if (CurrentItem != prettyItem) return;
            // FormatPretty returns its input on parse failure, so a null here comes only from the
            // size or type checks above. A 3 MiB file gets the too-large message, and an empty or
            // non-text file gets the generic one.
            if (pretty == null)
            {
                ErrorText = size > MaxPrettyBytes
                    ? $"文件过大 ({FormatSize(size)})，无法 Pretty 格式化，建议下载查看"
                    : "此文件不支持 Pretty 格式化";
                return;
            }

            _lastModified = lastModified;
            _fullText = fullText;
            _loadedLength = size;
            _totalSize = size;
            HasMore = false;
            CanCopyContent = true;
            // The raw text is stored at offset 0 so that a later PreviewAsync hot-cache hit serves
            // the complete object.
            if (!string.IsNullOrEmpty(fullText))
            {
                var cacheBytes = Encoding.UTF8.GetBytes(fullText);
                _cache.Put(CacheTabId, _bucket, key, size, lastModified, 0, cacheBytes);
            }
            _prettyCache[key] = pretty;
            // For every extension CanPretty admits, NormalizeLanguage returns a name.
            _prettyLangCache[key] = NormalizeLanguage(_extension)!;
            _prettySizeCache[key] = size;
            SetPreviewText(pretty);
            HighlightLanguage = NormalizeLanguage(_extension);
            StatusText = $"已格式化全部 {FormatSize(size)}";
            IsPretty = true;
            CanCopyContent = true;
        }
        catch (Exception ex)
        {
            ErrorText = $"格式化失败: {ex.Message}";
        }
        finally
        {
            IsPrettyLoading = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Restores a formatted view from the three pretty dictionaries. When the size entry is
    /// missing, it falls back to the character length of the formatted text.
    /// </summary>
    private bool TryRestorePretty(string key)
    {
        if (!_prettyCache.TryGetValue(key, out var pretty)) return false;
        SetPreviewText(pretty);
        HighlightLanguage = _prettyLangCache.TryGetValue(key, out var lang) ? lang : null;
        _totalSize = _prettySizeCache.TryGetValue(key, out var s) ? s : (pretty?.Length ?? 0);
        _loadedLength = _totalSize;
        HasMore = false;
        StatusText = $"已格式化全部 {FormatSize(_totalSize)}";
        IsPretty = true;
        CanCopyContent = true;
        return true;
    }

    /// <summary>
    /// Maps an extension to a highlighter language, case-insensitively: "YML" gives "yaml" and
    /// "tsv" gives "csv". Any other extension gives null, meaning no highlighting.
    /// </summary>
    private static string? NormalizeLanguage(string? ext)
    {
        return ext?.ToLowerInvariant() switch
        {
            "json" or "jsonl" => "json",
            "xml" => "xml",
            "yaml" or "yml" => "yaml",
            "csv" or "tsv" => "csv",
            _ => null
        };
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        var text = TextContent;
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime { MainWindow: { } top }
                && top.Clipboard != null)
            {
                var dataItem = new DataTransferItem();
                dataItem.SetText(text);
                var dt = new Avalonia.Input.DataTransfer();
                dt.Add(dataItem);
                await top.Clipboard.SetDataAsync(dt);
                await top.Clipboard.FlushAsync();
            }
        }
        catch { }
    }

    /// <summary>
    /// Any parse failure returns the input unchanged, so callers never get an exception from here.
    /// Whitespace-only text is returned as it is.
    /// </summary>
    private static string FormatPretty(string text, string? ext)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        try
        {
            switch (ext?.ToLowerInvariant())
            {
                case "json":
                    using (var doc = JsonDocument.Parse(text))
                        return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

                // A line that fails to parse is kept as it is through the inner catch, and blank
                // lines are dropped from the output.
                case "jsonl":
                    // JSON Lines holds one document per line, so each non-blank line is formatted on
                    // its own.
                    return string.Join("\n", text.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => FormatPretty(l, "json")));

                case "xml":
                    // XDocument.ToString indents the content but omits the declaration, so the
                    // declaration is put back on its own first line.
                    var xdoc = XDocument.Parse(text);
                    var content = xdoc.ToString();
                    return xdoc.Declaration != null
                        ? $"{xdoc.Declaration}\n{content}"
                        : content;

                case "csv":
                case "tsv":
                    return FormatCsv(text, ext!.Equals("tsv", StringComparison.OrdinalIgnoreCase) ? '\t' : ',');

                default:
                    return text;
            }
        }
        catch
        {
            return text;
        }
    }

    /// <summary>
    /// Aligns columns for a monospaced view by padding each trimmed cell to its column width.
    /// </summary>
    private static string FormatCsv(string text, char separator)
    {
        // Trimming \r handles CRLF files. Empty lines are removed before the columns are measured.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return text;
        // Simple split, not CSV-aware (quoted fields with commas will break)
        var rows = lines.Select(l => l.Split(separator)).ToList();
        var colCount = rows.Max(r => r.Length);
        // A single column means there was no separator anywhere, so alignment would change nothing
        // and the text is returned as is.
        if (colCount <= 1) return text;
        var colWidths = new int[colCount];
        for (int c = 0; c < colCount; c++)
        {
            int max = 0;
            foreach (var row in rows)
                if (c < row.Length) max = Math.Max(max, row[c].Trim().Length);
            // The width is the longest trimmed cell plus 2, capped at 30. For cells "a" and
            // "alpha" it is 7. Cells longer than the cap are not cut and push the following
            // columns right.
            colWidths[c] = Math.Min(max + 2, 30);
        }
        var sb = new StringBuilder();
        // Each cell is padded and then followed by one space, except the last cell in a row, so
        // columns under the cap end up at least three spaces apart.
        foreach (var row in rows)
        {
            for (int c = 0; c < row.Length; c++)
            {
                var cell = row[c].Trim();
                if (c < colWidths.Length)
                    cell = cell.PadRight(colWidths[c]);
                sb.Append(cell);
                if (c < row.Length - 1) sb.Append(' ');
            }
            sb.AppendLine();
        }
        // TrimEnd drops the final newline and the padding of the last cell.
        return sb.ToString().TrimEnd();
    }

    [RelayCommand]
    private async Task LoadMore()
    {
        // Ignored while a segment or image load is running or when nothing more is available.
        if (_s3 == null || CurrentItem == null || !HasMore || _loadingMore) return;
        await LoadSegmentAsync(_loadedLength).ConfigureAwait(false);
    }

    /// <summary>
    /// Count of bytes shown so far, which is also the offset of the next segment.
    /// </summary>
    private long _loadedLength;
    private long _totalSize;
    private DateTime? _lastModified;
    /// <summary>
    /// Set by both loaders for their whole run; LoadMore checks it to avoid overlapping loads.
    /// </summary>
    private bool _loadingMore;
    private bool _disposed;

    /// <summary>
    /// An offset of 0 replaces the shown text and any other offset appends to it. Keys with an
    /// image extension go to LoadImageAsync instead.
    /// </summary>
    private async Task LoadSegmentAsync(long offset, ObjectMetadata? meta = null)
    {
        if (_s3 == null || CurrentItem == null) return;
        var requestItem = CurrentItem;
        if (IsImageType(requestItem)) { await LoadImageAsync(meta).ConfigureAwait(false); return; }
        _loadingMore = true;
        IsLoading = true;
        try
        {
            var ext = Path.GetExtension(requestItem.Key).TrimStart('.');
            if (ext.Length == 0) ext = null;
            var previewService = new PreviewService(_settings);
            // The first segment uses TextInitialBytes and later segments use TextChunkBytes.
            var length = offset == 0 ? _settings.TextInitialBytes : _settings.TextChunkBytes;
            var previewRequest = new PreviewRequest(_bucket, requestItem.Key, offset, length, ext);
            // Metadata is taken from the argument first, then from the current _meta, then from
            // the cached fetch.
            meta ??= _meta ?? await GetMetaCachedAsync(_s3, _bucket, requestItem.Key);
            _meta = meta;
            _lastModified = meta.LastModified;

            // Stale requests stop here, before either the cache or the result touches the view.
            if (CurrentItem != requestItem) return;

            // 先查缓存
            if (_cache.TryGet(CacheTabId, _bucket, requestItem.Key, meta.Size, meta.LastModified, offset, out var cachedBytes))
            {
                if (CurrentItem != requestItem) return;
                var cachedText = System.Text.Encoding.UTF8.GetString(cachedBytes);
                if (offset == 0) SetPreviewText(cachedText); else AppendPreviewText(cachedText);
                // On a hit the loaded length advances by the cached byte count. For example, 65536
                // cached bytes at offset 0 of a 200000-byte object leave HasMore true, and the
                // next LoadMore starts at 65536.
                _loadedLength = offset + cachedBytes.Length;
                _totalSize = meta.Size;
                HasMore = _loadedLength < meta.Size;
                StatusText = HasMore ? $"已显示 {FormatSize(_loadedLength)} / 共 {FormatSize(meta.Size)}" :
                    $"已显示全部 {FormatSize(meta.Size)}";
                CanCopyContent = true;
                return;
            }

            var result = await previewService.PreviewAsync(_s3, previewRequest, meta).ConfigureAwait(false);
            if (CurrentItem != requestItem) return;

            switch (result.Type)
            {
                case "text":
                    if (offset == 0) SetPreviewText(result.Text ?? "");
                    else AppendPreviewText(result.Text ?? "");
                    // The next offset comes from the service's Offset plus Size, not from the
                    // decoded text length, because the byte and character counts can differ.
                    _loadedLength = result.Offset + result.Size;
                    _totalSize = result.TotalSize;
                    HasMore = result.Truncated;
                    StatusText = HasMore ? $"已显示 {FormatSize(_loadedLength)} / 共 {FormatSize(result.TotalSize)}" :
                        $"已显示全部 {FormatSize(result.TotalSize)}";
                    CanCopyContent = true;
                    // Only non-empty segments are cached, each stored at its own byte offset.
                    if (result.Size > 0)
                    {
                        // 将文本段写入缓存（按位置存储）
                        var cacheBytes = System.Text.Encoding.UTF8.GetBytes(result.Text ?? "");
                        _cache.Put(CacheTabId, _bucket, requestItem.Key, result.TotalSize, meta.LastModified, result.Offset, cacheBytes);
                    }
                    break;

                case "too_large":
                    ErrorText = $"文件过大 ({FormatSize(result.TotalSize)})，超出预览上限，建议下载查看";
                    TypeBadge = "过大";
                    TypeCategory = "过大";
                    break;

                case "binary":
                    // A binary result may still decode as an image, so a decode is tried before an
                    // error is reported.
                    await LoadImageAsync(meta).ConfigureAwait(false);
                    // LoadImageAsync reports any non-image result as "不支持"; a binary gets its own text.
                    if (Image == null && (string.IsNullOrEmpty(ErrorText) || TypeCategory == "不支持"))
                    {
                        ErrorText = "此文件为二进制文件，暂不支持预览";
                        TypeBadge = "二进制文件";
                        TypeCategory = "二进制文件";
                    }
                    break;

                case "unsupported":
                    ErrorText = "此文件类型不支持预览";
                    TypeBadge = "不支持";
                    TypeCategory = "不支持";
                    break;

                case "not_found":
                    ErrorText = "对象不存在或已被删除";
                    TypeBadge = "不存在";
                    TypeCategory = "不存在";
                    break;

                case "image" or "gif":
                    await LoadImageAsync(meta).ConfigureAwait(false);
                    break;

                default:
                    ErrorText = "此文件类型不支持预览";
                    TypeBadge = "不支持";
                    TypeCategory = "不支持";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures of a request whose item is no longer current are dropped silently.
            if (CurrentItem == requestItem)
            {
                ErrorText = $"预览失败: {ex.Message}";
                Log(ex);
            }
        }
        finally
        {
            // Runs on every exit, including the early returns for stale items.
            IsLoading = false;
            _loadingMore = false;
        }
    }

    public async Task PreviewAsync(IPreviewSource s3, string bucket, S3ObjectItem item)
    {
        // Before switching items, the shown text is saved as a snapshot, except in selection mode
        // or when nothing is displayed.
        if (CurrentItem != null && !string.IsNullOrEmpty(TextContent) && !IsSelectionMode)
            CacheRecentSnapshot(CurrentItem.Key, TextContent, _loadedLength, _totalSize, HasMore);

        _s3 = s3;
        _bucket = bucket;
        CurrentItem = item;
        _extension = Path.GetExtension(item.Key).TrimStart('.');
        if (_extension.Length == 0) _extension = null;
        // Only these extensions enable the Pretty command, matched case-insensitively.
        CanPretty = _extension is not null && _extension.ToLowerInvariant() is "json" or "yaml" or "jsonl" or "xml" or "csv" or "tsv" or "yml";

        // All per-item state is cleared before the first await, so nothing from the previous item
        // shows while the new one loads.
        _loadedLength = 0;
        _totalSize = 0;
        _fullText = null;
        _meta = null;
        IsPretty = false;
        HighlightLanguage = null;
        HasMore = false;
        IsVisible = true;
        IsSelectionMode = false;
        IsAnimatedGif = false;
        ErrorText = null;
        TextContent = "";
        // The previous bitmap is disposed before the reference is dropped.
        Image?.Dispose();
        Image = null;
        ImageInfo = "";
        StatusText = "";
        CanCopyContent = false;
        // Text is the default category, and the badge is refined from the extension, e.g. "JSON".
        TypeCategory = "文本";
        TypeBadge = FormatTypeBadge(_extension);
        ScrollResetRequested?.Invoke();

        // The pretty cache is checked first, so an item that was formatted earlier reopens
        // formatted.
        if (TryRestorePretty(item.Key)) return;

        // recent text cache (fast path, no metadata/S3 needed)
        if (_recentTextCache.TryGetValue(item.Key, out var tc))
        {
            // The snapshot also restores the loaded and total sizes and HasMore, so LoadMore
            // resumes where the earlier view stopped.
            TouchRecent(item.Key);
            SetPreviewText(tc.Text);
            _loadedLength = tc.Loaded;
            _totalSize = tc.Total;
            HasMore = tc.HasMore;
            StatusText = HasMore
                ? $"已显示 {FormatSize(_loadedLength)} / 共 {FormatSize(_totalSize)}"
                : $"已显示全部 {FormatSize(_totalSize)}";
            CanCopyContent = true;
            return;
        }

        // Try hot cache first (needs lastModified → fetch metadata first, cached)
        if (IsImageType(CurrentItem))
        {
            // Metadata is needed first because hot-cache entries are validated against the
            // object's size and last-modified time.
            var meta = await GetMetaCachedAsync(_s3, _bucket, item.Key).ConfigureAwait(false);
            // The selection may have moved on during the metadata fetch; a late hit is dropped.
            if (CurrentItem != item) return;
            _meta = meta;
            if (meta.Size > 0 && meta.Size <= _settings.ImageMaxBytes
                && _cache.TryGet(CacheTabId, _bucket, item.Key, meta.Size, meta.LastModified, 0, out var imgBytes) && imgBytes != null)
            {
                // A cached image skips both the size check and the fetch in LoadImageAsync.
                ApplyImageBytes(imgBytes, meta.Size, meta.LastModified);
                return;
            }
        }
        if (IsTextType(CurrentItem))
        {
            var meta = await GetMetaCachedAsync(_s3, _bucket, item.Key).ConfigureAwait(false);
            if (CurrentItem != item) return;
            // The entry at offset 0 may be a first segment or the complete text stored by
            // PrettyAsync. HasMore compares its byte length with the object size, so 64 KiB cached
            // from a 1 MiB object leaves HasMore true.
            _meta = meta;
            if (meta.Size > 0 && meta.Size <= MaxPrettyBytes
                && _cache.TryGet(CacheTabId, _bucket, item.Key, meta.Size, meta.LastModified, 0, out var textBytes) && textBytes != null)
            {
                var textCache = Encoding.UTF8.GetString(textBytes);
                SetPreviewText(textCache);
                _loadedLength = textBytes.Length;
                _totalSize = meta.Size;
                HasMore = textBytes.Length < meta.Size;
                StatusText = HasMore
                    ? $"已显示 {FormatSize(_loadedLength)} / 共 {FormatSize(meta.Size)}"
                    : $"已显示全部 {FormatSize(meta.Size)}";
                CanCopyContent = true;
                return;
            }
        }

        if (IsImageType(CurrentItem))
        {
            // _meta is already set by the probe above, so LoadImageAsync does not fetch it again.
            await LoadImageAsync().ConfigureAwait(false);
            return;
        }
        await LoadSegmentAsync(0).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes the bytes into the panel's bitmap. A decode failure is logged and turns into an
    /// error badge instead of an exception.
    /// </summary>
    private void ApplyImageBytes(byte[] imageBytes, long totalSize, DateTime? lastModified)
    {
        var imageLoaded = false;
        try
        {
            using var stream = new MemoryStream(imageBytes);
            Image = new Bitmap(stream);
            imageLoaded = Image != null;
        }
        catch (Exception ex)
        {
            Log(ex);
        }
        _totalSize = totalSize;
        _lastModified = lastModified;
        if (imageLoaded)
        {
            // The zoom is reset and then fitted, using the last reported viewport size, so every
            // new image opens fitted.
            ZoomFactor = 1.0;
            FitNewImage();
            var w = Image!.PixelSize.Width; var h = Image.PixelSize.Height;
            ImageInfo = $"{w} × {h}";
            // The GIF flag comes from the extension alone, not from the decoded frames.
            IsAnimatedGif = _extension?.Equals("gif", StringComparison.OrdinalIgnoreCase) == true;
            StatusText = $"共 {FormatSize(totalSize)}";
            TypeBadge = IsAnimatedGif ? "GIF 动图" : "图片";
            TypeCategory = IsAnimatedGif ? "GIF" : "图片";
        }
        else
        {
            ErrorText = "图片解码失败，无法预览";
            TypeBadge = "解码失败";
            TypeCategory = "图片";
        }
        CanCopyContent = false;
    }

    /// <summary>
    /// Fetches the whole image in one request after the size limit check. The bytes are cached at
    /// offset 0 under the object size, which is the entry the PreviewAsync hot-cache probe looks
    /// for.
    /// </summary>
    private async Task LoadImageAsync(ObjectMetadata? meta = null)
    {
        if (_s3 == null || CurrentItem == null) return;
        var requestItem = CurrentItem;
        _loadingMore = true;
        IsLoading = true;
        try
        {
            var m = meta ?? _meta
                    ?? await GetMetaCachedAsync(_s3, _bucket, requestItem.Key);
            if (meta == null) meta = m;
            _meta = meta;
            if (CurrentItem != requestItem) return;

            // Too-large images stop before any fetch. TypeCategory keeps its earlier value.
            if (meta.Size > _settings.ImageMaxBytes)
            {
                ErrorText = $"图片过大 ({FormatSize(meta.Size)})，超出预览上限，建议下载查看";
                TypeBadge = "过大";
                return;
            }

            var ext = Path.GetExtension(requestItem.Key).TrimStart('.');
            if (ext.Length == 0) ext = null;
            var svc = new PreviewService(_settings);
            var result = await svc.PreviewAsync(_s3, new PreviewRequest(_bucket, requestItem.Key, 0, meta.Size, Extension: ext), meta).ConfigureAwait(false);
            if (CurrentItem != requestItem) return;

            if (result.Type is not ("image" or "gif"))
            {
                ErrorText = "此文件类型不支持预览";
                TypeBadge = "不支持";
                TypeCategory = "不支持";
                return;
            }

            if (result.ImageBytes != null)
            {
                _cache.Put(CacheTabId, _bucket, requestItem.Key, meta.Size, meta.LastModified, 0, result.ImageBytes);
                ApplyImageBytes(result.ImageBytes, result.TotalSize, meta.LastModified);
            }
            else
            {
                ImageInfo = result.Width.HasValue ? $"{result.Width} × {result.Height}" : "";
                IsAnimatedGif = result.Animated;
                StatusText = $"共 {FormatSize(result.TotalSize)}";
                TypeBadge = result.Animated ? "GIF 动图" : "图片";
                TypeCategory = result.Animated ? "GIF" : "图片";
                CanCopyContent = false;
            }
        }
        catch (Exception ex)
        {
            if (CurrentItem == requestItem)
            {
                ErrorText = $"图片预览失败: {ex.Message}";
                Log(ex);
            }
        }
        finally
        {
            IsLoading = false;
            _loadingMore = false;
        }
    }

    /// <summary>
    /// Null or empty input is ignored. Folders are counted separately, and the size sums files
    /// only, so three files of 2048 bytes in total plus one folder give "已选 3 个文件 · 共 2 KB · 1
    /// 个文件夹".
    /// </summary>
    public void ShowSelectionSummary(IReadOnlyList<S3ObjectItem> items)
    {
        if (items == null || items.Count == 0) return;
        var files = items.Where(i => !i.IsFolder).ToList();
        var folderCount = items.Count - files.Count;
        var totalSize = files.Sum(f => f.Size);
        SelectionSummary = $"已选 {files.Count} 个文件";
        if (totalSize > 0) SelectionSummary += $" · 共 {FormatSize(totalSize)}";
        if (folderCount > 0) SelectionSummary += $" · {folderCount} 个文件夹";
        IsSelectionMode = true;
        IsVisible = true;
        // Clearing CurrentItem makes any pending loader discard its result. Selection mode also
        // stops PreviewAsync from taking a snapshot on the next switch.
        CurrentItem = null;
        _fullText = null;
        TextContent = "";
        Image?.Dispose();
        Image = null;
        ZoomFactor = 1.0;
        IsFitToWindow = true;
        ImageInfo = "";
        ErrorText = null;
        TypeBadge = "多选";
        TypeCategory = "多选";
        StatusText = "";
        HasMore = false;
        IsPretty = false;
        HighlightLanguage = null;
        CanPretty = false;
        CanCopyContent = false;
    }

    /// <summary>
    /// Unlike PreviewAsync, this also empties the pretty and metadata caches. The recent-text
    /// snapshots are kept; ClearRecentTextCache removes them.
    /// </summary>
    public void Close()
    {
        CurrentItem = null;
        _extension = null;
        CanPretty = false;
        CanCopyContent = false;
        IsPretty = false;
        HighlightLanguage = null;
        _fullText = null;
        _prettyCache.Clear();
        _prettyLangCache.Clear();
        _prettySizeCache.Clear();
        _metaCache.Clear();
        _meta = null;
        TextContent = "";
        IsVisible = false;
        IsSelectionMode = false;
        SelectionSummary = "";
        Image?.Dispose();
        Image = null;
        ZoomFactor = 1.0;
        IsFitToWindow = true;
        ImageInfo = "";
        StatusText = "";
        TypeBadge = "";
        TypeCategory = "";
        ErrorText = null;
        HasMore = false;
        IsAnimatedGif = false;
        _loadedLength = 0;
        _totalSize = 0;
    }

    /// <summary>
    /// Both checks pass the key's extension, without the dot, to PreviewTypeDetector.
    /// </summary>
    private static bool IsTextType(S3ObjectItem item) => PreviewTypeDetector.IsTextExtension(Path.GetExtension(item.Key).TrimStart('.'));

    private static bool IsImageType(S3ObjectItem item) => PreviewTypeDetector.IsImageOrGifExtension(Path.GetExtension(item.Key).TrimStart('.'));

    /// <summary>
    /// Uses binary units with at most one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", and
    /// 5242880 gives "5 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }

    /// <summary>
    /// Known extensions map to fixed labels. Any other extension is upper-cased, e.g. "py" gives
    /// "PY", and a missing extension gives "文本".
    /// </summary>
    private static string FormatTypeBadge(string? ext)
    {
        if (string.IsNullOrEmpty(ext)) return "文本";
        return ext.ToLowerInvariant() switch
        {
            "json" or "jsonl" => "JSON",
            "xml" => "XML",
            "yaml" or "yml" => "YAML",
            "csv" or "tsv" => "CSV",
            "md" => "Markdown",
            "log" => "日志",
            "txt" => "文本",
            _ => ext.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Repeated calls do nothing after the first. The current bitmap is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Image?.Dispose();
        Image = null;
        GC.SuppressFinalize(this);
    }

    private static void Log(Exception ex)
    {
    }

    /// <summary>
    /// The async guards compare CurrentItem by reference against the item captured at the start of
    /// each load.
    /// </summary>
    [ObservableProperty] private S3ObjectItem? _currentItem;
    [ObservableProperty] private string _textContent = "";
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// A bitmap change refreshes everything derived from the image: the zoom enablement, the
    /// display size and the error-or-image flag.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasImageOrError))]
    [NotifyPropertyChangedFor(nameof(CanZoom))]
    [NotifyPropertyChangedFor(nameof(ImageDisplayWidth))]
    [NotifyPropertyChangedFor(nameof(ImageDisplayHeight))]
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private string _imageInfo = "";
    [ObservableProperty] private string _statusText = "";
    [NotifyPropertyChangedFor(nameof(ShowTypeSubBadge))]
    [ObservableProperty] private string _typeBadge = "";
    [NotifyPropertyChangedFor(nameof(ShowTypeSubBadge))]
    [ObservableProperty] private string _typeCategory = "";
    /// <summary>
    /// Any zoom change refreshes the percentage text and both display dimensions.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    [NotifyPropertyChangedFor(nameof(ImageDisplayWidth))]
    [NotifyPropertyChangedFor(nameof(ImageDisplayHeight))]
    [ObservableProperty] private double _zoomFactor = 1.0;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isSelectionMode;
    [ObservableProperty] private string _selectionSummary = "";

    /// <summary>
    /// CloseCommand is built here; the other commands are generated from the [RelayCommand]
    /// methods.
    /// </summary>
    public PreviewPanelViewModel(PreviewCache cache, PreviewSettings settings)
    {
        _cache = cache;
        _settings = settings;
        CloseCommand = new RelayCommand(Close);
    }
}
