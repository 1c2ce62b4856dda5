using System.Collections.Generic;
using System.Globalization;
using BuriedTreasures.Islands;
using UnityEngine;

namespace BuriedTreasures.Chest;

/// <summary>
/// The current chest's hitpoints and reward, worked out from the per-island tables in the settings,
/// the number of unlocked islands and the number of players.
/// </summary>
internal static class ChestScaling
{
    private static int PlayerCount
    {
        get
        {
            var players = PlayerManager.Players;
            // An empty or missing player list counts as one player, so the player factor never
            // zeroes out hitpoints or rewards.
            return players is { Count: > 0 } ? players.Count : 1;
        }
    }

    /// <summary>
    /// Islands count from 1 and never drop below 1, so the table index island - 1 used below is
    /// never negative.
    /// </summary>
    private static int Island => Mathf.Max(1, IslandRegistry.UnlockedCount);

    /// <summary>Hitpoints for a chest: the flat setting (at least 1) when scaling is off, otherwise derived from progress.</summary>
    public static int BaseMaxHp()
    {
        if (!Settings.TreasureChests.ScaleWithProgress.Value)
        {
            return Mathf.Max(1, Settings.TreasureChests.FlatHitpoints.Value);
        }

        var damagePerSecond = BestDpsUpTo(Island);           // Unlocked islands raise the number, never back down
        // Worked in double so a large product can't overflow int, e.g. 40 DPS x 2 players x 30 s =
        // 2400 hitpoints.
        double hitpoints = (double)damagePerSecond * PlayerCount * Settings.TreasureChests.SecondsToBreak.Value;
        // Clamped to 1..int.MaxValue before the cast, so a scaled chest always has at least one
        // hitpoint.
        return (int)System.Math.Min(System.Math.Max(1d, System.Math.Round(hitpoints)), int.MaxValue);
    }

    /// <summary>What the current island's chest pays out: flat defaults when scaling is off, otherwise from the per-island tables.</summary>
    public static Loot.MoneyReward Reward()
    {
        if (!Settings.TreasureChests.ScaleWithProgress.Value)
        {
            return new Loot.MoneyReward(Settings.TreasureChests.FlatReward.Value, Settings.TreasureChests.FlatEuroReward.Value);
        }

        int dollars = Scaled(DollarRewards.Get(Settings.TreasureChests.DollarRewardPerIsland.Value), Settings.TreasureChests.FlatReward.Value);
        int euros = Scaled(EuroRewards.Get(Settings.TreasureChests.EuroRewardPerIsland.Value), Settings.TreasureChests.FlatEuroReward.Value);
        return new Loot.MoneyReward(dollars, euros);
    }

    private static int Scaled(float[] multipliers, int flat)
    {
        // An empty table, including one whose entries were all rejected, falls back to the flat
        // amount for that currency.
        if (multipliers.Length == 0)
        {
            return flat;
        }

        // Past the end of the table, the last entry is reused for every later island.
        int island = Mathf.Min(Island, multipliers.Length);
        // For example, base 100, a multiplier of 1.5 for island 2 and 3 players pay 450.
        double reward = (double)Settings.TreasureChests.BaseMoneyReward.Value * multipliers[island - 1] * PlayerCount;
        // A reward may round to 0 but is never negative and never past int.MaxValue.
        return (int)System.Math.Min(System.Math.Max(0d, System.Math.Round(reward)), int.MaxValue);
    }

    /// <summary>For the log: where a chest's size and reward are coming from.</summary>
    public static string Describe()
    {
        if (!Settings.TreasureChests.ScaleWithProgress.Value)
        {
            return "flat [Treasure Chests] FlatHitpoints/FlatReward/FlatEuroReward";
        }

        return $"island {Island}, {PlayerCount} player(s), {BestDpsUpTo(Island):0.#} DPS each x {Settings.TreasureChests.SecondsToBreak.Value:0.#} s";
    }

    // Each table is parsed again only when its setting text changes, not on every read
    private static readonly TableCache Dps = new();
    private static readonly TableCache DollarRewards = new();
    private static readonly TableCache EuroRewards = new();

    private sealed class TableCache
    {
        private string _source;
        private float[] _values = System.Array.Empty<float>();

        public float[] Get(string source)
        {
            // _source starts null, so a null setting returns the empty table without parsing, the
            // same result Parse would give.
            if (source == _source)
            {
                return _values;
            }

            _source = source;
            _values = Parse(source);
            return _values;
        }

        private static float[] Parse(string source)
        {
            var values = new List<float>();
            foreach (string token in (source ?? string.Empty).Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // Invariant culture so "1.5" reads the same in every locale; negative values are
                // dropped with a warning, not clamped.
                if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value >= 0f)
                {
                    values.Add(value);
                }
                else
                {
                    Plugin.Log.LogWarning($"[Chest] Ignoring \"{trimmed}\" in the per-island list \"{source}\": not a number >= 0.");
                }
            }

            return values.ToArray();
        }
    }

    /// <summary>
    /// The highest DPS in <c>HpScalePerIsland</c> among the islands up to <paramref name="island"/>. Without a table,
    /// the flat hitpoints spread over <c>SecondsToBreak</c>.
    /// </summary>
    private static float BestDpsUpTo(int island)
    {
        float[] dps = Dps.Get(Settings.TreasureChests.HpScalePerIsland.Value);
        if (dps.Length == 0)
        {
            // Spreading the flat hitpoints over the break time gives them back once BaseMaxHp
            // multiplies by the seconds, for one player: 300 hp over 30 s is 10 DPS.
            return Mathf.Max(1, Settings.TreasureChests.FlatHitpoints.Value) / Mathf.Max(1f, Settings.TreasureChests.SecondsToBreak.Value);
        }

        float best = 0f;
        // Taking the maximum over all unlocked islands means a smaller later entry can't shrink
        // chests.
        int last = Mathf.Min(island, dps.Length);
        for (int i = 0; i < last; i++)
        {
            best = Mathf.Max(best, dps[i]);
        }

        return best;
    }
}
