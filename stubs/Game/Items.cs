// Stand-in for the game: items and creatures (Item, Creature, Fish, GroundBait, Map, Explosive, Melee, Weapon) and their parts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

#pragma warning disable CS0649 // fields the game's editor fills (here the world builder)

public enum DestroyType : byte { Poof = 0, Sold = 1, Eaten = 2, PlayerDespawn = 3, Water = 4, Explosion = 5, Broken = 6, Immediate = 7 }

public enum BossType : byte { None, MiniBoss, Boss }

public class SkinPreset : ScriptableObject { }

public class RadarUI : MonoBehaviour { }

public class ItemExtraRigidbody : MonoBehaviour { public Rigidbody Rig; }

public class RigidbodySync : NetworkBehaviour
{
    [SerializeField] internal Rigidbody[] _extraHinges = new Rigidbody[0];
    private SyncVar<Vector3> _hostPosition = new SyncVar<Vector3>(); // stand-in: carries where the host's body lies to remote copies

    // The host (or an offline game) simulates the bodies.
    public bool IsSimulatedLocal => InstanceFinder.IsServerStarted || !InstanceFinder.IsClientStarted;

    public void SetKinematic(bool kinematic)
    {
        var rig = GetComponent<Rigidbody>();
        if (rig != null) rig.isKinematic = kinematic;
    }

    // Stand-in for the engine's joints: the hinged parts ride along with the body.
    private void Awake()
    {
        foreach (var hinge in _extraHinges) if (hinge != null) hinge.isKinematic = true;
        _hostPosition.OnChange += (previous, next, asServer) => { if (!asServer && !IsSimulatedLocal) transform.position = next; };
    }

    // Stand-in for the engine's collision response: a falling body comes to rest on whatever solid lies under it.
    private void FixedUpdate()
    {
        var rig = GetComponent<Rigidbody>();
        if (rig == null || rig.isKinematic) return;
        float dt = Time.fixedDeltaTime, bottom = 0f;
        if (!IsSimulatedLocal) { rig.linearVelocity = -Physics.gravity * dt; return; } // the host moves this copy: the step's gravity cancels out
        Vector3 v = rig.linearVelocity + Physics.gravity * dt, pos = rig.position;
        if (IsServerInitialized) _hostPosition.Value = pos;
        if (v.y > 0f) return;
        foreach (var c in GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger && c.attachedRigidbody == rig) bottom = Mathf.Max(bottom, pos.y - c.bounds.min.y);
        foreach (var hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, 0.5f + bottom - v.y * dt, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            // Another body counts only below this one's bottom, never one it overlaps (else two overlapping bodies lift each other without end).
            if (hit.collider.transform.IsChildOf(transform) || (hit.rigidbody != null && hit.point.y > pos.y - bottom + 0.01f)) continue;
            rig.position = new Vector3(pos.x, hit.point.y + bottom, pos.z);
            rig.linearVelocity = new Vector3(v.x * 0.8f, -Physics.gravity.y * dt, v.z * 0.8f); // the step's gravity cancels out
            rig.angularVelocity *= 0.8f;
            return;
        }
    }
}

public class Item : NetworkBehaviour
{
    // Part lists and settings the world builder fills on its prefabs (the game sets them in the editor).
    [SerializeField] internal byte _id;
    [SerializeField] internal string _displayName;
    [SerializeField] internal int _worth;
    [SerializeField] internal float _weight = 1f;
    [SerializeField] internal bool _sinks;
    [SerializeField] internal bool _ignoredByCloseDots;
    [SerializeField] internal List<Renderer> _renderers = new List<Renderer>();
    [SerializeField] internal List<Renderer> _skinRenderers = new List<Renderer>();
    [SerializeField] internal SkinPreset _skinPreset;
    [SerializeField] internal Collider[] _worldColliders = new Collider[0];
    [SerializeField] internal Collider _pickUpCollider;
    [SerializeField] internal Mesh _mesh;
    [SerializeField] internal ItemExtraRigidbody[] _extraRigs = new ItemExtraRigidbody[0];
    internal string _hoverString;
    public SyncVar<byte> _curSkin = new SyncVar<byte>();
    private SyncVar<int> _observedDestroy = new SyncVar<int>(); // stand-in: carries the destroy to remote observers
    private Player _syncedHolder;

    public float Cookness;
    public float BettingMultiplier = 1f;
    public float KillScoreMultiplier = 1f;
    public bool IsInteractable = true;
    public bool CanPickUp = true;
    public Item AttachedRod;

    public byte ID => _id;
    public int Worth => _worth;
    public byte CurSkin => _curSkin.Value;
    public Player Holder { get; internal set; }
    public Player SyncedHolder => _syncedHolder;
    public bool IsDestroying { get; private set; }
    public Rigidbody Rig => GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();
    public Creature Creature => this as Creature;
    public Weapon Weapon => this as Weapon;
    public Melee Melee => this as Melee;

