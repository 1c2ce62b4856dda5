using System;
using System.Reflection;
using BuriedTreasures.Api;
using HarmonyLib;

namespace BuriedTreasures.Burying;

/// <summary>
/// Takes the item the player's holding logic currently targets, checks that it may be buried and buries it through the API.
/// </summary>
internal static class BuryController
{
    public static bool TryBuryGrabbable(PlayerHolding holding)
    {
        // If the field lookup found nothing by name, burying is off rather than throwing.
        if (holding == null || GrabbableItemField == null)
        {
            return false;
        }

        Player player = Player.LocalPlayer;
        if (player == null || player.BlockInputs)
        {
            // No local player yet, or the game is blocking input, e.g. while a menu is open.
            return false;
        }

        // The pattern check also covers a null field value and a target that isn't an Item.
        if (GrabbableItemField.GetValue(holding) is not Item item)
        {
            return false;
        }

        if (!IsEligible(item))
        {
            return false;
        }

        return Bury(item, player);
    }

    /// <summary>The bury prompt for an item, or null if it can't be buried.</summary>
    public static string PromptFor(Item item)
    {
        if (!IsEligible(item))
        {
            return null;
        }

        string label = string.IsNullOrEmpty(Settings.Bury.PromptLabel.Value) ? "Bury" : Settings.Bury.PromptLabel.Value.Trim();
        return $"{label} {item.GetName()}\n{RightClickInput()}";
    }

    /// <summary>The bound input as the game's own sprite name, so rebinding changes the hint; falls back to "Right Click" if it can't be read.</summary>
    private static string RightClickInput()
    {
        // Any exception while reading the binding falls back to the plain text below.
        try
        {
            var input = GameInfo.Input;
            
            if (input != null)
            {
                var action = input.actions.FindAction("PlayerRightClick", throwIfNotFound: false);
                if (action != null)
                {
                    return SpriteManager.InputToSpriteName(action);
                }
            }
        }
        catch
        {
        }

        return "Right Click";
    }

    private static bool IsEligible(Item item)
    {
        if (!Settings.Bury.Enabled.Value)
        {
            return false;
        }

        if (item == null || item.IsDestroying || item.IsDeinitializing)
        {
            return false;
        }

        // Something a player is holding isn't ours to take
        if (!item.IsInteractable || !item.CanPickUp || item.SyncedHolder)
        {
            return false;
        }

        // ID 255 is never buried
        if (item.ID == Loot.LootTable.NoItem)
        {
            return false;
        }

        return true;
    }

    private static bool Bury(Item item, Player player)
    {
        Guid id = BuriedTreasuresApi.BuryItem(item);
        // Guid.Empty means the API refused to bury the item.
        if (id == Guid.Empty)
        {
            return false;
        }

        // Logged only after a successful bury, never for refused attempts.
        if (Settings.Bury.LogAttempts.Value)
        {
            Plugin.Log.LogDebug($"[Bury] {player.name} buried item id {item.ID} ('{item.GetName()}') as {id}.");
        }

        return true;
    }

    private static readonly FieldInfo GrabbableItemField = AccessTools.Field(typeof(PlayerHolding), "_grabbableItem");
}
