/*
 * Turns an item template into a treasure chest. It builds a mesh from an embedded OBJ scaled to
 * 0.7 m wide and hides the template's own renderers. It then parents a new child model whose
 * transform cancels out the template's scale. Submesh 0 gets a non-emissive wood copy of the item
 * material, submesh 1 gets the item material itself, and ChestDamageTint then tints that slot. The
 * item's renderer list, skin data, colliders and inventory mesh are all pointed at the new model.
 */
using BuriedTreasures.Items;
using BuriedTreasures.Models;
using UnityEngine;

namespace BuriedTreasures.Chest
{
    internal static class ChestModel
    {
        /// <summary>
        /// These indexes must match the submesh split in BuildMesh and ChestDamageTint's
        /// MetalSubmesh.
        /// </summary>
        private const int WoodSubmesh = 0;
        private const int MetalSubmesh = 1;
        internal const float WidthMeters = 0.7f;

        private static readonly Vector3 ModelRotation = Vector3.zero;
        private static readonly Vector3 ModelOffset = Vector3.zero;
        private static readonly int EmissionId = Shader.PropertyToID("_Emission");

        /// <summary>
        /// Each material is given one palette UV point, so every vertex of that material samples a
        /// single palette cell.
        /// </summary>
        private static Vector2 WoodUv => Palette.Wood;

        internal static Vector2 GoldUv => Palette.Gold;

        internal static Vector2 BandUv => Palette.Brass;

        /// <summary>
        /// Replaces <paramref name="template"/>'s mesh with the treasure chest model.
        /// </summary>
        public static void Apply(Item template)
        {
            Mesh mesh = BuildMesh(ObjModel.LoadEmbedded("BuriedTreasures.Props.TreasureChest.obj"));
            Material itemMaterial = CreatureProp.FindItemMaterial(template);

            foreach (Renderer hidden in template.GetComponentsInChildren<Renderer>(true))
            {
                hidden.enabled = false;
            }

            Transform root = template.transform;
            // Only the x component of the lossy scale is used; zero is replaced with 1 so the
            // divisions below stay finite.
            float scale = root.lossyScale.x;
            if (Mathf.Approximately(scale, 0f))
            {
                scale = 1f;
            }

            GameObject model = new GameObject("ChestModel") { layer = root.gameObject.layer };
            model.transform.SetParent(root, false);
            model.transform.localRotation = Quaternion.Euler(ModelRotation);
            // Dividing by the root scale keeps the model at its real size; for example, a root
            // scale of 2 gives a local scale of 0.5.
            model.transform.localPosition = ModelOffset / scale;
            model.transform.localScale = Vector3.one / scale;

            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            // Without an item material the renderer gets no materials and no damage tint is added.
            if (itemMaterial != null)
            {
                Material wood = new Material(itemMaterial) { name = itemMaterial.name + " (Chest Wood)" };
                wood.SetFloat(EmissionId, 0f);
                renderer.sharedMaterials = new Material[] { wood, itemMaterial };
                model.AddComponent<ChestDamageTint>();
            }

            // The item's renderer list is replaced with the chest renderer alone, and its skin
            // renderers and skin preset are cleared.
            var itemRenderers = ItemFields.Renderers(template);
            itemRenderers.Clear();
            itemRenderers.Add(renderer);
            ItemFields.SkinRenderers(template)?.Clear();
            ItemFields.SkinPreset(template) = null;

            FitColliders(template, model.transform, mesh);

            ItemFields.InventoryMesh(template) = mesh;
        }

        /// <summary>
        /// Scales the prop to <see cref="WidthMeters"/> wide, centred and mirrored on X.
        /// </summary>
        private static Mesh BuildMesh(ObjModel prop)
        {
            Bounds bounds = prop.Bounds;
            // Guards against a zero-width model, which would divide by zero.
            float sizeX = Mathf.Max(bounds.size.x, 1e-4f);
            float metersPerWorldUnit = WidthMeters / sizeX;
            Vector3 center = bounds.center;
            // The columns map x to -k(x - cx), y to k(y - cy) and z to k(z - cz): centred, scaled
            // by k, and mirrored on X; a prop 2 units wide gives k = 0.35.
            Matrix4x4 toItemMeters = new Matrix4x4(
                new Vector4(-metersPerWorldUnit, 0f, 0f, 0f),
                new Vector4(0f, metersPerWorldUnit, 0f, 0f),
                new Vector4(0f, 0f, metersPerWorldUnit, 0f),
                new Vector4(metersPerWorldUnit * center.x, -metersPerWorldUnit * center.y, -metersPerWorldUnit * center.z, 1f));

            // Two submeshes: wood materials go to slot 0 and everything else goes to slot 1.
            return prop.ToMeshByMaterial(
                "TreasureChest",
                toItemMeters,
                i => MaterialUv(prop.MaterialNameAt(i)),
                2,
                i => IsWood(prop.MaterialNameAt(i)) ? WoodSubmesh : MetalSubmesh);
        }

        private static Vector2 MaterialUv(string materialName)
        {
            string name = materialName?.ToLowerInvariant() ?? string.Empty;
            // Gold is checked before the band words, so a material named "gold band" gets the gold
            // cell.
            if (name.Contains("gold"))
            {
                return GoldUv;
            }

            if (IsBand(name))
            {
                return BandUv;
            }

            return WoodUv;
        }

        private static bool IsBand(string name)
        {
            return name.Contains("metal") || name.Contains("iron") || name.Contains("band") || name.Contains("strap");
        }

        private static bool IsWood(string materialName)
        {
            string name = materialName?.ToLowerInvariant() ?? string.Empty;
            // Wood is any material that is neither gold nor band, so gold parts end up in the
            // metal submesh.
            return !name.Contains("gold") && !IsBand(name);
        }

        private static void FitColliders(Item template, Transform model, Mesh mesh)
        {
            ItemColliders.FitPickUp(template, model, mesh);
            ItemColliders.FitWorld(template, model, mesh);
        }
    }
}
