using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Configures the bottle item template: creature-prop setup, the bottle model, the sighting
    /// component and, when enabled, buoyancy.
    /// </summary>
    internal static class BottleTemplate
    {
        // Item's private _sinks flag.
        static readonly AccessTools.FieldRef<Item, bool> Sinks = AccessTools.FieldRefAccess<Item, bool>("_sinks");

        public static void Build(Item template)
        {
            // These steps run once on the template, so every bottle spawned from it inherits the
            // setup.
            CreatureProp.Configure(template, 1);
            BottleModel.Apply(template);
            CreatureStill.Apply(template);

            template.gameObject.AddComponent<BottleSighting>();

            // The sink flag and the buoyancy component are only ever set together, and only when
            // floating on water is enabled.
            if (Settings.Bottles.FloatOnWater.Value)
            {
                Sinks(template) = true;
                template.gameObject.AddComponent<BottleBuoyancy>();
            }
        }
    }
}
