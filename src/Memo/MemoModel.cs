/*
 * Turns the Map item template into a Memo in one Apply call. Apply expects a MeshRenderer with a
 * MeshFilter first in the renderer list, a BoxCollider first among the world colliders, and a
 * radar in the private _radar field, and throws otherwise. It reads how the radar canvas sits over
 * the tablet, hides the radar, and builds the paper mesh from the embedded OBJ, flipped to match
 * those axes. The collider, inventory mesh and shared Sheet all follow from that mesh. Four ink
 * children sharing the paper material are then added, and MemoDisplay, which finds them by name,
 * is attached.
 */
using System;
using System.Collections.Generic;
using BuriedTreasures.Items;
using BuriedTreasures.Models;
using BuriedTreasures.Memo.TreasureMap;
using HarmonyLib;
using BuriedTreasures.Memo;
using UnityEngine;
using UnityEngine.Rendering;
namespace BuriedTreasures.Memo
{
    /// <summary>
    /// The Memo's paper model, loaded from an embedded model and put on the Map
    /// prefab's tablet, and where its ink objects are built. The tablet's mesh and
    /// collider are replaced, its radar screen is turned off, and `InventoryMesh`
    /// is pointed at the new mesh.
    /// </summary>
    internal static class MemoModel
    {
        private const string ModelResource = "BuriedTreasures.Props.Memo.obj";
        /// <summary>
        /// Minimum collider depth along Z, so nearly flat paper still gets a solid box.
        /// </summary>
        private const float MinColliderThickness = 0.02f;

        /// <summary>
        /// MemoDisplay looks up its ink objects by these names, so they must match what AddInk
        /// creates.
        /// </summary>
        internal const string GridObjectName = "TreasureMapGrid";
        internal const string MarksObjectName = "TreasureMapMarks";
        internal const string PlayerDotObjectName = "MemoPlayerDot";
        internal const string TextObjectName = "MemoText";

        /// <summary>
        /// Harmony field accessor that reads Map's private _radar field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Map, RadarUI> Radar =
            AccessTools.FieldRefAccess<Map, RadarUI>("_radar");

        /// <summary>Set by <see cref="Apply"/>, shared with every Memo.</summary>
        public static MemoSheet Sheet { get; private set; }

        public static void Apply(Item template)
        {
            List<Renderer> renderers = ItemFields.Renderers(template);
            Collider[] colliders = ItemFields.WorldColliders(template);

            // Only the first renderer and the first collider are used; a missing or differently
            // typed one becomes null and fails the check below.
            MeshRenderer renderer = renderers.Count > 0 ? renderers[0] as MeshRenderer : null;
            MeshFilter filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            BoxCollider collider = colliders.Length > 0 ? colliders[0] as BoxCollider : null;
            RadarUI radar = template is Map map ? Radar(map) : null;
            if (filter == null || collider == null || radar == null)
            {
                throw new InvalidOperationException(
                    $"The {nameof(Map)} prefab no longer has the expected tablet/radar layout.");
            }

            Transform paper = renderer.transform;
            ReadHolderAxes(paper, radar.transform, out float rightSign, out float upSign);

            radar.gameObject.SetActive(false);

            Mesh mesh = BuildPaperMesh(rightSign, upSign);
            filter.sharedMesh = mesh;
            Bounds bounds = mesh.bounds;
            collider.center = bounds.center;
            // The collider matches the paper's bounds; paper 0.005 thick still gets a box 0.02
            // deep.
            collider.size = new Vector3(bounds.size.x, bounds.size.y,
                Mathf.Max(bounds.size.z, MinColliderThickness));
            ItemFields.InventoryMesh(template) = mesh;

            MaterialTweaks.DisableNormalMap(renderer);
            MaterialTweaks.DisableEmission(renderer);
            MaterialTweaks.MakeMatte(renderer);

            // The sheet is read from the oriented mesh, whose coordinates are the paper's local
            // space that the ink children share.
            Sheet = MemoSheet.FromMesh(mesh, rightSign, upSign);

            Material inkMaterial = renderer.sharedMaterial;
            AddInk(paper, GridObjectName, inkMaterial, renderers);
            AddInk(paper, MarksObjectName, inkMaterial, renderers);
            AddInk(paper, TextObjectName, inkMaterial, renderers);
            // The dot reuses the shared MapInk.DotMesh instead of a mesh per Memo.
            AddInk(paper, PlayerDotObjectName, inkMaterial, renderers).sharedMesh = MapInk.DotMesh;

            template.gameObject.AddComponent<MemoDisplay>();
        }

