/*
 * A Harmony prefix and postfix around ExplosionManager.ServerExplode that unearth buried items
 * around an exploding item on the server. The prefix decides before the original runs, while the
 * explosion info still has its state from before the call, and hands position and radius to the
 * postfix through __state. The postfix unearths after the original returns.
 */
using BuriedTreasures.Api;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Digging
{
    /// <summary>
    /// Unearths buried items within reach wherever any item in the game blows up on the host.
    /// </summary>
    [HarmonyPatch(typeof(ExplosionManager), nameof(ExplosionManager.ServerExplode))]
    internal static class ExplosionUnearth
    {
        internal struct Blast
        {
            public bool Unearths;
            public Vector3 Position;
            public float Radius;
        }

        private static void Prefix(Item item, ExplosionInfo info, out Blast __state)
        {
            // The default has Unearths false, so every early return makes the postfix do nothing.
            __state = default;

            if (!Settings.Digging.UnearthWithExplosions.Value)
                return;
            if (!InstanceFinder.IsServerStarted || item == null || info == null)
                return;
            // An explosion already spent and marked as single-use doesn't unearth again.
            if ((info.HasExploded && info.OnlyExplodeOnce) || ExplosionManager.Instance == null)
                return;

            // For example, a damage radius of 5 with a scale of 1.5 unearths within 7.5 m; a scale
            // of zero or less turns this off.
            float radius = info.DamageRadius * Settings.Digging.ExplosionRadiusScale.Value;
            if (radius <= 0f)
                return;

            // The position is captured now, so the postfix never touches the item after the
            // explosion.
            __state = new Blast { Unearths = true, Position = item.transform.position, Radius = radius };
        }

        private static void Postfix(Blast __state)
        {
            if (!__state.Unearths)
                return;

            int unearthed = BuriedTreasuresApi.UnearthAllWithin(__state.Position, __state.Radius);
            if (unearthed > 0)
                Plugin.Log.LogDebug($"[Dig] A blast at {__state.Position} threw up {unearthed} buried item(s) "
                                    + $"within {__state.Radius:F1} m.");
        }
    }
}
