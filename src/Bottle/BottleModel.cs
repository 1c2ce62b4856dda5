/*
 * Replaces the bottle item's visuals with an OBJ model embedded in the mod. Apply disables every
 * existing renderer and adds a child named "BottleModel", which BottleBuoyancy looks up to find
 * the neck. It then points the item's renderer list, skin data, colliders and inventory mesh at
 * that child. BuildMesh scales and centres the OBJ, and MaterialUv picks a palette colour for each
 * material by its name.
 */
using System;
using System.Collections.Generic;
using BuriedTreasures.Items;
using BuriedTreasures.Models;
using UnityEngine;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Swaps the bottle's mesh for the one that ships with the mod.
    /// </summary>
    internal static class BottleModel
    {
        private const float HeightMeters = 0.35f; // how tall the bottle stands in the world
        private static readonly Vector3 ModelOffset = Vector3.zero;   // metres, in unscaled local space
        private static readonly Vector3 ModelRotation = new Vector3(30f, 30f, 0f);
        public static void Apply(Item template)
        {
            Mesh mesh = BuildMesh(ObjModel.LoadEmbedded("BuriedTreasures.Props.MessageBottle.obj"));
            Material material = CreatureProp.FindItemMaterial(template);
            Renderer[] hidden = template.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < hidden.Length; i++)
            {
                hidden[i].enabled = false;
            }
            Transform prefab = template.transform;
            // The x component of lossyScale stands in for a uniform scale. A zero scale is treated
            // as 1 to avoid dividing by zero.
            float parentScale = prefab.lossyScale.x;
            if (Mathf.Approximately(parentScale, 0f))
            {
                parentScale = 1f;
            }
            GameObject model = new GameObject("BottleModel") { layer = prefab.gameObject.layer };
            model.transform.SetParent(prefab, false);
            model.transform.localRotation = Quaternion.Euler(ModelRotation);
            // Dividing by the parent's scale keeps the model at its authored size in the world.
            // For example, with a parent scale of 2 the child scale is 0.5, for a net scale of 1.
            model.transform.localPosition = ModelOffset / parentScale;
            model.transform.localScale = Vector3.one / parentScale;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer combined = model.AddComponent<MeshRenderer>();
            if (material != null)
            {
                combined.sharedMaterial = material;
            }
            // The base renderer list is cleared and given only the new renderer. The skin
            // renderers and preset are cleared as well, so the item lists nothing but the new
            // model.
            List<Renderer> baseRenderers = ItemFields.Renderers.Invoke(template);
            baseRenderers.Clear();
            baseRenderers.Add(combined);
            ItemFields.SkinRenderers.Invoke(template)?.Clear();
            ItemFields.SkinPreset.Invoke(template) = null;
            FitColliders(template, model.transform, mesh);
            ItemFields.InventoryMesh.Invoke(template) = mesh;
        }

        /// <summary>
        /// All the bottle's parts in one mesh, scaled so it stands HeightMeters tall, each
        /// material mapped to a palette colour.
        /// </summary>
        private static Mesh BuildMesh(ObjModel prop)
        {
            Bounds bounds = prop.Bounds;
            // The floor keeps a flat model from dividing by zero.
            float height = Mathf.Max(bounds.size.y, 0.0001f);
            float scale = HeightMeters / height;
            Vector3 c = bounds.center;
            // The columns map a point p to (-s(p.x-c.x), s(p.y-c.y), s(p.z-c.z)). This centres the
            // bounds on the origin, mirrors along X and scales uniformly. For example, a model 0.7
            // tall gets s = 0.5.
            Matrix4x4 transform = new Matrix4x4(
                new Vector4(-scale, 0f, 0f, 0f),
                new Vector4(0f, scale, 0f, 0f),
                new Vector4(0f, 0f, scale, 0f),
                new Vector4(scale * c.x, -scale * c.y, -scale * c.z, 1f));
            return prop.ToMeshByMaterial(
                "MessageBottle",
                transform,
                i => MaterialUv(prop.MaterialNameAt(i)));
        }
        private static Vector2 MaterialUv(string materialName)
        {
            // A null name becomes empty and falls through to Glass. The checks run in order, so a
            // name containing both "cork" and "paper" maps to Wood.
            string name = materialName?.ToLowerInvariant() ?? "";
            if (name.Contains("cork"))
            {
                return Palette.Wood;
            }
            if (name.Contains("paper") || name.Contains("message"))
            {
                return Palette.Parchment;
            }
            if (name.Contains("twine") || name.Contains("rope") || name.Contains("string"))
            {
                return Palette.Ink;
            }
            return Palette.Glass;
        }
        private static void FitColliders(Item template, Transform model, Mesh mesh)
        {
            ItemColliders.FitPickUp(template, model, mesh);
            // Box colliders in the world set take the model's bounds.
            Collider[] colliders = ItemFields.WorldColliders.Invoke(template);
            // With no world colliders, only the pick-up collider fitted above is adjusted.
            if (colliders == null)
            {
                return;
            }
            foreach (Collider collider in colliders)
            {
                // Only box colliders are resized; other collider shapes keep their prefab shape.
                if (collider is not BoxCollider box)
                {
                    continue;
                }
                // Mesh bounds are in the model's local space, so they are converted into each
                // box's own space before being assigned.
                Bounds local = TransformBounds.LocalTo(box.transform, model, mesh.bounds);
                box.center = local.center;
                box.size = local.size;
            }
        }
    }
}
