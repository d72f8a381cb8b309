/*
 * Extends the bot brain with four behaviours: getting through hinged doors, hunting gnome enemies,
 * idling in the lobby or shop, and choosing whom to heal. For doors, DoorTick scans with DoorAhead
 * and then shoulders the door, backs through it with loot, waits out another bot's claim, or
 * starts a job in _door. During that job DoorPuller leads the grab point around the hinge by
 * _doorSign, and EndDoor drops the claim and grab and sets a per-hinge cooldown in _doorRest.
 * Gnomes are chosen by TryStartGnome and grabbed by DoGnome, whose _gnomeUp toggling GnomePuller
 * turns into a moving hold target. Healing pairs the _knowHurt timestamps with a per-bot floor and
 * budget derived from Generosity, and shares the static NeckOf cache of health-grab objects across
 * all bots.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Steamworks;
using UnityEngine.Networking;

namespace RepoBots
{
    internal partial class BotBrain
    {
        /// <summary>
        /// Sphere-casts 1.3 ahead at chest height along the flattened walk direction and returns
        /// the first usable hinge in the order DoorHits holds them. Usable means it has a grab
        /// object and joint, is not broken or dead, is not a key in BoxOf, is not resting in
        /// _doorRest, and is open no more than 50 degrees. A walk whose flat squared length is
        /// under 0.5 returns null, so a slow or standing bot finds no door.
        /// </summary>
        private PhysGrabHinge DoorAhead(Vector3 walk)
        {
            Vector3 flatWalk = Flat(walk);
            if (flatWalk.sqrMagnitude < 0.5f) return null;
            flatWalk.Normalize();
            int n = Physics.SphereCastNonAlloc(_bot.Position + Vector3.up * 0.9f, 0.25f,
                flatWalk, DoorHits, 1.3f, HingeMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                PhysGrabHinge h = DoorHits[i].collider.GetComponentInParent<PhysGrabHinge>();
                if (h == null || h.physGrabObject == null || h.joint == null || h.broken
                    || h.dead || BoxOf.ContainsKey(h))
                    continue;
                float rest;
                if (_doorRest.TryGetValue(h, out rest) && Time.time < rest)
                    continue;
                // A door swung past 50 degrees either way is wide enough to walk past, so it is
                // skipped rather than grabbed again.
                if (Mathf.Abs(h.joint.angle) > 50f) continue;
                return h;
            }
            return null;
        }

        /// <summary>
        /// Runs one tick of door handling and returns true while it owns movement, having written
        /// desired and lookAt; false leaves steering to the caller. The checks run in priority
        /// order: an active back-through, then a wait caused by another bot's claim, then a new
        /// scan, then the grab-and-pull job in _door. Scans are throttled to one every 0.2 s and
        /// are skipped while Typing.
        /// </summary>
        private bool DoorTick(Vector3 walk, ref Vector3 desired, ref Vector3? lookAt)
        {
            if (_backDoor != null) return BackThroughDoor(walk, ref desired, ref lookAt);

            if (Time.time < _doorWaitUntil)
            {
                // While waiting, the bot steps back at 1.2 only when it is within 1.3 of the door
                // centre. The sqrMagnitude guard stops it normalising a zero vector when it stands
                // right on that point.
                Vector3 away = Flat(_bot.Position - _doorWaitFrom);
                desired = away.magnitude < 1.3f && away.sqrMagnitude > 0.0001f
                    ? away.normalized * 1.2f
                    : Vector3.zero;
                lookAt = _doorWaitFrom + Vector3.up * 1.2f;
                return true;
            }

            if (_door == null)
            {
                if (Time.time < _doorCheckAt || Typing) return false;
                _doorCheckAt = Time.time + 0.2f;
                PhysGrabHinge h = DoorAhead(walk);
                if (h == null) return false;
                // Fleeing or escaping bots don't stop to grab; they shove the door with a 3 m/s
                // velocity change and keep going.
                if (_job == Job.Flee || Time.time < _escapeUntil)
                {
                    Shoulder(h, walk, 3f);
                    return false;
                }
                // With hands already full, carts and static holds can only nudge the door.
                // Carrying loot switches to backing through for up to 5 s, handled on this same
                // tick.
                if (_bot.HeldView != 0 || _bot.HoldingStatic)
                {
                    if (_job == Job.Cart || _bot.HoldingStatic)
                    {
                        Shoulder(h, walk, 1.2f);
                        return false;
                    }
                    Plugin.Log.LogInfo(_bot.Name + " is backing through a door with the loot");
                    _backDoor = h;
                    _backUntil = Time.time + 5f;
                    _backClearSince = -1f;
                    return BackThroughDoor(walk, ref desired, ref lookAt);
                }
                // Nobody kicks a door off anyone else. The first one there opens it, the rest wait for the
                // door to come back to rest and then go through, instead of the whole team dropping it,
                // reaching for it and shoving it shut together every couple of seconds.
                if (DoorTakenByOther(h))
                {
                    // The wait and this hinge's rest entry both last 2.5 s, so once the wait ends
                    // the bot also won't pick the same door until it has settled.
                    _doorWaitUntil = Time.time + 2.5f;
                    _doorWaitFrom = h.physGrabObject.centerPoint;
                    _doorRest[h] = Time.time + 2.5f;
                    return false;
                }
                // StartDoor falls through into the job code below on the same tick.
                StartDoor(h);
            }

            Box b = _door;
            // Gives up when the door object is gone or 6 s have passed since StartDoor; as a
            // failure, the hinge then rests for 10 s.
            if (BoxGone(b) || Time.time - _doorStarted > 6f)
            {
                EndDoor(false);
                return false;
            }
            float open = OpenAngle(b);
            Vector3 eye = Eye();

            // Reach and grab, anywhere on the whole door: near the handle if it has one, otherwise
            // anywhere on its face, so an unhandled door gets opened too.
            if (!_doorHolding)
            {
                // A door already open past 60 degrees needs no grab at all.
                if (open > 60f)
                {
                    // Already open far enough, no need to grab it.
                    EndDoor(true);
                    return false;
                }
                lookAt = b.Door.centerPoint;
                Vector3 point;
                PhysGrabObjectCollider col;
                // A missing reach point or a failed grab returns false without ending the job, so
                // the next tick tries again until the 6 s limit.
                if (!PickDoorPoint(b, eye, out point, out col))
                    return false;
                if (!BotGrab.GrabAt(_bot, b.Door, point, col))
                    return false;
                _doorHolding = true;
                // The grab point is kept in door-local space so it moves with the door as it
                // swings; DoorPuller and the look target both rebuild it from _doorLocal.
                _doorLocal = b.Door.transform.InverseTransformPoint(point);
                _doorSign = AwayFromMe(b, point, walk);
                _doorBest = open;
                _doorProgressAt = Time.time;
                Plugin.Log.LogInfo(_bot.Name + " is opening a door");
            }

            // If the bot no longer holds the door, or the door has no network view ID, the job
            // ends as a failure.
            int viewID = b.Door.photonView != null ? b.Door.photonView.ViewID : 0;
            if (_bot.HeldView != viewID || viewID == 0)
            {
                EndDoor(false);
                return false;
            }
            lookAt = b.Door.transform.TransformPoint(_doorLocal);

            // Open already, let go and go through.
            if (open >= 75f)
            {
                EndDoor(true);
                return false;
            }
            // Progress means gaining more than 3 degrees over the best angle so far. With no gain
            // for 0.7 s, a door at 50 degrees or more counts as open; otherwise the pull direction
            // flips. Example: a door stuck at 20 degrees flips at about 0.7, 1.4 and 2.1 s, and
            // the fourth flip at 2.8 s makes _doorFlips 4 and fails.
            if (open > _doorBest + 3f)
            {
                _doorBest = open;
                _doorProgressAt = Time.time;
            }
            else if (Time.time - _doorProgressAt > 0.7f)
            {
                if (open >= 50f)
                {
                    EndDoor(true);
                    return false;
                }
                _doorSign = -_doorSign;
                _doorFlips++;
                _doorProgressAt = Time.time;
                if (_doorFlips > 3)
                {
                    EndDoor(false);
                    return false;
                }
            }

            // Don't stand in the swing of the door while opening it.
            Vector3 axis;
            // The swing radius is twice FromAxis of the door centre plus 0.15, so a value of 0.45
            // gives 1.05. A bot inside that, measured at the centre's height, backs away from the
            // centre at 1.4, or back along its walk if it stands right on the centre.
            Vector3 anchor = HingeAnchor(b, out axis);
            Vector3 center = b.Door.centerPoint;
            float radius = FromAxis(center, anchor, axis) * 2f + 0.15f;
            Vector3 flatSelf = new Vector3(_bot.Position.x, center.y, _bot.Position.z);
            if (FromAxis(flatSelf, anchor, axis) < radius)
            {
                Vector3 away = Flat(_bot.Position - center);
                desired = (away.sqrMagnitude > 0.01f ? away.normalized : -Flat(walk).normalized)
                    * 1.4f;
            }
            else
            {
                desired = Vector3.zero;
            }
            return true;
        }

        /// <summary>
        /// Returns the pull sign used by DoorPuller. It turns the hinge-to-grab arm by +30 and -30
        /// degrees about the axis and keeps whichever sign moves the grab point further along the
        /// flat walk direction. Joint limits then override this: with max ≤ 1 and min below -1 the
        /// door can only open negatively, and with min ≥ -1 and max above 1 only positively.
        /// </summary>
        private float AwayFromMe(Box d, Vector3 grab, Vector3 walk)
        {
            Vector3 anchor, axis;
            anchor = HingeAnchor(d, out axis);
            Vector3 r = grab - anchor;
            // Open on the far side of the door from where I stand, so I can walk through.
            Vector3 plusA = anchor + Quaternion.AngleAxis(30f, axis) * r - grab;
            Vector3 plusB = anchor + Quaternion.AngleAxis(-30f, axis) * r - grab;
            float sign = Vector3.Dot(plusA, Flat(walk)) >= Vector3.Dot(plusB, Flat(walk))
                ? 1f : -1f;
            JointLimits limits = d.Hinge.joint.limits;
            if (d.Hinge.joint.useLimits && limits.max <= 1f && limits.min < -1f)
                sign = -1f;
            else if (d.Hinge.joint.useLimits && limits.min >= -1f && limits.max > 1f)
                sign = 1f;
            return sign;
        }

        /// <summary>Starts a door job on a hinge that is already known to be one.</summary>
        private void StartDoor(PhysGrabHinge h)
        {
            // Wraps the hinge as a Box with a 1-unit Furniture bounds centred on the door.
            _door = new Box { Hinge = h, Door = h.physGrabObject, Kind = "door",
                Furniture = new Bounds(h.physGrabObject.centerPoint, Vector3.one) };
            _doorHolding = false;
            _doorStarted = Time.time;
            _doorFlips = 0;
            // Claims the hinge in the shared DoorClaims so other bots wait for it; EndDoor removes
            // the claim only while it still points at this bot.
            DoorClaims[h] = this;
        }

        /// <summary>
        /// Tears down the door job from any state. The claim is removed only if it is still this
        /// bot's, and the grab is released only if the held view is still the door's. The hinge
        /// then rests for 3 s after success or 10 s after failure, which DoorAhead honours.
        /// _corners is cleared and ResetProgress is called, as the other job starters here also do.
        /// </summary>
        private void EndDoor(bool opened)
        {
            Box d = _door;
            _door = null;
            BotBrain claim;
            if (d != null && d.Hinge != null && DoorClaims.TryGetValue(d.Hinge, out claim)
                && ReferenceEquals(claim, this))
                DoorClaims.Remove(d.Hinge);
            if (_doorHolding && d != null && d.Door != null && d.Door.photonView != null
                && _bot.HeldView == d.Door.photonView.ViewID)
                BotGrab.Release(_bot);
            _doorHolding = false;
            if (d != null && d.Hinge != null)
            {
                _doorRest[d.Hinge] = Time.time + (opened ? 3f : 10f);
                if (!opened) Plugin.Log.LogInfo(_bot.Name + " couldn't open a door");
            }
            _corners.Clear();
            ResetProgress();
        }

        /// <summary>Pulls the door open around its hinge, toward its other edge.</summary>
        private void DoorPuller()
        {
            Box b = _door;
            if (BoxGone(b)) return;
            Vector3 axis;
            Vector3 anchor = HingeAnchor(b, out axis);
            Vector3 grabPoint = b.Door.transform.TransformPoint(_doorLocal);
            // The target is the current grab point turned a further 35 degrees around the hinge in
            // the _doorSign direction. It is recomputed from the door's current pose on every
            // call, so it keeps leading the door as it opens.
            Vector3 target = anchor + Quaternion.AngleAxis(_doorSign * 35f, axis)
                * (grabPoint - anchor);
            Vector3 eye = Eye();
            // The hold target is clamped to at most 4 from the eye, however far the rotated point
            // lies.
            _bot.Puller = eye + Vector3.ClampMagnitude(target - eye, 4f);
        }

        /// <summary>
        /// Shoves a door along the walking direction without grabbing it, by changing the velocity
        /// of its body at the point nearest to me.
        /// </summary>
        private void Shoulder(PhysGrabHinge h, Vector3 walk, float strength = 1.2f)
        {
            Rigidbody body = h.physGrabObject.rb;
            // A missing or kinematic body can't take the impulse, so it is left alone.
            if (body == null || body.isKinematic) return;
            Vector3 push = Flat(walk).normalized;
            Vector3 at = h.physGrabObject.centerPoint;
            Collider door = h.GetComponentInChildren<Collider>();
            // Pushes at the point of the first child collider nearest the bot's chest, falling
            // back to the door centre when there is no collider.
            if (door != null) at = door.ClosestPoint(_bot.Position + Vector3.up * 0.9f);
            body.AddForceAtPosition(push * strength, at, ForceMode.VelocityChange);
        }

        private static bool IsGnome(Threat t)
        {
            return t != null && t.Kind == "EnemyGnome";
        }


        /// <summary>
        /// Treats anything it cannot grab as dead: a missing parent or enemy, an inactive object,
        /// health at zero or flagged dead (checked only when the enemy has health), or a missing
        /// rigidbody or grab object. DoGnome relies on this, reading
        /// g.Enemy.Rigidbody.physGrabObject without further null checks once it returns false.
        /// </summary>
        private static bool GnomeDead(EnemyParent ep)
        {
            Enemy en = ep != null ? ep.Enemy : null;
            if (en == null || !ep.gameObject.activeInHierarchy) return true;
            if (en.HasHealth && en.Health != null && (en.Health.dead || en.Health.healthCurrent <= 0)) return true;
            if (en.Rigidbody == null) return true;
            return en.Rigidbody.physGrabObject == null;
        }

        /// <summary>Picks the nearest gnome in range that no other bot is after and starts going
        /// after it. Returns whether it started.</summary>
        private bool TryStartGnome()
        {
            // Checks at most once a second, only in a level and with empty hands. The timer is set
            // after the hands check, so a bot holding something retries on the next tick.
            if (Time.time < _gnomeCheckAt || !SemiFunc.RunIsLevel()) return false;
            if (_bot.HeldView != 0 || _bot.HoldingStatic) return false;
            _gnomeCheckAt = Time.time + 1.0f;
            if (Nerve < 0.2f || InDanger()) return false;

            // Range grows with bravery: Brave 0 gives 6, 0.5 gives 10.5, and 1 gives 15.
            float range = Mathf.Lerp(6f, 15f, P.Brave);
            Threat best = null;
            float bestDist = float.MaxValue;
            foreach (Threat th in KnownThreats())
            {
                if (!IsGnome(th)) continue;
                // Gnomes whose state text contains "Despawn" or "Spawn" are skipped, along with
                // any gnome another brain already has as its _gnome.
                if (th.State.Contains("Despawn") || th.State.Contains("Spawn")) continue;
                if (GnomeDead(th.Parent)) continue;
                bool taken = false;
                foreach (BotBrain b in BotManager.Brains)
                    if (b != null && !ReferenceEquals(b, this) && b._gnome == th.Parent)
                        taken = true;
                if (taken) continue;
                float d = Vector3.Distance(th.Position, _bot.Position);
                if (d >= range || d >= bestDist) continue;
                if (!OnNavmesh(th.Position)) continue;
                bestDist = d;
                best = th;
            }
            if (best == null) return false;

            // The previous job is dropped before the gnome job takes over, and _jobStarted gives
            // the 30 s cap that GnomeStillGoing checks.
            DropJob("TryStartGnome", 54);
            _job = Job.Gnome;
            _gnome = best.Parent;
            _jobStarted = Time.time;
            _corners.Clear();
            ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " is going after a gnome");
            Say(Line("gnomego"), 1, "gnome:" + _bot.Name, 30f);
            return true;
        }

        /// <summary>
        /// True while the chosen gnome is not dead and less than 30 s have passed since the job
        /// began.
        /// </summary>
        private bool GnomeStillGoing()
        {
            if (_gnome == null) return false;
            return !GnomeDead(_gnome) && Time.time - _jobStarted < 30f;
        }

        /// <summary>
        /// Returns the move velocity for the gnome job. Once the gnome is dead it releases, clears
        /// _gnome and drops the job. Otherwise it runs toward the gnome at 80% of sprint speed,
        /// grabs it within ReachDistance, and stops within 1.2 flat if the grab fails. While
        /// holding, _gnomeUp alternates 0.55 s up and 0.35 s down, starting with 0.5 s up after the
        /// grab.
        /// </summary>
        private Vector3 DoGnome(out Vector3? lookAt)
        {
            lookAt = null;
            EnemyParent g = _gnome;
            if (GnomeDead(g))
            {
                // The kill is logged, spoken and added to the "gnomes" stat only when the bot's
                // hands are full at that moment, which is taken as the sign it was holding the
                // gnome.
                if (g != null && _bot.HeldView != 0)
                {
                    Plugin.Log.LogInfo(_bot.Name + " killed a gnome");
                    Say(Line("gnomedead"), 1, "gnomedead:" + _bot.Name, 10f);
                    BotSave.Add(_bot.SteamId, "gnomes", 1);
                }
                ReleaseHeld("DoGnome", 79);
                _gnome = null;
                DropJob("DoGnome", 81);
                return Vector3.zero;
            }
            PhysGrabObject body = g.Enemy.Rigidbody.physGrabObject;
            Vector3 at = body.centerPoint;
            lookAt = at;
            Vector3 eye = Eye();
            int viewID = body.photonView != null ? body.photonView.ViewID : 0;
            // The bot is not holding this gnome, so anything else it holds is dropped before it
            // tries the grab.
            if (_bot.HeldView != viewID || viewID == 0)
            {
                if (_bot.HeldView != 0) ReleaseHeld("DoGnome", 93);
                if ((at - eye).magnitude <= ReachDistance
                    && BotGrab.CanGrab(_bot, body, eye, null, ReachDistance)
                    && BotGrab.Grab(_bot, body, eye, null))
                {
                    _grabbedAt = Time.time;
                    _gnomeSlamAt = Time.time + 0.5f;
                    _gnomeUp = true;
                    return Vector3.zero;
                }
                if (Flat(at - _bot.Position).magnitude < 1.2f) return Vector3.zero;
                return Steer(_bot.Position, at) * (SprintSpeed * 0.8f);
            }
            if (Time.time >= _gnomeSlamAt)
            {
                _gnomeUp = !_gnomeUp;
                _gnomeSlamAt = Time.time + (_gnomeUp ? 0.55f : 0.35f);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Sets the hold target 1.3 ahead along the bot's yaw, either 2.3 above or 0.6 below the
        /// bot's position depending on _gnomeUp, so the alternating phases lift the held gnome and
        /// then drive it down.
        /// </summary>
        private void GnomePuller()
        {
            Vector3 forward = Flat(Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward).normalized;
            Vector3 at = _bot.Position + forward * 1.3f;
            _bot.Puller = _gnomeUp
                ? at + Vector3.up * 2.3f
                : at - Vector3.up * 0.6f;
        }

        /// <summary>
        /// True in the lobby, and in the shop until TruckTime reports true.
        /// </summary>
        private bool HangingOutHere
        {
            get { return SemiFunc.RunIsLobby() || (SemiFunc.RunIsShop() && !TruckTime()); }
        }

        /// <summary>
        /// Movement while idling in the lobby or shop. The anchor is set once per setting: the
        /// truck safety spawn point, otherwise the bot's own position, replaced in the shop by the
        /// extraction point when there is one. Switching between lobby and shop re-anchors. A new
        /// spot comes every 10 to 30 s, scaled by 0.6 to 1.4 with Careful. Walking starts beyond
        /// 0.8 from the spot and stops inside 0.35, so the bot doesn't jitter on it, and the look
        /// target is cleared while walking.
        /// </summary>
        private Vector3 DoHangOut(out Vector3? lookAt)
        {
            lookAt = null;
            float now = Time.time;
            bool inShop = SemiFunc.RunIsShop();
            if (!_hangAnchored || _hangInShop != inShop)
            {
                _hangAnchored = true;
                _hangInShop = inShop;
                _hangSpot = null;
                _hangAnchor = TruckSafetySpawnPoint.instance != null
                    ? TruckSafetySpawnPoint.instance.transform.position
                    : _bot.Position;
                // During a shop I hang about the exit, where people end up walking back to.
                Transform exit = inShop && ShopManager.instance != null
                    ? ShopManager.instance.extractionPoint : null;
                if (exit != null) _hangAnchor = exit.position;
                _hangMoveAt = now + UnityEngine.Random.Range(0.5f, 3f);
            }

            if (_hangSpot == null || now >= _hangMoveAt)
            {
                _hangSpot = PickHangSpot();
                _hangMoveAt = now + UnityEngine.Random.Range(10f, 30f)
                    * Mathf.Lerp(0.6f, 1.4f, P.Careful);
            }
            lookAt = HangLook();

            Vector3 toSpot = Flat(_hangSpot.Value - _bot.Position);
            if (!_hangMoving && toSpot.magnitude > 0.8f) _hangMoving = true;
            else if (_hangMoving && toSpot.magnitude < 0.35f) _hangMoving = false;
            if (!_hangMoving) return Vector3.zero;

            lookAt = null;
            return Steer(_bot.Position, _hangSpot.Value) * (WalkSpeed * 0.6f);
        }

        /// <summary>Looks at somebody nearby, otherwise at the item I'm browsing, otherwise out at
        /// nothing in particular, re-picked every few seconds rather than tracked.</summary>
        private Vector3? HangLook()
        {
            float now = Time.time;
            if (now >= _hangLookAt)
            {
                _hangLookAt = now + UnityEngine.Random.Range(2f, 6f);
                // The chance to look at a person is 0.35 plus half of Social: 0.35 at Social 0 and
                // 0.85 at 1.
                PlayerAvatar with = UnityEngine.Random.value < 0.35f + 0.5f * P.Social
                    ? SomeoneNearby(8f) : null;
                _hangWho = with;
                _hangLook = null;
                // With nobody chosen, the bot looks at the browsed item 60% of the time when it is
                // within 4. Otherwise it looks at a point 4 ahead, turned up to 120 degrees either
                // way from its current yaw and pitched between -10 and 15.
                if (with == null && _browsing != null && UnityEngine.Random.value < 0.6f
                    && Vector3.Distance(_browsing.transform.position, _bot.Position) < 4f)
                    _hangLook = _browsing.transform.position;
                else if (with == null)
                    _hangLook = Eye() + Quaternion.Euler(UnityEngine.Random.Range(-10f, 15f),
                        _bot.Yaw + UnityEngine.Random.Range(-120f, 120f), 0f) * Vector3.forward * 4f;
            }
            // A chosen person is tracked live at 1.4 above their position until they are disabled;
            // after that _hangLook is returned, which is null in that case.
            if (_hangWho != null && !_hangWho.isDisabled)
            {
                BotInfo wi = BotRegistry.Get(_hangWho);
                return (wi != null ? wi.Position : _hangWho.transform.position) + Vector3.up * 1.4f;
            }
            return _hangLook;
        }

        /// <summary>
        /// Picks one eligible shop item uniformly by reservoir sampling: the k-th eligible item
        /// replaces the pick with chance 1/k. With three items, the first is taken, then kept
        /// against the second with chance 1/2 and against the third with chance 2/3, so each ends
        /// at 1/3. Eligible items are not InZone, lie within 25 of the anchor and are held by
        /// nobody; null means none qualified.
        /// </summary>
        private ItemAttributes BrowseItem()
        {
            ShopTeam();
            ItemAttributes pick = null;
            int seen = 0;
            foreach (ItemAttributes item in ShopStock)
            {
                if (item == null || InZone(item)) continue;
                if (Vector3.Distance(item.transform.position, _hangAnchor) > 25f) continue;
                PhysGrabObject grabbed = item.GetComponent<PhysGrabObject>();
                if (grabbed == null || grabbed.playerGrabbing.Count > 0) continue;
                if (UnityEngine.Random.Range(0, ++seen) == 0) pick = item;
            }
            return pick;
        }

        /// <summary>
        /// Returns a nearby player other than this bot. Score is distance, plus 3 for bots, plus 0
        /// to 3 of noise, so people are favoured and the nearest does not always win. The range
        /// test uses raw distance, not score. Example: a person at 5 scores 5 to 8, and a bot at 3
        /// scores 6 to 9.
        /// </summary>
        private PlayerAvatar SomeoneNearby(float range)
        {
            PlayerAvatar best = null;
            float bestScore = float.MaxValue;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || p == _bot.Avatar || p.isDisabled) continue;
                BotInfo pi = BotRegistry.Get(p);
                float d = Vector3.Distance(pi != null ? pi.Position : p.transform.position, _bot.Position);
                float score = d + (BotRegistry.IsBot(p) ? 3f : 0f) + UnityEngine.Random.Range(0f, 3f);
                if (d < range && score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Samples 14 random points in a circle around a centre, snaps each to the navmesh within
        /// 1, and keeps the best-scoring one. If every sample fails, it returns the bot's current
        /// position. The centre is the anchor, or a browsed shop item with radius 1.6, or, for
        /// social bots, a point pulled 70% of the way toward a nearby person.
        /// </summary>
        private Vector3 PickHangSpot()
        {
            Vector3 center = _hangAnchor;
            // Radius shrinks with Social: from 4.5 at 0 to 2 at 1 in the lobby, and from 8 to 4 in
            // the shop, where the chance to browse is 0.45 plus 0.35 times Greed.
            float radius = Mathf.Lerp(4.5f, 2f, P.Social);
            _browsing = null;
            if (_hangInShop)
            {
                radius = Mathf.Lerp(8f, 4f, P.Social);
                if (UnityEngine.Random.value < 0.45f + 0.35f * P.Greed)
                {
                    _browsing = BrowseItem();
                    if (_browsing != null)
                    {
                        center = _browsing.transform.position;
                        radius = 1.6f;
                    }
                }
            }
            if (_browsing == null && UnityEngine.Random.value < P.Social)
            {
                PlayerAvatar with = SomeoneNearby(12f);
                if (with != null && !BotRegistry.IsBot(with))
                    center = Vector3.Lerp(center, with.transform.position, 0.7f);
            }

            Vector3 best = _bot.Position;
            float bestScore = float.MinValue;
            const int GiveUp = 14;
            for (int t = 0; t < GiveUp; t++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * radius;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(center + new Vector3(r.x, 0f, r.y), out hit, 1f, -1))
                    continue;
                Vector3 spot = hit.position;
                // Keeps spots on the same floor: within 1.5 of the anchor's height, or within 2 of
                // the item's height when browsing.
                if (Mathf.Abs(spot.y - (_browsing != null ? center.y : HangAnchorY())) >
                    (_browsing != null ? 2f : 1.5f))
                    continue;
                // near is the flat distance to the closest other player. For another bot its
                // chosen hang spot counts instead of its body, so two bots don't settle on the
                // same place. It stays 99 when nobody counts.
                float near = 99f;
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == _bot.Avatar || p.isDisabled) continue;
                    BotBrain b = BotRegistry.IsBot(p) ? BotManager.BrainOf(p) : null;
                    BotInfo pi = BotRegistry.Get(p);
                    Vector3 at = b != null && b._hangSpot != null
                        ? b._hangSpot.Value : (pi != null ? pi.Position : p.transform.position);
                    near = Mathf.Min(near, Flat(at - spot).magnitude);
                }
                // Spots closer than 1.1 to anyone are dropped. Beyond that, clearance earns up to
                // 3 plus 0 to 1 of noise, so all spots 3 or more clear tie apart from the noise.
                if (near < 1.1f) continue;
                float score = Mathf.Min(near, 3f) + UnityEngine.Random.Range(0f, 1f);
                // Less social bots (Social under 0.4) gain up to 2 for hugging a navmesh edge: an
                // edge within 0.2 adds 2, one at 0.7 adds 1, and one at 1.2 or beyond adds
                // nothing.
                if (P.Social < 0.4f && NavMesh.FindClosestEdge(spot, out hit, -1))
                    score += Mathf.Clamp01(1.2f - hit.distance) * 2f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = spot;
                }
            }
            return best;
        }

        /// <summary>The height the hang-out spot is anchored at.</summary>
        private float HangAnchorY()
        {
            return _hangAnchor.y;
        }

        //  ── Healing ──────────────────────────────────────────────

        /// <summary>How generous this bot is with its own health. One figure rather than two: someone
        /// who'll give health away keeps more of theirs spare, there's no "helpful and stingy" mode.</summary>
        private float Generosity
        {
            // Example: Helpful 1 and Brave 0 give 0.65; Helpful 0.5 and Brave 0.5 give 0.5.
            get { return Mathf.Clamp01(P.Helpful * 0.65f + P.Brave * 0.35f); }
        }

        /// <summary>Won't heal somebody down past this: 70 for the least generous, down to 12 for
        /// the most generous.</summary>
        private int HealFloor
        {
            // Example: Generosity 0.5 gives Lerp(70, 12, 0.5) = 41.
            get { return Mathf.RoundToInt(Mathf.Lerp(70f, 12f, Generosity)); }
        }

        /// <summary>How much this bot offers to give, in tens, more the more generous it is.</summary>
        private int HealBudget
        {
            // Rounds to the nearest ten: Generosity 0.3 gives 34, then 3.4, then 3, so the budget
            // is 30.
            get { return Mathf.RoundToInt(Mathf.Lerp(10f, 90f, Generosity) / 10f) * 10; }
        }

        /// <summary>My own health, for the floor checks.</summary>
        private int MyHealth
        {
            get
            {
                // Reads 0 when the avatar or its health component is missing, which makes CanSpare
                // false.
                return _bot.Avatar != null && _bot.Avatar.playerHealth != null
                    ? _bot.Avatar.playerHealth.health : 0;
            }
        }

        /// <summary>Whether I can spare 10 and still stay above my own floor.</summary>
        private bool CanSpare
        {
            // Example: with health 50 and a floor of 41, giving leaves 40, so the bot cannot
            // spare.
            get { return MyHealth - 10 >= HealFloor; }
        }

        /// <summary>
        /// Looks up the player's health-grab object in the static NeckOf cache. On a miss, or when
        /// the cached object was destroyed, it rescans the scene at most every 2 s, a timer shared
        /// by all bots through static _necksAt. A miss between scans returns null.
        /// </summary>
        private static PlayerHealthGrab Neck(PlayerAvatar p)
        {
            if (p == null) return null;
            PlayerHealthGrab g;
            if (NeckOf.TryGetValue(p, out g) && g != null) return g;
            if (Time.time >= _necksAt)
            {
                _necksAt = Time.time + 2f;
                foreach (PlayerHealthGrab h in UnityEngine.Object.FindObjectsOfType<PlayerHealthGrab>())
                    if (h != null && h.playerAvatar != null) NeckOf[h.playerAvatar] = h;
            }
            return NeckOf.TryGetValue(p, out g) ? g : null;
        }

        /// <summary>Notes that this person is hurt, off hearing them take a hit, so some other bot can
        /// come and heal them rather than leaving it to whoever heard it.</summary>
        public void LearnHurt(PlayerAvatar p)
        {
            // Stores when the hit was heard; TryStartHeal ignores entries older than 45 s.
            if (p != null && p != _bot.Avatar) _knowHurt[p] = Time.time;
        }

        /// <summary>Everyone within range learns that this person is hurt, so somebody other than
        /// whoever heard it can go round to them. Static, because it's about one hit, not one person.</summary>
        internal static void TeamLearnsHurt(PlayerAvatar p, Vector3 heardAt, float range)
        {
            foreach (BotBrain b in BotManager.Brains)
                if (b != null && b.Alive && Vector3.Distance(b.Position, heardAt) < range)
                    b.LearnHurt(p);
        }

        /// <summary>Somebody asked me for health. Only if I'd still be above my own floor after
        /// giving it. I say so out loud either way, same way getting an order does.</summary>
        public void OrderHeal(PlayerAvatar who)
        {
            if (!Alive || who == null || who.isDisabled || who == _bot.Avatar) return;
            HeardFrom(who);
            if (!CanSpare)
            {
                Say(Line("healrefuse", person: who.playerName), 3);
                return;
            }
            ClearOrder(false);
            StartHeal(who, true);
            Say(Line("healyes", person: who.playerName), 3);
        }

        /// <summary>
        /// Picks someone from _knowHurt to heal, at most every 1.5 s, in a level or the lobby, with
        /// empty hands, while the bot can spare health and is not in danger. A candidate needs a
        /// neck object, must not be another brain's _healing target, and must be within 8 to
        /// PeopleSightRange (by Helpful) at a SafeSpot. Score is distance plus 10 for bots. Even
        /// with a pick, the heal starts only with chance 0.35 plus 0.65 times Helpful, and a failed
        /// roll leaves the entry in _knowHurt.
        /// </summary>
        private bool TryStartHeal()
        {
            if (Time.time < _healCheckAt || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby())
                || _bot.HeldView != 0 || _bot.HoldingStatic) return false;
            _healCheckAt = Time.time + 1.5f;
            if (!CanSpare || InDanger()) return false;

            PlayerAvatar best = null;
            float bestScore = float.MaxValue;
            foreach (KeyValuePair<PlayerAvatar, float> kv in _knowHurt)
            {
                PlayerAvatar p = kv.Key;
                if (p == null || p.isDisabled || Time.time - kv.Value > 45f) continue;
                PlayerHealthGrab neck = Neck(p);
                if (neck == null) continue;

                // A bot that's nearly full, or that would be healthier than me after I gave, is left be.
                if (BotRegistry.IsBot(p) && p.playerHealth != null
                    && (p.playerHealth.health >= p.playerHealth.maxHealth * 0.85f
                    || MyHealth - 10 < p.playerHealth.health + 20)) continue;

                bool taken = false;
                foreach (BotBrain b in BotManager.Brains)
                    if (b != null && !ReferenceEquals(b, this) && ReferenceEquals(b._healing, p)) taken = true;
                if (taken) continue;

                // Bots are located through the registry and people through PersonPos; a null from
                // either skips that candidate.
                Vector3? at = BotRegistry.IsBot(p) ? (BotRegistry.Get(p)?.Position) : PersonPos(p);
                if (at == null) continue;
                float d = Vector3.Distance(at.Value, _bot.Position);
                float range = Mathf.Lerp(8f, PeopleSightRange, P.Helpful);
                float score = d + (BotRegistry.IsBot(p) ? 10f : 0f);
                if (d < range && score < bestScore && SafeSpot(at.Value))
                {
                    bestScore = score;
                    best = p;
                }
            }
            if (best == null || UnityEngine.Random.value > 0.35f + 0.65f * P.Helpful) return false;

            _knowHurt.Remove(best);
            StartHeal(best, false);
            Say(Line("healoffer", person: best.playerName), 1, "heal:" + best.playerName, 30f);
            return true;
        }

        /// <param name="asked">Somebody came and asked, as opposed to a bot noticing on its own.</param>
        private void StartHeal(PlayerAvatar who, bool asked)
        {
            // Drops the current job, then records this bot's health and the target's at the start,
            // with 0 for a target that has no health component, along with the start and progress
            // times.
            DropJob("StartHeal", 136);
            _job = Job.Heal;
            _healing = who;
            _healAsked = asked;
            _healStartHp = MyHealth;
            _healTargetHp = who.playerHealth != null ? who.playerHealth.health : 0;
            _healProgressAt = Time.time;
            _jobStarted = Time.time;
            _corners.Clear();
            ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " is going to heal " + who.playerName
                + " (gives up to " + HealBudget + ", keeps at least " + HealFloor + ")");
        }

        /// <summary>Whether this person is holding somebody's neck, giving them health, right now.</summary>
        internal static bool IsHealingSomeone(PlayerAvatar p)
        {
            if (p == null || p.physGrabber == null) return false;
            Neck(p); // refresh the list of necks if it's due
            // Searches every cached neck, not just p's own, because p counts as healing whenever
            // its grabber is in any neck's playerGrabbing list.
            foreach (KeyValuePair<PlayerAvatar, PlayerHealthGrab> kv in NeckOf)
                if (kv.Value != null && kv.Value.staticGrabObject != null
                    && kv.Value.staticGrabObject.playerGrabbing.Contains(p.physGrabber))
                    return true;
            return false;
        }
    }
}
