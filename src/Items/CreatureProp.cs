using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Items {
  /// <summary>
  /// Helpers for the mod's props that are cloned from a creature.
  /// </summary>
  internal static class CreatureProp {
    // Item destroy reasons.
    public const byte DestroyReasonPoof = 0;
    public const byte DestroyReasonImmediate = 7;

    /// <summary>
    /// Resolves the base creature named in configuration.
    /// </summary>
    /// <remarks>
    /// A key that matches no creature falls back to the first creature under Items/Creatures,
    /// with a line in the log.
    /// </remarks>
    public static Item FindBase(string baseCreatureKey, string label) {
      // Normalized the same way as the game's name table: spaces removed, lowercase.
      var key = (baseCreatureKey ?? "").Replace(" ", "").ToLowerInvariant();
      var spawnable = string.IsNullOrEmpty(key) ? null : GameInfo.GetSpawnable(key);
      var creature = spawnable != null ? spawnable.GetComponent<Creature>() : null;
      if (creature != null) return creature;

      // The fallback may still be null when no creature is found, and the caller then disables the
      // item.
      var anyCreature = Resources.LoadAll<Creature>("Items/Creatures") is { Length: > 0 } creatures ? creatures[0] : null;
      if (anyCreature != null)
        Plugin.Log.LogWarning($"[Registry] {label} = '{baseCreatureKey}' isn't a known creature; falling back to '{anyCreature.name}'.");
      return anyCreature;
    }

    /// <summary>
    /// The first shared material among the item's renderers.
    /// </summary>
    public static Material FindItemMaterial(Item template) {
      foreach (var renderer in template.GetComponentsInChildren<Renderer>(true))
        if (renderer.sharedMaterial != null)
          return renderer.sharedMaterial;

      return null;
    }

    /// <summary>
    /// Sets the clone's hit points and keeps it out of the journal, death by water and
    /// randomized weight.
    /// </summary>
    public static void Configure(Item template, int maxHp) {
      var creature = template.GetComponent<Creature>();

      // A field that isn't found is skipped instead of throwing, so a missing field leaves the
      // clone's default value.
      AccessTools.Field(typeof(Creature), "_maxHp")?.SetValue(creature, maxHp);
      AccessTools.Field(typeof(Creature), "_excludeFromJournal")?.SetValue(creature, true);
      AccessTools.Field(typeof(Creature), "_ignoreDeathByWater")?.SetValue(creature, true);
      AccessTools.Field(typeof(Creature), "_skipRandomizedWeight")?.SetValue(creature, true);
    }
  }

  /// <summary>
  /// Remembers which props have already been handled.
  /// </summary>
  internal static class CreaturePropDeath {
    /// <summary>
    /// Keyed by object id; ids stay claimed until ClearAll, so a reused id would not be claimed
    /// again before that.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> Handled = new System.Collections.Generic.HashSet<int>();

    /// <summary>
    /// True the first time <paramref name="objectId"/> is claimed.
    /// </summary>
    public static bool ClaimOnce(int objectId) => Handled.Add(objectId);

    /// <summary>
    /// Forgets every claim.
    /// </summary>
    public static void ClearAll() => Handled.Clear();
  }
}
