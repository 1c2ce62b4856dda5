// Stand-in for the game: the server object, money, and the effect and sound managers (which print what they would play).
using System;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using UnityEngine;

public enum Currency : byte { Dollars, Euro }

public enum AudioDistance : byte { Close, Near, Medium, Long }

public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }
    public Transform DynamicObjectsHolder;

    private void Awake()
    {
        Instance = this;
        if (DynamicObjectsHolder == null) DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
    }

    // The shop's purchase: the new item spawns and goes into the buyer's hands; the previous one is pocketed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___BuyItem_2970563174(byte itemID, Player player, Item previousItem, Vector3 position, Quaternion rotation, bool free)
    {
        Item prefab = GameInfo.IDToItem(itemID);
        if (prefab == null || player == null || player.Holding == null) return;
        Item item = SpawnItem(prefab, position, rotation, null);
        if (item == null) return;
        player.Holding.PickUp(item); // the previous item goes to the pockets
        Debug.Log($"[Game] {player.SteamName} got {item.GetName()}{(free ? "" : " (bought)")}.");
    }

    // Server: an instance of the prefab under the dynamic objects, set up before it is spawned on the network.
    public static Item SpawnItem(Item prefab, Vector3 position, Quaternion rotation, Action<Item> beforeSpawn)
    {
        if (prefab == null || Instance == null || InstanceFinder.ServerManager == null) return null;
        Item item = Instantiate(prefab, position, rotation, Instance.DynamicObjectsHolder);
        beforeSpawn?.Invoke(item);
        InstanceFinder.ServerManager.Spawn(item.gameObject);
        return item;
    }

    // Server: a saved item back in the world.
    public static Item SpawnSaved(SavedItem saved, Vector3 position)
        => saved == null ? null : SpawnItem(GameInfo.IDToItem(saved.ItemID), position, Quaternion.identity, item => item.LoadFromSave(saved));
}

public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance { get; private set; }
    private readonly int[] _money = new int[2];

    private void Awake() => Instance = this;

    public static void AddMoney(int amount, Player player, Currency currency)
    {
        if (Instance == null) return;
        Instance._money[(int)currency] += amount;
        Debug.Log($"[Game] {(currency == Currency.Euro ? $"{amount} euro" : $"${amount}")} to the shared pot (from {(player != null ? player.SteamName : "nobody")}).");
    }

    public static int GetMoney(Currency currency) => Instance != null ? Instance._money[(int)currency] : 0;
}

public static class VFXManager
{
    public static void Play(string effect, Vector3 position, Vector3 normal) => Debug.Log($"[VFX] {effect} at {position}");
}

public class ParticleManager : MonoBehaviour
{
    [SerializeField] internal Transform _particleHolder;
    private static ParticleManager _instance;

    private void Awake() => _instance = this;

    public static void Play(string effect, Vector3 position, Vector3 normal)
    {
        Transform source = _instance != null && _instance._particleHolder != null ? _instance._particleHolder.Find(effect) : null;
        var system = source != null ? source.GetComponent<ParticleSystem>() : null;
        if (system != null)
        {
            system.transform.position = position;
            system.Emit(10);
        }
        Debug.Log($"[Particles] {effect} at {position}");
    }
}

public static class AudioManager
{
    public static void PlayClipAt(string clip, Vector3 position, bool randomizePitch, AudioDistance distance, float volume, float pitchRange)
        => Debug.Log($"[Audio] {clip} at {position} ({distance}, volume {volume:0.##})");

    public static void PlayRandomGlobalClip(string clip, int min, int max, bool loop, float volume, float pitchRange)
        => Debug.Log($"[Audio] one of {clip} {min}-{max} (volume {volume:0.##})");
}

public static class AudioImpactManager
{
    public static void PlayExtraImpactSound(Item item) => Debug.Log($"[Audio] impact on {(item != null ? item.GetName() : "?")}");
}
