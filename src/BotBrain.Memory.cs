/*
 * Runs one bot's healing of another player, its dodging of the Huntsman and of hurt zones, and its
 * memory of rooms, objects, carts, people and the map. DoHeal is called each tick and returns a
 * desired velocity. It walks to a spot beside the patient, grabs the neck and holds it until a
 * stop condition sends it through StopHeal. Tick methods such as UpdateMemory, LearnMap and
 * MapTick throttle themselves with "next allowed" timestamps, so calling them every frame is
 * cheap. Memory lives in per-brain collections keyed by game objects (_rooms, _thingPos, _people,
 * Seen, Carts, Visited). ShareWithNearbyBots copies these collections into the brains of other
 * bots nearby. The map tool is shown on every client by RPC, and putting it away after a full look
 * marks every explored room as fresh.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AI;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.Networking;

namespace RepoBots
{
    internal partial class BotBrain
    {
        /// <summary>
        /// Ends the current heal job, whether it finished or was abandoned. It releases any static
        /// hold on the neck and, for a finished heal, logs, saves and announces the amount healed.
        /// The neck is looked up first and _healing is cleared only at the very end, because every
        /// step in between reads _healing.
        /// </summary>
        private void StopHeal(bool finished)
        {
            PlayerHealthGrab neck = Neck(_healing);
            if (!finished && _healing != null && !_healing.isDisabled)
            {
                // A heal that stops early on a patient who is still up records the current time in
                // _knowHurt for that patient.
                _knowHurt[_healing] = Time.time;
            }

            if (_bot.HoldingStatic && neck != null)
            {
                BotGrab.ReleaseStatic(_bot, neck.staticGrabObject);
            }

            if (finished && _healing != null)
            {
                // The amount healed is the bot's own health lost since the heal began, clamped at
                // zero. For example, starting at 80 and now at 55 gives 25, which is logged and
                // saved under "healed".
                int healed = Mathf.Max(0, _healStartHp - MyHealth);
                Plugin.Log.LogInfo(_bot.Name + " healed " + _healing.playerName + " for " + healed);
                BotSave.Add(_bot.SteamId, "healed", healed);
                if (healed > 0)
                {
                    // "healdone" is chosen when the bot has spent its whole HealBudget or can no
                    // longer spare health; otherwise "healdonefull" is used. Nothing is said if no
                    // health was spent.
                    Say(Line(healed >= HealBudget || !CanSpare ? "healdone" : "healdonefull", person: _healing.playerName, hp: Words(healed)), 1);
                }
            }

            _healing = null;
        }

        /// <summary>
        /// The heal job continues only while a patient is set and still up, and for at most 40
        /// seconds after _jobStarted.
        /// </summary>
        private bool HealStillGoing()
        {
            return _healing != null && !_healing.isDisabled && Time.time - _jobStarted < 40f;
        }

        /// <summary>
        /// Returns the velocity for this tick, where zero means stand still, and sets lookAt to the
        /// neck point once a usable neck exists. If the neck is already held, it watches progress.
        /// If the neck is within 2.9 with a clear line, it grabs. Otherwise it walks toward a
        /// standing spot beside the patient.
        /// </summary>
        private Vector3 DoHeal(out Vector3? lookAt)
        {
            lookAt = null;
            PlayerAvatar patient = _healing;
            PlayerHealthGrab neck = Neck(patient);
            // Any missing piece abandons the heal as unfinished. For a patient who has gone down,
            // the pending typed line keyed "heal:" plus their name is also cancelled.
            if (patient == null || patient.isDisabled || neck == null || neck.staticGrabObject == null)
            {
                if (patient != null && patient.isDisabled)
                {
                    CancelTyping("heal:" + patient.playerName);
                }

                StopHeal(false);
                DropJob("DoHeal", 193);
                return Vector3.zero;
            }

            // The healing point is the middle of the neck's collider when it has one.
            Collider neckBox = neck.GetComponent<Collider>();
            Vector3 target = (neckBox != null && neckBox.enabled) ? neckBox.bounds.center : neck.transform.position;
            lookAt = target;
            Vector3 eye = Eye();
            float range = (target - eye).magnitude;
            // Unlike in StopHeal, this value is not clamped at zero.
            int healed = _healStartHp - MyHealth;

            if (_bot.HoldingStatic)
            {
                // The pull point follows the neck every tick while it is held.
                _bot.Puller = target;

                // _healProgressAt moves forward whenever the patient's health changes, so the
                // stall test below measures time without any change. A patient with no health
                // component reads as 0.
                int hp = patient.playerHealth != null ? patient.playerHealth.health : 0;
                if (hp != _healTargetHp)
                {
                    _healTargetHp = hp;
                    _healProgressAt = Time.time;
                }

                // The heal stops when the patient is at full health, the bot has spent HealBudget,
                // the bot can no longer spare health, or the patient's health has not changed for
                // 3.5 seconds. For example, if health stays at 60 from t=10 to t=13.6, the heal is
                // treated as finished.
                if ((patient.playerHealth != null && hp >= patient.playerHealth.maxHealth) || healed >= HealBudget || !CanSpare || Time.time - _healProgressAt > 3.5f)
                {
                    StopHeal(true);
                    DropJob("DoHeal", 217);
                    return Vector3.zero;
                }

                // The hold is dropped beyond 4.1 but only taken below 2.9. The next tick then
                // walks back in and grabs again, and the gap between the two distances stops the
                // bot grabbing and letting go at the same distance.
                if (range > 4.1f)
                {
                    BotGrab.ReleaseStatic(_bot, neck.staticGrabObject);
                }

                return Vector3.zero;
            }

            // Only grab the neck when the line to it is clear.
            if (range < 2.9f && NeckLine(eye, target, patient, neckBox))
            {
                Plugin.Log.LogInfo(_bot.Name + " grabbed " + patient.playerName + "'s neck");
                BotGrab.GrabStatic(_bot, neck.staticGrabObject, target);
                // Grabbing restarts the stall clock, so the 3.5 seconds count from the grab.
                _healProgressAt = Time.time;
                return Vector3.zero;
            }

            // The standing spot is 1.4 out from the patient, on the bot's side along the ground
            // plane. With the patient at (0,0,0) and the bot at (3,0,4), the flat direction is
            // (0.6,0,0.8), giving the spot (0.84,0,1.12). If the bot stands within 0.1 of the
            // patient, world forward is used instead.
            Vector3 point = patient.transform.position;
            Vector3 away = Flat(_bot.Position - point);
            point += (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 1.4f;
            // The spot is snapped to the navmesh within 1.5. If that fails, the raw spot is
            // used.
            if (NavMesh.SamplePosition(point, out NavMeshHit nmh, 1.5f, -1))
            {
                point = nmh.position;
            }

            // Once within 0.5 of the spot, the bot waits there, even if the neck is still out of
            // grab range or blocked.
            if (Flat(point - _bot.Position).magnitude < 0.5f)
            {
                return Vector3.zero;
            }

            return Steer(_bot.Position, point) * WalkSpeed;
        }

        // True when nothing else solid - other than their own body or ours - sits between the eye and the point,
        // so pulling on it drags the neck and not whatever is in the way of the line through it.
        private bool NeckLine(Vector3 eye, Vector3 point, PlayerAvatar who, Collider neck)
        {
            Vector3 d = point - eye;
            float max = d.magnitude;
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "StaticGrabObject");
            Transform own = _bot.Avatar.transform.root;
            Transform patient = who.transform.root;
            // RaycastAll returns every collider along the line, not only the nearest one, so each
            // hit is checked and any single blocker fails the test. Trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, d / max, max, mask, QueryTriggerInteraction.Ignore))
            {
                Transform t = hit.collider.transform;
                if (t.root == own || t.root == patient || hit.collider == neck)
                {
                    continue;
                }

                // Colliders under the bot's Body transform are skipped as well as those under its
                // avatar root.
                if (_bot.Body != null && t.IsChildOf(_bot.Body.transform))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when the threat carries an EnemyHunter within SightRange on the flat, in
        /// Investigate, Aim, Shoot or ShootEnd, and its investigatePoint lies within 4 of the given
        /// position. In other words, the hunter's attention is fixed right next to that spot.
        /// </summary>
        private static bool HunterComing(Threat t, Vector3 me)
        {
            EnemyHunter hunter = t.Parent != null ? t.Parent.GetComponentInChildren<EnemyHunter>() : null;
            if (hunter == null || Flat(t.Position - me).magnitude > SightRange)
            {
                return false;
            }

            EnemyHunter.State s = hunter.currentState;
            if (s != EnemyHunter.State.Investigate && s != EnemyHunter.State.Aim && s != EnemyHunter.State.Shoot && s != EnemyHunter.State.ShootEnd)
            {
                return false;
            }

            return Flat(hunter.investigatePoint - me).magnitude < 4f;
        }

        /// <summary>
        /// Same test, measured from the bot's current position.
        /// </summary>
        private bool HunterComing(Threat t)
        {
            return HunterComing(t, _bot.Position);
        }

        internal Collider BodyCollider
        {
            // Null when the bot has no body.
            get { return _body == null ? null : _body.Col; }
        }

        // With the Huntsman coming, the bot holds still or moves only a short way to get out of its path,
        // under cover where it can.
        private void HuntsmanSneak(Threat t)
        {
            float now = Time.time;
            // The hunter's velocity is estimated only from a sample taken less than 1.5 seconds
            // ago, and only when time has moved on, so the division is never by zero. Each new
            // reading is blended half and half with the old estimate. For example, moving 2 in 0.5
            // seconds reads as 4 per second, and blended with an old value of 0 it gives 2.
            if (_hunterLastAt > 0 && now - _hunterLastAt < 1.5f && now > _hunterLastAt)
            {
                _hunterVel = Vector3.Lerp(_hunterVel, Flat(t.Position - _hunterLastPos) / (now - _hunterLastAt), 0.5f);
            }

            _hunterLastPos = t.Position;
            _hunterLastAt = now;

            Vector3 me = _bot.Position;
            // Points from the hunter to the bot.
            Vector3 fromHunter = Flat(me - t.Position);
            float gap = fromHunter.magnitude;

            // Close, and closing - or investigating right by this spot.
            bool comingAtMe = gap < 8f && _hunterVel.magnitude > 0.3f && Vector3.Angle(_hunterVel, fromHunter) < 40f;
            if (gap < 12f && HunterComing(t))
            {
                comingAtMe = true;
            }

            // While a chosen spot is still more than 0.4 away, the bot keeps going there, and
            // nothing is re-chosen until it arrives.
            if (_sneakTo.HasValue && Flat(_sneakTo.Value - me).magnitude > 0.4f)
            {
                return;
            }

            if (!comingAtMe)
            {
                // Having reached a spot while the hunter is not coming, the bot stays there and
                // keeps the target set.
                if (_sneakTo.HasValue && Flat(_sneakTo.Value - me).magnitude <= 0.4f)
                {
                    return;
                }

                // Holding still; now and then creeping further away if there is a spot that gains distance.
                _sneakTo = null;
                // At most once every 12 seconds the bot looks for a flee spot. It takes the spot
                // only if it lies more than 2 farther from the hunter than the current flat gap,
                // so with a gap of 9 the spot must be beyond 11.
                if (now - _frozeAt > 12f)
                {
                    _frozeAt = now;
                    Vector3 away = FleeSpot(t.Position, null);
                    if (Vector3.Distance(away, t.Position) > gap + 2f)
                    {
                        _sneakTo = away;
                        _sneakUnder = false;
                        Plugin.Log.LogInfo(_bot.Name + " is creeping away from the Huntsman");
                    }
                }

                return;
            }

            // A nearby spot under something, if there is one.
            if (FindHideSpot(t.Position, true, out Vector3 under, out bool palm, false) && palm && Vector3.Distance(under, me) < 5f)
            {
                _sneakTo = under;
                _sneakUnder = true;
            }
            else
            {
                // Otherwise a step to the side of the hunter's path.
                Vector3 heading = _hunterVel.sqrMagnitude > 0.01f ? Flat(_hunterVel).normalized : -fromHunter.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, heading);
                if (Vector3.Dot(side, fromHunter) < 0)
                {
                    side = -side;
                }

                // The bot tries 2.5 to that side, snapped to the navmesh within 1.5, then the
                // opposite side. If neither works, it keeps no target this tick.
                if (!NavMesh.SamplePosition(me + side * 2.5f, out NavMeshHit nh, 1.5f, -1) && !NavMesh.SamplePosition(me - side * 2.5f, out nh, 1.5f, -1))
                {
                    return;
                }

                _sneakTo = nh.position;
                _sneakUnder = false;
            }

            Plugin.Log.LogInfo(_bot.Name + " is sneaking out of the Huntsman's way" + (_sneakUnder ? " (under something)" : ""));
        }

        /// <summary>
        /// Moves toward the sneak spot. It crawls only when that spot is under cover and within
        /// 1.6, stops within 0.35, and returns zero when there is no spot.
        /// </summary>
        private Vector3 DoFreeze(out bool crawl)
        {
            crawl = false;
            if (!_sneakTo.HasValue)
            {
                return Vector3.zero;
            }

            Vector3 d = Flat(_sneakTo.Value - _bot.Position);
            crawl = _sneakUnder && d.magnitude < 1.6f;
            if (d.magnitude < 0.35f)
            {
                return Vector3.zero;
            }

            // Slower than creeping across the ground would be - this is not a crossing, it is a settling into place,
            // and a body scrabbling under the deck is making sound the hunter will come for.
            return Steer(_bot.Position, _sneakTo.Value) * CrouchSpeed * 0.7f;
        }

        private int HealthNow
        {
            // Reads as 100 when the avatar or its health component is missing.
            get { return _bot.Avatar != null && _bot.Avatar.playerHealth != null ? _bot.Avatar.playerHealth.health : 100; }
        }

        /// <summary>
        /// Nerve is Brave limited by health. With Brave at 0.7, health 50 gives 0.7, health 40
        /// gives 0.4 and health 20 gives 0.05.
        /// </summary>
        private float Nerve
        {
            get
            {
                // Badly hurt: barely any nerve left. Hurt: capped lower than usual.
                if (HealthNow < 30)
                {
                    return Mathf.Min(P.Brave, 0.05f);
                }

                return HealthNow < 50 ? Mathf.Min(P.Brave, 0.4f) : P.Brave;
            }
        }

        /// <summary>
        /// Records the zone for 20 seconds: its center and a radius from the larger horizontal
        /// extent, clamped between 0.5 and 6. Unless an escape is already running, it then picks an
        /// escape point and starts a 2.5-second sprint.
        /// </summary>
        internal void HurtZone(HurtCollider hc)
        {
            if (hc == null || !Alive)
            {
                return;
            }

            Collider box = hc.GetComponent<Collider>();
            Vector3 center = box != null ? box.bounds.center : hc.transform.position;
            float span = box != null ? Mathf.Max(box.bounds.extents.x, box.bounds.extents.z) : 1f;
            _zoneCenter = center;
            _zoneRadius = Mathf.Clamp(span, 0.5f, 6f);
            _zoneUntil = Time.time + 20f;

            // A running escape is not replaced, though the zone record above is still refreshed.
            if (Time.time < _escapeUntil)
            {
                return;
            }

            Vector3 away = Flat(_bot.Position - center);
            if (away.sqrMagnitude < 0.01f)
            {
                // Standing right at the center, the bot escapes backwards relative to its facing.
                away = -Flat(Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward);
            }

            away.Normalize();
            // The default is straight away, without snapping to the navmesh. The fan tries 0, ±35,
            // ±70 and ±110 degrees, and the first navmesh point more than radius+1 from the center
            // wins. With a radius of 2, each probe is 4.5 out and must land beyond 3.
            Vector3 point = _bot.Position + away * (_zoneRadius + 2.5f);
            foreach (float fan in new[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f })
            {
                if (NavMesh.SamplePosition(_bot.Position + Quaternion.Euler(0f, fan, 0f) * away * (_zoneRadius + 2.5f), out NavMeshHit nmh, 1.5f, -1)
                    && Flat(nmh.position - center).magnitude > _zoneRadius + 1f)
                {
                    point = nmh.position;
                    break;
                }
            }

            _escapeTo = point;
            _escapeUntil = Time.time + 2.5f;
            // The stored route corners are dropped when the escape starts.
            _corners.Clear();
            Plugin.Log.LogInfo(_bot.Name + " is getting out of whatever is hurting it");
        }

        /// <summary>
        /// While an escape runs, this overrides the desired velocity with a sprint to the escape
        /// point and returns true. Arriving within 0.5 ends the escape early by zeroing
        /// _escapeUntil.
        /// </summary>
        private bool EscapingZone(ref Vector3 desired, ref bool sprint)
        {
            if (Time.time >= _escapeUntil)
            {
                return false;
            }

            if (Flat(_escapeTo - _bot.Position).magnitude < 0.5f)
            {
                _escapeUntil = 0f;
                return false;
            }

            desired = Steer(_bot.Position, _escapeTo) * SprintSpeed;
            sprint = true;
            return true;
        }

        private bool InHurtZone(Vector3 p)
        {
            if (Time.time >= _zoneUntil)
            {
                return false;
            }

            // The same radius+1 margin as the escape check, valid until 20 seconds after the
            // latest hit.
            return Flat(p - _zoneCenter).magnitude < _zoneRadius + 1f;
        }

        // ---- what it keeps remembering ------------------------------------------------

        // How long a bot trusts a room it has checked. Careful bots remember longer.
        private float MemorySpan
        {
            // For example, Careful at 0.5 gives 285 seconds.
            get { return Mathf.Lerp(150f, 420f, P.Careful); }
        }

        internal static RoomVolume RoomAt(Vector3 p)
        {
            // A 0.25 sphere, half a unit above the point, that includes trigger colliders. The
            // first hit with a RoomVolume parent wins, and the result is null when none is found.
            // MapHits is a shared buffer, so the number of hits is capped by its size.
            int n = Physics.OverlapSphereNonAlloc(p + Vector3.up * 0.5f, 0.25f, MapHits, RoomLayer, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                RoomVolume rv = MapHits[i] != null ? MapHits[i].GetComponentInParent<RoomVolume>() : null;
                if (rv != null)
                {
                    return rv;
                }
            }

            return null;
        }

        private bool Remembers(RoomVolume rv)
        {
            // A null room counts as remembered, so points outside any room never count as unknown.
            return rv == null || (_rooms.TryGetValue(rv, out float t) && Time.time - t < MemorySpan);
        }

        private static bool OnTeamMap(RoomVolume rv)
        {
            return rv != null && rv.Explored;
        }

        // Marks the room the bot stands in, and every room whose path points it can see nearby, as checked now.
        private void LearnMap()
        {
            float t = Time.time;
            // Runs at most every half second.
            if (t < _mapLearnAt)
            {
                return;
            }

            _mapLearnAt = t + 0.5f;

            RoomVolume here = RoomAt(_bot.Position);
            if (here != null)
            {
                _rooms[here] = t;
            }

            if (LevelGenerator.Instance == null || LevelGenerator.Instance.LevelPathPoints == null)
            {
                return;
            }

            Vector3 eye = Eye();
            foreach (LevelPoint lp in LevelGenerator.Instance.LevelPathPoints)
            {
                if (lp == null || lp.Room == null || lp.Room == here)
                {
                    continue;
                }

                Vector3 at = lp.transform.position + Vector3.up;
                // 144 is 12 squared, so only path points within 12 of the eye are considered.
                if ((at - eye).sqrMagnitude > 144f)
                {
                    continue;
                }

                // Only rooms the eye can actually see into.
                if (!InView(at, SightHalfAngle, 0f) || Physics.Linecast(eye, at, GroundMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                _rooms[lp.Room] = t;
            }
        }

        // Watches the walk ahead: when the route passes through rooms on the team map that this bot
        // doesn't remember, it checks the map.
        private void CheckRoute(Vector3 goal)
        {
            // Skipped while the map is out, when there is no route, or when the goal is within 6
            // of the last goal checked (36 is 6 squared).
            if (_mapOut || (goal - _routeCheckedGoal).sqrMagnitude < 36f || _corners.Count == 0)
            {
                return;
            }

            // No route checks in jobs that follow or react to someone or something.
            if (_job == Job.Follow || _job == Job.Flee || _job == Job.Hide || _job == Job.Freeze || _job == Job.Assist || _job == Job.Escort || _job == Job.Guard || _job == Job.Open || (_job == Job.Order && _order == OrderKind.Follow))
            {
                return;
            }

            _routeCheckedGoal = goal;

            int fresh = 0;
            bool worth = false;
            Vector3 at = _bot.Position;
            HashSet<RoomVolume> seen = new HashSet<RoomVolume>();
            // Walks the route from the bot's position and samples a room about every 4 units. A
            // 10-long leg gives 3 samples, at 3.33, 6.67 and 10. The seen set counts each room
            // only once.
            for (int i = 0; i < _corners.Count; i++)
            {
                Vector3 to = _corners[i];
                float d = Vector3.Distance(at, to);
                int steps = Mathf.Max(1, Mathf.CeilToInt(d / 4f));
                for (int s = 1; s <= steps; s++)
                {
                    RoomVolume rv = RoomAt(Vector3.Lerp(at, to, s / (float)steps));
                    if (rv == null || !seen.Add(rv) || Remembers(rv))
                    {
                        continue;
                    }

                    fresh++;
                    if (OnTeamMap(rv))
                    {
                        worth = true;
                    }
                }

                at = to;
            }

            // The map comes out only if some room on the route that the bot doesn't remember is
            // also explored on the team map.
            if (fresh > 0 && worth)
            {
                CheckMap("doesn't remember the way");
            }
        }

        // Pulls the map out for a few seconds. The player sees it come out too, which is exactly what an
        // honest second pair of eyes looks like. Careful bots look a little longer.
        public bool CheckMap(string why, Action after = null)
        {
            PlayerAvatar me = _bot.Avatar;
            // Refused when the bot is down, the map is already out, the run is not in a level, the
            // cooldown is still running, the bot is in danger or hiding, or it is holding
            // something.
            if (me == null || me.isDisabled || _mapOut || !SemiFunc.RunIsLevel())
            {
                return false;
            }

            if (Time.time < _mapNextAllowed || InDanger() || _job == Job.Hide)
            {
                return false;
            }

            if (_bot.HeldView != 0 || _bot.HoldingStatic)
            {
                return false;
            }

            _mapOut = true;
            // Careful 0 gives 1.6 seconds and Careful 1 gives 4, each scaled by a random 0.85 to
            // 1.2.
            _mapUntil = Time.time + Mathf.Lerp(1.6f, 4f, P.Careful) * UnityEngine.Random.Range(0.85f, 1.2f);
            _mapAfter = after;
            SetMapTool(true);
            Plugin.Log.LogInfo(_bot.Name + " is checking the map (" + why + ")");
            // Spoken only without a callback, and then only 35% of the time.
            if (after == null && UnityEngine.Random.value < 0.35f)
            {
                Say(Line("mapcheck"), 0, "mapcheck:" + _bot.Name, 60f);
            }
            return true;
        }

        /// <summary>
        /// Always starts a 20-second cooldown. An interrupted look drops the callback and learns
        /// nothing. A finished look stamps every explored room in the scene with the current time
        /// and counts those that were not already remembered.
        /// </summary>
        private void PutMapAway(bool finished)
        {
            if (!_mapOut)
            {
                return;
            }

            _mapOut = false;
            _mapNextAllowed = Time.time + 20f;
            SetMapTool(false);
            if (!finished)
            {
                _mapAfter = null;
                return;
            }

            int rooms = 0;
            foreach (RoomVolume rv in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
            {
                if (OnTeamMap(rv))
                {
                    if (!Remembers(rv))
                    {
                        rooms++;
                    }

                    _rooms[rv] = Time.time;
                }
            }

            Plugin.Log.LogInfo(_bot.Name + " looked at the map (" + rooms + " rooms refreshed, " + _rooms.Count + " known)");
            // A far-off goal makes sure the next CheckRoute is not skipped by the same-goal
            // distance test.
            _routeCheckedGoal = new Vector3(9999f, 9999f, 9999f);
            Action then = _mapAfter;
            // The callback is cleared before it runs, so a callback that starts a new map check
            // can set its own.
            _mapAfter = null;
            if (then != null)
            {
                then();
            }
        }

        private void SetMapTool(bool on)
        {
            MapToolController ctrl = _bot.Avatar != null ? _bot.Avatar.mapToolController : null;
            // Does nothing when the avatar has no map tool or network view.
            if (ctrl == null || ctrl.photonView == null)
            {
                return;
            }

            // Sent to everyone so every client shows the map in the bot's hand.
            ctrl.photonView.RPC("SetActiveRPC", Photon.Pun.RpcTarget.All, new object[] { on });
        }

        // Learns what is in view, times the map while it is out, and now and then checks it out of habit.
        private float MapTick()
        {
            float now = Time.time;
            LearnMap();

            if (_mapOut)
            {
                // Danger or hiding puts the map away unfinished, so no rooms are refreshed and the
                // callback is dropped.
                if (InDanger() || _job == Job.Hide)
                {
                    PutMapAway(false);
                    return 1f;
                }

                if (now >= _mapUntil)
                {
                    PutMapAway(true);
                    return 1f;
                }

                // While the map is out this returns 0.45; every other path returns 1.
                return 0.45f;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return 1f;
            }

            // The first habit check is scheduled 60 to 120 seconds after the first tick in a
            // level.
            if (_mapIdleAt < 0f)
            {
                _mapIdleAt = now + UnityEngine.Random.Range(60f, 120f);
            }

            if (now >= _mapIdleAt)
            {
                // The gap until the next habit check runs from 200 seconds at Careful 0 to 70 at
                // Careful 1, with random scaling. The chance to look runs from 0.3 to 0.9, and
                // only while following or exploring; CheckMap can still refuse.
                _mapIdleAt = now + Mathf.Lerp(200f, 70f, P.Careful) * UnityEngine.Random.Range(0.8f, 1.3f);
                if ((_job == Job.Follow || _job == Job.Explore) && UnityEngine.Random.value < 0.3f + 0.6f * P.Careful)
                {
                    CheckMap("habit");
                }
            }

            return 1f;
        }

        // After a chase a cautious bot is more likely to check where it has ended up.
        private void AfterChase()
        {
            // The chance runs from 0.25 at Careful 0 to 0.7 at Careful 1.
            if (UnityEngine.Random.value < Mathf.Lerp(0.25f, 0.7f, P.Careful))
            {
                CheckMap("got turned around running");
            }
        }

        /// <summary>
        /// Empties the shared cart list and zeroes its refresh time, so the next UpdateMemory
        /// fetches the list again.
        /// </summary>
        private static void ResetMemoryStatics()
        {
            AllCarts.Clear();
            _allCartsAt = 0;
        }

        /// <summary>
        /// A range check, then the view cone, then a clear line from the eye that ignores the given
        /// transform.
        /// </summary>
        private bool CanSee(Vector3 p, float range, Transform ignore)
        {
            Vector3 eye = Eye();
            if ((p - eye).sqrMagnitude > range * range)
            {
                return false;
            }

            if (!InView(p, SightHalfAngle, 3f))
            {
                return false;
            }

            return ClearLine(eye, p, null, ignore);
        }

        /// <summary>
        /// A visible object refreshes its remembered spot and returns its live center. Otherwise
        /// the last remembered spot is returned, or false if the object was never seen.
        /// </summary>
        private bool Recall(PhysGrabObject o, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (o == null)
            {
                return false;
            }

            if (CanSee(o.centerPoint, SightRange, o.transform))
            {
                _thingPos[o] = o.centerPoint;
                pos = o.centerPoint;
                return true;
            }

            return _thingPos.TryGetValue(o, out pos);
        }

        // Somebody moved it - stop expecting it to still be where anybody here saw it last.
        private void Forget(PhysGrabObject o)
        {
            if (o == null)
            {
                return;
            }

            _thingPos.Remove(o);
            ValuableObject v = o.GetComponent<ValuableObject>();
            if (v != null)
            {
                // A valuable is also removed from Seen.
                Seen.Remove(v);
            }
        }

        /// <summary>
        /// Runs at most every 0.3 seconds and tracks only players who are not bots. SeenNow is
        /// reset for every player on each pass, and players who are down stay in memory but are
        /// never marked seen.
        /// </summary>
        private void UpdateMemory()
        {
            float t = Time.time;
            if (t < _memoryAt)
            {
                return;
            }

            _memoryAt = t + 0.3f;

            Vector3 eye = Eye();
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || p == _bot.Avatar || BotRegistry.IsBot(p))
                {
                    continue;
                }

                if (!_people.TryGetValue(p, out PersonMemory pm))
                {
                    pm = new PersonMemory();
                    _people[p] = pm;
                }

                pm.SeenNow = false;
                if (p.isDisabled)
                {
                    continue;
                }

                // Seen, or heard talking close enough.
                Vector3 head = p.PlayerVisionTarget != null ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up * 1.4f;
                bool seen = CanSee(head, PeopleSightRange, p.transform.root);
                pm.SeenNow = seen;
                if (!seen && p.voiceChatFetched && p.voiceChat != null && p.voiceChat.isTalking)
                {
                    // Speech is heard within 20 with a clear line, or within 10 through obstacles.
                    // Hearing updates the position and time but leaves SeenNow false.
                    seen = Vector3.Distance(head, eye) < (ClearLine(eye, head, null, p.transform.root) ? 20f : 10f);
                }

                if (seen)
                {
                    pm.Pos = p.transform.position;
                    pm.Time = t;
                }
            }

            // Every few seconds the full list of carts is fetched again.
            if (t >= _allCartsAt)
            {
                // AllCarts is a static list shared by every brain and refreshed at most every 5
                // seconds.
                _allCartsAt = t + 5f;
                AllCarts.Clear();
                AllCarts.AddRange(UnityEngine.Object.FindObjectsOfType<PhysGrabCart>());
            }

            foreach (PhysGrabCart c in AllCarts)
            {
                if (c == null || c.physGrabObject == null)
                {
                    continue;
                }

                // A visible cart is remembered at its transform position, not its center point,
                // and joins this bot's Carts.
                if (CanSee(c.transform.position + Vector3.up * 0.5f, SightRange, c.transform))
                {
                    _thingPos[c.physGrabObject] = c.transform.position;
                    if (!Carts.Contains(c))
                    {
                        Carts.Add(c);
                    }
                }
            }

            // Drop any cart that's since been destroyed.
            Carts.RemoveAll(c => c == null);

            // Heads of players who are down, and where they were seen.
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                // Only heads of downed players whose death head has triggered count. The log line
                // fires only the first time this bot remembers a head.
                if (p == null || p == _bot.Avatar || !p.isDisabled || p.playerDeathHead == null || !p.playerDeathHead.triggered)
                {
                    continue;
                }

                PhysGrabObject o = p.playerDeathHead.physGrabObject;
                if (o != null && CanSee(o.centerPoint, SightRange, o.transform))
                {
                    if (!_thingPos.ContainsKey(o))
                    {
                        Plugin.Log.LogInfo(_bot.Name + " found " + p.playerName + "'s head");
                    }

                    _thingPos[o] = o.centerPoint;
                }
            }

            if (LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathPoints != null)
            {
                foreach (LevelPoint lp in LevelGenerator.Instance.LevelPathPoints)
                {
                    if (lp == null || Visited.Contains(lp))
                    {
                        continue;
                    }

                    Vector3 d = lp.transform.position - _bot.Position;
                    // Path points within 6 horizontally and 2.5 vertically of the bot become
                    // visited. So do points within 5 horizontally of anyone seen on this pass.
                    if (Mathf.Abs(d.y) < 2.5f && Flat(d).sqrMagnitude < 36f)
                    {
                        Visited.Add(lp);
                        continue;
                    }

                    foreach (KeyValuePair<PlayerAvatar, PersonMemory> kv in _people)
                    {
                        if (!kv.Value.SeenNow)
                        {
                            continue;
                        }

                        Vector3 fromPerson = lp.transform.position - kv.Value.Pos;
                        if (Mathf.Abs(fromPerson.y) < 2.5f && Flat(fromPerson).sqrMagnitude < 25f)
                        {
                            Visited.Add(lp);
                            break;
                        }
                    }
                }
            }

            // Sharing happens once per second.
            if (t >= _shareAt)
            {
                _shareAt = t + 1f;
                ShareWithNearbyBots();
            }
        }

        /// <summary>
        /// Pushes memory one way into every other live bot within ShareRange. Valuables, carts and
        /// visited points are merged. Object positions are added only where the other bot has none,
        /// so its own sightings win. Person memories are copied only when this bot's sighting is
        /// newer. SeenNow is never copied.
        /// </summary>
        private void ShareWithNearbyBots()
        {
            foreach (BotInfo bi in BotRegistry.Bots.Values)
            {
                if (bi == _bot || bi.Avatar == null || bi.Avatar.isDisabled)
                {
                    continue;
                }

                if (Vector3.Distance(bi.Position, _bot.Position) > ShareRange)
                {
                    continue;
                }

                BotBrain other = BotManager.BrainOf(bi.Avatar);
                if (other == null)
                {
                    continue;
                }

                foreach (ValuableObject v in Seen)
                {
                    if (v != null)
                    {
                        other.Seen.Add(v);
                    }
                }

                foreach (KeyValuePair<PhysGrabObject, Vector3> kv in _thingPos)
                {
                    if (kv.Key != null && !other._thingPos.ContainsKey(kv.Key))
                    {
                        other._thingPos[kv.Key] = kv.Value;
                    }
                }

                foreach (PhysGrabCart c in Carts)
                {
                    if (c != null && !other.Carts.Contains(c))
                    {
                        other.Carts.Add(c);
                    }
                }

                other.Visited.UnionWith(Visited);
                foreach (KeyValuePair<PlayerAvatar, PersonMemory> kv in _people)
                {
                    if (kv.Key == null)
                    {
                        continue;
                    }

                    if (!other._people.TryGetValue(kv.Key, out PersonMemory om))
                    {
                        om = new PersonMemory();
                        other._people[kv.Key] = om;
                    }

                    if (kv.Value.Time > om.Time)
                    {
                        om.Pos = kv.Value.Pos;
                        om.Time = kv.Value.Time;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live position while the person is seen. Otherwise it returns the last known
        /// spot until ForgetPerson seconds have passed. It returns null for someone down or never
        /// tracked.
        /// </summary>
        private Vector3? PersonPos(PlayerAvatar p)
        {
            if (p == null || p.isDisabled || !_people.TryGetValue(p, out PersonMemory pm))
            {
                return null;
            }

            if (pm.SeenNow)
            {
                return p.transform.position;
            }

            if (Time.time - pm.Time > ForgetPerson)
            {
                return null;
            }

            return pm.Pos;
        }

        private bool SeesPerson(PlayerAvatar p)
        {
            // True only when the person was seen on the latest memory pass.
            return p != null && _people.TryGetValue(p, out PersonMemory pm) && pm.SeenNow;
        }

        private void LostPerson(PlayerAvatar p)
        {
            // Only a person not currently seen gets aged out. A newer sighting shared by another
            // bot can still replace this time.
            if (p != null && _people.TryGetValue(p, out PersonMemory pm) && !pm.SeenNow)
            {
                // expire out of memory rather than return their old position forever
                pm.Time = -100f;
            }
        }

        public bool Alive
        {
            // False when the avatar is missing or down.
            get { return _bot.Avatar != null && !_bot.Avatar.isDisabled; }
        }

        public Vector3 Position
        {
            get { return _bot.Position; }
        }

        public string Name
        {
            get { return _bot.Name; }
        }

        public PlayerAvatar Self
        {
            get { return _bot.Avatar; }
        }

        public OrderKind CurrentOrder
        {
            get { return _order; }
        }

        public PlayerAvatar OrderedBy
        {
            get { return _orderBy; }
        }

        /// <summary>
        /// A bot with Helpful below 0.3 has a 40% chance of a grumpy prefix. Failing that, any bot
        /// has a 40% chance of a random okay word, and otherwise the text is returned bare.
        /// </summary>
        private string Ack(string specific)
        {
            if (P.Helpful < 0.3f && UnityEngine.Random.value < 0.4f)
            {
                return Line("ackgrumpy") + ", " + specific;
            }

            if (UnityEngine.Random.value >= 0.6f)
            {
                return Pick(Okays) + " " + specific;
            }

            return specific;
        }
    }
}
