/*
 * Makes a cloned creature lie still: Apply zeroes the Fish movement forces and turns off its
 * water-jumping through reflection, then MakeRigid strips the body down to one rigidbody. A
 * template without a Fish component is left untouched, and MakeRigid does not run for it either.
 * MakeRigid works in a fixed order: joints, then extra-rigidbody components, then the
 * RigidbodySync hinge list, then the spare rigidbodies, and finally the Item's _extraRigs array is
 * pruned to match.
 */
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Items {
    /// <summary>
    /// Turns a creature clone still: no swimming or jumping forces, no joints and a single
    /// rigidbody.
    /// </summary>
    internal static class CreatureStill {
        public static void Apply(Item template) {
            var fish = template.GetComponent<Fish>();
            if (fish == null) {
                return;
            }

            AccessTools.Field(typeof(Fish), "_rotForce")?.SetValue(fish, 0f);
            AccessTools.Field(typeof(Fish), "_jumpForce")?.SetValue(fish, 0f);
            AccessTools.Field(typeof(Fish), "_towardsWaterForce")?.SetValue(fish, 0f);
            AccessTools.Field(typeof(Fish), "_jumpOnWater")?.SetValue(fish, false);
            AccessTools.Field(typeof(Fish), "_jumpToLandOnWater")?.SetValue(fish, false);
            AccessTools.Field(typeof(Fish), "_useTorqueInsteadOfJoints")?.SetValue(fish, false);
            // Only the list is emptied here; the Joint components themselves are destroyed in
            // MakeRigid.
            fish._joints.Clear();
            MakeRigid(template);
        }

        /// <summary>
        /// Leaves only the root rigidbody: joints, extra rigidbodies and the references to them go.
        /// </summary>
        private static void MakeRigid(Item template) {
            // Joints go first because Unity won't remove a Rigidbody that a Joint still requires.
            foreach (var joint in template.GetComponentsInChildren<Joint>(true))
                Object.DestroyImmediate(joint);

            var root = template.GetComponent<Rigidbody>();
            // Without a root rigidbody nothing else is stripped, so the child rigidbodies stay.
            if (root == null)
                return;

            foreach (var extra in template.GetComponentsInChildren<ItemExtraRigidbody>(true))
                if (extra.Rig != root)
                    Object.DestroyImmediate(extra);

            var sync = template.GetComponent<RigidbodySync>();
            if (sync != null)
                AccessTools.Field(typeof(RigidbodySync), "_extraHinges")?.SetValue(sync, new Rigidbody[0]);

            // DestroyImmediate rather than Destroy, because the template is used in this same
            // frame.
            foreach (var rig in template.GetComponentsInChildren<Rigidbody>(true))
                if (rig != root)
                    Object.DestroyImmediate(rig);

            // Drop the _extraRigs entries whose rigidbody was removed above.
            var extraRigsField = AccessTools.Field(typeof(Item), "_extraRigs");
            // A destroyed component compares equal to null in Unity, so both checks catch removed
            // entries. For example, three entries where two point at destroyed rigidbodies log
            // "kept 1/3".
            if (extraRigsField?.GetValue(template) is ItemExtraRigidbody[] rigs) {
                var alive = new System.Collections.Generic.List<ItemExtraRigidbody>();
                foreach (var extra in rigs)
                    if (extra != null && extra.Rig != null)
                        alive.Add(extra);
                extraRigsField.SetValue(template, alive.ToArray());
                Plugin.Log.LogDebug($"[CreatureStill] '{template.name}': kept {alive.Count}/{rigs.Length} extra rigs, "
                                    + $"{template.GetComponentsInChildren<Rigidbody>(true).Length} rigidbody(ies) left.");
            }
        }
    }
}
