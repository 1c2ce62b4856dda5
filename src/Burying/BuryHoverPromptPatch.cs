using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Burying;

/// <summary>
/// Shows the bury prompt whenever an item is hovered, after the game has
/// written its own hover text.
/// </summary>
[HarmonyPatch(typeof(Item), nameof(Item.Hover))]
internal static class BuryHoverPromptPatch
{
    /// <summary>
    /// Runs after the game's Hover, so the prompt overwrites the hover text the game just set.
    /// </summary>
    private static void Postfix(Item __instance)
    {
        var overlay = BuryController.PromptFor(__instance);
        // Null means no bury prompt for this item; the game's own text stays.
        if (overlay == null)
            return;

        // The on-screen prompt.
        PlayerUI.UpdateLookAtText(overlay);

        // Also written into the item's own hover string.
        ItemFields.HoverString(__instance) = overlay;
    }
}
