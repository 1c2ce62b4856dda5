// Stand-in for the game: the item and bait tables (GameInfo), ItemManager, baits and their catches, the sea, step sounds, bosses, server settings, input sprites (and the slice of Unity's Input System the game ships with).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameInfo : MonoBehaviour
{
    private static GameInfo _instance;
    private static Dictionary<byte, Item> _allItems = new Dictionary<byte, Item>();
    private static Dictionary<byte, Item> _idToSpawnable = new Dictionary<byte, Item>();
    private static Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    private static readonly List<BaitInfo> _allBaits = new List<BaitInfo>();
    [SerializeField] internal List<Item> _items = new List<Item>();
    [SerializeField] internal List<BaitInfo> _baits = new List<BaitInfo>();
    [SerializeField] internal PlayerInput _input;

    public static GameInfo Instance => _instance;
    public static IReadOnlyList<BaitInfo> AllBaits => _allBaits;
    public static PlayerInput Input => _instance != null ? _instance._input : null;
    // The layer of the level's ground.
    public static LayerMask LevelLayer => 1 << GroundLayer;
    public const int GroundLayer = 8;

    // Fills the tables: every item by id, and by name (spaces removed, lower case).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _instance = this;
        _allItems = new Dictionary<byte, Item>();
        _idToSpawnable = new Dictionary<byte, Item>();
        _nameToSpawnable = new Dictionary<string, Item>();
        foreach (var item in _items)
        {
            if (item == null) continue;
            _allItems[item.ID] = item;
            _idToSpawnable[item.ID] = item;
            _nameToSpawnable[Key(item.name)] = item;
        }
        _allBaits.Clear();
        _allBaits.AddRange(_baits);
    }

    private static string Key(string name) => (name ?? "").Replace(" ", "").ToLowerInvariant();

    public static Item IDToItem(byte id) => _allItems.TryGetValue(id, out var item) ? item : null;
    public static Item GetSpawnable(byte id) => _idToSpawnable.TryGetValue(id, out var item) ? item : null;
    public static Item GetSpawnable(string name) => _nameToSpawnable.TryGetValue(Key(name), out var item) ? item : null;
    public static int GetIndexOfBait(BaitInfo bait) => _allBaits.IndexOf(bait);
}

public class ItemManager : MonoBehaviour
{
    // The item a collider belongs to.
    public static Item Get(Collider collider) => collider != null ? collider.GetComponentInParent<Item>(true) : null;

    // Server: a world item of the save back in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item SpawnSavedItem(SavedWorldItem savedItem)
    {
        var saved = savedItem?.Item;
        if (saved == null || !saved.Exists) return null;
        var prefab = GameInfo.IDToItem(saved.ItemID);
        if (prefab == null) { Debug.LogWarning($"[Game] Saved item id {saved.ItemID} is unknown; skipped."); return null; }
        return Server.SpawnItem(prefab, savedItem.Position, savedItem.Rotation, item => item.LoadFromSave(saved));
    }
}

// Localized text (the game's localization package): the name in the one language the stand-in has.
public class LocalizedText
{
    private readonly string _text;
    public LocalizedText(string text) => _text = text;
    public string GetLocalizedString() => _text;
}

public class BaitInfo : ScriptableObject
{
    [SerializeField] internal string _name;
    public Mesh Mesh;
    public List<ItemInfoWeight> ItemWeights = new List<ItemInfoWeight>();

    public LocalizedText NameLocalized => new LocalizedText(_name);
}

// Something a bait can catch.
public class ItemInfo : ScriptableObject
{
    public Item ItemToSpawn;
}

[Serializable]
public class ItemInfoWeight
{
    public ItemInfo Fishable;
    public float Weight = 1f;
}

public class WaterManager : MonoBehaviour
{
    private static WaterManager _instance;
    [SerializeField] internal float _seaLevel;

    private void Awake() => _instance = this;

    // The sea is flat.
    public static float GetWaterHeight(Vector3 position) => _instance != null ? _instance._seaLevel : 0f;
}

public class SurfaceManager : MonoBehaviour
{
    public static SurfaceManager Instance { get; private set; }
    // The step sound of each walkable surface.
    private readonly Dictionary<Transform, string> _stepSounds = new Dictionary<Transform, string>();

    private void Awake() => Instance = this;

    public void SetStepSound(Transform surface, string stepSound) => _stepSounds[surface] = stepSound;

    public string GetStepSound(Transform surface) => surface != null && _stepSounds.TryGetValue(surface, out var s) ? s : "Footstep_Sand_V";
}

public class BossManager : MonoBehaviour
{
    // The boss (or mini boss) fight going on: a live spawned boss creature.
    public static Creature Boss
    {
        get
        {
            foreach (var creature in FindObjectsByType<Creature>(FindObjectsSortMode.None))
                if (creature.BossType != BossType.None && creature.IsSpawned && !creature.IsDead) return creature;
            return null;
        }
    }
}

public static class SpriteManager
{
    // The text-sprite tag the UI shows for an input's binding.
    public static string InputToSpriteName(InputAction action) => action == null ? "" : $"<sprite name=\"{action.BindingName}\">";
}

public class ServerSettings : NetworkBehaviour
{
    public static ServerSettings Instance { get; private set; }
    public SyncVar<byte> _difficulty = new SyncVar<byte>(1);

    public byte Difficulty => _difficulty.Value;

    private void Awake() => Instance = this;
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public string name { get; }
        // Stand-in: the bound control's sprite name (e.g. "Mouse_Right").
        public string BindingName { get; }
        public InputAction(string name, string bindingName) { this.name = name; BindingName = bindingName; }
    }

    public class InputActionAsset : ScriptableObject
    {
        public readonly List<InputAction> Actions = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = Actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'.");
            return found;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}
