/*
 * Simulates a bot's body as a capsule rigidbody. Other code writes the request fields
 * (WantVelocity, WantSprint, Posture, WantJump) and reads back Grounded, GroundCollider,
 * Sprinting, Energy and Winded. Create builds the object, picks one collision layer shared by all
 * bodies, and copies mass, drag, speeds, gravity and stamina from the local PlayerController,
 * swapping the host's upgrades for the bot's. Each physics step then sizes the collider for the
 * posture, probes the ground and eases velocity toward the request with impulses. It also adds
 * gravity while airborne, jumps, lifts over steps and spends or recharges sprint energy. Landing
 * after a fall of 8 m or more hurts the bot's avatar.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoBots
{
    // The physical body of a bot: a capsule rigidbody that walks, sprints, jumps and
    // takes fall damage with the local player's own movement settings.
    internal class BotBody : MonoBehaviour
    {
        /// <summary>
        /// Layers probed by the ground sphere cast and the step rays; unlike MustHit it also
        /// includes PlayerOnlyCollision.
        /// </summary>
        static readonly int GroundMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "PlayerOnlyCollision");
        /// <summary>
        /// One hit buffer shared by every body, filled and read within the same CheckGround call;
        /// casts report at most 12 hits.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[12];
        // Layers a body has to collide with to stand on floors, valuables and carts.
        static readonly string[] MustHit = { "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject" };
        /// <summary>
        /// Layer chosen by PickLayer for all bodies; -1 means not chosen yet.
        /// </summary>
        static int _layer = -1;

        public BotInfo Bot = null!;
        public Rigidbody Rb = null!;
        public CapsuleCollider Col = null!;
        /// <summary>
        /// Only x and z are used; the length is the wanted speed in m/s, capped at the current
        /// walk, crouch or sprint speed.
        /// </summary>
        public Vector3 WantVelocity;
        public bool WantSprint;
        // 0 standing, 1 crouching, 2 crawling.
        public int Posture;
        /// <summary>
        /// One-shot request: cleared at the end of every active physics step, whether or not the
        /// jump happened.
        /// </summary>
        public bool WantJump;
        public bool Grounded;
        public Collider? GroundCollider;
        public bool Sprinting;
        /// <summary>
        /// Runs from 0 to EnergyMax; drained by sprinting, recharged at 2 per second.
        /// </summary>
        public float Energy;
        public float EnergyMax;
        /// <summary>
        /// Set once Energy falls to 0.5 or below, cleared only when Energy is back to 60% of
        /// EnergyMax.
        /// </summary>
        public bool Winded;

        private float _windedAt;
        private float _speedUpgrades;
        private PhysicMaterial? _matMove, _matIdle;
        /// <summary>
        /// _velRelNew is the eased target ground velocity; _velRel is eased again toward it and
        /// carries the current vertical speed.
        /// </summary>
        private Vector3 _velRelNew, _velRel;
        /// <summary>
        /// Blend from walk (0) to sprint (1) speed; it rises by _sprintAccel per second and resets
        /// to 0 whenever not sprinting.
        /// </summary>
        private float _sprintLerp;
        /// <summary>
        /// Seconds left before energy starts recharging after a sprint.
        /// </summary>
        private float _rechargeTimer;
        private float _jumpCooldown;
        /// <summary>
        /// Highest feet height since the body was last grounded; landing measures the fall from it.
        /// </summary>
        private float _peakY;
        /// <summary>
        /// Defaults used only when no PlayerController exists; otherwise CopyFromPlayer overwrites
        /// them.
        /// </summary>
        private float _moveSpeed = 3f;
        private float _sprintSpeed = 5f;
        private float _crouchSpeed = 1.5f;
        private float _friction = 5f;
        private float _sprintAccel = 1f;
        private float _jumpForce = 20f;
        private float _gravity = 20f;
        private float _drain = 1f;
        private float _radius = 0.3f;
        private bool _wasGrounded = true;
        /// <summary>
        /// -1 matches no posture, so the first ApplyPosture call always sizes the collider.
        /// </summary>
        private int _appliedPosture = -1;
        /// <summary>
        /// Colliders excluded by IgnoreWith; the ground and step probes skip them too, since
        /// raycasts ignore IgnoreCollision pairs.
        /// </summary>
        private readonly HashSet<Collider> _ignored = new HashSet<Collider>();

        /// <summary>
        /// The pivot sits at the bottom of the capsule because ApplyPosture centres it at half its
        /// height.
        /// </summary>
        public Vector3 Feet => transform.position;

        public static BotBody Create(BotInfo bot, Vector3 feet)
        {
            var pc = PlayerController.instance;
            var go = new GameObject("RepoBots Body " + bot.Name);
            go.layer = PickLayer(pc);
            go.transform.position = feet;
            var body = go.AddComponent<BotBody>();
            body.Bot = bot;
            body.Rb = go.AddComponent<Rigidbody>();
            body.Col = go.AddComponent<CapsuleCollider>();
            body.CopyFromPlayer(pc);
            // Measures a first fall from the spawn height rather than from y = 0.
            body._peakY = feet.y;
            return body;
        }

        // The player's own collider layer, unless it misses some of MustHit; then the best
        // of a few common layers. Picked once and reused.
        static int PickLayer(PlayerController pc)
        {
            // Counts how many existing MustHit layers the given layer collides with under the
            // physics collision matrix.
            int Score(int layer)
            {
                var hits = 0;
                foreach (var name in MustHit)
                {
                    var other = LayerMask.NameToLayer(name);
                    if (other >= 0 && !Physics.GetIgnoreLayerCollision(layer, other)) hits++;
                }
                return hits;
            }
            // Later bodies reuse the first choice without logging again.
            if (_layer >= 0) return _layer;
            // With no player or player collider, the Default layer (0) is the starting candidate.
            var playerLayer = pc != null && pc.col != null ? pc.col.gameObject.layer : 0;
            var best = playerLayer;
            var bestScore = Score(playerLayer);
            var report = new StringBuilder();
            foreach (var name in MustHit)
            {
                var other = LayerMask.NameToLayer(name);
                report.Append(name + "=" + (other >= 0 && !Physics.GetIgnoreLayerCollision(playerLayer, other) ? "yes" : "NO") + " ");
            }
            Plugin.Log.LogInfo($"Player collider layer {LayerMask.LayerToName(playerLayer)} ({playerLayer}) collides with: {report}");
            // Alternatives are tried only when the player's layer misses one. A candidate must
            // score strictly higher, so ties keep the earlier layer; e.g. a player layer scoring 4
            // of 5 loses to a layer scoring 5.
            if (bestScore < MustHit.Length)
            {
                foreach (var name in new[] { "Player", "PlayerOnlyCollision", "Default" })
                {
                    var layer = LayerMask.NameToLayer(name);
                    if (layer >= 0 && Score(layer) > bestScore)
                    {
                        best = layer;
                        bestScore = Score(layer);
                    }
                }
                Plugin.Log.LogInfo($"Bot bodies use layer {LayerMask.LayerToName(best)} ({best}) instead, hits {bestScore}/{MustHit.Length}");
            }
            _layer = best;
            return best;
        }

        void CopyFromPlayer(PlayerController pc)
        {
            // Rotation is frozen because FixedUpdate sets the yaw directly.
            Rb.constraints = RigidbodyConstraints.FreezeRotation;
            Rb.interpolation = RigidbodyInterpolation.Interpolate;
            Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (pc != null)
            {
                var prb = pc.rb;
                Rb.mass = prb.mass;
                Rb.drag = prb.drag;
                Rb.angularDrag = prb.angularDrag;
                Rb.useGravity = true;
                if (pc.col is CapsuleCollider capsule)
                    _radius = capsule.radius * Mathf.Max(capsule.transform.lossyScale.x, capsule.transform.lossyScale.z);
                _matMove = pc.PhysicMaterialMove;
                _matIdle = pc.PhysicMaterialIdle;
                _friction = pc.MoveFriction;
                _sprintAccel = pc.SprintAcceleration;
                _jumpForce = pc.JumpForce;
                // The stored original value is preferred whenever it is positive, as with the
                // speeds below.
                _gravity = pc.playerOriginalCustomGravity > 0f ? pc.playerOriginalCustomGravity : pc.CustomGravity;
                _drain = pc.EnergySprintDrain;
                // The player's values include their own upgrades: take those off and add the bot's.
                var hostId = SemiFunc.PlayerGetSteamID(pc.playerAvatarScript);
                // Only sprint speed and energy are adjusted for upgrades. Example: host sprint 7
                // with 2 speed upgrades gives a base of 5, and a bot with 1 upgrade sprints at 6.
                // Each stamina upgrade is worth 10 energy.
                float hostSpeed = StatsManager.instance.playerUpgradeSpeed.GetValueOrDefault(hostId, 0);
                var hostStamina = StatsManager.instance.playerUpgradeStamina.GetValueOrDefault(hostId, 0) * 10f;
                _moveSpeed = pc.playerOriginalMoveSpeed > 0f ? pc.playerOriginalMoveSpeed : pc.MoveSpeed;
                _crouchSpeed = pc.playerOriginalCrouchSpeed > 0f ? pc.playerOriginalCrouchSpeed : pc.CrouchSpeed;
                var baseSprint = (pc.playerOriginalSprintSpeed > 0f ? pc.playerOriginalSprintSpeed : pc.SprintSpeed) - hostSpeed;
                var baseEnergy = pc.EnergyStart - hostStamina;
                var botId = Bot.SteamId;
                _speedUpgrades = StatsManager.instance.playerUpgradeSpeed.GetValueOrDefault(botId, 0);
                _sprintSpeed = baseSprint + _speedUpgrades;
                EnergyMax = baseEnergy + StatsManager.instance.playerUpgradeStamina.GetValueOrDefault(botId, 0) * 10f;
            }
            else
            {
                // Without a player only mass and energy are set; speeds and forces keep the field
                // defaults.
                Rb.mass = 1f;
                EnergyMax = 40f;
            }
            Energy = EnergyMax;
            // Starts standing; because _appliedPosture is -1, this call does the first collider
            // sizing.
            ApplyPosture(0);
        }

        void ApplyPosture(int posture)
        {
            if (_appliedPosture == posture) return;
            _appliedPosture = posture;
            // Heights are 0.62 m for crawling (2), 1.15 m for crouching (1) and 1.7 m for
            // standing, which covers any other value too.
            var height = posture == 2 ? 0.62f : posture == 1 ? 1.15f : 1.7f;
            Col.radius = posture == 2 ? Mathf.Min(_radius, 0.26f) : _radius;
            // Keeps the height at least the diameter so the capsule never collapses below a
            // sphere.
            Col.height = Mathf.Max(height, Col.radius * 2f);
            // Puts the capsule's bottom at the pivot, so transform.position is the feet.
            Col.center = new Vector3(0f, Col.height * 0.5f, 0f);
        }

        public void IgnoreWith(GameObject root, bool ignore = true)
        {
            if (root == null) return;
            // Includes inactive children and keeps _ignored in step with the physics ignore pairs,
            // in both directions.
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c == Col) continue;
                Physics.IgnoreCollision(Col, c, ignore);
                if (ignore) _ignored.Add(c);
                else _ignored.Remove(c);
            }
        }

        public void Teleport(Vector3 feet)
        {
            Rb.velocity = Vector3.zero;
            // Resetting the eased velocities and the fall peak keeps a teleport from carrying
            // momentum or counting as a fall.
            Rb.position = feet;
            transform.position = feet;
            _velRel = _velRelNew = Vector3.zero;
            _peakY = feet.y;
        }

        public void SetActive(bool active)
        {
            // A kinematic body with its collider off is frozen; FixedUpdate skips it entirely.
            if (Rb.isKinematic == !active && Col.enabled == active) return;
            Rb.isKinematic = !active;
            Col.enabled = active;
            if (!active) Rb.velocity = Vector3.zero;
        }

        void FixedUpdate()
        {
            // Bodies remove themselves once their bot or its avatar is gone.
            if (Bot == null || Bot.Avatar == null)
            {
                Destroy(gameObject);
                return;
            }
            if (Rb.isKinematic) return;
            var dt = Time.fixedDeltaTime;
            ApplyPosture(Posture);
            transform.rotation = Quaternion.Euler(0f, Bot.Yaw, 0f);
            // Runs before movement so this step's gravity, jump and step-up use a fresh Grounded.
            CheckGround();
            var want = new Vector3(WantVelocity.x, 0f, WantVelocity.z);

            // Hysteresis example: with EnergyMax 40 a winded bot must recharge to 24 before it can
            // sprint again.
            if (Energy <= 0.5f && !Winded)
            {
                Winded = true;
                _windedAt = Time.time;
                Plugin.Log.LogInfo(Bot.Name + " is out of breath");
            }
            else if (Winded && Energy >= EnergyMax * 0.6f)
            {
                Winded = false;
                Plugin.Log.LogInfo($"{Bot.Name} got their breath back ({Time.time - _windedAt:0}s)");
            }

            // Sprinting needs standing posture, breath, energy and a wanted speed over 0.1 m/s.
            var sprint = WantSprint && !Winded && Posture == 0 && Energy > 0f && want.sqrMagnitude > 0.01f;
            float speed;
            if (sprint)
            {
                _sprintLerp = Mathf.Clamp01(_sprintLerp + _sprintAccel * dt);
                speed = Mathf.Lerp(_moveSpeed, _sprintSpeed, _sprintLerp);
                // Drain grows with speed upgrades and the blend: drain 1 with 2 upgrades at full
                // blend costs 3 energy per second.
                Energy = Mathf.Max(0f, Energy - (_drain + _speedUpgrades) * _sprintLerp * dt);
                _rechargeTimer = 1f;
            }
            else
            {
                _sprintLerp = 0f;
                speed = Posture > 0 ? _crouchSpeed : _moveSpeed;
            }
            Sprinting = sprint;

            var input = Vector3.zero;
            if (want.sqrMagnitude > 0.0001f)
                input = want.normalized * Mathf.Clamp01(want.magnitude / Mathf.Max(speed, 0.1f));
            // Moves a fraction _friction*dt of the way each step; friction 5 at dt 0.02 closes 10%
            // of the gap.
            _velRelNew = Vector3.Lerp(_velRelNew, input * speed, _friction * dt);
            var velocity = Rb.velocity;
            if (_velRelNew.magnitude > 0.1f)
            {
                if (_matMove != null) Col.sharedMaterial = _matMove;
                _velRel = Vector3.Lerp(_velRel, _velRelNew, _friction * dt);
                // Copying the current vertical speed leaves the impulse horizontal, so falling and
                // jumping stay with gravity and the jump code.
                _velRel.y = velocity.y;
                Rb.AddForce(_velRel - velocity, ForceMode.Impulse);
            }
            else
            {
                if (_matIdle != null) Col.sharedMaterial = _matIdle;
                _velRel = Vector3.zero;
            }
            // Extra downward impulse only while airborne, on top of the rigidbody's own gravity.
            if (!Grounded) Rb.AddForce(new Vector3(0f, -_gravity * dt, 0f), ForceMode.Impulse);

            if (_jumpCooldown > 0f) _jumpCooldown -= dt;
            if (WantJump && Grounded && _jumpCooldown <= 0f && Posture == 0)
            {
                // Subtracts the current vertical velocity so the jump height does not depend on
                // rising or falling speed.
                Rb.AddForce(Vector3.up * _jumpForce - new Vector3(0f, Rb.velocity.y, 0f), ForceMode.Impulse);
                _jumpCooldown = 0.4f;
                // Clearing Grounded also skips StepUp for the rest of this step.
                Grounded = false;
            }
            WantJump = false;
            // Input goes in local space; StepUp turns it back into a world direction.
            StepUp(transform.InverseTransformDirection(input));

            if (!sprint)
            {
                // Recharge waits out the 1 s delay, then adds 2 per second: empty to a full 40
                // takes 21 s.
                if (_rechargeTimer > 0f) _rechargeTimer -= dt;
                else if (Energy < EnergyMax) Energy = Mathf.Min(EnergyMax, Energy + 2f * dt);
            }
        }

        void CheckGround()
        {
            // Sphere cast from just above the capsule's bottom sphere, 90% of its radius, 0.2 m
            // down.
            var count = Physics.SphereCastNonAlloc(transform.position + Vector3.up * (Col.radius + 0.05f), Col.radius * 0.9f, Vector3.down, Hits, 0.2f, GroundMask, QueryTriggerInteraction.Ignore);
            var grounded = false;
            GroundCollider = null;
            for (var i = 0; i < count; i++)
            {
                // Rejects own and ignored colliders and surfaces steeper than 60 degrees (normal.y
                // at most 0.5).
                if (Hits[i].collider == Col || _ignored.Contains(Hits[i].collider) || Hits[i].normal.y <= 0.5f) continue;
                grounded = true;
                GroundCollider = Hits[i].collider;
                BotPits.LearnFloor(GroundCollider);
                break;
            }
            if (!grounded) _peakY = Mathf.Max(_peakY, transform.position.y);
            else
            {
                // Fall damage is checked only on the step the body lands.
                if (!_wasGrounded)
                {
                    var fall = _peakY - transform.position.y;
                    if (fall >= 8f) FallDamage(fall);
                }
                _peakY = transform.position.y;
            }
            _wasGrounded = grounded;
            Grounded = grounded;
        }

        void FallDamage(float fall)
        {
            var avatar = Bot.Avatar;
            var damage = 5;
            // Example: a 10 m fall costs 15, 14 m costs 25, 18 m costs 50, over 21 m costs 100;
            // from 8 to 9 m costs 5.
            if (fall > 21f) damage = 100;
            else if (fall > 17f) damage = 50;
            else if (fall > 13f) damage = 25;
            else if (fall > 9f) damage = 15;
            Plugin.Log.LogInfo($"{Bot.Name} fell {fall:0.0}m");
            if (avatar.tumble != null) avatar.tumble.TumbleRequest(true, false);
            BotHealth.Hurt(avatar.playerHealth, damage, true, -1, false);
        }

        // A wall at ankle height with free space above it is a step: lift the body over it.
        void StepUp(Vector3 input)
        {
            // Only runs when grounded and moving.
            if (!Grounded || input.sqrMagnitude < 0.01f) return;
            var dir = transform.TransformDirection(input).normalized;
            var feet = transform.position;
            var reach = Col.radius + 0.25f;
            // A low ray at ankle height must hit a near-vertical, non-ignored surface within
            // radius + 0.25 m.
            if (!Physics.Raycast(feet + Vector3.up * 0.08f, dir, out var low, reach, GroundMask, QueryTriggerInteraction.Ignore)
                || _ignored.Contains(low.collider) || !(low.normal.y < 0.5f)) return;
            // If the ray at 0.42 m also hits, the obstacle is a wall, not a step.
            if (Physics.Raycast(feet + Vector3.up * 0.42f, dir, reach + 0.1f, GroundMask, QueryTriggerInteraction.Ignore)) return;
            var velocity = Rb.velocity;
            // Raises upward speed to at least 2.5 m/s; faster rising is left alone.
            if (velocity.y < 2.5f) Rb.velocity = new Vector3(velocity.x, 2.5f, velocity.z);
        }
    }
}
