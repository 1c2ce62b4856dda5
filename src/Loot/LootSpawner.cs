/*
 * Turns a rolled BottleContent into loot on the host. TrySpawn switches on the content kind and
 * hands each case to a helper, most of them given a lambda that calls LooseItemSpawner.Spawn with
 * the bottle's position, rotation and spawn height. Each helper returns true only when something
 * actually appeared or was paid, and false when the roll couldn't be honoured: unknown item, empty
 * pool, boss already active, flare unavailable, or no money. Memos get their text, or their
 * undecided mark, after spawning, keyed by the spawned item's ObjectId.
 */
using System;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Items;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using FishNet;
using UnityEngine;

namespace BuriedTreasures.Loot;

internal static class LootSpawner
{
    private const string DynamiteKey = "dynamite";

    /// <summary>
    /// credit may be null; the drip alert then goes to everyone and the logs name nobody. money is
    /// only consulted when the content doesn't fix an amount.
    /// </summary>
    public static bool TrySpawn(BottleContent content, Vector3 position, Quaternion rotation, float spawnHeight, Player credit, MoneyReward money, string tag)
    {
        switch (content.Kind)
        {
            case BottleContentKind.Item:
                return TrySpawnItem(content.GameItemId, prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag), tag);
            case BottleContentKind.Bait:
                return BottleBait.HostSpawnRandom(position, rotation, spawnHeight, tag) != null;
            case BottleContentKind.MiniBoss:
                return TrySpawnMiniBoss(prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag), tag);
            case BottleContentKind.Money:
                // MoneyAmount 250 pays 250; MoneyAmount 0 pays whatever money.For gives for that
                // currency, and TryPayMoney still refuses the result if it comes to 0 or less.
                int amount = content.MoneyAmount > 0 ? content.MoneyAmount : money.For(content.MoneyCurrency);
                return TryPayMoney(amount, content.MoneyCurrency, credit, position, tag);
            case BottleContentKind.DripFish:
                return TrySpawnDripFish(
                    content.Tiny,
                    prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag, fish => KillAndDrip(fish)),
                    credit,
                    tag);
            case BottleContentKind.Explosion:
                return TrySpawnLitDynamite(prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag), credit, tag);
            case BottleContentKind.AirRaidFlare:
                // The flare comes from BoomLagoon rather than LooseItemSpawner, so it gets the
                // computed drop point directly.
                return TrySpawnFlare(LooseItemSpawner.DropPoint(position, spawnHeight), rotation, tag);
            // The when guard catches only a Note with text; one whose Text is null or empty falls
            // through to the undecided-memo case below, since case labels are tried in order.
            case BottleContentKind.Note when !string.IsNullOrEmpty(content.Text):
                return TrySpawnMemo(
                    prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag),
                    tag,
                    MemoMessage.Of(content.Text),
                    $"Memo with an API-chosen note ({content.Text.Length} chars)");
            case BottleContentKind.IslandCoordinates:
                MemoMessage coordinates = MemoMessage.Coordinates(content.IslandNumber, content.IslandName);
                return TrySpawnMemo(prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag), tag, coordinates, coordinates.ToString());
            case BottleContentKind.Note:
            case BottleContentKind.TreasureMap:
                // TreasureMap, and a Note with no text to write it from: an undecided memo.
                return TrySpawnMemo(
                    prefab => LooseItemSpawner.Spawn(prefab, position, rotation, spawnHeight, tag),
                    tag,
                    null,
                    $"Undecided Memo (rolled {content.Kind}); written when somebody picks it up",
                    memo => BottleMemos.HostMarkUndecided(memo.ObjectId, content.Kind));
            // Any kind not handled above spawns nothing and reports failure.
            default:
                return false;
        }
    }

    private static bool TrySpawnItem(byte itemId, Func<Item, Item> spawn, string tag)
    {
        // NoItem and ids GameInfo can't resolve both end at the warning below.
        Item prefab = itemId != LootTable.NoItem ? GameInfo.IDToItem(itemId) : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"[{tag}] Can't drop item id {itemId}: it isn't registered.");
            return false;
        }

        Item item = spawn(prefab);
        if (item == null) { return false; }

        Plugin.Log.LogInfo($"[{tag}] Item '{item.GetName()}' ({item.name}, id {itemId}).");
        return true;
    }

    // Spawns the custom memo item's own prefab. blank is the undecided kind's: nothing to write at roll time.
    private static bool TrySpawnMemo(Func<Item, Item> spawn, string tag, MemoMessage message, string description, Action<Item> blank = null)
    {
        // Every memo, decided or not, uses this one prefab; its text is attached afterwards
        // through MemoNetwork by ObjectId, so the spawn has to succeed first.
        Item memo = spawn(CustomItemRegistry.Memo.Prefab);
        if (memo == null) { return false; }

        // A message wins and blank is then ignored; with neither, the memo spawns with nothing
        // set.
        if (message != null) { MemoNetwork.HostSet(memo.ObjectId, message); }
        else { blank?.Invoke(memo); }

        Plugin.Log.LogInfo($"[{tag}] {description}.");
        return true;
    }

    private static bool TrySpawnMiniBoss(Func<Item, Item> spawn, string tag)
    {
        // Only one boss fight at a time: an active boss makes the roll fail.
        if (BossManager.Boss != null)
        {
            Plugin.Log.LogDebug($"[{tag}] Rolled a mini boss, but a boss fight is already on.");
            return false;
        }

        System.Collections.Generic.List<Item> pool = BottleProgression.UnlockedMiniBosses();
        if (pool.Count == 0)
        {
            Plugin.Log.LogDebug($"[{tag}] Rolled a mini boss, but the unlocked islands have none to release.");
            return false;
        }

        // Integer Random.Range excludes its upper bound, so with 3 unlocked bosses the index is 0,
        // 1 or 2.
        Item prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
        Item boss = spawn(prefab);
        if (boss == null) { return false; }

        Plugin.Log.LogInfo($"[{tag}] Mini boss '{boss.GetName()}' ({boss.name}, id {prefab.ID}).");
        return true;
    }

    // The fish is killed and dripped as it spawns, and the finder is who the alert goes to.
    private static bool TrySpawnDripFish(bool tiny, Func<Item, Item> spawn, Player credit, string tag)
    {
        System.Collections.Generic.List<Item> pool = BottleProgression.UnlockedDripFish(tiny);
        if (pool.Count == 0)
        {
            Plugin.Log.LogDebug($"[{tag}] Rolled a {(tiny ? "tiny " : string.Empty)}drip fish, but the unlocked islands have none.");
            return false;
        }

        Item prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
        Item fish = spawn(prefab);
        if (fish == null) { return false; }

        // The alert carries the spawned fish's own position, not the bottle's.
        DripAlert.HostSend(credit, fish.transform.position);
        string toWhom = credit != null ? credit.SteamName : "everyone";
        Plugin.Log.LogInfo($"[{tag}] {(tiny ? "Tiny drip" : "Drip")} fish '{fish.GetName()}' ({fish.name}, id {prefab.ID}); alerted {toWhom}.");
        return true;
    }

    private static bool TrySpawnLitDynamite(Func<Item, Item> spawn, Player credit, string tag)
    {
        // Looked up by key on every roll; anything under that key that isn't an Explosive fails
        // here too.
        if (!(GameInfo.GetSpawnable(DynamiteKey) is Explosive dynamite))
        {
            Plugin.Log.LogWarning($"[{tag}] Rolled an explosion, but there's no '{DynamiteKey}' explosive to drop.");
            return false;
        }

        if (!(spawn(dynamite) is Explosive spawned)) { return false; }

        // Activated at the current network tick and attributed to credit, which may be null.
        spawned.ObserverActivate(InstanceFinder.TimeManager.Tick, false, false, credit);
        string source = credit != null ? credit.SteamName : "nobody";
        Plugin.Log.LogInfo($"[{tag}] Explosion: lit dynamite at {spawned.transform.position} (credited to {source}).");
        return true;
    }

    private static bool TrySpawnFlare(Vector3 at, Quaternion rotation, string tag)
    {
        // Null covers both BoomLagoon being unavailable, as cached by BoomLagoonFlares, and
        // SpawnFlare itself returning null.
        if (BoomLagoonFlares.HostSpawn(at, rotation, tag) == null)
        {
            Plugin.Log.LogDebug($"[{tag}] Rolled an Air Raid Flare, but BoomLagoon couldn't drop one.");
            return false;
        }

        Plugin.Log.LogInfo($"[{tag}] Air Raid Flare at {at}; it calls an air raid in once it settles.");
        return true;
    }

    private static void KillAndDrip(Item fish)
    {
        fish.Creature.ServerKillOnSpawn();
        fish.Creature.SetDrip();
    }

    // Money: paid into the shared pot, credited to whoever fished the bottle.
    private static bool TryPayMoney(int amount, Currency currency, Player credit, Vector3 position, string tag)
    {
        if (amount <= 0)
        {
            Plugin.Log.LogDebug($"[{tag}] Rolled money, but it came to nothing.");
            return false;
        }

        // Paying needs a MoneyManager initialized on the server; without one nothing is paid and
        // the roll fails.
        if (MoneyManager.Instance == null || !MoneyManager.Instance.IsServerInitialized)
        {
            Plugin.Log.LogWarning($"[{tag}] Rolled money, but there's no MoneyManager to pay out with.");
            return false;
        }

        MoneyManager.AddMoney(amount, credit, currency);

        string source = credit != null ? credit.SteamName : "an unknown player";
        // Euro shows as "250 euro", any other currency as "$250".
        string display = currency == Currency.Euro ? $"{amount} euro" : $"${amount}";
        Plugin.Log.LogInfo($"[{tag}] Money: {display}, paid to the shared pot (credited to {source}, at {position}).");
        return true;
    }
}
