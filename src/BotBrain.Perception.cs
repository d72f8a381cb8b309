/*
 * Runs the bot's per-tick behaviours: pushing a cart to or from a goal, hiding, tumbling and
 * diving, exploring the level, and sensing threats. The movement methods return the motion wanted
 * this tick, with Vector3.zero meaning stand still, and several also give an optional point to
 * look at. They move the bot between phases by setting _carry, _job or DropJob. Perceive updates
 * the remembered percepts in _known, passes fresh sightings to nearby bots, forgets stale ones and
 * clears the per-frame cache that KnownThreats rebuilds from. Dims, Fits and Overhead test body
 * clearance for UpdatePosture and FindHideSpot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots
{
    // What a bot does with itself: goes quiet when something wants to eat it, comes into
    // the open when nothing does, picks a job. It works the way a player does too — it
    // senses, it doesn't read the enemy's state machine for free.
    internal partial class BotBrain
    {
        /// <summary>
        /// Runs the cart job in two phases. In Approach the bot walks to a spot beside the handle
        /// and grabs it. In Hold it waits one second after the grab, then pushes toward the goal.
        /// The job is dropped if the cart is gone, if an Extraction goal has no active extraction,
        /// or if a human is holding the cart.
        /// </summary>
        private Vector3 DoCart(out Vector3? lookAt)
        {
            lookAt = null;
            PhysGrabCart cart = _pushing;
            ExtractionPoint extraction = _cartGoal == CartGoal.Extraction ? ActiveExtraction() : null;
            if (cart == null || (_cartGoal == CartGoal.Extraction && extraction == null) || HumanHolds(cart.physGrabObject))
            {
                DropJob();
                return Vector3.zero;
            }

            // An Extraction goal aims at the live extraction spot, looked up again each tick. Any
            // other goal uses the stored _cartDest.
            Vector3 dest = extraction != null ? ExtractionSpot(extraction) : _cartDest;
            Vector3 pos = _bot.Position;

            // Arrival only counts while the bot is holding something and the cart is within 2.5 m
            // of the goal on the flat. For OutOfExtraction, a cart 2 m from the goal that its room
            // check still reports inside the extraction point has not arrived, so pushing goes on.
            if (_cartGoal != CartGoal.Extraction && _bot.HeldView != 0
                && Flat(cart.transform.position - dest).magnitude < 2.5f)
            {
                bool stillInside = _cartGoal == CartGoal.OutOfExtraction
                    && cart.physGrabObject.roomVolumeCheck != null
                    && cart.physGrabObject.roomVolumeCheck.inExtractionPoint;
                if (!stillInside)
                {
                    CartArrived(cart);
                    return Vector3.zero;
                }
            }

            // The Extraction goal succeeds as soon as the cart's room check reports it inside the
            // extraction point. This holds whether or not the bot is still gripping it, and the
            // bot lets go and ends the job.
            if (_cartGoal == CartGoal.Extraction && cart.physGrabObject.roomVolumeCheck != null
                && cart.physGrabObject.roomVolumeCheck.inExtractionPoint)
            {
                Plugin.Log.LogInfo(_bot.Name + " parked the cart in extraction");
                ReleaseHeld();
                DropJob();
                return Vector3.zero;
            }

            if (_carry == Carry.Approach)
            {
                // The handle position falls back in order: the first grab-area collider's centre,
                // then handlePoint, then the cart's origin.
                Collider handle = CartHandle(cart);
                Vector3 handlePos = handle != null
                    ? handle.bounds.center
                    : cart.handlePoint != null ? cart.handlePoint.position : cart.transform.position;
                Vector3 stand = HandleStandSpot(cart, handlePos);
                lookAt = handlePos;

                // A timestamp older than _jobStarted belongs to an earlier job or was reset to -1
                // after a grab, so the 15 s approach timer restarts now. If the bot runs out of
                // time, the cart is blacklisted for 45 s.
                if (_cartApproachAt < _jobStarted)
                    _cartApproachAt = Time.time;
                if (Time.time - _cartApproachAt > 15f)
                {
                    Plugin.Log.LogInfo(_bot.Name + " couldn't reach the cart handle");
                    Blacklist[cart.physGrabObject] = Time.time + 45f;
                    DropJob();
                    return Vector3.zero;
                }

                // The bot is close enough when it is within 0.8 m of the stand spot on the flat,
                // or the handle is within 1.6 m of its eye. If CanGrab says no, it keeps steering
                // to the stand spot. If Grab itself fails, the job ends.
                if (Flat(stand - pos).magnitude < 0.8f || (handlePos - Eye()).magnitude < 1.6f)
                {
                    if (BotGrab.CanGrab(_bot, cart.physGrabObject, Eye(), handle, ReachDistance))
                    {
                        if (BotGrab.Grab(_bot, cart.physGrabObject, Eye(), handle))
                        {
                            _carry = Carry.Hold;
                            _grabbedAt = Time.time;
                            _cartApproachAt = -1f;
                            _corners.Clear();
                            return Vector3.zero;
                        }
                        DropJob();
                        return Vector3.zero;
                    }
                }
                return Steer(pos, stand) * WalkSpeed;
            }

            // Holding nothing, or holding some other object, sends the bot back to Approach. It
            // makes no move this tick.
            if (_bot.HeldView == 0 || BotGrab.Held(_bot) != cart.physGrabObject)
            {
                _carry = Carry.Approach;
                return Vector3.zero;
            }

            // For the first 0.6 s after the grab, initialPressTimer is set to 0.1 on every tick.
            // For the whole first second the bot stands still and looks just above the cart.
            if (Time.time - _grabbedAt < 0.6f && _bot.Avatar.physGrabber != null)
                _bot.Avatar.physGrabber.initialPressTimer = 0.1f;
            if (Time.time - _grabbedAt < 1f)
            {
                lookAt = cart.transform.position + Vector3.up * 0.5f;
                return Vector3.zero;
            }

            // _deliverStarted is refreshed on every tick the bot is farther than 1.2 m from the
            // goal. So the cart is only released after the bot has stayed within 1.2 m for more
            // than 5 s in a row.
            Vector3 toDest = Flat(dest - pos);
            if (toDest.magnitude < 1.2f)
            {
                if (Time.time - _deliverStarted > 5f)
                {
                    ReleaseHeld();
                    DropJob();
                }
                return Vector3.zero;
            }
            _deliverStarted = Time.time;

            // If the cart ends up more than 5 m from the bot on the flat, the grip is treated as
            // lost. The bot lets go and walks back to the handle.
            if (Flat(cart.transform.position - pos).magnitude > 5f)
            {
                ReleaseHeld();
                _carry = Carry.Approach;
                return Vector3.zero;
            }

            // Pushing pauses, with the bot watching the cart, while any other player is within 2.2
            // m of it.
            if (PersonNear(cart.transform.position, 2.2f))
            {
                lookAt = cart.transform.position;
                return Vector3.zero;
            }

            Vector3? detour = PushAroundMonsters(pos, cart, dest, ref lookAt);
            if (detour.HasValue)
                return detour.Value;
            return DriveCart(cart, dest, ref lookAt);
        }

        /// <summary>
        /// Looks for a standing spot 0.9 m out from the handle, away from the cart's centre. It
        /// tries up to seven headings in turn: 0, +30, -30, +60, -60, +90 and -90 degrees. A
        /// heading is accepted when it lands on the navmesh within 0.6 m and nothing on GroundMask
        /// blocks the line from the handle to 1 m above the spot.
        /// </summary>
        private Vector3 HandleStandSpot(PhysGrabCart cart, Vector3 handle)
        {
            Vector3 outward = Flat(handle - cart.transform.position).normalized;
            for (int i = 0; i < 7; i++)
            {
                // Trace: i=3 gives 1 * 30 * (4/2 = 2) = +60. i=4 gives -1 * 30 * (5/2 = 2 in
                // integer division) = -60.
                float angle = i == 0 ? 0f : (i % 2 == 1 ? 1 : -1) * 30f * ((i + 1) / 2);
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * outward;
                if (NavMesh.SamplePosition(handle + dir * 0.9f, out NavMeshHit hit, 0.6f, NavMesh.AllAreas))
                {
                    Vector3 spot = hit.position;
                    if (!Physics.Linecast(handle, spot + Vector3.up * 1f, GroundMask, QueryTriggerInteraction.Ignore))
                        return spot;
                }
            }
            // If no heading passes, the straight-out point is returned unchecked and may lie off
            // the navmesh.
            return handle + outward * 0.9f;
        }

        /// <summary>
        /// True when a live player other than this bot is within range on the flat and within 2 m
        /// in height, so someone on another floor does not count. A player that is a bot is placed
        /// by its registry position.
        /// </summary>
        private bool PersonNear(Vector3 p, float range)
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player == null || player == _bot.Avatar || player.isDisabled)
                    continue;
                Vector3 at = BotRegistry.Get(player)?.Position ?? player.transform.position;
                if (Flat(at - p).magnitude < range && Mathf.Abs(at.y - p.y) < 2f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-null collider across every grab area. It returns null when the
        /// cart has no grab-area component or none of its colliders exist.
        /// </summary>
        private static Collider CartHandle(PhysGrabCart cart)
        {
            PhysGrabObjectGrabArea area = cart.GetComponent<PhysGrabObjectGrabArea>();
            if (area == null)
                return null;
            foreach (PhysGrabObjectGrabArea.GrabArea grabArea in area.grabAreas)
            {
                foreach (Collider col in grabArea.grabAreaColliders)
                {
                    if (col != null)
                        return col;
                }
            }
            return null;
        }

        /// <summary>
        /// Crouch and Crawl have fixed sizes. Any other value, Stand included, uses the standing
        /// body constants.
        /// </summary>
        private static void Dims(int posture, out float radius, out float height, out float step)
        {
            switch (posture)
            {
                case Crouch:
                    radius = 0.3f;
                    height = 1.15f;
                    step = 0.3f;
                    return;
                case Crawl:
                    radius = 0.24f;
                    height = 0.62f;
                    step = 0.2f;
                    return;
                default:
                    radius = Radius;
                    height = BodyHeight;
                    step = StepHeight;
                    return;
            }
        }

        /// <summary>
        /// Tests a capsule from step+radius up to height-radius, with the radius shrunk by 0.02.
        /// Crouch gives 0.6 to 0.85 m above pos. For Crawl, max(0.38, 0.44) makes the capsule
        /// collapse into a sphere at 0.44 m. Colliders that belong to a PhysGrabObject never block,
        /// because props get pushed aside.
        /// </summary>
        private bool Fits(Vector3 pos, int posture)
        {
            Dims(posture, out float radius, out float height, out float step);
            Vector3 bottom = pos + Vector3.up * (step + radius);
            Vector3 top = pos + Vector3.up * Mathf.Max(height - radius, step + radius);
            // Results go into the shared Overlaps buffer, so any overlaps beyond its length go
            // unseen.
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius - 0.02f, Overlaps, MoveMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!Ignored(Overlaps[i]) && Overlaps[i].GetComponentInParent<PhysGrabObject>() == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for a ceiling by casting up for BodyHeight from 0.3 m above the feet, using the
        /// same filter as Fits.
        /// </summary>
        private bool Overhead(Vector3 pos)
        {
            int count = Physics.RaycastNonAlloc(pos + Vector3.up * 0.3f, Vector3.up, Hits, BodyHeight, MoveMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!Ignored(Hits[i].collider) && Hits[i].collider.GetComponentInParent<PhysGrabObject>() == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the posture for this tick from three values: the one the caller wants, the one
        /// needed here, and the one needed 0.4 m ahead along the flat direction of travel. They are
        /// merged with Mathf.Max, so whichever has the highest value wins.
        /// </summary>
        private void UpdatePosture(Vector3 desired, bool wantCrouch, bool wantCrawl)
        {
            int wanted = wantCrawl ? Crawl : wantCrouch ? Crouch : Stand;
            Vector3 pos = _bot.Position;
            Vector3 flat = Flat(desired);
            Vector3 ahead = flat.sqrMagnitude > 0.01f ? pos + flat.normalized * 0.4f : pos;

            // Standing counts as possible if the standing capsule fits or nothing is overhead.
            // Ahead, -1 means not even crawling fits, and then only the current spot decides.
            int here = Fits(pos, Stand) || !Overhead(pos) ? Stand : Fits(pos, Crouch) ? Crouch : Crawl;
            int next = Fits(ahead, Stand) || !Overhead(ahead) ? Stand : Fits(ahead, Crouch) ? Crouch : Fits(ahead, Crawl) ? Crawl : -1;
            int needed = next < 0 ? here : Mathf.Max(here, next);
            int posture = Mathf.Max(wanted, needed);
            // The bot only moves to a lower posture value if that posture fits where it stands
            // now. This keeps it from rising into a ceiling.
            if (posture < _posture && !Fits(pos, posture))
                posture = _posture;
            _posture = posture;
        }

        /// <summary>
        /// Gathers hiding candidates and returns the best-scoring one. Candidates are the centres
        /// of nearby furniture low enough to get under, when allowed, plus 14 random navmesh points
        /// within 9 m. If none survive the checks, it returns false and spot stays at the bot's
        /// position.
        /// </summary>
        private bool FindHideSpot(Vector3 threat, bool allowUnder, out Vector3 spot, out bool under, bool truckOnly = false)
        {
            spot = _bot.Position;
            under = false;
            Vector3 pos = _bot.Position;
            List<Vector3> candidates = new List<Vector3>();

            if (allowUnder)
            {
                int count = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 0.5f, 9f, Nearby, MoveMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Collider col = Nearby[i];
                    if (col == null || Ignored(col))
                        continue;
                    Bounds bounds = col.bounds;
                    float top = bounds.max.y - pos.y;
                    // Furniture counts only if it is at least 0.6 m across on both flat axes, its
                    // top is 0.55 to 1.5 m above the bot's feet, and its underside is no higher
                    // than 1.2 m.
                    if (bounds.size.x < 0.6f || bounds.size.z < 0.6f || top < 0.55f || top > 1.5f || bounds.min.y - pos.y > 1.2f)
                        continue;
                    candidates.Add(new Vector3(bounds.center.x, pos.y, bounds.center.z));
                }
            }

            for (int i = 0; i < 14; i++)
            {
                Vector2 offset = Random.insideUnitCircle * 9f;
                if (NavMesh.SamplePosition(pos + new Vector3(offset.x, 0f, offset.y), out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    candidates.Add(hit.position);
            }

            float best = float.MinValue;
            int blockMask = GroundMask | MoveMask;
            foreach (Vector3 candidate in candidates)
            {
                // Each candidate is dropped to the floor by a 1.5 m downward ray. Floors more than
                // 1.2 m above or below the bot are skipped.
                if (!Physics.Raycast(candidate + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 1.5f, GroundMask, QueryTriggerInteraction.Ignore))
                    continue;
                Vector3 floor = ground.point;
                if (Mathf.Abs(floor.y - pos.y) > 1.2f)
                    continue;

                // A spot is covered if anything on MoveMask lies within 1.3 m above the floor.
                // Covered spots need room to crawl, open ones room to crouch.
                bool covered = Physics.Raycast(floor + Vector3.up * 0.15f, Vector3.up, 1.3f, MoveMask, QueryTriggerInteraction.Ignore);
                if (covered && !allowUnder)
                    continue;
                if (!Fits(floor, covered ? Crawl : Crouch))
                    continue;

                // Hidden means the line from the threat to head height is blocked: 0.35 m when
                // under cover, 0.7 m in the open. A spot that is neither hidden nor covered is
                // useless.
                bool hidden = Physics.Linecast(threat, floor + Vector3.up * (covered ? 0.35f : 0.7f), blockMask, QueryTriggerInteraction.Ignore);
                if (!hidden && !covered)
                    continue;

                float fromMe = Vector3.Distance(floor, pos);
                float fromThreat = Vector3.Distance(floor, threat);
                // Spots within 3 m of the threat are refused, except covered spots in truck-only
                // mode.
                if (fromThreat < 3f && !(truckOnly && covered))
                    continue;

                if (truckOnly)
                {
                    RoomVolume room = RoomAt(floor);
                    if (room == null || !room.Truck || !covered)
                        continue;
                }

                // Worked score: a spot that is covered and hidden, 5 m from the bot and 10 m from
                // the threat, gives 10 + 8 - 4 + 3 = 17.
                float score = (covered ? 10f : 0f) + (hidden ? 8f : 0f) - 0.8f * fromMe + 0.3f * fromThreat;
                // Running past the threat to get there is no hiding.
                if (Vector3.Dot(Flat(floor - pos), Flat(threat - pos)) > 0f && Vector3.Distance(threat, pos) < fromMe + 2f)
                    score -= 15f;

                if (score > best)
                {
                    best = score;
                    spot = floor;
                    under = covered;
                }
            }
            return best > float.MinValue;
        }

        /// <summary>
        /// Always asks for a crouch. The bot stops within 0.35 m of the spot, walks straight at it
        /// inside 2.5 m, and uses Steer when farther out.
        /// </summary>
        private Vector3 DoHide(out bool crouch, out Vector3? lookAt)
        {
            crouch = true;
            lookAt = null;
            Vector3 toSpot = Flat(_hideSpot - _bot.Position);
            if (toSpot.magnitude < 0.35f)
                return Vector3.zero;
            return (toSpot.magnitude < 2.5f ? toSpot.normalized : Steer(_bot.Position, _hideSpot)) * CrouchSpeed;
        }

        /// <summary>
        /// Called each tick while the avatar is tumbling. The bot's own body is switched off, and
        /// the bot's position is copied from the tumble object so the rest of the brain follows it.
        /// </summary>
        private void WhileTumbling(PlayerTumble tumble)
        {
            _body?.SetActive(false);
            // This block runs only on the first tumbling tick. Held items are dropped there, and
            // only a tumble the bot did not start itself counts as being knocked over.
            if (!_wasTumbling)
            {
                _wasTumbling = true;
                _tumbleStarted = Time.time;
                if (_bot.HeldView != 0)
                    ReleaseHeld();
                if (!_tumbleOnPurpose)
                {
                    Plugin.Log.LogInfo(_bot.Name + " got knocked over");
                    OnKnockedOver();
                }
            }

            _bot.Position = tumble.transform.position - Vector3.up * 0.3f;
            _bot.Velocity = tumble.rb != null ? tumble.rb.velocity : Vector3.zero;
            _bot.Moving = false;
            _bot.Sprinting = false;
            _bot.Crouching = false;
            _bot.Crawling = false;
            _posture = Stand;

            // The tumble is left alone while it is overridden or someone is grabbing it. The bot
            // stands up only after the settle time (0.7 s after a dive, 1.5 s otherwise), 0.4 s of
            // stillness and with ground within 1.2 m below.
            if (tumble.tumbleOverride || tumble.physGrabObject.playerGrabbing.Count > 0)
                return;
            float settle = _tumbleOnPurpose ? 0.7f : 1.5f;
            if (Time.time - _tumbleStarted < settle || tumble.notMovingTimer < 0.4f)
                return;
            if (!Physics.Raycast(tumble.transform.position, Vector3.down, 1.2f, GroundMask, QueryTriggerInteraction.Ignore))
                return;

            _tumbleOnPurpose = false;
            tumble.TumbleRequest(false, true);
        }

        /// <summary>
        /// A dive needs the config switch, a fleeing run, an expired cooldown and an aggressive
        /// threat targeting this avatar within 3.2 m. Threats of kind EnemyHead are excluded.
        /// </summary>
        private void TryDive()
        {
            if (!Plugin.BotsDive.Value)
                return;
            PlayerTumble tumble = _bot.Avatar.tumble;
            if (tumble == null || _danger == null || Time.time < _nextDiveAt || !_fleeRun)
                return;
            if (!_danger.Aggressive || _danger.Target != _bot.Avatar || _danger.Kind == "EnemyHead")
                return;
            if (Vector3.Distance(_danger.Position, Eye()) > 3.2f)
                return;

            // The 6 to 12 s cooldown is set before the 40% skip roll, so a skipped roll still
            // waits out the cooldown.
            _nextDiveAt = Time.time + Random.Range(6f, 12f);
            if (Random.value < 0.4f)
                return;

            Vector3 away = Flat(_bot.Position - _danger.Position);
            // If the bot stands right on the threat, it dives along its current facing.
            if (away.sqrMagnitude < 0.01f)
                away = Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward;
            away.Normalize();
            _bot.Yaw = Quaternion.LookRotation(away).eulerAngles.y;
            _bot.Pitch = -10f;
            // Marking the dive as on purpose shortens the settle time in WhileTumbling and stops
            // it from being reported as a knockdown.
            _tumbleOnPurpose = true;
            Plugin.Log.LogInfo(_bot.Name + " dives away from " + _danger.Kind);
            tumble.TumbleRequest(true, true);
            tumble.TumbleForce(away * 7f + Vector3.up * 2.5f);
        }

        /// <summary>
        /// Picks the unvisited level path point with the lowest score, or keeps the current target
        /// while it is unvisited and under 45 s old. Points in truck, start or extraction rooms are
        /// skipped, as are points over 70 m away or not SafeSpot.
        /// </summary>
        private bool TryStartExplore()
        {
            if (!SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || LevelGenerator.Instance.LevelPathPoints == null)
                return false;
            if (_job == Job.Explore && _explore != null && !Visited.Contains(_explore) && Time.time - _exploreStarted < 45f)
                return true;

            LevelPoint best = null;
            float bestScore = float.MaxValue;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Truck || point.inStartRoom || Visited.Contains(point))
                    continue;
                if (point.Room != null && (point.Room.Truck || point.Room.Extraction))
                    continue;

                Vector3 at = point.transform.position;
                float distance = Vector3.Distance(at, _bot.Position);
                if (distance > 70f || !SafeSpot(at))
                    continue;

                float score = distance;
                Vector3? home = BaseSpot();
                if (home.HasValue)
                {
                    float fromHome = Vector3.Distance(home.Value, at);
                    // The leash shrinks as P.Social rises, from 38 m down to 20 m. With Social 0.5
                    // it is 29 m, so a point 35 m from home adds 6 * 1.5 = 9.
                    float leash = Mathf.Lerp(38f, 20f, P.Social);
                    if (fromHome > leash)
                        score += (fromHome - leash) * 1.5f;
                }

                // Only bots within 20 m of this one count. A point 4 m from such a bot adds (12 -
                // 4) * 2 = 16, which spreads the bots out.
                foreach (BotInfo other in BotRegistry.Bots.Values)
                {
                    if (other == _bot || other.Avatar == null || Vector3.Distance(other.Position, _bot.Position) > 20f)
                        continue;
                    float botGap = Vector3.Distance(other.Position, at);
                    if (botGap < 12f)
                        score += (12f - botGap) * 2f;
                }

                PlayerAvatar person = NearestPerson(at);
                if (person != null)
                {
                    // If PersonPos has no value, the gap becomes 0 and the full personal-space
                    // penalty applies.
                    float personGap = Vector3.Distance(PersonPos(person).GetValueOrDefault(at), at);
                    float personal = Mathf.Lerp(16f, 6f, P.Social);
                    if (personGap < personal)
                        score += (personal - personGap) * 1.5f;
                }

                // Up to 4 of random jitter keeps equally good points from always resolving the
                // same way.
                score += Random.Range(0f, 4f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = point;
                }
            }

            if (best == null)
                return false;
            if (_explore != best)
                Plugin.Log.LogInfo(_bot.Name + " is exploring" + (best.Room != null ? " (" + best.Room.name + ")" : ""));

            _job = Job.Explore;
            _explore = best;
            _exploreStarted = Time.time;
            _corners.Clear();
            ResetProgress();
            return true;
        }

        /// <summary>
        /// Moves toward the explore point. The point is marked visited once the bot is within 2 m,
        /// or when NoWayThere is set more than 1 s in, so an unreachable point is not picked again.
        /// Zeroing _thinkAt accompanies each change of target.
        /// </summary>
        private Vector3 DoExplore()
        {
            if (_explore == null || Visited.Contains(_explore))
            {
                _explore = null;
                _job = Job.Follow;
                _thinkAt = 0f;
                return Vector3.zero;
            }

            Vector3 target = _explore.transform.position;
            if (Flat(target - _bot.Position).magnitude < 2f)
            {
                Visited.Add(_explore);
                _explore = null;
                _thinkAt = 0f;
                return Vector3.zero;
            }

            Vector3 dir = Steer(_bot.Position, target);
            // NoWayThere is read after Steer has run for this target.
            if (NoWayThere && Time.time - _exploreStarted > 1f)
            {
                Visited.Add(_explore);
                _explore = null;
                _thinkAt = 0f;
                return Vector3.zero;
            }
            return dir * WalkSpeed;
        }

        /// <summary>
        /// Anything within feel range is sensed whatever the facing. Beyond that, it must lie
        /// within halfAngle of the direction set by pitch and yaw.
        /// </summary>
        private bool InView(Vector3 p, float halfAngle, float feel)
        {
            Vector3 toTarget = p - Eye();
            if (toTarget.sqrMagnitude < feel * feel)
                return true;
            return Vector3.Angle(Quaternion.Euler(_bot.Pitch, _bot.Yaw, 0f) * Vector3.forward, toTarget) <= halfAngle;
        }

        /// <summary>
        /// Gets this bot's percept for an enemy, creating an empty one the first time.
        /// </summary>
        private Percept Know(EnemyParent enemy)
        {
            if (!_known.TryGetValue(enemy, out Percept percept))
            {
                percept = new Percept();
                _known[enemy] = percept;
            }
            return percept;
        }

        /// <summary>
        /// Updates what this bot knows. Threats are seen when in range, in view and in clear line.
        /// Being hurt in the last 1.5 s also reveals any threat within 8 m. After that come fresh
        /// sounds, sharing with nearby bots, and forgetting.
        /// </summary>
        private void Perceive()
        {
            float now = Time.time;
            Vector3 eye = Eye();
            bool justHurt = now - _bot.LastHurtTime < 1.5f;
            _seenNow.Clear();

            foreach (Threat threat in BotThreats.All())
            {
                float distance = Vector3.Distance(threat.Position, eye);
                bool seen = distance < SightRange && InView(threat.Position, SightHalfAngle, FeelRange)
                    && ClearLine(eye, threat.Position, null, threat.Parent.transform);
                if (!seen && justHurt && distance < 8f)
                    seen = true;
                if (!seen)
                    continue;

                Percept percept = Know(threat.Parent);
                // The spotted log and callback fire only when the last sighting is more than 20 s
                // old.
                if (now - percept.SeenAt > 20f)
                {
                    Plugin.Log.LogInfo(_bot.Name + " spotted " + threat.Kind);
                    OnSpotted(threat);
                }
                percept.Pos = threat.Position;
                percept.SeenAt = now;
                _seenNow.Add(threat.Parent);
            }

            foreach (HeardSound sound in BotSenses.Recent)
            {
                // _heardUpTo keeps each sound from being handled twice across ticks. It is moved
                // to the time of the last entry in Recent.
                if (sound.Time <= _heardUpTo || sound.Enemy == null)
                    continue;
                float distance = Vector3.Distance(sound.Position, eye);
                float range = sound.Range;
                if (!ClearLine(eye, sound.Position, null, sound.Enemy.transform))
                    range *= 0.55f;
                if (distance > range)
                    continue;

                Percept percept = Know(sound.Enemy);
                bool fresh = now - percept.HeardAt > RememberHeard && now - percept.SeenAt > RememberSeen;
                // The guessed position is off by at most 12% of the distance, capped at 3 m, and
                // kept at the sound's height. A threat seen this tick keeps its true position.
                Vector3 guess = sound.Position + Random.insideUnitSphere * Mathf.Min(distance * 0.12f, 3f);
                guess.y = sound.Position.y;
                if (!_seenNow.Contains(sound.Enemy))
                    percept.Pos = guess;
                percept.HeardAt = now;

                if (fresh)
                    Plugin.Log.LogInfo(string.Format("{0} heard something ({1}) {2:0}m away", _bot.Name, sound.Enemy.Enemy?.GetType().Name ?? "monster", distance));

                // Turning toward a sound is throttled to once per 1.2 s and held for 1.6 s.
                // Stopping to listen happens only for new noises within 12 m while following or
                // exploring.
                if (!_seenNow.Contains(sound.Enemy) && now >= _attentionNext)
                {
                    _attentionNext = now + 1.2f;
                    _attention = guess;
                    _attentionUntil = now + 1.6f;
                    if (fresh && distance < 12f && (_job == Job.Follow || _job == Job.Explore))
                    {
                        _listenUntil = now + 0.9f;
                        OnHeardNoise();
                    }
                }
            }
            if (BotSenses.Recent.Count > 0)
                _heardUpTo = BotSenses.Recent[BotSenses.Recent.Count - 1].Time;

            // What one bot sees right now, bots standing near it get told.
            foreach (KeyValuePair<EnemyParent, Percept> entry in _known)
            {
                // Fresh sightings are written into nearby bots as heard, not seen. KnownThreats
                // therefore gives those bots the position but not the threat's state or target.
                if (now - entry.Value.SeenAt > 0.5f)
                    continue;
                foreach (BotInfo other in BotRegistry.Bots.Values)
                {
                    if (other == _bot || other.Avatar == null || other.Avatar.isDisabled
                        || Vector3.Distance(other.Position, _bot.Position) > ShareRange)
                        continue;
                    BotBrain brain = BotManager.BrainOf(other.Avatar);
                    if (brain == null)
                        continue;
                    Percept theirs = brain.Know(entry.Key);
                    if (now - theirs.SeenAt > 0.5f)
                    {
                        theirs.Pos = entry.Value.Pos;
                        theirs.HeardAt = now;
                    }
                }
            }

            List<EnemyParent> forget = null;
            foreach (KeyValuePair<EnemyParent, Percept> entry in _known)
            {
                // A null key catches enemies whose objects were destroyed. Removal is gathered in
                // a list first because _known cannot change while it is being enumerated.
                if (entry.Key == null || (now - entry.Value.SeenAt > 20f && now - entry.Value.HeardAt > 20f))
                {
                    if (forget == null)
                        forget = new List<EnemyParent>();
                    forget.Add(entry.Key);
                }
            }
            if (forget != null)
            {
                foreach (EnemyParent gone in forget)
                    _known.Remove(gone);
            }
            // This forces KnownThreats to rebuild from the new percepts even in the same frame.
            _knownFrame = -1;
        }

        /// <summary>
        /// Builds, at most once per frame, the list of threats this bot remembers. The same list
        /// object is returned each time and cleared on rebuild, so callers must not keep it across
        /// frames.
        /// </summary>
        private List<Threat> KnownThreats()
        {
            if (_knownFrame == Time.frameCount)
                return _knownList;
            _knownFrame = Time.frameCount;
            _knownList.Clear();

            float now = Time.time;
            foreach (Threat threat in BotThreats.All())
            {
                if (!_known.TryGetValue(threat.Parent, out Percept percept))
                    continue;
                bool seen = now - percept.SeenAt < RememberSeen;
                bool heard = now - percept.HeardAt < RememberHeard;
                if (!seen && !heard)
                    continue;

                // Live state, target, aggression and calm are only passed on for threats seen
                // within 1.5 s. Older ones read as Unknown, with no target, and false for both
                // flags.
                bool watching = now - percept.SeenAt < 1.5f;
                _knownList.Add(new Threat
                {
                    Parent = threat.Parent,
                    Kind = threat.Kind,
                    State = watching ? threat.State : "Unknown",
                    Target = watching ? threat.Target : null,
                    Position = _seenNow.Contains(threat.Parent) ? threat.Position : percept.Pos,
                    Rule = threat.Rule,
                    Aggressive = watching && threat.Aggressive,
                    Calm = watching && threat.Calm
                });
            }
            return _knownList;
        }

        /// <summary>
        /// Creates the bot's physics body the first time it is needed, or returns null while there
        /// is no PlayerController. The body ignores collisions with the avatar's root and its
        /// tumble object.
        /// </summary>
        private BotBody Body()
        {
            if (_body != null)
                return _body;
            if (PlayerController.instance == null)
                return null;

            _body = BotBody.Create(_bot, _bot.Position);
            _bot.Body = _body.gameObject;
            _body.IgnoreWith(_bot.Avatar.transform.root.gameObject, true);
            if (_bot.Avatar.tumble != null)
                _body.IgnoreWith(_bot.Avatar.tumble.gameObject, true);
            return _body;
        }

        /// <summary>
        /// Only acts when the held object changes. It restores collisions with the previous one and
        /// ignores the new one, so the body does not fight whatever it carries.
        /// </summary>
        private void SyncBodyIgnores()
        {
            PhysGrabObject held = BotGrab.Held(_bot);
            if (held == _bodyIgnoresHeld)
                return;
            if (_bodyIgnoresHeld != null)
                _body.IgnoreWith(_bodyIgnoresHeld.gameObject, false);
            if (held != null)
                _body.IgnoreWith(held.gameObject, true);
            _bodyIgnoresHeld = held;
        }

        /// <summary>
        /// When the bot is not pushing a cart but stands on one or inside one's box, this returns a
        /// flat unit direction out from the cart's centre. The cart's right axis is used if the bot
        /// is dead centre.
        /// </summary>
        private Vector3 EscapeFromCart()
        {
            if (_body == null || _pushing != null)
                return Vector3.zero;

            PhysGrabCart cart = null;
            if (_body.Grounded && _body.GroundCollider != null)
                cart = _body.GroundCollider.GetComponentInParent<PhysGrabCart>();
            if (cart == null)
            {
                // If several carts contain the bot, the last one in AllCarts wins.
                foreach (PhysGrabCart candidate in AllCarts)
                {
                    if (candidate != null && InCartBox(candidate, _bot.Position + Vector3.up * 0.3f))
                        cart = candidate;
                }
            }
            if (cart == null)
                return Vector3.zero;

            // The log is limited to once every 5 s while the bot is climbing out.
            if (Time.time >= _escapeLogAt)
            {
                _escapeLogAt = Time.time + 5f;
                Plugin.Log.LogInfo(_bot.Name + " is climbing out of the cart");
            }

            Vector3 away = Flat(_bot.Position - cart.transform.position);
            if (away.sqrMagnitude < 0.01f)
                away = cart.transform.right;
            return away.normalized;
        }
    }
}
