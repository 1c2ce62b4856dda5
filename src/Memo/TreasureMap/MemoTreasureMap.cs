using System;
using BuriedTreasures.Burying;
using UnityEngine;

namespace BuriedTreasures.Memo.TreasureMap;

/// <summary>
/// A treasure map: an X on a buried item, or a check where it was dug up.
/// </summary>
internal sealed class MemoTreasureMap : MemoContent
{
    private MemoTreasureMap(Guid buriedItemId, bool unearthed, Vector3 unearthedAt)
    {
        BuriedItemId = buriedItemId;
        IsUnearthed = unearthed;
        UnearthedAt = unearthedAt;
    }

    public override MemoMode Mode => MemoMode.Map;
    public Guid BuriedItemId { get; }
    public bool IsUnearthed { get; }

    /// <summary>Where the treasure came up; zero while it is still buried.</summary>
    public Vector3 UnearthedAt { get; }

    public static MemoTreasureMap To(Guid buriedItemId) => new MemoTreasureMap(buriedItemId, false, Vector3.zero);

    public static MemoTreasureMap Dug(Guid buriedItemId, Vector3 at) => new MemoTreasureMap(buriedItemId, true, at);

    /// <summary>Still marks <paramref name="buriedItemId"/> as buried.</summary>
    public bool IsWaitingOn(Guid buriedItemId) => !IsUnearthed && BuriedItemId == buriedItemId;

    /// <summary>A new map, so the store sees the change.</summary>
    public MemoTreasureMap AsUnearthed(Vector3 at) => Dug(BuriedItemId, at);

    /// <summary>Where the mark goes: where it was dug up, else the buried item's position; false once that item is gone.</summary>
    public bool TryGetMarkPosition(out Vector3 position)
    {
        position = UnearthedAt;
        if (IsUnearthed) return true;
        if (!BuriedItemStore.TryGet(BuriedItemId, out var buried)) return false;
        position = buried.WorldPosition;
        return true;
    }
}
