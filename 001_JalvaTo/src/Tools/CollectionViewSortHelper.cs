using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace JalvaTo.Tools;

public static class CollectionViewSortHelper
{
    /// <summary>
    /// Clears the sort on the default view, which every binding to the same source shares.
    /// </summary>
    public static void ResetViewSort(IEnumerable source)
    {
        var view = CollectionViewSource.GetDefaultView(source);
        // Clearing sort descriptions during a pending add or edit throws
        // InvalidOperationException, so any pending transaction is cancelled first.
        if (view is IEditableCollectionView editableView)
            CancelPending(editableView);

        try
        {
            view.SortDescriptions.Clear();
        }
        catch (InvalidOperationException)
        {
            // Cancels again and retries once. This second Clear is unguarded, so a repeated
            // failure reaches the caller.
            if (view is IEditableCollectionView editableView2)
            {
                CancelPending(editableView2);
                view.SortDescriptions.Clear();
            }
        }
    }

    /// <summary>
    /// Clears the collection. A pending add or edit on its default view is committed first, or
    /// cancelled when the commit fails, because clearing during one throws.
    /// </summary>
    public static void SafeClear<T>(this ObservableCollection<T> collection)
    {
        if (CollectionViewSource.GetDefaultView(collection) is IEditableCollectionView editableView)
        {
            try
            {
                if (editableView.IsAddingNew)
                    editableView.CommitNew();
                if (editableView.IsEditingItem)
                    editableView.CommitEdit();
            }
            catch
            {
                CancelPending(editableView);
            }
        }

        collection.Clear();
    }

    /// <summary>
    /// Cancels a pending add or edit on the view. A failure to cancel is ignored.
    /// </summary>
    private static void CancelPending(IEditableCollectionView editableView)
    {
        try
        {
            if (editableView.IsAddingNew)
                editableView.CancelNew();
            if (editableView.IsEditingItem)
                editableView.CancelEdit();
        }
        catch
        {
        }
    }
}
