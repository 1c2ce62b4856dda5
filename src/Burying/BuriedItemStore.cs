using System;
using System.Collections.Generic;
using BuriedTreasures.Api;

namespace BuriedTreasures.Burying;

/// <summary>
/// The list of buried items. <see cref="Revision"/> bumps on every change.
/// </summary>
internal static class BuriedItemStore
{
    // Kept in insertion order
    private static readonly List<BuriedItem> Items = new();

    public static int Revision { get; private set; }
    public static int Count => Items.Count;

    /// <summary>Marks the list as changed without touching the items.</summary>
    public static void BumpRevision()
    {
        // For callers that change items in place, so readers watching Revision still see a change.
        Revision++;
    }

    public static BuriedItem[] Snapshot()
    {
        return Items.ToArray();
    }

    /// <summary>
    /// The backing list itself, not a copy: it changes under anyone holding it, unlike Snapshot.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<BuriedItem> Live => Items;

    public static bool TryGet(Guid id, out BuriedItem buriedItem)
    {
        foreach (BuriedItem candidate in Items)
        {
            if (candidate.Id == id)
            {
                buriedItem = candidate;
                return true;
            }
        }

        buriedItem = null;
        return false;
    }

    public static bool Add(BuriedItem item)
    {
        // Null items and duplicate ids are refused with no revision bump and no event.
        if (item == null || TryGet(item.Id, out _))
        {
            return false;
        }

        Items.Add(item);
        Revision++;
        // The event fires after the item is in the list and Revision has moved.
        BuriedTreasuresApi.RaiseItemBuried(item);
        return true;
    }

    /// <summary>Removes the item because someone dug it up.</summary>
    public static BuriedItem Unearth(Guid id)
    {
        BuriedItem item = Take(id);
        if (item != null)
        {
            BuriedTreasuresApi.RaiseItemUnearthed(item);
        }

        return item;
    }

    /// <summary>Removes the item as an administrative action; same effect, but the events say which this was.</summary>
    public static BuriedItem Remove(Guid id)
    {
        BuriedItem item = Take(id);
        if (item != null)
        {
            BuriedTreasuresApi.RaiseItemRemoved(item);
        }

        return item;
    }

    private static BuriedItem Take(Guid id)
    {
        // An unknown id changes nothing: no revision bump and no event from the callers.
        if (!TryGet(id, out BuriedItem item))
        {
            return null;
        }

        Items.Remove(item);
        Revision++;
        return item;
    }

    /// <summary>Wholesale swap of the items; events fire once for the swap, not per item.</summary>
    public static void Replace(IEnumerable<BuriedItem> items)
    {
        Items.Clear();
        if (items != null)
        {
            foreach (BuriedItem item in items)
            {
                // Nulls are dropped, and for a repeated id only the first item is kept.
                if (item != null && !TryGet(item.Id, out _))
                {
                    Items.Add(item);
                }
            }
        }

        // Bumps and raises the reset even when the new list is empty.
        Revision++;
        BuriedTreasuresApi.RaiseBuriedItemsReset();
    }

    public static void Clear()
    {
        // Skips the reset event when there's nothing to clear.
        if (Items.Count == 0)
        {
            return;
        }

        Replace(null);
    }
}
