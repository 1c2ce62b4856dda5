using System.Reflection;
using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Chest;

/// <summary>
/// Turns a template item into a treasure chest: creature-prop hitpoints, the flat reward as its worth, the HP scaler,
/// the chest model, a heavy rigidbody and, if enabled, buoyancy.
/// </summary>
internal static class ChestTemplate
{
    private const float HeavyMass = 500f;

    public static void Build(Item template)
    {
        // Flat hitpoints are the starting value here; ChestHpScaler is added further down.
        CreatureProp.Configure(template, Mathf.Max(1, Settings.TreasureChests.FlatHitpoints.Value));

        // The item's base worth is the flat reward
        FieldInfo worthField = AccessTools.Field(typeof(Item), "_worth");
        // If the field can't be found by name, the template keeps its existing worth rather than
        // failing.
        worthField?.SetValue(template, Settings.TreasureChests.FlatReward.Value);

        template.gameObject.AddComponent<ChestHpScaler>();

        ChestModel.Apply(template);
        CreatureStill.Apply(template);

        var rigidbody = template.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            // A heavy body so the chest isn't easily shoved around.
            rigidbody.mass = HeavyMass;
        }

        if (Settings.TreasureChests.FloatOnWater.Value)
        {
            // Added only when the setting is on at build time; changing it later doesn't touch an
            // existing template.
            template.gameObject.AddComponent<ChestBuoyancy>();
        }
    }
}
