/*
 * Gives by-reference accessors to private Item fields, built once when the class is first used.
 * Each delegate takes an Item and returns a ref to the field, so callers can both read and
 * overwrite it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Items {
    /// <summary>
    /// Private Item fields the mod reads.
    /// </summary>
    internal static class ItemFields {
        public static readonly AccessTools.FieldRef<Item, List<Renderer>> Renderers
            = AccessTools.FieldRefAccess<Item, List<Renderer>>("_renderers");

        public static readonly AccessTools.FieldRef<Item, List<Renderer>> SkinRenderers
            = AccessTools.FieldRefAccess<Item, List<Renderer>>("_skinRenderers");

        public static readonly AccessTools.FieldRef<Item, SkinPreset> SkinPreset
            = AccessTools.FieldRefAccess<Item, SkinPreset>("_skinPreset");

        /// <summary>
        /// Returns the array itself, so replacing an element changes the item's own colliders.
        /// </summary>
        public static readonly AccessTools.FieldRef<Item, Collider[]> WorldColliders
            = AccessTools.FieldRefAccess<Item, Collider[]>("_worldColliders");

        public static readonly AccessTools.FieldRef<Item, Collider> PickUpCollider
            = AccessTools.FieldRefAccess<Item, Collider>("_pickUpCollider");

        /// <summary>
        /// Reads the field named "_mesh".
        /// </summary>
        public static readonly AccessTools.FieldRef<Item, Mesh> InventoryMesh
            = AccessTools.FieldRefAccess<Item, Mesh>("_mesh");

        public static readonly AccessTools.FieldRef<Item, string> HoverString
            = AccessTools.FieldRefAccess<Item, string>("_hoverString");

        /// <summary>
        /// Reads the field named "_weight".
        /// </summary>
        public static readonly AccessTools.FieldRef<Item, float> StandardWeight
            = AccessTools.FieldRefAccess<Item, float>("_weight");
    }
}