        // Which way each sheet axis runs on screen, read from how the radar was
        // mounted over it. Defaults to the vanilla tablet's orientation if the
        // screen isn't laid over the paper the way we expect.
        private static void ReadHolderAxes(Transform paper, Transform canvas, out float rightSign,
            out float upSign)
        {
            // Canvas axes expressed in the paper's local space; toViewer is the direction the
            // screen faces.
            Vector3 toRight = paper.InverseTransformDirection(canvas.right);
            Vector3 toUp = paper.InverseTransformDirection(canvas.up);
            Vector3 toViewer = paper.InverseTransformDirection(-canvas.forward);

            // Accepts the layout when the canvas right lies along paper ±X, its up along ±Y and
            // its face toward +Z, each within a component of 0.9, roughly 25 degrees.
            bool frontFace = Mathf.Abs(toRight.x) > 0.9f && Mathf.Abs(toUp.y) > 0.9f && toViewer.z > 0.9f;
            if (!frontFace)
            {
                Plugin.Log.LogWarning(
                    $"[{nameof(Memo)}] The {nameof(Map)}'s screen isn't laid over the tablet as expected (right {toRight}," +
                    $" up {toUp}, facing {toViewer}); assuming the vanilla layout.");
                rightSign = 1f;
                upSign = -1f;
                return;
            }

            // Only the signs are kept: a canvas whose up runs along paper -Y gives upSign -1,
            // which flips the sheet's Y.
            rightSign = Mathf.Sign(toRight.x);
            upSign = Mathf.Sign(toUp.y);
        }

        private static Mesh BuildPaperMesh(float rightSign, float upSign)
        {
            ObjModel page = ObjModel.LoadEmbedded(ModelResource);

            // Centered, with each axis flipped to match the holder's screen.
            Vector3 center = Vector3.Scale(page.Bounds.center, new Vector3(rightSign, upSign, 1f));
            // Matrix4x4's constructor takes columns, so this scales X by rightSign and Y by
            // upSign, then shifts by -center. With a bounds center of (0.1, 0.2, 0.03) and upSign
            // -1, center is (0.1, -0.2, 0.03), and the old center maps to (0.1, -0.2, 0.03) -
            // center, which is the origin.
            Matrix4x4 orient = new Matrix4x4(
                new Vector4(rightSign, 0f, 0f, 0f),
                new Vector4(0f, upSign, 0f, 0f),
                new Vector4(0f, 0f, 1f, 0f),
                new Vector4(-center.x, -center.y, -center.z, 1f));

            return page.ToMesh(nameof(Memo), orient, Palette.Parchment);
        }

        private static MeshFilter AddInk(Transform paper, string name, Material material,
            List<Renderer> renderers)
        {
            // The ink takes the paper's layer and is parented without keeping its world position,
            // so its local space is the paper's.
            GameObject ink = new GameObject(name) { layer = paper.gameObject.layer };
            ink.transform.SetParent(paper, false);

            MeshFilter filter = ink.AddComponent<MeshFilter>();
            MeshRenderer inkRenderer = ink.AddComponent<MeshRenderer>();
            inkRenderer.sharedMaterial = material;
            // Ink casts no shadows and gets the same material tweaks as the paper.
            inkRenderer.shadowCastingMode = ShadowCastingMode.Off;
            MaterialTweaks.DisableNormalMap(inkRenderer);
            MaterialTweaks.DisableEmission(inkRenderer);
            MaterialTweaks.MakeMatte(inkRenderer);
            // Appended to the renderer list that Apply read from the template.
            renderers.Add(inkRenderer);
            return filter;
        }
    }
}
