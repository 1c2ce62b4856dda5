using BuriedTreasures.Items;
using UnityEngine;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Floats the bottle: follow the water surface, and turn at a limited rate toward the nearest
    /// player. The neck lives in the prefab, so no heading is assumed - it's wherever the model's
    /// up axis points.
    /// </summary>
    internal sealed class BottleBuoyancy : MonoBehaviour
    {
        /// <summary>
        /// The bottle rests this far below the water surface, so targetY = water height - 0.08.
        /// </summary>
        private const float SinkDepth = 0.08f;
        private const float FollowRate = 6f;
        private const float VerticalAcceleration = 15f;
        private const float WaterDrag = 3f;
        private const float AirGap = 0.3f;
        private const float GroundClearance = 0.05f;
        private const float RetargetSeconds = 5f;
        private const float StopDistance = 3f;
        private const float SlowRadius = 6f;
        private const float Acceleration = 0.3f;
        private const float TurnRate = 40f;
        private const float MinNeckLean = 0.2f;
        /// <summary>
        /// Only tilt is frozen. Turning about Y stays free so the bottle can face its target.
        /// </summary>
        private const RigidbodyConstraints NoTilt = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        private Item _item;
        private Rigidbody _rig;
        private RigidbodySync _sync;
        private bool _floating;
        // The constraints the bottle had before it started floating, put back when it comes out.
        private RigidbodyConstraints _ownConstraints;
        private Player _target;
        private float _retargetTimer;
        private float _speed;
        /// <summary>
        /// A value of -1 means the height is not measured yet. It is measured on the first floating
        /// step, after the colliders are set up.
        /// </summary>
        private float _halfHeight = -1f;
        private Vector3 _neckLocal = Vector3.forward;
        private void Awake()
        {
            _item = GetComponent<Item>();
            if (_item != null)
            {
                _rig = _item.Rig;
                _sync = _item.RigidbodySync;
            }
            Transform model = transform.Find("BottleModel");
            if (model != null)
            {
                // The neck is taken from the model's up axis, so it follows whatever rotation
                // BottleModel gave the model.
                _neckLocal = model.localRotation * Vector3.up;
            }
        }
        private void OnDisable()
        {
            StopFloating();
        }
        private void FixedUpdate()
        {
            if (_item == null || _rig == null || _sync == null)
            {
                return;
            }
            // Only the side that simulates the body steers it. Holding it, putting it on a rod or
            // killing it hands the body back to the game.
            if (!_sync.IsSimulatedLocal || _rig.isKinematic || _item.Holder || _item.AttachedRod || _item.IsDestroying || (_item.Creature != null && _item.Creature.IsDead))
            {
                StopFloating();
                return;
            }
            if (_halfHeight < 0f)
            {
                _halfHeight = MeasureHalfHeight();
            }
            Vector3 pos = _rig.position;
            float targetY = WaterManager.GetWaterHeight(pos) - SinkDepth;
            // More than SinkDepth + AirGap (0.38) above the water means the bottle is in the air,
            // for example thrown, and gravity is left to it.
            if (pos.y > targetY + SinkDepth + AirGap || TooShallow(pos, targetY))
            {
                StopFloating();
                return;
            }
            if (!_floating)
            {
                _floating = true;
                // Keep whatever other code asked for, and freeze the tilt on top of it.
                _ownConstraints = _rig.constraints;
                // The frozen tilt is added to the bottle's own constraints with OR. StopFloating
                // puts back only the saved constraints.
                _rig.constraints = _ownConstraints | NoTilt;
            }
            float dt = Time.fixedDeltaTime;
            Vector3 heading = Heading(_rig.rotation);
            float turn = Swim(pos, ref heading, dt);
            Vector3 v = _rig.linearVelocity;
            float up = (targetY - pos.y) * FollowRate;
            // Subtracting gravity times dt cancels this step's gravity, so the vertical speed
            // tends toward the follow speed alone.
            v.y = Mathf.MoveTowards(v.y, up, VerticalAcceleration * dt) - Physics.gravity.y * dt;
            Vector3 along = heading * _speed;
            // At a 0.02 s step the blend is 0.06, so about 6% of the gap to the swim velocity
            // closes each step.
            float blend = Mathf.Clamp01(WaterDrag * dt);
            v.x = Mathf.Lerp(v.x, along.x, blend);
            v.z = Mathf.Lerp(v.z, along.z, blend);
            _rig.linearVelocity = v;
            // The turn speed, not its difference over a frame: a velocity, so a framerate doesn't change the turn.
            _rig.angularVelocity = new Vector3(0f, turn, 0f);
        }
        /// <summary>
        /// Chases the nearest player on the surface: turns toward them, and swims forward as it
        /// comes to face them, slowing down close by.
        /// </summary>
        private float Swim(Vector3 pos, ref Vector3 heading, float dt)
        {
            float swim = Mathf.Max(0f, Settings.Bottles.SwimSpeed.Value);
            _retargetTimer -= dt;
            // The target is looked up again every 5 s, or as soon as it is lost.
            if (_target == null || _retargetTimer <= 0f)
            {
                // With swim speed at 0 there is no target, so the bottle only bobs.
                _target = swim > 0f ? PlayerManager.GetNearestAlivePlayer(pos) : null;
                _retargetTimer = RetargetSeconds;
            }
            float wantedTurnRate = 0f;
            float wantedSpeed = 0f;
            if (_target != null)
            {
                Vector3 direction = _target.Transform.position - pos;
                direction.y = 0f;
                float distance = direction.magnitude;
                if (distance > StopDistance)
                {
                    Vector3 toward = direction / distance;
                    // A zero heading means the neck points about straight up or down. The bottle
                    // then takes the target's direction without turning.
                    if (heading == Vector3.zero)
                    {
                        heading = toward;
                    }
                    else
                    {
                        // The angle divided by dt is the rate that would close the gap in one
                        // step, limited to 40°/s.
                        float turn = Mathf.Clamp(Vector3.SignedAngle(heading, toward, Vector3.up) / dt, -TurnRate, TurnRate);
                        wantedTurnRate = turn * Mathf.Deg2Rad;
                    }
                    // Forward only if it's roughly facing the player: it turns on the spot, then goes.
                    float facing = Mathf.Clamp01(Vector3.Dot(heading, toward));
                    // Speed rises from 0 at 3 m to full at 9 m (StopDistance + SlowRadius).
                    float close = Mathf.Clamp01((distance - StopDistance) / SlowRadius);
                    wantedSpeed = swim * facing * close;
                }
            }
            // The speed changes by at most 0.3 m/s², so starts and stops are gradual.
            _speed = Mathf.MoveTowards(_speed, wantedSpeed, Acceleration * dt);
            return wantedTurnRate;
        }
        /// <summary>Which way the model's neck points - sideways, flattened to the surface.</summary>
        private Vector3 Heading(Quaternion rot)
        {
            Vector3 neck = rot * _neckLocal;
            neck.y = 0f;
            // A neck within about 11.5° of vertical (flat length under 0.2) gives no usable
            // heading.
            return neck.magnitude < MinNeckLean ? Vector3.zero : neck.normalized;
        }
        /// <summary>Seabed right under the surface, so surfacing there would beach the bottle instead of bobbing it.</summary>
        private bool TooShallow(Vector3 pos, float targetY)
        {
            // The ray starts at the float height and reaches half the bottle's height plus the
            // clearance. Ground within that reach would be hit.
            return Physics.Raycast(new Vector3(pos.x, targetY, pos.z), Vector3.down, _halfHeight + GroundClearance, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        }
        private void StopFloating()
        {
            // The chase state is reset every time, so a new float starts fresh and looks for a
            // target at once.
            _speed = 0f;
            _target = null;
            _retargetTimer = 0f;
            if (!_floating)
            {
                return;
            }
            _floating = false;
            if (_rig != null)
            {
                _rig.constraints = _ownConstraints;
            }
        }
        /// <summary>Half the height of the whole bottle, over all its enabled solid colliders.</summary>
        private float MeasureHalfHeight()
        {
            Bounds bounds = default;
            bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled)
                {
                    continue;
                }
                if (any)
                {
                    bounds.Encapsulate(c.bounds);
                }
                else
                {
                    bounds = c.bounds;
                    any = true;
                }
            }
            // A bottle without solid colliders, or one flatter than 0.01, counts as half-height
            // 0.1.
            return any && bounds.extents.y > 0.01f ? bounds.extents.y : 0.1f;
        }
    }
}
