// Stand-in for the game: strikes, projectiles, explosions and kill scores.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;

public enum ProjectileType : byte { Bullet, Pellet, Arrow, Harpoon }

public class Projectile
{
    public Player Owner;
    public bool IsLocal;
    public bool FromNpc;
    public int Damage;
    public Vector3 Origin;
    public Vector3 Direction;
}

public static class ProjectileManager
{
    // Casts the shot from its origin and hands the first thing it meets (not the shooter) to Hit.
    public static bool Fire(Projectile projectile, ProjectileType type, float range)
    {
        Transform shooter = projectile.Owner != null ? projectile.Owner.transform : null;
        foreach (var hit in Physics.RaycastAll(projectile.Origin, projectile.Direction, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (shooter != null && hit.collider.transform.IsChildOf(shooter)) continue;
            Hit(projectile, type, hit);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Hit(Projectile projectile, ProjectileType type, RaycastHit hit)
    {
        Item item = hit.collider != null ? hit.collider.GetComponentInParent<Item>() : null;
        Vector3 force = projectile.Direction.normalized * 3f;
        if (item is Creature creature) creature.ObserverHit(projectile.Owner, projectile.Damage, force, true);
        else if (item != null) item.LocalHit(force);
        else VFXManager.Play("BulletImpact", hit.point, hit.normal);
    }
}

// Melee and punch strikes: the target the eye rests on, and the hit landing on it.
internal static class Strikes
{
    public static bool Aim(Player player, float reach, Transform[] targets, Vector3[] points, int side)
    {
        targets[side] = null;
        if (player == null) return false;
        Transform eye = player.CamObject != null ? player.CamObject : player.transform;
        foreach (var hit in Physics.RaycastAll(eye.position, eye.forward, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(player.transform)) continue;
            targets[side] = hit.collider.transform;
            points[side] = hit.collider.transform.InverseTransformPoint(hit.point);
            return true;
        }
        return false;
    }

    public static void Land(Player by, Transform target, Vector3 localPoint, int damage, float force)
    {
        if (target == null) return;
        Item item = target.GetComponentInParent<Item>();
        if (item == null) return;
        Vector3 from = by == null ? target.position : by.CamObject != null ? by.CamObject.position : by.transform.position;
        Vector3 push = (target.TransformPoint(localPoint) - from).normalized * force;
        if (item is Creature creature) creature.ObserverHit(by, damage, push, false);
        else item.LocalHit(push);
    }
}

public class ExplosionInfo
{
    public float DamageRadius = 5f;
    public int Damage = 50;
    public float Force = 15f;
    public bool OnlyExplodeOnce = true;
    public bool HasExploded;
    public Player Player;
}

public class ExplosionManager : MonoBehaviour
{
    public static ExplosionManager Instance { get; private set; }

    private void Awake() => Instance = this;

    // Server: damage falls off with distance for every live creature within the radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExplode(Item item, ExplosionInfo info)
    {
        if (item == null || info == null || (info.HasExploded && info.OnlyExplodeOnce) || !InstanceFinder.IsServerStarted) return;
        info.HasExploded = true;
        Vector3 center = item.transform.position;
        VFXManager.Play("Explosion", center, Vector3.up);
        AudioManager.PlayClipAt("Explosion", center, true, AudioDistance.Long, 1f, 0.1f);
        foreach (var creature in FindObjectsByType<Creature>(FindObjectsSortMode.None))
        {
            if (creature == item || creature.IsDead || !creature.IsSpawned) continue;
            Vector3 away = creature.transform.position - center;
            float distance = away.magnitude;
            if (distance > info.DamageRadius) continue;
            int damage = Mathf.Max(1, Mathf.RoundToInt(info.Damage * (1f - distance / Mathf.Max(0.01f, info.DamageRadius))));
            creature.ObserverExplosionHit(info.Player, damage, away.normalized * info.Force);
        }
    }
}

public class Bonus
{
    public string Name;
    public int Score;
    public Bonus(string name, int score) { Name = name; Score = score; }
}

public static class KillScoreCalculator
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Bonus> GetRangedBonuses(Creature creature, Player player, float distance)
    {
        var bonuses = new List<Bonus> { new Bonus("Ranged kill", 10) };
        if (distance > 30f) bonuses.Add(new Bonus("Long shot", Mathf.RoundToInt(distance)));
        return bonuses;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Bonus> GetMeleeBonuses(Creature creature, Player player) => new List<Bonus> { new Bonus("Melee kill", 15) };
}
