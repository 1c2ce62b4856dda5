// Stand-in for the game: players (Player, its movement, holding, punching and inventory), PlayerManager and PlayerUI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

[Serializable]
public class PlayerVitals
{
    public float Health = 100f;
    public float Fullness = 100f;
}

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; set; }

    public ulong SteamID;
    public string SteamName = "Player";
    public bool BlockInputs;
    public Transform Transform;
    public Transform CamObject;
    public Rigidbody Rigidbody;
    public PlayerVitals Vitals = new PlayerVitals();

    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    public PlayerPunching Punching => GetComponent<PlayerPunching>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();

    private void OnEnable() => PlayerManager.Add(this);

    private void OnDisable() => PlayerManager.Remove(this);

    // Stand-in only: a player body with its feet at `feet` (capsule, kinematic rigidbody, eye camera at 1.6 m).
    public static Player Create(string steamName, ulong steamId, Vector3 feet, bool local)
    {
        var go = new GameObject("Player " + steamName);
        go.AddComponent<NetworkObject>();
        go.transform.position = feet;
        var col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.9f, 0f);
        col.height = 1.8f;
        col.radius = 0.3f;
        var rig = go.AddComponent<Rigidbody>();
        rig.isKinematic = true;
        var cam = new GameObject("Camera").transform;
        cam.SetParent(go.transform, false);
        cam.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<PlayerMovement>()._col = col;
        go.AddComponent<PlayerHolding>();
        go.AddComponent<PlayerInventory>();
        var player = go.AddComponent<Player>();
        player.SteamName = steamName;
        player.SteamID = steamId;
        player.Transform = go.transform;
        player.CamObject = cam;
        player.Rigidbody = rig;
        go.AddComponent<PlayerPunching>()._player = player;
        if (local) LocalPlayer = player;
        return player;
    }

    // Stand-in only: turn the eye to look at a point.
    public void LookAt(Vector3 point)
    {
        Transform eye = CamObject != null ? CamObject : transform;
        eye.rotation = Quaternion.LookRotation(point - eye.position);
    }
}

public class PlayerMovement : MonoBehaviour
{
    [SerializeField] internal CapsuleCollider _col;
    public bool OnBoat;

    public Vector3 CurFeetWorldPos => transform.position;
    public bool Grounded => FindGround(out _);
    public Transform CurGroundTransform => FindGround(out var ground) ? ground : null;

    private bool FindGround(out Transform ground)
    {
        ground = null;
        float best = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.3f, Vector3.down, 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue;
            best = hit.distance;
            ground = hit.collider.transform;
        }
        return ground != null;
    }
}

public class PlayerHolding : MonoBehaviour
{
    [SerializeField] internal Item _grabbableItem;
    [SerializeField] internal float _reach = 3f;

    public Item HeldItem { get; private set; }
    private Player Player => GetComponent<Player>();

    private void Update()
    {
        if (Player == Player.LocalPlayer) LookAround();
    }

    // What the eye rests on within reach becomes the grabbable item, and is hovered.
    public void LookAround()
    {
        Transform eye = Player.CamObject != null ? Player.CamObject : transform;
        Item seen = null;
        foreach (var hit in Physics.RaycastAll(eye.position, eye.forward, _reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            seen = hit.collider.GetComponentInParent<Item>();
            break;
        }
        _grabbableItem = seen != null && seen != HeldItem && !seen.IsDestroying ? seen : null;
        if (_grabbableItem != null) _grabbableItem.Hover();
        PlayerUI.UpdateLookAtText(_grabbableItem != null ? _grabbableItem._hoverString : string.Empty);
    }

    // Takes the grabbable item (or the given one) into the hand.
    public void PickUp(Item item = null)
    {
        item = item != null ? item : _grabbableItem;
        if (item == null || !item.CanPickUp || item.SyncedHolder != null) return;
        if (HeldItem != null) Stow();
        HeldItem = item;
        _grabbableItem = null;
        Transform hand = Player.CamObject != null ? Player.CamObject : transform;
        item.transform.SetParent(hand, false);
        item.transform.localPosition = new Vector3(0.3f, -0.3f, 0.6f);
        item.SetSyncedHolder(Player);
    }

    // Lets go of the held item where it is.
    public void Drop()
    {
        Item item = Release();
        if (item == null) return;
        item.transform.SetParent(Server.Instance != null ? Server.Instance.DynamicObjectsHolder : null, true);
        item.SetSyncedHolder(null);
    }

    // Puts the held item in the inventory, or drops it when the inventory is full.
    public void Stow()
    {
        Item item = HeldItem;
        if (item != null && !Player.Inventory.Add(item)) Drop();
    }

    internal Item Release()
    {
        Item item = HeldItem;
        HeldItem = null;
        return item;
    }

    // The left mouse button: swing, shoot or punch.
    public void PrimaryInput()
    {
        if (Player.BlockInputs) return;
        if (HeldItem is Melee melee) melee.Swing();
        else if (HeldItem is Weapon weapon) weapon.Shoot();
        else if (HeldItem == null && Player.Punching != null) Player.Punching.Punch(0);
    }

    // The right mouse button (the game aims or uses the held item; nothing to do here).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SecondaryInput()
    {
    }
}

public class PlayerPunching : MonoBehaviour
{
    [SerializeField] internal Player _player;
    [SerializeField] internal int _damage = 5;
    [SerializeField] internal float _reach = 2.5f;
    [SerializeField] internal float _force = 2f;
    internal Transform[] _curTarget = new Transform[2];
    internal Vector3[] _targetHitPoint = new Vector3[2];

