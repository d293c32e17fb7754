/*
 * Lets callers batch many edits while holding back CollectionChanged, then raises a single Reset.
 * Suppressions nest through a depth counter. Only the outermost release raises notifications, and
 * only if something changed.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace S3Lite.App.ViewModels;

/// <summary>
/// 可暂停变更通知的集合：批量修改期间不逐项通知，结束时发一次 Reset。
/// </summary>
public class SuppressableObservableCollection<T> : ObservableCollection<T>
{
    private int _suppressDepth;
    private bool _changedWhileSuppressed;

    /// <summary>返回的对象释放后恢复通知；期间若有改动则补发一次 Reset。</summary>
    public IDisposable SuppressNotifications()
    {
        _suppressDepth++;
        return new Resume(this);
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Only CollectionChanged is held back; the base class still raises Count and Item[]
        // property changes during the batch.
        if (_suppressDepth > 0) { _changedWhileSuppressed = true; return; }
        base.OnCollectionChanged(e);
    }

    private sealed class Resume(SuppressableObservableCollection<T> owner) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // Each token counts once, so disposing it twice cannot lower the depth below other
            // open batches.
            if (_done) return;
            _done = true;
            if (--owner._suppressDepth > 0 || !owner._changedWhileSuppressed) return;
            owner._changedWhileSuppressed = false;
            owner.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            owner.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            owner.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
