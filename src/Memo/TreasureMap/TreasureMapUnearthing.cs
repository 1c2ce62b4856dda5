/*
 * On the host, passes an unearthed position for a buried item id to three places. These are memo
 * contents holding a treasure map that waits on that item (set again through MemoNetwork), the
 * state of each live buried item, and saved maps.
 */
using System;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Models;
using BuriedTreasures.Save;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Memo.TreasureMap;

internal static class TreasureMapUnearthing
{
    public static void HostMarkUnearthed(Guid buriedItemId, Vector3 at)
    {
        // An empty id is treated as "no item", so nothing is marked.
        if (buriedItemId == Guid.Empty)
        {
            return;
        }

        foreach (var entry in MemoContentStore.Snapshot())
        {
            if (entry.Value is not MemoTreasureMap map || !map.IsWaitingOn(buriedItemId))
            {
                continue;
            }

            MemoNetwork.HostSet(entry.Key, map.AsUnearthed(at));
        }

        foreach (var buried in BuriedItemStore.Live)
        {
            // Live items without state are skipped.
            buried.State?.MarkTreasureMapUnearthed(buriedItemId, at);
        }

        PersistencePatches.HostMarkSavedMapsUnearthed(buriedItemId, at);
    }
}
