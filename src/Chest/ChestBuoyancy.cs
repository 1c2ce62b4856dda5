/*
 * Keeps a chest item floating on water while this client simulates its rigidbody. On each physics
 * step it works out a ride height a little below the water surface, using the chest's half-height,
 * which it measures once. When the chest first sinks to that height, the body is made kinematic
 * and eased toward it. Being held, being attached to a rod, being destroyed, having a dead
 * creature, or finding level geometry just below the ride height all hand the body back to
 * physics. The _floating flag ties capture and release together, so this component only turns
 * kinematic off after it has turned it on.
 */
using BuriedTreasures.Items;
using UnityEngine;

namespace BuriedTreasures.Chest
{
    internal sealed class ChestBuoyancy : MonoBehaviour
    {
        /// <summary>
        /// Share of the half-height that sits below the water line; with the fallback half-height
        /// of about 0.245 the chest rides about 0.049 below the surface.
        /// </summary>
        private const float RideDepthFraction = 0.2f;
        /// <summary>
        /// Per-second rate fed to Lerp; at a 0.02 s fixed step it closes 12% of the remaining gap
        /// each step.
        /// </summary>
        private const float FollowRate = 6f;
        /// <summary>
        /// Extra ray length past the chest's bottom, so ground within this distance of it already
        /// counts as too shallow.
        /// </summary>
        private const float GroundClearance = 0.05f;

        private Item _item;
        private Rigidbody _rig;
        private bool _floating;
        /// <summary>
        /// Negative means not yet measured; FixedUpdate measures it on the first step that reaches
        /// the water check.
        /// </summary>
        private float _halfHeight = -1f;

        private void Awake()
        {
            _item = GetComponent<Item>();
            if (_item != null)
            {
                _rig = _item.Rig;
            }
        }

        private void FixedUpdate()
        {
            if (_item == null || _rig == null)
            {
                return;
            }

            // When another peer simulates the body, only the flag is dropped and the kinematic
            // state is left as it is.
            if (!_item.RigidbodySync.IsSimulatedLocal)
            {
                _floating = false;
                return;
            }

            if (_item.Holder || _item.AttachedRod || _item.IsDestroying || (_item.Creature != null && _item.Creature.IsDead))
            {
                Release();
                return;
            }

            if (_halfHeight < 0f)
            {
                _halfHeight = MeasureHalfHeight();
            }

            Vector3 pos = _rig.position;
            // The target sits RideDepthFraction of the half-height below the local water surface.
            float targetY = WaterManager.GetWaterHeight(pos) - _halfHeight * RideDepthFraction;
            if (TooShallow(pos, targetY))
            {
                Release();
                return;
            }

            // A chest above the ride height is left to fall under physics, and it is only captured
            // once it reaches or passes that height.
            if (!_floating)
            {
                if (pos.y > targetY)
                {
                    return;
                }

                _floating = true;
            }

            if (!_rig.isKinematic)
            {
                _item.RigidbodySync.SetKinematic(true);
            }

            // Eases toward the target instead of snapping; for example, from 0.5 above the target
            // with a 0.02 s step, the gap becomes 0.44.
            pos.y = Mathf.Lerp(pos.y, targetY, FollowRate * Time.fixedDeltaTime);
            _rig.MovePosition(pos);
        }

        private void Release()
        {
            if (!_floating)
            {
                return;
            }

            _floating = false;
            _item.RigidbodySync.SetKinematic(false);
        }

        private bool TooShallow(Vector3 pos, float targetY)
        {
            // Casts down from the ride height over half-height plus clearance (0.295 for a 0.245
            // half-height); a hit means the chest's bottom would touch the level, so it should not
            // float here.
            return Physics.Raycast(new Vector3(pos.x, targetY, pos.z), Vector3.down, _halfHeight + GroundClearance, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        }

        private float MeasureHalfHeight()
        {
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled)
                {
                    continue;
                }

                if (any) bounds.Encapsulate(collider.bounds); else bounds = collider.bounds;
                any = true;
            }

            // Falls back to a fixed half-height when there is no enabled non-trigger collider, or
            // when the combined bounds are nearly flat.
            return any && bounds.extents.y > 0.01f ? bounds.extents.y : 0.24499999f;
        }
    }
}
