using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace RepoBots
{
    internal partial class BotBrain
    {
        Vector3 Separation(Vector3 pos)
        {
            var push = Vector3.zero;
            // personal space, bigger around anyone carrying a valuable
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (player == null || player == _bot.Avatar || player.isDisabled) continue;
                var info = BotRegistry.Get(player);
                var there = info != null ? info.Position : player.transform.position;
                var away = Flat(pos - there);
                var d = away.magnitude;
                var held = info != null ? BotGrab.Held(info) : player.physGrabber != null && player.physGrabber.grabbed ? player.physGrabber.grabbedPhysGrabObject : null;
                var carrying = held != null && held.GetComponent<ValuableObject>() != null;
                var space = carrying ? HoldingLoot() ? 1.6f : 2.2f : 1.1f;
                // The push grows linearly with how far someone is inside the space. For example,
                // with space 1.1 and d 0.6 the push is 0.5 × 3 = 1.5 along the away direction. The
                // d > 0.001 check avoids dividing by zero when we stand exactly on top of each
                // other.
                if (d < space && d > 0.001f) push += away / d * (space - d) * (carrying ? 4 : 3);
                // keep off what they're carrying too
                if (carrying)
                {
                    var off = Flat(pos - held.centerPoint);
                    var m = off.magnitude;
                    // Around a carried object the radius is a fixed 1.4 m, and this is added on
                    // top of the push away from the carrier.
                    if (m < 1.4f && m > 0.001f) push += off / m * (1.4f - m) * 4;
                }
            }
            // harmless enemies: keep a little clear, more while holding something
            var safe = _bot.HeldView != 0 ? 4f : 2.5f;
            foreach (var t in KnownThreats())
            {
                if (t.Rule != ThreatRule.Harmless) continue;
                var away = Flat(pos - t.Position);
                var d = away.magnitude;
                if (d < safe && d > 0.001f) push += away / d * (safe - d) * 2;
            }
            return push;
        }

        // colliders the movement sweep doesn't count as being in the way
        bool Ignored(Collider c)
        {
            var t = c.transform;
            // Comparing roots catches every collider on my rig, however deep it sits.
            if (t.root == _bot.Avatar.transform.root) return true; // my own body
            var held = BotGrab.Held(_bot);
            if (held != null && t.IsChildOf(held.transform)) return true; // what I'm holding
            if (_pushing != null && t.IsChildOf(_pushing.transform)) return true; // the cart I'm deliberately heading into
            return false;
        }

        // sweep my body from A to B; I slide along whatever I hit.
        // stepping up onto the next step is decided in SnapToGround, not here.
        Vector3 MoveWithCollision(Vector3 pos, Vector3 delta)
        {
            var rest = Flat(delta);
            // There are at most three slides per call, so a tight corner can't loop forever.
            // Whatever motion is left after the third slide is dropped.
            for (var bounce = 0; bounce < 3 && rest.sqrMagnitude > 1e-8f; bounce++)
            {
                var dist = rest.magnitude;
                var dir = rest / dist;
                Dims(_posture, out var radius, out var height, out var lift);
                var bottom = pos + Vector3.up * (lift + radius);
                var top = pos + Vector3.up * (Mathf.Max(height - radius, lift + radius));
                var n = Physics.CapsuleCastNonAlloc(bottom, top, radius, dir, Hits, dist + Skin, MoveMask, QueryTriggerInteraction.Ignore);
                var h = -1;
                var nearest = float.MaxValue;
                for (var i = 0; i < n; i++)
                    if (Hits[i].distance > 0 && !Ignored(Hits[i].collider) && Vector3.Dot(Hits[i].normal, dir) <= 0 && Hits[i].distance < nearest)
                    {
                        nearest = Hits[i].distance;
                        h = i;
                    }

                if (h < 0)
                {
                    pos += rest;
                    break;
                }

                var hit = Hits[h];
                // Stopping Skin short of the hit means the next bounce's cast does not start out
                // touching the same surface. The gap can't go negative when the hit is closer than
                // Skin.
                var gap = Mathf.Max(0, hit.distance - Skin);
                pos += dir * gap;
                Push(hit, dir);

                var nrm = Flat(hit.normal); // flat normal both on walls and on steps, stepping onto it is handled by SnapToGround
                if (nrm.sqrMagnitude < 1e-6f) break; // straight into the floor or ceiling: stop here
                nrm.Normalize();
                rest = dir * (dist - gap);
                // This removes only the part of the motion that goes into the wall and keeps the
                // slide along it. For example, with a wall normal of (-1,0,0), a remaining motion
                // of (0.8,0,0.6) becomes (0,0,0.6).
                rest -= nrm * Vector3.Dot(rest, nrm); // the part that pointed into the wall is gone
            }

            return pos;
        }

        // hinged doors in the way get pushed open, light loose things get nudged
        void Push(RaycastHit hit, Vector3 dir)
        {
            var rb = hit.rigidbody;
            // Kinematic bodies ignore forces, so there is nothing to push.
            if (rb == null || rb.isKinematic) return;
            if (rb.GetComponentInParent<PhysGrabHinge>() != null) rb.AddForceAtPosition(dir * 25, hit.point, ForceMode.Acceleration);
            else if (rb.GetComponentInParent<ValuableObject>() == null && rb.mass < 3) rb.AddForce(dir * 4, ForceMode.Acceleration); // valuables are never moved
        }

        // wanting to walk but barely moving for half a second: try a sidestep in some other direction.
        void CheckBlocked(Vector3 desired, Vector3 actual)
        {
            var want = Flat(desired);
            if (want.magnitude < 1f || Time.time < _sidestepUntil) { _blockedSince = -1; return; }
            // Making at least 35% of the wanted speed along the wanted direction counts as moving.
            if (Vector3.Dot(actual, want.normalized) > want.magnitude * 0.35f) { _blockedSince = -1; return; }
            // if the body could slide on where it's actually going it isn't stuck, it's going around something a little narrow
            if (ClearWalk(_bot.Position, _bot.Position + want.normalized * 0.6f)) { _blockedSince = -1; return; }
            // The timer starts at the first blocked frame, and any good frame puts it back to -1
            // through the early returns.
            if (_blockedSince < 0) _blockedSince = Time.time;
            if (Time.time - _blockedSince < 0.5f) return;

            _blockedSince = -1;
            var dir = want.normalized;
            // Directions are tried closest to the wanted heading first, alternating sides. The
            // first one that is clear wins.
            foreach (var a in new[] { 50f, -50f, 90f, -90f, 130f, -130f })
            {
                var rot = Quaternion.Euler(0, a, 0) * dir;
                var c1 = _bot.Position + Vector3.up * 0.72f;
                var c2 = _bot.Position + Vector3.up * 1.38f;
                // at body height, not from the feet up: a ledge or a step doesn't block a sidestep
                int n = Physics.CapsuleCastNonAlloc(c1, c2, Radius, rot, Hits, 0.9f, MoveMask, QueryTriggerInteraction.Ignore);
                var blocked = false;
                for (var i = 0; i < n; i++)
                    if (Hits[i].distance > 0 && !Ignored(Hits[i].collider)) blocked = true;
                if (!blocked)
                {
                    _sidestep = rot;
                    _sidestepUntil = Time.time + 0.5f;
                    // The current route led into the blockage, so it is dropped to be planned
                    // again after the sidestep.
                    _corners.Clear();
                    return;
                }
            }
        }

        // gravity and steps. a down-ray from mid-body finds the real floor under me, but never one more than
        // a step above what I was standing on.
        Vector3 SnapToGround(Vector3 p, Vector3 prev)
        {
            var own = _bot.Avatar.transform.root;
            int hits = Physics.RaycastNonAlloc(p + Vector3.up * 0.5f, Vector3.down, Hits, 2.6f, GroundMask, QueryTriggerInteraction.Ignore);
            var best = float.MaxValue;
            // NaN marks that no usable floor was hit. It stays NaN only when every hit was
            // filtered out.
            var y = float.NaN;
            for (int i = 0; i < hits; i++)
            {
                // The down-ray would otherwise land on my own collider.
                if (Hits[i].collider.transform.root == own) continue;
                // Hits more than a step above my previous height are ceilings, tabletops or
                // overhangs, not floor to step onto. The ray starts 0.5 m up and is 2.6 m long, so
                // it finds floors down to 2.1 m below.
                if (Hits[i].point.y > prev.y + StepHeight + 0.05f) continue;
                if (Hits[i].distance < best) { best = Hits[i].distance; y = Hits[i].point.y; }
            }
            if (!float.IsNaN(y)) { p.y = y; return p; }
            // no floor found by the ray: the navmesh says where the walkable floor is, and I keep to anywhere within a step of it.
            if (NavMesh.SamplePosition(p, out var h, 1.5f, -1) && h.position.y <= prev.y + StepHeight + 0.05f) return h.position;
            return prev; // nothing to stand on near here: stay where I was and let the stuck check deal with being cornered
        }
        void Look(Vector3 vel, Vector3? lookAt, float dt)
        {
            var yaw = _bot.Yaw;
            float pitch = 0;
            var move = Flat(vel);
            var eye = Eye();

            if (_job == Job.Freeze) pitch = 35; // lying still, looking down
            else if (lookAt.HasValue && (lookAt.Value - eye).sqrMagnitude > 0.01f)
            {
                var r = Quaternion.LookRotation(lookAt.Value - eye);
                yaw = r.eulerAngles.y;
                pitch = Mathf.Clamp(NormalizeAngle(r.eulerAngles.x), -60, 70);
            }
            else if (Time.time < _attentionUntil && _job != Job.Flee && !HoldingLoot() && (_attention - eye).sqrMagnitude > 0.01f)
            {
                // glance at what caught my attention, with a bounded pitch
                var r = Quaternion.LookRotation(_attention - eye);
                yaw = r.eulerAngles.y;
                pitch = Mathf.Clamp(NormalizeAngle(r.eulerAngles.x), -40, 40);
            }
            else if (move.sqrMagnitude > 0.3f)
            {
                yaw = Quaternion.LookRotation(move).eulerAngles.y;
                // checking the surroundings while exploring, never while carrying
                if (_job == Job.Explore && !HoldingLoot())
                {
                    if (Time.time >= _scanAt)
                    {
                        _scanAt = Time.time + UnityEngine.Random.Range(1.2f, 3f);
                        _scanYaw = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(-75f, 75f) : 0;
                    }

                    yaw += _scanYaw;
                    pitch = 10;
                }
            }
            else if ((_job == Job.Flee || _job == Job.Hide) && _danger != null)
            {
                var d = _danger.Position - eye;
                if (d.sqrMagnitude > 0.01f) yaw = Quaternion.LookRotation(d).eulerAngles.y;
            }
            else if (_job == Job.Follow && _leader != null)
            {
                // not a mindless 360: point at the person, or at where they're about to go, then look somewhere else before turning back
                if (Time.time >= _glanceAt)
                {
                    _glanceAt = Time.time + UnityEngine.Random.Range(1.5f, 4);
                    // mostly the person, now and then where they're going, sometimes elsewhere entirely
                    var roll = UnityEngine.Random.value;
                    // A single float holds three choices. 0 means look at the person and 999 means
                    // look where they face. 2000 or more is an absolute yaw with 2000 added. For
                    // example, a Yaw of 100 and a roll of -30 store 2070, which comes back as 70
                    // below.
                    _glanceYaw = roll < 0.2f ? 0 : roll < 0.6f ? 999 : 2000 + _bot.Yaw + UnityEngine.Random.Range(-160f, 160f); // sentinels outside any angle
                }

                if (_glanceYaw == 0 && SeesPerson(_leader))
                {
                    var d = _leader.transform.position + Vector3.up * EyeHeight - eye;
                    if (d.sqrMagnitude > 0.01f)
                    {
                        var r = Quaternion.LookRotation(d);
                        yaw = r.eulerAngles.y;
                        pitch = Mathf.Clamp(NormalizeAngle(r.eulerAngles.x), -40, 40);
                    }
                }
                else if (_glanceYaw == 999 && SeesPerson(_leader)) { yaw = _leader.transform.eulerAngles.y; pitch = 5; } // looking where they're going
                else { yaw = _glanceYaw - 2000f; pitch = 0; } // somewhere else for a bit
            }

            // keep the view off the spots I shouldn't look at
            foreach (var d in _dontLook)
            {
                var dv = d - eye;
                // Only spots within a 65° cone of the current view direction cause a change.
                if (dv.sqrMagnitude < 0.01f || Vector3.Angle(Quaternion.Euler(pitch, yaw, 0) * Vector3.forward, dv) >= 65f) continue;
                if (dv.y > 1.2f) pitch = 70; // well above me: look down instead
                else { yaw = Quaternion.LookRotation(Flat(-dv).sqrMagnitude > 0.01f ? Flat(-dv) : Vector3.forward).eulerAngles.y; pitch = 10; } // otherwise turn away from it
            }

            // slower turns while holding what I'm hauling or reviving
            var framed = _bot.HeldView != 0 && (_job == Job.Haul || _job == Job.Revive || _job == Job.Freeze);
            // slower still while setting something fragile down
            var settling = framed && Plugin.GentleSetDown.Value && _target != null && SafeBumpSpeed(_target) < 0.6f;
            var rate = _job == Job.Cart && _bot.HeldView != 0 ? 60f : settling ? 75f : framed || HoldingLoot() ? 110f : 360f;
            var pitchRate = 400f;

            // carrying loot: limited pitch, turned slowly
            if (HoldingLoot() && Plugin.GentleSetDown.Value)
            {
                // While delivering or setting down, the bot may look further down (up to 40) to
                // see where the item goes. Otherwise pitch is held between -10 and 20.
                pitch = Mathf.Clamp(pitch, -10, _carry == Carry.Deliver || _setDown != null ? 40 : 20);
                pitchRate = 25;
            }

            if (Plugin.KeyboardMouse.Value) MouseLook(yaw, pitch, rate < 150 ? rate : rate * 2.2f, dt, pitchRate);
            else
            {
                // Without mouse look, the turns are linear and pitch speed is capped at 160 °/s,
                // whatever pitchRate was set to.
                _bot.Yaw = Mathf.MoveTowardsAngle(_bot.Yaw, yaw, rate * dt);
                _bot.Pitch = Mathf.MoveTowards(_bot.Pitch, pitch, Mathf.Min(160f, pitchRate) * dt);
            }
        }

        // work out moves that produce the step I want. only WASD, shift and ctrl.
        Vector3 Keys(Vector3 want, bool sprint)
        {
            var w = Flat(want);
            var dist = w.magnitude;
            if (dist < 0.15f) return Vector3.zero;
            var speed = _posture == Crawl ? CrawlSpeed : _posture == Crouch ? CrouchSpeed : sprint ? SprintSpeed : WalkSpeed;
            // the move is snapped to the nearest 45 degrees like key presses; close to straight ahead it's just forward
            var off = Vector3.SignedAngle(Quaternion.Euler(0, _bot.Yaw, 0) * Vector3.forward, w, Vector3.up);
            // Within 20° of straight ahead there is no snap. Otherwise the move rounds to the
            // nearest 45°, so an offset of 30° becomes 45° and 70° becomes 90°.
            var snap = Mathf.Abs(off) < 20f ? 0f : Mathf.Round(off / 45f) * 45f;
            var dir = Quaternion.Euler(0, _bot.Yaw + snap, 0) * Vector3.forward;

            var step = Mathf.Clamp01(dist / speed); // share of full speed the distance calls for
            if (step >= 0.4f) return dir * Mathf.Min(dist, speed);
            // short distances: the keys are tapped, walking at half speed for a share of each quarter second
            _tapPhase = Mathf.Repeat(_tapPhase + Time.deltaTime / 0.25f, 1f);
            // For a step share of 0.3, the keys are held for 60% of each quarter-second cycle at
            // half speed. That averages out to 0.3 of full speed.
            return _tapPhase <= step * 2 ? dir * speed * 0.5f : Vector3.zero;
        }

        bool HoldingLoot()
        {
            // not while on the cart, holding a door or opening something
            if (_bot.HeldView == 0 || _job == Job.Cart || _doorHolding || _job == Job.Open) return false;
            var held = BotGrab.Held(_bot);
            // valuables and death heads count as loot
            return held != null && (held.GetComponent<ValuableObject>() != null || held.GetComponent<PlayerDeathHead>() != null);
        }

        void MouseLook(float targetYaw, float targetPitch, float maxRate, float dt, float maxPitchRate = 400)
        {
            // A frame longer than 50 s of simulation step would make the spring below overshoot.
            // Capping dt keeps one hitch from flinging the view.
            dt = Mathf.Min(dt, 0.05f); // a long frame would overshoot

            // critically damped toward the wanted angle: no lurching when it lands, and a little slow wobble at rest.
            var yawError = Mathf.DeltaAngle(_bot.Yaw, targetYaw);
            // This is a spring toward the target, with stiffness 70 and damping 12.5. A 10° error
            // at rest adds 700·dt °/s of turning speed, and the clamp then caps it at maxRate.
            _yawVel += (yawError * 70f - _yawVel * 12.5f) * dt;
            _yawVel = Mathf.Clamp(_yawVel, -maxRate, maxRate);

            var pitchError = targetPitch - _bot.Pitch;
            _pitchVel += (pitchError * 55f - _pitchVel * 12f) * dt;
            _pitchVel = Mathf.Clamp(_pitchVel, -maxPitchRate, maxPitchRate);

            // Adding Index × 7.3 shifts each bot to a different part of the noise field.
            var t = Time.time * 0.9f + _bot.Index * 7.3f; // staggered per bot so a room of them breathes differently
            var drift = (Mathf.PerlinNoise(t, 0.5f) - 0.5f) * 1.2f;
            var breathe = (Mathf.PerlinNoise(0.5f, t) - 0.5f) * 0.8f;

            // Repeat keeps yaw in 0–360, while pitch is clamped to ±80.
            _bot.Yaw = Mathf.Repeat(_bot.Yaw + _yawVel * dt + drift * dt * 4, 360f);
            _bot.Pitch = Mathf.Clamp(_bot.Pitch + _pitchVel * dt + breathe * dt * 4, -80, 80);
        }


        void CheckStuck()
        {
            // reading or typing a line is not standing still and going nowhere
            if (Typing) { ResetProgress(); return; }
            // only while the job should be getting somewhere does standing still count as stuck
            bool expectsProgress;
            switch (_job)
            {
                case Job.Follow: expectsProgress = _walking; break;
                case Job.Flee: expectsProgress = true; break;
                case Job.Activate: expectsProgress = true; break;
                case Job.Explore: expectsProgress = true; break;
                case Job.Escort: expectsProgress = false; break; // standing across the path is the whole job
                case Job.Guard: expectsProgress = false; break;
                case Job.Freeze: expectsProgress = false; break;
                case Job.Hide: expectsProgress = Flat(_hideSpot - _bot.Position).magnitude > 0.5f; break;
                case Job.Cart: expectsProgress = true; break;
                case Job.Heal: expectsProgress = !_bot.HoldingStatic; break; // not while working on them, but while walking over to them
                case Job.Open: expectsProgress = _openStep == OpenStep.Approach; break;
                case Job.HangOut:
                    // walking over to someone, or somewhere to hang out, counts; standing with them does not
                    expectsProgress = _hangMoving;
                    break;
                // until it's in hand
                case Job.Gnome: expectsProgress = _bot.HeldView == 0; break;
                // walking over for an order counts, waiting there for one does not
                case Job.Order: expectsProgress = _orderMoving; break;
                // only while the job wants to move, not while delivering, sorting out a carry problem or just after a grab
                default: expectsProgress = _jobWantsToMove && _carry != Carry.Deliver && _carryProblemSince < 0 && Time.time - _grabbedAt > 1.2f; break;
            }

            // The window restarts whenever the bot has moved more than 1 m from where it began,
            // since a sqrMagnitude of 1 equals 1 m. Six seconds inside the same metre counts as
            // stuck.
            if (!expectsProgress || (_bot.Position - _progressPos).sqrMagnitude > 1f) { ResetProgress(); return; } // 1m: jitter and tiny shifts inside a window are not progress
            if (Time.time - _progressAt < 6f) return;

            // Resetting first means the next stuck response needs another full 6 s.
            ResetProgress(); // one answer per stretch of trouble, not one answer per frame
            if (_job == Job.Order)
            {
                _corners.Clear();
                // The order is only dropped on the third stuck window. Earlier windows just clear
                // the route so it is recomputed.
                if (++_orderStuck >= 3)
                {
                    // give up the order and say so
                    Plugin.Log.LogInfo($"{_bot.Name} can't get there, giving up the order");
                    Say(Line("cantreach"), 3);
                    ClearOrder(false);
                }

                return;
            }
            // following: find a new route, or lose them if they're out of sight
            if (_job == Job.Follow && _leader != null)
            {
                Plugin.Log.LogInfo($"{_bot.Name} got stuck following, looking for another way");
                _corners.Clear();
                if (!SeesPerson(_leader))
                {
                    LostPerson(_leader);
                    _leader = null;
                    return;
                }
            }
            else if (_job != Job.Flee)
            {
                if (_target != null && (_job == Job.Haul || _job == Job.Revive))
                    Plugin.Log.LogInfo($"{_bot.Name} carry state: {_carry}, holding {_bot.HeldView != 0}, item {Vector3.Distance(_target.centerPoint, HoldPoint()):0.0}m from hands, path {(_pathFailed ? "none" : _pathPartial ? "partial" : _corners.Count + " corners")}");
                Plugin.Log.LogInfo($"{_bot.Name} got stuck, trying something else ({_job}, at {_bot.Position.x:0.0},{_bot.Position.y:0.0},{_bot.Position.z:0.0}" + (_job == Job.Truck && TruckSafetySpawnPoint.instance != null ? $", {Vector3.Distance(_bot.Position, TruckSafetySpawnPoint.instance.transform.position):0.0}m from the truck spot" : "") + ")");
                // this target couldn't be reached, so leave it for a later round and look elsewhere
                Failed(_target, 45);
                // A target or spot that fails is skipped for 45 s, and the explore spot is never
                // tried again.
                if (_explore != null) Visited.Add(_explore); // a dead end now stays a dead end
                _explore = null;
                if (_pushing != null) Blacklist[_pushing.physGrabObject] = Time.time + 30f;
                DropJob();
            }
        }

        void ResetProgress()
        {
            _progressPos = _bot.Position;
            _progressAt = Time.time;
        }

        // put the bot on the navmesh somewhere near, dropping what it holds
        void TeleportNear(Vector3 center, Vector3 forward)
        {
            // Whatever is held is dropped first, so a moved body doesn't drag it through walls.
            if (_bot.HeldView != 0) { _dropNow = true; ReleaseHeld(); _dropNow = false; }
            var spot = FindSpotNear(center - forward * 1.5f, 0.5f, 2.5f); // a little behind, then anywhere close
            _bot.Position = spot;
            _bot.Velocity = Vector3.zero;
            _corners.Clear();
            ResetProgress();
        }

        Vector3 Eye()
        {
            return _bot.Position + Vector3.up * (_posture == Crawl ? 0.45f : _posture == Crouch ? 1f : EyeHeight);
        }
        static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0, v.z);
        }

        bool ClearLine(Vector3 from, Vector3 to, PhysGrabObject target, Transform targetRoot)
        {
            var dir = to - from;
            var len = dir.magnitude;
            // Points that nearly coincide count as visible and also avoid a zero-length ray.
            if (len < 0.01f) return true;
            var mask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player"); // not people
            int hits = Physics.RaycastNonAlloc(from, dir / len, Hits, len, mask, QueryTriggerInteraction.Ignore);
            var own = _bot.Avatar.transform.root;
            for (var i = 0; i < hits; i++)
            {
                var t = Hits[i].collider.transform;
                if (t.root == own) continue; // my own body
                if (target != null && t.IsChildOf(target.transform)) continue; // the thing I'm looking at
                if (targetRoot != null && t.IsChildOf(targetRoot)) continue; // its own body
                // Hits in the last 0.3 m are treated as the end point's own surface.
                if (Hits[i].distance > len - 0.3f) continue; // right at the end point, nothing in front of it
                return false;
            }

            return true;
        }
        // a random navmesh spot around `center` on about the same level, in a straight line from it and with room to stand
        public static Vector3 FindSpotNear(Vector3 center, float minR, float maxR)
        {
            // There are 16 random tries. After that, the nearest navmesh point within 3 m is used,
            // and if there is none, the center itself.
            for (var i = 0; i < 16; i++)
            {
                var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minR, maxR);
                if (NavMesh.SamplePosition(center + new Vector3(ring.x, 0, ring.y), out var hit, 1.5f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - center.y) <= 1.5f && !Physics.Linecast(center + Vector3.up, hit.position + Vector3.up, GroundMask, QueryTriggerInteraction.Ignore) && !Physics.CheckCapsule(hit.position + Vector3.up * 0.72f, hit.position + Vector3.up * 1.38f, Radius, MoveMask, QueryTriggerInteraction.Ignore)) return hit.position; // and not inside geometry: dropped there it would shove itself straight back out
            }

            if (NavMesh.SamplePosition(center, out var fallback, 3, NavMesh.AllAreas)) return fallback.position;
            return center;
        }
        static float NormalizeAngle(float a)
        {
            // In C#, % keeps the sign, so -270 stays -270 here and only becomes 90 on the last
            // line.
            a %= 360;
            if (a > 180) a -= 360;
            if (a < -180) a += 360;
            return a;
        }
        static void ResetCartStatics()
        {
            _driver = null;
            _escort = null;
            HumanTouchedAt.Clear();
        }

        static bool PersonHolds(PhysGrabCart c)
        {
            if (c == null || c.physGrabObject == null) return false;
            foreach (var g in c.physGrabObject.playerGrabbing)
                if (g != null && !BotRegistry.IsBot(g.playerAvatar)) return true;
            return false;
        }

        // people keep owning the cart for a while after they let go: they're usually standing next to it, or walking it elsewhere
        static bool PeopleOwn(PhysGrabCart c)
        {
            // The touch time is refreshed every time it is checked while held, so the 25 s only
            // starts once the person lets go.
            if (PersonHolds(c)) { HumanTouchedAt[c] = Time.time; return true; }
            return HumanTouchedAt.TryGetValue(c, out var t) && Time.time - t < 25f;
        }

        static float IdleFor(PhysGrabCart c)
        {
            // A cart nobody has touched counts as idle for the whole level so far. A bot may then
            // take charge 45 s into the level.
            return HumanTouchedAt.TryGetValue(c, out var t) ? Time.time - t : Time.timeSinceLevelLoad;
        }

        // the closest cart whose position I know, within 70 m
        PhysGrabCart NearestKnownCart()
        {
            PhysGrabCart best = null;
            var bestD = float.MaxValue;
            foreach (var c in Carts)
            {
                if (c == null || c.physGrabObject == null || c.inCart == null) continue;
                if (!_thingPos.TryGetValue(c.physGrabObject, out var at)) continue;
                var d = Vector3.Distance(at, _bot.Position);
                if (d >= 70f || d >= bestD) continue;
                bestD = d;
                best = c;
            }

            return best;
        }

        bool TryStartDrive()
        {
            // only with carts enabled and during a level
            if (!Plugin.BotsUseCarts.Value || !SemiFunc.RunIsLevel()) return false;
            // A driver whose avatar is gone or disabled gives up the role so another bot can take
            // it.
            if (_driver != null && (_driver._bot.Avatar == null || _driver._bot.Avatar.isDisabled)) _driver = null;
            if (_cartFan < 0) { _cartFan = UnityEngine.Random.value < Plugin.CartFanChance.Value ? 1 : 0; if (_cartFan == 1) Plugin.Log.LogInfo($"{_bot.Name} really wants the cart this round"); }

            var cart = NearestKnownCart();
            if (cart == null) return false;
            if (PeopleOwn(cart))
            {
                // a person is using it: the driver leaves it to them
                if (_driver == this) { Plugin.Log.LogInfo($"{_bot.Name} is leaving the cart to the people"); _driver = null; }
                return false;
            }

            // one bot takes charge of the cart, everyone else leaves it be
            if (_driver == null)
            {
                // A lone bot never drives, because someone has to be free to do other jobs.
                if (BotRegistry.Bots.Count < 2) return false;
                if (_cartFan != 1 && IdleFor(cart) <= 45f) return false; // only once nobody has touched it for a while
                _driver = this;
                Plugin.Log.LogInfo($"{_bot.Name} is taking charge of the cart");
                Say(Line("driver"), 0, "driver", 300);
            }

            if (_driver != this) return false;
            // Guarding is checked on every call. Only the choice of where to go is limited to once
            // every 2 s.
            if (GuardCart(cart)) return true;
            if (Time.time < _cartDecideAt) return false;
            _cartDecideAt = Time.time + 2f;

            var ep = ActiveExtraction();
            var atPoint = cart.physGrabObject.roomVolumeCheck != null && cart.physGrabObject.roomVolumeCheck.inExtractionPoint;
            var n = cart.itemsInCartCount;
            var cartPos = cart.transform.position;

            string head;
            // it's in an extraction point but empty or not at the active one: move it back out
            if (atPoint)
            {
                var cartAtPoint = ep != null && Vector3.Distance(ExtractionSpot(ep), cartPos) < 6f;
                // An empty cart, or one standing at an extraction point that isn't the active one,
                // is pushed out toward loot. Failing that it goes 10 m away from where it is.
                if (n == 0 || !cartAtPoint)
                    return StartPush(cart, CartGoal.OutOfExtraction, LootZone() ?? AwayFrom(cartPos, 10), "is wheeling the cart back out of extraction");
                // A cart with items at the active point is left where it is.
                return false;
            }
            // a dead player's head in the cart goes to extraction first
            head = CartHasHead(cart);
            if (ep != null && head != null)
                return StartPush(cart, CartGoal.Extraction, ExtractionSpot(ep), "is rushing the cart to extraction with " + head + "'s head in it");
            // full enough, or no more loot nearby: to the extraction point
            if (ep != null && n > 0 && (n >= 5 || !LootNear(cartPos, 12f)))
            {
                var sent = StartPush(cart, CartGoal.Extraction, ExtractionSpot(ep), $"is pushing the cart to extraction (${cart.haulCurrent})");
                if (sent) Say(Line("cartin", money: Money(cart.haulCurrent)), 1, "cartin");
                return sent;
            }
            // not full yet: over to where the loot is, at most once every 20 seconds
            if (n < 5 && Time.time - _cartParkedAt > 20 && LootZone() is Vector3 zone && Flat(zone - cartPos).magnitude > 12)
                return StartPush(cart, CartGoal.LootZone, zone, "is bringing the cart over to the loot");
            return false;
        }

    }
}
