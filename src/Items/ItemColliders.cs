using BuriedTreasures.Models;
using UnityEngine;

namespace BuriedTreasures.Items {
    /// <summary>
    /// Fits a custom item's colliders to its model's mesh.
    /// </summary>
    internal static class ItemColliders {
        /// <summary>
        /// Added to each axis of the mesh box, so a 1×1×1 mesh gets a 1.05×1.05×1.05 pick-up box.
        /// </summary>
        private const float PickUpPadding = 0.05f;

        /// <summary>
        /// Sizes the pick-up BoxCollider to the mesh, with a little padding.
        /// </summary>
        public static void FitPickUp(Item item, Transform model, Mesh mesh) {
            var box = ItemFields.PickUpCollider(item) as BoxCollider;
            // A pick-up collider that isn't a box is left as it is.
            if (box == null)
                return;

            // The mesh bounds are mapped into the item's space, so the model's offset and scale
            // count.
            var bounds = TransformBounds.LocalTo(item.transform, model, mesh.bounds);
            box.center = bounds.center;
            box.size = bounds.size + Vector3.one * PickUpPadding;
        }

        /// <summary>
        /// Resizes the placed item's box colliders to the mesh, leaving trigger flags and materials
        /// alone.
        /// </summary>
        public static void FitWorld(Item item, Transform model, Mesh mesh) {
            var colliders = ItemFields.WorldColliders(item);
            if (colliders == null)
                return;

            for (var i = 0; i < colliders.Length; i++) {
                var collider = colliders[i];
                if (collider == null)
                    continue;

                // A non-box collider is replaced by a box that keeps its trigger flag, material
                // and enabled state.
                if (collider is not BoxCollider box) {
                    var gameObject = collider.gameObject;
                    var isTrigger = collider.isTrigger;
                    var enabled = collider.enabled;
                    var material = collider.sharedMaterial;
                    // Destroyed first, since a second collider on the same object would stay in
                    // place.
                    Object.DestroyImmediate(collider);

                    box = gameObject.AddComponent<BoxCollider>();
                    box.isTrigger = isTrigger;
                    box.sharedMaterial = material;
                    box.enabled = enabled;
                    // Written back into the array the field returns, so _worldColliders points at
                    // the new box.
                    colliders[i] = box;
                }

                // An odd-shaped collider resizes as a box bounding it.
                var bounds = TransformBounds.LocalTo(box.transform, model, mesh.bounds);
                box.center = bounds.center;
                box.size = bounds.size;
            }
        }
    }
}
