/*
 * WPF helpers that end a pending add or edit on a collection's default view before an operation
 * that throws while one is open. ResetViewSort cancels the pending work and clears the sort
 * descriptions, retrying once. SafeClear commits the work, cancels it if committing fails, and
 * then clears the collection. Errors raised while ending the pending work are swallowed.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace JalvaTo.Tools;

public static class CollectionViewSortHelper
{
    public static void ResetViewSort(IEnumerable source)
    {
        var view = CollectionViewSource.GetDefaultView(source);
        if (view is IEditableCollectionView editableView)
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

        try
        {
            // If clearing still throws InvalidOperationException, the cancel is retried and the
            // clear repeated, and a second failure reaches the caller. For a view that is not
            // editable, that exception is swallowed.
            view.SortDescriptions.Clear();
        }
        catch (InvalidOperationException)
        {
            if (view is IEditableCollectionView editableView2)
            {
                try
                {
                    if (editableView2.IsAddingNew)
                        editableView2.CancelNew();
                    if (editableView2.IsEditingItem)
                        editableView2.CancelEdit();
                }
                catch
                {
                }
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
                // New items are committed before edits. If CommitNew succeeds but CommitEdit
                // throws, the new item stays and only the edit is cancelled.
                if (editableView.IsAddingNew)
                    editableView.CommitNew();
                if (editableView.IsEditingItem)
                    editableView.CommitEdit();
            }
            catch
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

        collection.Clear();
    }
}
