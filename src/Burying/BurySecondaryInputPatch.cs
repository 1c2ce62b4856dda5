using HarmonyLib;

namespace BuriedTreasures.Burying;

/// <summary>
/// After the game handles the secondary input, tries to bury the grabbable
/// the player is holding.
/// </summary>
[HarmonyPatch(typeof(PlayerHolding), nameof(PlayerHolding.SecondaryInput))]
internal static class BurySecondaryInputPatch
{
    /// <summary>
    /// Runs after every secondary input, whatever the game itself did with it.
    /// </summary>
    private static void Postfix(PlayerHolding __instance)
    {
        BuryController.TryBuryGrabbable(__instance);
    }
}