    public void SetID(byte id) => _id = id;

    protected virtual void Awake()
    {
        _observedDestroy.OnChange += (previous, next, asServer) =>
        {
            if (!asServer && !IsServerInitialized && next != 0) RpcLogic___ObserverDestroyItem_2166136261((byte)((next - 1) >> 8), (byte)(next - 1));
        };
    }

    public override void OnStartClient() => base.OnStartClient();

    public override void OnStopServer() => base.OnStopServer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => string.IsNullOrEmpty(_displayName) ? name.Replace("(Clone)", "").Trim() : _displayName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover() => _hoverString = $"{GetName()}\n[E] Pick up";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSyncedHolder(Player newHolder)
    {
        _syncedHolder = newHolder;
        Holder = newHolder;
        var rig = Rig;
        if (rig != null) rig.isKinematic = newHolder != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave(SavedItem savedItem)
    {
        if (savedItem == null) return;
        Cookness = savedItem.Cookness;
        BettingMultiplier = savedItem.BettingMultiplier;
        KillScoreMultiplier = savedItem.KillScoreMultiplier;
        if (savedItem.SkinIndex != 0) _curSkin.Value = savedItem.SkinIndex;
        if (this is Creature creature) creature.RandomizedWeight = savedItem.Weight;
        if (this is Weapon weapon)
            weapon.Attachments = new WeaponAttachments
            {
                Sight = savedItem.Sight, BarrelAttachment = savedItem.BarrelAttachment, AmmoType = savedItem.AmmoType,
                ExtendedMag = savedItem.ExtendedMag, LaserSight = savedItem.LaserSight
            };
        if (this is Melee melee) melee.SharpnessIndex = savedItem.Sharpness;
    }

    // Knock-back from a hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Vector3 force)
    {
        var rig = Rig;
        if (rig != null && !rig.isKinematic) rig.linearVelocity += force / Mathf.Max(0.01f, rig.mass);
        Debug.Log($"[Game] {GetName()} knocked back by {force}.");
    }

    // Server: every observer runs the destroy body, then the item is despawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem(byte destroyType, byte marker = byte.MaxValue)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        RpcLogic___ObserverDestroyItem_2166136261(destroyType, marker);
        if (!IsServerInitialized) { Destroy(gameObject); return; }
        _observedDestroy.Value = 1 + (destroyType << 8 | marker);
        Despawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ObserverDestroyItem_2166136261(byte destroyType, byte marker)
    {
        IsDestroying = true;
        if (Holder != null && Holder.Holding != null && Holder.Holding.HeldItem == this) Holder.Holding.Release();
        if (destroyType == (byte)DestroyType.Poof) ParticleManager.Play("Poof", transform.position, Vector3.up);
        Debug.Log($"[Game] {GetName()} destroyed ({(DestroyType)destroyType}).");
    }
}

public class Creature : Item
{
    [SerializeField] internal int _maxHp = 10;
    [SerializeField] internal bool _excludeFromJournal;
    [SerializeField] internal bool _ignoreDeathByWater;
    [SerializeField] internal bool _skipRandomizedWeight;
    [SerializeField] internal GameObject _enableOnShiny;
    [SerializeField] internal BossType _bossType;
    public SyncVar<int> _hp = new SyncVar<int>();
    private bool _killOnSpawn, _died;

    public float RandomizedWeight;
    public bool IsDrip { get; private set; }
    public int MaxHp => _maxHp;
    public bool IsDead => _died || _hp.Value <= 0;
    public BossType BossType => _bossType;
    public bool ExcludeFromJournal => _excludeFromJournal;

    protected override void Awake()
    {
        base.Awake();
        _hp.SetInitialValues(Mathf.Max(1, _maxHp));
        // Observers that aren't the server see the death through the synced HP.
        _hp.OnChange += (previous, next, asServer) => { if (!asServer && !IsServerInitialized && previous > 0 && next <= 0) OnDeath(); };
        if (RandomizedWeight <= 0f) RandomizedWeight = _skipRandomizedWeight ? _weight : _weight * UnityEngine.Random.Range(0.8f, 1.2f);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (_killOnSpawn) _died = true;
        _hp.Value = _killOnSpawn ? 0 : Mathf.Max(1, MaxHp);
    }

    // Spawns (or turns) the creature dead without a death.
    public void ServerKillOnSpawn()
    {
        _killOnSpawn = true;
        if (IsServerInitialized) { _died = true; _hp.Value = 0; }
    }

