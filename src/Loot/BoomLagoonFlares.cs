/*
 * Drops another plugin's air raid flare without a compile-time reference to it. The first
 * HostSpawn call asks BepInEx's Chainloader for that plugin, looks up a public static
 * SpawnFlare(Vector3, Quaternion) on a named type in its assembly, and binds it to a typed
 * delegate. The result, delegate or null, stays in two static fields, so later calls cost one flag
 * check and a missing plugin is logged once. A null return means no flare was dropped.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BuriedTreasures.Loot;

// Drops BoomLagoon's air raid flare through its public static SpawnFlare, looked up once by reflection.
internal static class BoomLagoonFlares
{
    private const string BoomLagoonGuid = "melrevo.howtofish.boomlagoon";
    private const string AirRaidsTypeName = "BoomLagoon.Explosives.AirRaids";
    private const string SpawnFlareName = "SpawnFlare";

    private static bool _looked;
    private static Func<Vector3, Quaternion, Item> _spawnFlare;

    public static Item HostSpawn(Vector3 position, Quaternion rotation, string tag)
    {
        return Resolve(tag)?.Invoke(position, rotation);
    }

    private static Func<Vector3, Quaternion, Item> Resolve(string tag)
    {
        if (_looked) { return _spawnFlare; }
        // Set before any lookup, so a failed one is never retried, and only the first call's tag
        // reaches these log lines.
        _looked = true;

        if (!Chainloader.PluginInfos.TryGetValue(BoomLagoonGuid, out PluginInfo info) || info.Instance == null)
        {
            Plugin.Log.LogInfo($"[{tag}] BoomLagoon isn't installed: AirRaidFlare loot always rerolls.");
            return null;
        }

        MethodInfo method = info.Instance.GetType().Assembly.GetType(AirRaidsTypeName)?.GetMethod(
            SpawnFlareName,
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(Vector3), typeof(Quaternion) },
            null);
        // The return type must be exactly Item, so the cast delegate below matches the method it
        // binds.
        if (method == null || method.ReturnType != typeof(Item))
        {
            Plugin.Log.LogWarning($"[{tag}] BoomLagoon {info.Metadata.Version} has no " +
                $"{AirRaidsTypeName}.{SpawnFlareName}: AirRaidFlare loot always rerolls. Update BoomLagoon to drop flares.");
            return null;
        }

        _spawnFlare = (Func<Vector3, Quaternion, Item>)Delegate.CreateDelegate(typeof(Func<Vector3, Quaternion, Item>), method);
        return _spawnFlare;
    }
}
