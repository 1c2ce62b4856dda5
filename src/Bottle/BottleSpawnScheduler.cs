using System.Collections.Generic;
using BuriedTreasures.Api;
using FishNet;
using UnityEngine;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Host-side bottle spawning: every interval it drops a message in a bottle in open water
    /// near the next player in turn, and despawns bottles that no player is near.
    /// </summary>
    internal sealed class BottleSpawnScheduler : MonoBehaviour
    {
        private const float DespawnCheckInterval = 5f;

        private Player _lastAnchor;
        private int _lastAnchorSlot;
        private float _nextDespawnCheckTime;
        private readonly List<Item> _spawned = new List<Item>();

        // Only the host spawns, and only once the bottle item is registered. -1 = not scheduled
        // yet, so the first bottle waits a full interval rather than landing the instant the
        // host loads in.
        private float _nextSpawnTime = -1f;

        private void Update()
        {
            // Despawning is also gated here, so a client never removes bottles and nothing runs
            // before the bottle prefab is registered.
            if (!InstanceFinder.IsServerStarted || !BottleApi.IsReady) return;

            // The despawn sweep keeps its own 5-second clock. It still runs when spawning is
            // switched off, so bottles already out keep getting cleared.
            if (Time.time >= _nextDespawnCheckTime)
            {
                _nextDespawnCheckTime = Time.time + DespawnCheckInterval;
                DespawnFarBottles();
            }

            if (!Settings.Bottles.SpawnEnabled.Value)
            {
                // Going back to -1 means that switching spawning on again waits a full interval
                // before the first bottle.
                _nextSpawnTime = -1f;
                return;
            }

            if (_nextSpawnTime < 0f)
            {
                _nextSpawnTime = Time.time + NextInterval();
                return;
            }

            if (Time.time < _nextSpawnTime) return;

            // The next time is set before TrySpawn, so an attempt that fails (cap reached, no
            // water) waits a whole interval instead of retrying every frame.
            _nextSpawnTime = Time.time + NextInterval();
            TrySpawn();
        }

        private void TrySpawn()
        {
            PruneSpawned();

            var max = Settings.Bottles.MaxBottlesAtOnce.Value;
            // A cap of 0 or less means there is no cap.
            if (max > 0 && _spawned.Count >= max) return;

            var anchor = PickNextPlayer();
            if (anchor == null) return;

            var origin = PlayerBody.PositionOf(anchor);
            if (!OpenWaterFinder.TryFind(origin,
                    Settings.Bottles.SpawnMinDistance.Value,
                    Settings.Bottles.SpawnMaxDistance.Value,
                    Settings.Bottles.PlacementAttempts.Value,
                    out var spawnPosition))
            {
                Plugin.Log.LogDebug("[Spawn] Couldn't find open water for a bottle this interval; will try again.");
                return;
            }

            var item = BottleApi.SpawnBottle(spawnPosition);
            // SpawnBottle returns null when this is not the host or the prefab is not ready.
            if (item == null) return;

            _spawned.Add(item);
            Plugin.Log.LogDebug(
                $"[Spawn] Dropped a Message in a Bottle at {spawnPosition} near {anchor.name} ({_spawned.Count} out).");
        }

        // -------- bottle despawn --------

        private static float DespawnDistance =>
            Mathf.Max(Settings.Bottles.DespawnDistance.Value, Settings.Bottles.SpawnMaxDistance.Value * 2f);

        private void DespawnFarBottles()
        {
            PruneSpawned();
            // Pruning first drops destroyed or changed items, so only live bottles are measured.
            if (_spawned.Count == 0) return;                  // no list work for the common case

            var count = CollectCandidates();
            // With no player body to measure from, every bottle is kept until the next sweep.
            if (count == 0) return;                           // nobody to be near: wait it out

            var despawnSqr = DespawnDistance * DespawnDistance;
            // The loop walks backwards so RemoveAt does not skip the element that slides into the
            // freed index.
            for (var i = _spawned.Count - 1; i >= 0; i--)
            {
                var item = _spawned[i];
                if (item.Holder || item.AttachedRod) continue;          // held or on a rod: spared

                var position = item.transform.position;
                var anyoneNear = false;
                for (var c = 0; c < count; c++)
                    if ((PlayerBody.PositionOf(_candidates[c]) - position).sqrMagnitude <= despawnSqr)
                    {
                        anyoneNear = true;
                        break;
                    }

                if (anyoneNear) continue;

                // The bottle is dropped from the list before it is destroyed, so the list never
                // holds an item that is being torn down.
                _spawned.RemoveAt(i);
                item.DestroyItem((byte)DestroyType.PlayerDespawn);
                Plugin.Log.LogDebug(
                    $"[Spawn] Despawned a bottle at {position}: no player within {DespawnDistance:0} m ({_spawned.Count} out).");
            }
        }

        // -------- player rotation --------

        // One pass, allocation-free: cheap since it runs every spawn tick and every few seconds.
        // _candidates is refilled on each call, so it only means something for the duration of
        // the call.
        private static int CollectCandidates()
        {
            var players = PlayerManager.Players;
            // _candidates is shared and static, so these calls must not overlap or be nested.
            _candidates.Clear();
            for (var index = 0; index < players.Count; index++)
            {
                var p = players[index];
                if (p != null && PlayerBody.Of(p) != null) _candidates.Add(p);
            }

            return _candidates.Count;
        }

        private static readonly List<Player> _candidates = new List<Player>();

        /// <summary>
        /// The player the next bottle lands near - the next one AFTER the last anchor in
        /// <c>PlayerManager.Players</c> order. If the last anchor left, the player now in its
        /// slot is picked rather than skipping a turn.
        /// </summary>
        private Player PickNextPlayer()
        {
            // The local player is returned even though it may have no body at this point.
            if (CollectCandidates() == 0) return Player.LocalPlayer; // no player with a body: fall back to the local player

            var last = _lastAnchor != null ? _candidates.IndexOf(_lastAnchor) : -1;
            // If the last anchor is gone, its old slot is reused, so the player who shifted into
            // that slot gets the turn. The modulo wraps a slot that is now past the end. Example:
            // 3 candidates and the last anchor at index 2 gives 3 % 3 = 0.
            var index = last >= 0 ? last + 1 : _lastAnchorSlot;
            index %= _candidates.Count;
            _lastAnchor = _candidates[index];
            _lastAnchorSlot = index;
            return _lastAnchor;
        }

        // ---------------- pacing ----------------

        private static float NextInterval() =>
            Mathf.Max(1f, Settings.Bottles.SpawnIntervalSeconds.Value);

        /// <summary>
        /// Forgets bottles that were destroyed, are being destroyed or are no longer bottles.
        /// </summary>
        private void PruneSpawned()
        {
            for (var i = _spawned.Count - 1; i >= 0; i--)
            {
                var item = _spawned[i];
                // A bottle is also forgotten when the item no longer counts as a bottle, so
                // despawning never destroys an item that is something else.
                if (item == null || item.IsDestroying || !Items.CustomItemRegistry.Bottle.Is(item))
                    _spawned.RemoveAt(i);
            }
        }
    }
}