    public void SetDrip()
    {
        IsDrip = true;
        if (_enableOnShiny != null) _enableOnShiny.SetActive(true);
        Debug.Log($"[Game] {GetName()} is a drip creature.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverHit(Player playerWhoHit, int damage, Vector3 force, bool ranged)
    {
        LocalHit(force);
        if (IsServerInitialized) ServerDamage(playerWhoHit, damage, ranged);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverExplosionHit(Player player, int damage, Vector3 force)
    {
        LocalHit(force);
        if (IsServerInitialized) ServerDamage(player, damage, true);
    }

    private void ServerDamage(Player by, int damage, bool ranged)
    {
        if (IsDead || damage <= 0) return;
        _hp.Value = Mathf.Max(0, _hp.Value - damage);
        Debug.Log($"[Game] {GetName()} took {damage} damage ({_hp.Value}/{MaxHp} HP).");
        if (_hp.Value > 0) return;
        float distance = by != null ? Vector3.Distance(by.transform.position, transform.position) : 0f;
        PlayerUI.ShowKillBonuses(ranged ? KillScoreCalculator.GetRangedBonuses(this, by, distance) : KillScoreCalculator.GetMeleeBonuses(this, by));
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        _died = true;
        Debug.Log($"[Game] {GetName()} died.");
    }
}

public class Fish : Creature
{
    [SerializeField] internal float _rotForce = 1f;
    [SerializeField] internal float _jumpForce = 1f;
    [SerializeField] internal float _towardsWaterForce = 1f;
    [SerializeField] internal bool _jumpOnWater = true;
    [SerializeField] internal bool _jumpToLandOnWater = true;
    [SerializeField] internal bool _useTorqueInsteadOfJoints;
    public List<Joint> _joints = new List<Joint>();
}

public class GroundBait : Item
{
    [SerializeField] internal BaitInfo _bait;
}

public class Map : Item
{
    [SerializeField] internal RadarUI _radar;
}

public class Explosive : Item
{
    [SerializeField] internal float _fuseSeconds = 3f;
    [SerializeField] internal float _damageRadius = 5f;
    [SerializeField] internal int _damage = 50;
    [SerializeField] internal float _force = 15f;
    private float _explodeAt = -1f;

    public bool IsActivated => _explodeAt >= 0f;
    public Player Activator { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverActivate(uint tick, bool thrown, bool silent, Player player)
    {
        if (IsActivated) return;
        Activator = player;
        _explodeAt = Time.time + _fuseSeconds;
        if (!silent) AudioManager.PlayClipAt("FuseLit", transform.position, true, AudioDistance.Near, 0.6f, 0.05f);
        Debug.Log($"[Game] {GetName()} lit (tick {tick}), {_fuseSeconds:0.#} s fuse.");
    }

    private void Update()
    {
        if (IsActivated && !IsDestroying && IsServerInitialized && Time.time >= _explodeAt) Explode();
    }

    // Server: the blast, then the explosive is gone.
    public void Explode()
    {
        var info = new ExplosionInfo { DamageRadius = _damageRadius, Damage = _damage, Force = _force, OnlyExplodeOnce = true, Player = Activator };
        if (ExplosionManager.Instance != null) ExplosionManager.Instance.ServerExplode(this, info);
        DestroyItem((byte)DestroyType.Explosion);
    }
}

public class Melee : Item
{
    [SerializeField] internal int _damage = 10;
    [SerializeField] internal float _range = 2.5f;
    [SerializeField] internal float _force = 4f;
    internal Transform[] _curTarget = new Transform[2];
    internal Vector3[] _targetHitPoint = new Vector3[2];
    public byte SharpnessIndex;

    // A swing of the held weapon: the strike lands on what the holder looks at, then the weapon returns.
    public void Swing(int side = 0)
    {
        if (Holder == null) return;
        if (Strikes.Aim(Holder, _range, _curTarget, _targetHitPoint, side)) HitTarget(side);
        StartReturning(side, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HitTarget(int side) => Strikes.Land(Holder, _curTarget[side], _targetHitPoint[side], _damage, _force);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartReturning(int side, bool finished)
    {
        if (finished && _curTarget[side] == null) Debug.Log($"[Game] {GetName()} swung at nothing.");
    }
}

[Serializable]
public class WeaponAttachments
{
    public byte Sight, BarrelAttachment, AmmoType;
    public bool ExtendedMag, LaserSight;
}

public class Weapon : Item
{
    [SerializeField] internal int _damage = 20;
    [SerializeField] internal float _range = 150f;
    [SerializeField] internal ProjectileType _projectileType = ProjectileType.Bullet;
    public WeaponAttachments Attachments = new WeaponAttachments();

    // A shot from the holder's eye along its facing.
    public void Shoot()
    {
        if (Holder == null) return;
        Transform eye = Holder.CamObject != null ? Holder.CamObject : Holder.transform;
        var projectile = new Projectile
        {
            Owner = Holder, IsLocal = Holder == Player.LocalPlayer, Damage = _damage,
            Origin = eye.position, Direction = eye.forward
        };
        ProjectileManager.Fire(projectile, _projectileType, _range);
    }
}
