using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Islands;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Loot {
  /// <summary>
  /// Item ids are bytes, so 255 is kept as the "no item" value that TryResolveItem leaves on
  /// failure.
  /// </summary>
  internal static class LootTable {
    public const byte NoItem = 255;

    // Resolved at use, never cached: config reloads and island unlocks both move the result.
    public static int IslandDollars => Settings.Loot.DollarsPerIsland.Value * IslandRegistry.UnlockedNativeCount;
    public static int IslandEuros => Settings.Loot.EurosPerIsland.Value * IslandRegistry.UnlockedNativeCount;
    public static MoneyReward IslandMoney => new MoneyReward(IslandDollars, IslandEuros);


    /// <summary>
    /// Rolls the table, puts an optional forced first entry ahead of the roll, then tries each
    /// entry in order until one spawns. Returns None when nothing could be dropped.
    /// </summary>
    public static BottleContent Drop(string table, Vector3 position, Quaternion rotation, float spawnHeight, Player credit, MoneyReward money, string source, BottleContent first = default) {
      var tag      = source + " Loot";
      var prefix   = "[" + tag + "]";
      var contents = Roll(table);
      if (first.HasValue) contents.Insert(0, first);

      for (var i = 0; i < contents.Count; i++) {
        var content = contents[i];
        bool dropped;
        // A throwing spawn counts as a failed drop, so one broken entry falls through to the next
        // instead of aborting the whole drop.
        try { dropped = LootSpawner.TrySpawn(content, position, rotation, spawnHeight, credit, money, tag); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{prefix} Dropping {content} failed: {ex}"); dropped = false; }

        if (dropped) {
          // contents[0] is the first roll, or the forced first entry when one was given.
          if (i > 0) Plugin.Log.LogInfo($"{prefix} ({content} after {i} reroll(s); first roll was {contents[0]}.)");
          return content;
        }

        Plugin.Log.LogDebug($"{prefix} Couldn't drop {content}; rerolling.");
      }

      // An empty list means the table parsed to nothing; otherwise every entry was tried and
      // refused.
      Plugin.Log.LogInfo(contents.Count == 0
        ? $"{prefix} Dropped nothing: \"{table}\" resolves to nothing."
        : $"{prefix} Dropped nothing: no entry in \"{table}\" could be dropped right now.");
      return BottleContent.None;
    }

    /// <summary>
    /// Parses "name:weight, name, ..." and returns every valid entry once, ordered by a weighted
    /// draw. A null or empty table gives an empty list.
    /// </summary>
    public static List<BottleContent> Roll(string table) {
      var entries = new List<BottleContent>();
      var weights   = new List<float>();
      var total     = 0f;

      foreach (var raw in (table ?? string.Empty).Split(',')) {
        var token = raw.Trim();
        if (token.Length == 0) continue;

        // The last colon splits off the weight, so a name may itself contain colons.
        var colon = token.LastIndexOf(':');
        var name  = (colon >= 0 ? token.Substring(0, colon) : token).Trim();

        // Skip an unknown name rather than failing the whole table.
        if (!TryParse(name, out var content)) { Plugin.Log.LogWarning($"[Loot] Skipping unknown entry '{name}' in \"{table}\"."); continue; }

        // A missing, zero or nonsense weight counts as 1.
        if (colon < 0 || !float.TryParse(token.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight) || weight <= 0f) weight = 1f;

        entries.Add(content);
        weights.Add(weight);
        total += weight;
      }

      // Draw without replacement: the roll is ordered, so the common result is the one most
      // likely to be dropped and a rare one is behind it.
      var order = new List<BottleContent>(entries.Count);
      while (entries.Count > 0) {
        // Range(0, total) can return total itself; the inner loop's index bound stops at the last
        // entry, so that edge still picks an entry.
        var pick = UnityEngine.Random.Range(0f, total);
        int index = 0;
        float cumulative = weights[0];
        while (cumulative < pick && index < weights.Count - 1) cumulative += weights[++index];

        order.Add(entries[index]);
        // Removing the picked weight from the total keeps each later draw proportional to the
        // entries still left.
        total -= weights[index];
        entries.RemoveAt(index);
        weights.RemoveAt(index);
      }
      return order;
    }


    /// <summary>
    /// Resolves an item token: the numeric id, or the spawnable name with spaces ignored.
    /// </summary>
    public static bool TryResolveItem(string token, out byte itemId) {
      itemId = NoItem;
      if (string.IsNullOrWhiteSpace(token)) return false;
      token = token.Trim();

      // A number is read as an id, and only an id that names an existing item is accepted; a name
      // is never tried after a numeric token fails.
      if (byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asId)) {
        if (GameInfo.IDToItem(asId) == null) return false;
        itemId = asId;
        return true;
      }

      // Lowercase with spaces removed matches the key form GameInfoTables.Insert uses for the name
      // table.
      var item = GameInfo.GetSpawnable(token.Replace(" ", "").ToLowerInvariant());
      if (item == null) return false;
      itemId = item.ID;
      return true;
    }

    public static bool TryParse(string token, out BottleContent content) {
      content = BottleContent.None;
      token   = (token ?? string.Empty).Trim();
      if (token.Length == 0) return false;

      // Reserved names come before the item lookup.
      if      (Is(token, "TreasureMap"))                   content = BottleContent.TreasureMap();
      else if (Is(token, "MemoNote") || Is(token, "Memo")) content = BottleContent.Note(null);
      else if (Is(token, "RandomBait") || Is(token, "Bait")) content = BottleContent.RandomBait();
      else if (Is(token, "MiniBoss"))                      content = BottleContent.MiniBoss();
      else if (Is(token, "Dollars") || Is(token, "Money")) content = BottleContent.Dollars();
      else if (Is(token, "Euro"))                          content = BottleContent.Euros();
      else if (Is(token, "TinyDripFish"))                  content = BottleContent.DripFish(true);
      else if (Is(token, "AnyDripFish") || Is(token, "DripFish")) content = BottleContent.DripFish(false);
      else if (Is(token, "Explosion"))                     content = BottleContent.Explosion();
      else if (Is(token, "AirRaidFlare"))                  content = BottleContent.AirRaidFlare();
      else if (TryResolveItem(token, out var itemId))      content = BottleContent.Item(itemId);
      else                                                 return false;

      return true;
    }

    public static bool TryParseContent(string token, out BottleContent content) {
      // At most three parts, so an island name after the second colon keeps its own colons.
      var parts = (token ?? string.Empty).Trim().Split(new[] { ':' }, 3);
      // Anything that isn't "Coordinates:<n>..." goes through the plain name parser, so a bare
      // "Coordinates" is treated as an unknown name.
      if (parts.Length < 2 || !Is(parts[0].Trim(), "Coordinates")) return TryParse(token, out content);

      content = BottleContent.None;
      // Island numbers start at 1; 0 or a value outside the byte range is rejected with a warning.
      if (!byte.TryParse(parts[1].Trim(), out var island) || island < 1) {
        Plugin.Log.LogWarning($"[Loot] '{token}' needs an island number from 1 up, e.g. Coordinates:3:Shiverpine Cove.");
        return false;
      }
      content = BottleContent.IslandCoordinates(island, parts.Length > 2 ? parts[2].Trim() : string.Empty);
      return true;
    }

    private static bool Is(string token, string reserved) => token.Equals(reserved, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A reward in both currencies.
  /// </summary>
  internal readonly struct MoneyReward {
    public MoneyReward(int dollars, int euros) { Dollars = dollars; Euros = euros; }

    public int Dollars { get; }
    public int Euros   { get; }

    /// <summary>
    /// Any currency other than Euro pays in dollars.
    /// </summary>
    public int For(Currency currency) => currency == Currency.Euro ? Euros : Dollars;
    public override string ToString() => $"${Dollars} / {Euros} euro";
  }

  /// <summary>
  /// The coin burst an item makes when it is destroyed by paying out.
  /// </summary>
  internal static class PaidOutFx {
    /// <summary>
    /// Sent as the second destroy argument so the patch can tell a payout from an ordinary destroy,
    /// which sends byte.MaxValue.
    /// </summary>
    public const byte PaidOutMarker = 192;

    /// <summary>
    /// Removes <paramref name="prop"/>, marking a money payout so that clients play the burst.
    /// </summary>
    public static void HostDestroy(Item prop, BottleContent dropped, byte otherwise) {
      // Only money drops use reason 7 with the marker; PaidOutFxPatch.Prefix checks for exactly
      // that pair.
      if (dropped.Kind == BottleContentKind.Money) {
        prop.DestroyItem(Items.CreatureProp.DestroyReasonImmediate, PaidOutMarker);
        return;
      }
      prop.DestroyItem(otherwise, byte.MaxValue);
    }

    /// <summary>
    /// The client half: the configured break effect and sound at the prop. It must never throw
    /// into the destroy path.
    /// </summary>
    public static void Play(Vector3 pos) {
      var vfx = Settings.TreasureChests.BreakVfx.Value;
      // "GoldCoins" is a reserved value for the mod's own coin burst; any other non-blank value is
      // passed to VFXManager as an effect name.
      if (string.Equals(vfx?.Trim(), "GoldCoins", StringComparison.OrdinalIgnoreCase)) {
        try { Chest.CoinBurst.Play(pos, Settings.TreasureChests.BreakCoins.Value); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Loot] Coin burst failed: {ex}"); }
      }
      else if (!string.IsNullOrWhiteSpace(vfx)) {
        try { VFXManager.Play(vfx, pos, Vector3.up); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Loot] Payout VFX '{vfx}' failed: {ex}"); }
      }

      var snd = Settings.TreasureChests.BreakSound.Value;
      if (!string.IsNullOrWhiteSpace(snd)) {
        try { AudioManager.PlayClipAt(snd, pos, true, AudioDistance.Near, 0.7f, 0f); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Loot] Payout sound '{snd}' failed: {ex}"); }
      }
    }
  }

  /// <summary>
  /// Plays <see cref="PaidOutFx"/> when a money-paying bottle or chest reports a payout.
  /// </summary>
  /// <remarks>
  /// A prefix on the generated ObserverDestroyItem RPC body; if that can't be found the patch is
  /// skipped and payouts stay quiet.
  /// </remarks>
  [HarmonyPatch]
  internal static class PaidOutFxPatch {
    /// <summary>
    /// The RPC body name carries a generated suffix, so it is matched by prefix and by its two
    /// parameters instead of an exact name.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod()
      => HarmonyLib.AccessTools.GetDeclaredMethods(typeof(Item))
        .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___ObserverDestroyItem", StringComparison.Ordinal) && m.GetParameters().Length == 2);

    private static bool Prepare(System.Reflection.MethodBase original) {
      // Harmony calls Prepare a second time with the resolved method; only the first call, with
      // null, needs the lookup.
      if (original != null) return true;
      var found = TargetMethod() != null;
      if (!found) Plugin.Log.LogWarning("[Loot] Item has no ObserverDestroyItem RPC body; bottles and chests paying money won't burst into coins.");
      return found;
    }

    private static void Prefix(Item __instance, byte __0, byte __1) {
      // Both the reason and the marker must match, so other immediate destroys stay silent.
      if (__0 != Items.CreatureProp.DestroyReasonImmediate || __1 != PaidOutFx.PaidOutMarker) return;
      // Limited to bottles and chests, so the memo and native items never play the burst even with
      // a matching pair.
      if (!(Items.CustomItemRegistry.Bottle.Is(__instance) || Items.CustomItemRegistry.Chest.Is(__instance))) return;
      PaidOutFx.Play(__instance.transform.position);
    }
  }
}
