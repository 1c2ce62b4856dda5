/*
 * Replaces the ranged and melee kill-bonus lists with empty ones when the creature is a chest, so
 * destroying a chest earns no kill bonuses.
 */
using System.Collections.Generic;
using BuriedTreasures.Items;
using HarmonyLib;

namespace BuriedTreasures.Chest
{
    [HarmonyPatch]
    internal static class ChestNoKillBonusesPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(KillScoreCalculator), "GetRangedBonuses");
            yield return AccessTools.Method(typeof(KillScoreCalculator), "GetMeleeBonuses");
        }

        private static void Postfix(Creature creature, ref List<Bonus> __result)
        {
            if (CustomItemRegistry.Chest.Is(creature))
            {
                __result = new List<Bonus>();
            }
        }
    }
}