    // A punch with one hand (0 or 1): it lands on what the eye looks at, then the fist returns.
    public void Punch(int side)
    {
        if (_player == null) _player = GetComponent<Player>();
        if (Strikes.Aim(_player, _reach, _curTarget, _targetHitPoint, side)) HitTarget(side);
        StartReturning(side, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HitTarget(int side) => Strikes.Land(_player, _curTarget[side], _targetHitPoint[side], _damage, _force);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartReturning(int side, bool finished)
    {
        if (finished && _curTarget[side] == null) Debug.Log($"[Game] {_player.SteamName} punched at nothing.");
    }
}

public class PlayerInventory : MonoBehaviour
{
    internal SavedPlayer _toLoadFrom;
    public Item[] Slots = new Item[8];
    public byte ExtraSlots;
    public byte WishboneIndex;
    public bool HasFinishedTutorial;
    public List<byte> OwnedBaits = new List<byte>();

    // Pockets an item: it leaves the hand and the world until taken out.
    public bool Add(Item item, int slot = -1)
    {
        if (slot < 0 || slot >= Slots.Length || Slots[slot] != null) slot = Array.FindIndex(Slots, s => s == null);
        if (item == null || slot < 0) return false;
        var holding = GetComponent<PlayerHolding>();
        if (holding != null && holding.HeldItem == item) holding.Release();
        Slots[slot] = item;
        item.transform.SetParent(transform, false);
        item.SetSyncedHolder(GetComponent<Player>());
        item.gameObject.SetActive(false);
        return true;
    }

    // Server: the pockets, the held item and the vitals from `_toLoadFrom`.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave()
    {
        var save = _toLoadFrom;
        var player = GetComponent<Player>();
        if (save == null || player == null) return;
        player.Vitals.Health = save.Health;
        player.Vitals.Fullness = save.Fullness;
        ExtraSlots = save.ExtraSlots;
        if (save.InventoryItems != null)
            foreach (var saved in save.InventoryItems)
            {
                if (saved == null || !saved.Exists) continue;
                var item = Server.SpawnSaved(saved, transform.position);
                if (item != null) Add(item, saved.InventorySlot);
            }
        if (save.HeldItem != null && save.HeldItem.Exists)
        {
            var held = Server.SpawnSaved(save.HeldItem, transform.position);
            if (held != null) player.Holding.PickUp(held);
        }
    }
}

public static class PlayerManager
{
    private static readonly List<Player> All = new List<Player>();

    public static event Action OnPlayerAmountChange;

    public static List<Player> Players
    {
        get { All.RemoveAll(p => p == null); return All; }
    }

    internal static void Add(Player player)
    {
        if (All.Contains(player)) return;
        All.Add(player);
        OnPlayerAmountChange?.Invoke();
    }

    internal static void Remove(Player player)
    {
        if (All.Remove(player)) OnPlayerAmountChange?.Invoke();
    }

    public static Player GetPlayerFromBodyPart(Transform part) => part != null ? part.GetComponentInParent<Player>() : null;

    public static Player GetPlayer(ulong steamId) => Players.Find(p => p.SteamID == steamId);

    public static Player GetPlayer(NetworkConnection connection) => Players.Find(p => connection != null && p.Owner == connection);

    public static Player GetNearestAlivePlayer(Vector3 position)
    {
        Player nearest = null;
        float best = float.MaxValue;
        foreach (var player in Players)
        {
            if (player.Vitals.Health <= 0f) continue;
            float distance = (player.transform.position - position).sqrMagnitude;
            if (distance < best) { best = distance; nearest = player; }
        }
        return nearest;
    }
}

// The on-screen texts, printed instead of drawn.
public static class PlayerUI
{
    public static string LookAtText { get; private set; } = string.Empty;
    public static string InspectText { get; private set; } = string.Empty;

    public static void UpdateLookAtText(string text)
    {
        text ??= string.Empty;
        if (text == LookAtText) return;
        LookAtText = text;
        if (text.Length > 0) Debug.Log($"[UI] Look at: {text.Replace("\n", " | ")}");
    }

    public static void ShowInspectInfo(Item item, string text)
    {
        InspectText = text ?? string.Empty;
        Debug.Log($"[UI] {(item != null ? item.GetName() : "?")}: {InspectText}");
    }

    public static void CaughtFishUI(Vector3 position) => Debug.Log($"[UI] Shiny catch at {position}!");

    public static void ShowKillBonuses(List<Bonus> bonuses)
    {
        if (bonuses != null && bonuses.Count > 0) Debug.Log("[UI] Kill bonuses: " + string.Join(", ", bonuses.ConvertAll(b => $"{b.Name} +{b.Score}")));
    }
}
