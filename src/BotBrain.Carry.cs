using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RepoBots
{
    internal partial class BotBrain
    {
        private bool TryStartCart()
        {
            if (!Plugin.BotsUseCarts.Value || !SemiFunc.RunIsLevel()) return false;
            ExtractionPoint ep = ActiveExtraction();
            if (ep == null) return false;
            Vector3 epSpot = ExtractionSpot(ep);
            foreach (PhysGrabCart cart in Carts)
            {
                if (cart == null || cart.physGrabObject == null || cart.inCart == null) continue;
                if (!Available(cart.physGrabObject)) continue;
                if (cart.physGrabObject.roomVolumeCheck != null && cart.physGrabObject.roomVolumeCheck.inExtractionPoint) continue;
                if (PersonNear(cart.transform.position, 5f)) continue;
                // An empty cart with no haul and no head is not worth pushing.
                if (cart.haulCurrent <= 0 && cart.itemsInCartCount == 0 && CartHasHead(cart) == null) continue;
                if (Vector3.Distance(cart.transform.position, _bot.Position) > 40f) continue;
                // Carts already within 4 m of the extraction spot count as delivered.
                if (Vector3.Distance(cart.transform.position, epSpot) < 4f) continue;

                // two bots pushing the same cart is just two bots in each other's way
                bool taken = false;
                foreach (KeyValuePair<PhysGrabObject, BotBrain> c in Claims) if (c.Value != this && c.Value._cart == cart) taken = true;
                if (taken) continue;

                // not while there's something near enough to want in the cart itself
                bool valuableClose = false;
                foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
                {
                    if (valuable == null || !Seen.Contains(valuable)) continue;
                    if (!Available(valuable.physGrabObject) || InSomeCart(valuable.physGrabObject)) continue;
                    if (valuable.physGrabObject.rb.mass > Plugin.MaxCarryMass.Value) continue;
                    Vector3 pos;
                    if (!_thingPos.TryGetValue(valuable.physGrabObject, out pos)) continue;
                    if (Vector3.Distance(pos, cart.transform.position) < 12f) { valuableClose = true; break; }
                }

                string head = CartHasHead(cart);
                // A cart holding fewer than 5 items stays put while a carriable, seen valuable
                // lies within 12 m, so it can be filled first. A head in the cart always sends it.
                if (valuableClose && cart.itemsInCartCount < 5 && head == null) continue;
                // Only one bot at a time may be the driver.
                if (_driver == null || _driver == this)
                {
                    _job = Job.Cart;
                    _pushing = cart;
                    _cartGoal = CartGoal.Extraction;
                    _carry = Carry.Approach;
                    _jobStarted = Time.time;
                    Claims[cart.physGrabObject] = this;
                    _corners.Clear();
                    ResetProgress();
                    if (head != null) Plugin.Log.LogInfo(_bot.Name + " is pushing the cart to extraction ($" + cart.haulCurrent + ") with " + head + "'s head in it");
                    else Plugin.Log.LogInfo(_bot.Name + " is pushing the cart to extraction ($" + cart.haulCurrent + ")");
                    return true;
                }
            }
            return false;
        }

        // turn on the nearest idle extraction point while none is running
        private bool TryStartActivate()
        {
            RoundDirector director = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel() || director == null) return false;
            if (director.extractionPointActive || director.allExtractionPointsCompleted) return false;
            // Only one bot heads to an idle point at a time.
            if (_activator != null && _activator != this) return false;

            // only bother once there's stuff worth carrying
            bool stuff = false;
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable != null && Seen.Contains(valuable) && valuable.physGrabObject != null && !valuable.physGrabObject.dead) { stuff = true; break; }
            }
            if (!stuff) return false;

            ExtractionPoint point = null;
            float near = float.MaxValue;
            foreach (GameObject go in director.extractionPointList)
            {
                ExtractionPoint ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ep == null || ep.isLocked || !ep.StateIs(ExtractionPoint.State.Idle)) continue;
                float distance = Vector3.Distance(ep.transform.position, _bot.Position);
                // A point wins only if it is closer than the best so far, on the navmesh and in a
                // safe spot. An unreachable nearest point is skipped for a farther one.
                if (distance >= near || !OnNavmesh(ep.transform.position) || !SafeSpot(ep.transform.position)) continue;
                near = distance; point = ep;
            }
            if (point == null) return false;

            _job = Job.Activate;
            _activateTarget = point;
            _activator = this;
            _jobStarted = Time.time;
            Plugin.Log.LogInfo(_bot.Name + " is going to turn on an extraction point");
            Say(Line("activate"), Info, "activate", 60f);
            return true;
        }

        private void StartCarry(Job job, PhysGrabObject target, PhysGrabCart cart)
        {
            _haulCheckAt = 0f; _haulMoved = true; _helpAskedAt = Time.time;
            _job = job; _target = target; _cart = cart; _carry = Carry.Approach;
            _carryProblemSince = -1f; _jobStarted = Time.time; _escortHaul = false; _wedgedCount = 0; _itemBlocked = 0f;
            _approachFrom = null;
            Claims[target] = this; _corners.Clear();
            ResetProgress();
        }

        private static ExtractionPoint ActiveExtraction()
        {
            RoundDirector director = RoundDirector.instance;
            if (director == null || !director.extractionPointActive || director.extractionPointCurrent == null) return null;
            ExtractionPoint ep = director.extractionPointCurrent;
            // A point counts only while in Active or Warning state, even if the director still
            // reports one as current.
            return ep.StateIs(ExtractionPoint.State.Active) || ep.StateIs(ExtractionPoint.State.Warning) ? ep : null;
        }

        private static Vector3 ExtractionSpot(ExtractionPoint ep)
        {
            // Falls back to the point's own position when it has no extraction area.
            return ep.extractionArea != null ? ep.extractionArea.transform.position : ep.transform.position;
        }

        private void LookForValuables()
        {
            if (Time.time < _seeAt || ValuableDirector.instance == null) return;
            // Sight checks run at most every 0.7 s.
            _seeAt = Time.time + 0.7f;
            Vector3 eye = Eye();
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable == null || valuable.physGrabObject == null) continue;
                Vector3 point = valuable.physGrabObject.centerPoint;
                // 196 is 14 squared, so only valuables within 14 m of the eye are considered.
                if ((point - eye).sqrMagnitude > 196f) continue;
                if (!InView(point, 65f, 3f)) continue;
                if (!ClearLine(eye, point, valuable.physGrabObject, null)) continue;
                Seen.Add(valuable); _thingPos[valuable.physGrabObject] = point;
            }
        }

        // returns the velocity to walk at. Sprint says whether it's worth running for,
        // Walking says it's standing up to do so
        private Vector3 DoFollow(out bool sprint, PlayerAvatar forced = null)
        {
            sprint = false;
            _leader = forced ?? PickLeader();
            if (_leader == null)
            {
                _walking = false;
                if (SemiFunc.RunIsLevel() && TruckSafetySpawnPoint.instance != null)
                {
                    Vector3 truck = TruckSafetySpawnPoint.instance.transform.position;
                    if (Flat(truck - _bot.Position).magnitude > 4f) return Steer(_bot.Position, truck) * WalkSpeed;
                }
                return Vector3.zero;
            }

            Vector3 at = _bot.Position;
            Vector3? leadSpot = PersonPos(_leader);
            // a gift only stays with the person asked for it while they're there
            if (forced != null && leadSpot == null) { _walking = false; return Vector3.zero; }
            Vector3 toLead = Flat((leadSpot ?? _leader.transform.position) - at);
            float ahead = toLead.magnitude;
            // Losing track only happens when close: under 2 m and still unseen.
            if (!SeesPerson(_leader) && ahead < 2f && forced == null)
            {
                Say(Line("lost", person: _leader.playerName), Chatter, "lost:" + _bot.Name, 90f);
                Plugin.Log.LogInfo(_bot.Name + " lost track of " + _leader.playerName);
                LostPerson(_leader);
                _leader = null;
                _walking = false;
                return Vector3.zero;
            }

            // The start and stop distances differ so the bot does not toggle walking every frame
            // at the boundary. It starts past _followDist + 1.6 and stops inside
            // _followDist. Sprinting likewise starts above 9 m and stops below 5.5 m.
            if (!_walking && ahead > _followDist + 1.6f) _walking = true;
            else if (_walking && ahead < _followDist) _walking = false;
            if (!_sprinting && ahead > 9f) _sprinting = true;
            else if (_sprinting && ahead < 5.5f) _sprinting = false;
            if (!_walking) return Vector3.zero;

            // off to one side and a step back, so there are two sides not one spot
            Vector3 side = Vector3.Cross(Vector3.up, toLead.normalized);
            Vector3 goal = (leadSpot ?? _leader.transform.position) + side * _sideBias - toLead.normalized * 0.5f;
            sprint = _sprinting;
            return Steer(at, goal) * (_sprinting ? SprintSpeed : WalkSpeed);
        }

        private Vector3 DoFlee(out bool sprint)
        {
            sprint = _fleeRun && SprintWorthIt();
            TryDive();
            if (Flat(_fleeTo - _bot.Position).magnitude < 1f) return Vector3.zero;
            return Steer(_bot.Position, _fleeTo) * (_fleeRun ? SprintSpeed : WalkSpeed);
        }

        private bool SprintWorthIt()
        {
            if (_danger == null) return true;
            float distance = Vector3.Distance(_danger.Position, _bot.Position);
            if (distance < 5f) return true;
            // out of breath, and it isn't actually close yet
            if (_body != null && _body.EnergyMax > 0f && _body.Energy < _body.EnergyMax * 0.35f) return false;
            bool lunging = _danger.Aggressive && _danger.Target == _bot.Avatar;
            // A danger aggressively targeting this bot causes a sprint from 11 m instead of 7 m.
            return distance < (lunging ? 11f : 7f);
        }

        private Vector3 DoActivate()
        {
            ExtractionPoint ep = _activateTarget;
            if (ep == null) { DropJob(); return Vector3.zero; }
            Vector3 spot = ep.transform.position;
            // The vertical check stops the bot from activating the point from a floor above or
            // below it.
            if (Flat(spot - _bot.Position).magnitude < 2.5f && Mathf.Abs(spot.y - _bot.Position.y) < 2.5f)
            {
                Plugin.Log.LogInfo(_bot.Name + " turned on an extraction point");
                ep.OnClick();
                DropJob();
                return Vector3.zero;
            }
            return Steer(_bot.Position, spot) * WalkSpeed;
        }

        private Vector3 DoCarry(out Vector3? lookAt)
        {
            lookAt = null;
            PhysGrabObject target = _target;
            if (target == null || target.dead || (_job == Job.Revive && (_reviveOf == null || !_reviveOf.isDisabled)))
            {
                DropJob(); return Vector3.zero;
            }
            // extraction has started, so carrying happens on their own now
            if (_cart != null && ActiveExtraction() != null && (HumanHolds(_cart.physGrabObject) && !_escortHaul
                || (_cart.physGrabObject.roomVolumeCheck != null && _cart.physGrabObject.roomVolumeCheck.inExtractionPoint)))
                _cart = null;
            Vector3 me = _bot.Position;
            Vector3 eye = Eye();

            if (_carry == Carry.Approach)
            {
                Vector3 spot;
                if (!Recall(target, out spot)) { DropJob(); return Vector3.zero; }
                lookAt = spot;
                // gone to where it was and it isn't there. Despawned, or someone has it
                if (Vector3.Distance(spot, eye) < 2.5f && !CanSee(target.centerPoint, SightRange, target.transform) && Vector3.Distance(target.centerPoint, spot) > 1f)
                {
                    Plugin.Log.LogInfo(_bot.Name + ": " + target.name + " isn't where it was");
                    Forget(target); DropJob(); return Vector3.zero;
                }

                // walk toward where it was while looking for it; once it's in sight walk
                // at it and grab the moment the game would let them
                spot = CanSee(target.centerPoint, SightRange, target.transform) ? target.centerPoint : spot;
                Vector3 gap = spot - eye;
                bool near = gap.magnitude <= ReachDistance;
                bool canGrab = near && BotGrab.CanGrab(_bot, target, eye, null, ReachDistance);
                // just out of reach from standing height, but reachable crouched
                if (near && !canGrab && _posture == Stand && BotGrab.CanGrab(_bot, target, _bot.Position + Vector3.up * 1f, null, ReachDistance))
                {
                    _grabCrouchUntil = Time.time + 2f;
                    return Vector3.zero;
                }
                gap = Flat(spot - me);
                bool stopped = gap.magnitude < 1.5f || (_blockedSince > 0f && Time.time - _blockedSince > 1f);
                // Before blocked or close, the bot keeps walking in. Only when stuck near the item
                // does it look for another side to approach from.
                if (near && !canGrab && !stopped && _approachFrom == null) return Steer(me, spot) * WalkSpeed;
                // once it's close the way in still might be the wrong side
                if (near && !canGrab && _approachFrom == null)
                {
                    _approachFrom = ViewSpot(target, spot);
                    // _jobStarted is set when the job starts, so this 8 s limit covers the whole
                    // approach and not only the search for a side.
                    if (_approachFrom == null && Time.time - _jobStarted > 8f)
                    {
                        // can't find an angle at all. Give up on it for a while
                        Plugin.Log.LogInfo(_bot.Name + " can't get a clear grab on " + target.name + " (" + BotGrab.WhyNot(_bot, target, eye, ReachDistance) + ")");
                        Failed(target, 240f);
                        DropJob(); return Vector3.zero;
                    }
                }
                if (canGrab && !NeedsOtherSide(target, spot, eye))
                {
                    if (BotGrab.Grab(_bot, target, eye, null))
                    {
                        _carry = Carry.Hold; _carryProblemSince = -1f; _grabbedAt = Time.time; _corners.Clear();
                    }
                    else
                    {
                        // it's in reach but the game path refuses. Walking at it more won't help
                        Blacklist[target] = Time.time + 60f; DropJob();
                    }
                    return Vector3.zero;
                }
                if (!Available(target)) { DropJob(); return Vector3.zero; }
                if (_approachFrom != null)
                {
                    // Within 0.6 m of the chosen side spot, that spot is cleared and the normal
                    // approach and grab logic takes over again.
                    if (Flat(_approachFrom.Value - me).magnitude < 0.6f) _approachFrom = null; else return Steer(me, _approachFrom.Value) * WalkSpeed;
                }
                Vector3 step = Steer(me, spot);
                // can't see how to get there. It's behind a wall or there's no way round
                if (NoWayThere && Time.time - _jobStarted > 2f && !near) { Plugin.Log.LogInfo(_bot.Name + " can't find a way to " + target.name); Failed(target, 90f); DropJob(); return Vector3.zero; }
                return step * WalkSpeed;
            }

            // Hold: keep it in front, walk it somewhere
            if (_bot.HeldView == 0 || BotGrab.Held(_bot) != target) { _carry = Carry.Approach; return Vector3.zero; }
            // someone else has taken it over
            if (HumanHolds(target)) { DropJob(); return Vector3.zero; }
            // just picked it up. Let it settle first
            if (Time.time - _grabbedAt < 1.2f) { lookAt = target.centerPoint; return Vector3.zero; }
            // too heavy to carry by themselves, and there's help coming. They wait rather
            // than drag it a metre or drop it. Once somebody's holding it there's no point
            // waiting any more
            bool heavy = IsHeavy(target, HeavyLimit) && target.playerGrabbing.Count < 1 + HelpersNeeded(target, HeavyLimit);
            // The wait lasts 18 seconds when a helper is already on the way, or 6 s otherwise.
            // After that the bot carries it anyway at the 0.55 speed factor. Help is first
            // requested 2.5 s in.
            if (heavy && Time.time - _grabbedAt < (HelperCount(target) > 0 ? 18f : 6f))
            {
                lookAt = target.centerPoint;
                if (Time.time - _grabbedAt > 2.5f) OnNeedHelp(target);
                return Vector3.zero;
            }

            // found a cart for their head after already taking it somewhere else
            if (_job == Job.Revive && _cart == null && Time.time >= _headCartCheckAt
                && RoundDirector.instance != null && !RoundDirector.instance.allExtractionPointsCompleted)
            {
                _headCartCheckAt = Time.time + 2f;
                _cart = HeadCart(target.centerPoint, _reviveEP != null ? _reviveEP : ReviveExtraction(target.centerPoint));
                if (_cart != null) Plugin.Log.LogInfo(_bot.Name + " is putting " + _reviveOf.playerName + "'s head in the cart instead");
            }
            Vector3 toward;
            bool arrived;
            if (_job == Job.Revive && _cart != null)
            {
                // going to put it in the cart rather than carry it to an extraction
                toward = _cart.inCart.position; arrived = Flat(toward - me).magnitude < 2f;
                if (_cart.itemsInCart.Contains(target) || InCartBox(_cart, target.centerPoint))
                {
                    Plugin.Log.LogInfo(_bot.Name + " put " + _reviveOf.playerName + "'s head in the cart");
                    BotSave.Add(_bot.SteamId, "rescues", 1);
                    Say(Line("headincart", person: _reviveOf.playerName), Info);
                    ReleaseHeld(); DropJob(); return Vector3.zero;
                }
            }
            else if (_job == Job.Revive)
            {
                // getting the head out: into an extraction point where the game will count
                // it as rescued, failing that to somebody, failing that the truck
                PlayerDeathHead head = _reviveOf.playerDeathHead;
                // Any state other than Idle, Active or Warning drops the chosen point, and a new
                // one is picked below.
                if (_reviveEP != null && !_reviveEP.StateIs(ExtractionPoint.State.Idle)
                    && !_reviveEP.StateIs(ExtractionPoint.State.Active) && !_reviveEP.StateIs(ExtractionPoint.State.Warning)) _reviveEP = null;
                RoundDirector round = RoundDirector.instance;
                bool done = round == null || round.allExtractionPointsCompleted;
                if (_reviveEP == null && !done) _reviveEP = ReviveExtraction(target.centerPoint);
                // Only when no extraction point qualifies is the head taken to the nearest person.
                // After the round that step is skipped too, so it goes to the truck branch, which
                // ends the job.
                PlayerAvatar nearest = _reviveEP == null && !done ? NearestPerson(me) : null;
                if (nearest != null)
                {
                    Vector3? there = PersonPos(nearest);
                    toward = there ?? nearest.transform.position; arrived = Flat(toward - me).magnitude < 2.2f;
                    if (arrived)
                    {
                        Plugin.Log.LogInfo(_bot.Name + " brought " + _reviveOf.playerName + "'s head to " + nearest.playerName);
                        Say(Line("headhere", person: _reviveOf.playerName), Info);
                        ReleaseHeld(); Blacklist[target] = Time.time + 60f; DropJob(); return Vector3.zero;
                    }
                }
                else if (_reviveEP != null)
                {
                    toward = ExtractionSpot(_reviveEP);
                    arrived = Flat(toward - me).magnitude < 2.2f && Mathf.Abs(toward.y - me.y) < 2f;
                    if (head != null && head.inExtractionPoint)
                    {
                        Plugin.Log.LogInfo(_bot.Name + " left " + _reviveOf.playerName + "'s head in an extraction point");
                        BotSave.Add(_bot.SteamId, "rescues", 1);
                        ReleaseHeld();
                        RoundDirector dir = RoundDirector.instance;
                        // After the head is dropped in, the point is switched on only when no
                        // other point is running and this one is idle and unlocked.
                        if (dir != null && !dir.extractionPointActive && _reviveEP.StateIs(ExtractionPoint.State.Idle) && !_reviveEP.isLocked)
                        {
                            Plugin.Log.LogInfo(_bot.Name + " turned that extraction point on");
                            _reviveEP.OnClick();
                        }
                        DropJob(); return Vector3.zero;
                    }
                }
                else
                {
                    // no extraction point to take it to, so the truck
                    toward = TruckSafetySpawnPoint.instance.transform.position;
                    // past the round is the same as never. Standing at the truck with a head in
                    // one hand waiting for a point that won't appear was the endless carry
                    if (done) { ReleaseHeld(); DropJob(); return Vector3.zero; }
                    arrived = Flat(toward - me).magnitude < 3f;
                    if (head != null && head.inTruck)
                    {
                        Plugin.Log.LogInfo(_bot.Name + " got " + _reviveOf.playerName + "'s head into the truck");
                        BotSave.Add(_bot.SteamId, "rescues", 1);
                        Say(Line("headintruck", person: _reviveOf.playerName), Info);
                        ReleaseHeld(); DropJob(); return Vector3.zero;
                    }
                }
            }
            else if (_bringTo != null)
            {
                if (_bringTo.isDisabled) { ReleaseHeld(); DropJob(); return Vector3.zero; }
                Vector3? there = PersonPos(_bringTo);
                toward = there ?? _bringTo.transform.position; arrived = Flat(toward - me).magnitude < 2.2f && Mathf.Abs(toward.y - me.y) < 2f;
                if (arrived)
                {
                    Plugin.Log.LogInfo(_bot.Name + " brought " + target.name + " to " + _bringTo.playerName);
                    Say(Line("bringdone"), Info);
                    ReleaseHeld(); Blacklist[target] = Time.time + 30f; DropJob(); return Vector3.zero;
                }
            }
            else if (_shopItem != null)
            {
                if (!ShopCarry(target, me, out toward, out arrived)) return Vector3.zero;
            }
            else if (_cart != null)
            {
                toward = _cart.inCart.position; arrived = Flat(toward - me).magnitude < 2f;
                if (_cart.itemsInCart.Contains(target) || InCartBox(_cart, target.centerPoint))
                {
                    Plugin.Log.LogInfo(_bot.Name + " put " + target.name + " in the cart");
                    ReleaseHeld(); DropJob(); return Vector3.zero;
                }
            }
            else
            {
                ExtractionPoint ep = ActiveExtraction();
                if (ep == null) { DropJob(); return Vector3.zero; }
                toward = ExtractionSpot(ep);
                arrived = Flat(toward - me).magnitude < 2.2f && Mathf.Abs(toward.y - me.y) < 2f;
                if (target.roomVolumeCheck != null && target.roomVolumeCheck.inExtractionPoint)
                {
                    Plugin.Log.LogInfo(_bot.Name + " delivered " + target.name);
                    BotSave.Add(_bot.SteamId, "delivered", 1);
                    ValuableObject valuable = target.GetComponent<ValuableObject>();
                    if (valuable != null) BotSave.Add(_bot.SteamId, "money", Mathf.RoundToInt(valuable.dollarValueCurrent));
                    Say(Line("delivered", item: ItemName(target)), Chatter, "delivered", 20f);
                    // A blacklist of 9999 s keeps a delivered item out of the search for the rest
                    // of the level.
                    ReleaseHeld(); Blacklist[target] = Time.time + 9999f; DropJob(); return Vector3.zero;
                }
            }
            if (arrived)
            {
                if (_carry != Carry.Deliver)
                {
                    // not as soon as it enters a collider. Releasing at zero distance is how
                    // one item gets dropped and then picked up again in the same second
                    _carry = Carry.Deliver; _deliverStarted = Time.time;
                }
                lookAt = DropPoint();
                // give it a few seconds to settle before giving up on it
                if (Time.time - _deliverStarted > 6f)
                {
                    // a head gets a little longer, edging right up to the spot
                    if (_job == Job.Revive && Time.time - _deliverStarted < 14f)
                    {
                        if (Flat(toward - me).magnitude > 0.6f) return Steer(me, toward) * CarrySpeed;
                        return Vector3.zero;
                    }
                    // asked to take a head somewhere and couldn't get it there. Say so rather
                    // than dropping it and going as if nothing happened
                    if (_job == Job.Revive && _reviveOf != null)
                        Say(Line("headleft", where: RoomName(target.centerPoint) ?? "near the truck", person: _reviveOf.playerName), Info);
                    ReleaseHeld(); Blacklist[target] = Time.time + 20f; DropJob();
                }
                return Vector3.zero;
            }

            _carry = Carry.Hold;
            // how far it is from where it should be held, measured from its centre and from
            // the grab point, whichever is closer
            float toHold = Vector3.Distance(target.centerPoint, HoldPoint(false));
            PhysGrabber grabber = _bot.Avatar.physGrabber;
            if (grabber != null && grabber.physGrabPoint != null) toHold = Mathf.Min(toHold, Vector3.Distance(grabber.physGrabPoint.position, HoldPoint(false)));
            bool twoHanded = target.playerGrabbing.Count > 1;
            float moving = target.rb != null ? target.rb.velocity.magnitude : 0f;
            // far from the hold point and not moving: it's caught on something
            if (toHold > (twoHanded ? 2.4f : 1.6f) && moving < 0.25f && Time.time >= _snagGraceUntil)
            {
                if (_snagSince < 0f) _snagSince = Time.time;
            }
            else if (toHold < 1.3f || moving > 0.5f) _snagSince = -1f;
            // A snag counts only after 0.8 s, so a short catch on a doorframe does not trigger the
            // recovery steps.
            bool snagged = _snagSince > 0f && Time.time - _snagSince > 0.8f;
            // snagged for long: leave it alone for a bit instead of counting toward being wedged
            if (snagged && Time.time - _snagSince > 3.5f) { _snagSince = -1f; _snagGraceUntil = Time.time + 2.5f; snagged = false; }

            if (snagged || toHold > ReachDistance)
            {
                if (_carryProblemSince < 0f) _carryProblemSince = Time.time;
                // Over 6 m the hold is effectively lost, so the item is dropped at once. Otherwise
                // the item gets 10 s of trouble before it is released and approached again.
                if (toHold > 6f || Time.time - _carryProblemSince > 10f)
                {
                    ReleaseHeld(); _carry = Carry.Approach; _carryProblemSince = -1f;
                    // picked up and dropped repeatedly without getting anywhere. It's in a
                    // place there's no settling from, so stop going after it
                    if (++_wedgedCount >= 3) { Plugin.Log.LogInfo(_bot.Name + " can't get " + target.name + " unstuck"); Failed(target, 120f); DropJob(); }
                    return Vector3.zero;
                }
                // Setting _liftUntil while walking back toward the item tries to lift it clear of
                // whatever it is caught on.
                lookAt = target.centerPoint; _liftUntil = Time.time + 1.5f;
                return Flat(target.centerPoint - me).magnitude > 1.2f ? Steer(me, target.centerPoint) * WalkSpeed * 0.5f : Vector3.zero;
            }
            // The hysteresis between 3 m and ReachDistance stops the problem timer from resetting
            // whenever the distance wobbles across one threshold.
            if (toHold < 3f) _carryProblemSince = -1f;

            // slower the further it trails behind the hold point
            float hold = twoHanded ? Mathf.Clamp(1.8f - toHold * 0.5f, 0.6f, 1f) : Mathf.Clamp(1.6f - toHold * 0.6f, 0.45f, 1f);
            // Standing still with it while it comes to rest, rather than racing ahead the
            // moment it arrives
            if (Plugin.GentleSetDown.Value && !heavy && !twoHanded && toHold > 1.25f && moving < Mathf.Max(0.4f, Flat(_bot.Velocity).magnitude * 0.5f)) hold = 0f;
            // A heavy carry that goes on repeats the help request every 20 s at most.
            if (heavy && Time.time - _helpAskedAt > 20f) { _helpAskedAt = Time.time; OnNeedHelp(target); }

            float bumpSpeed = SafeBumpSpeed(target);
            float keep = !Plugin.GentleSetDown.Value ? 1f : bumpSpeed < 0.5f ? 0.7f : bumpSpeed < 1f ? 0.85f : 1f;
            // The multipliers stack: a careful bot (P.Careful = 1) carrying a heavy, fragile item
            // moves at CarrySpeed × hold × 0.7 × 0.8 × 0.55, about 0.31 of CarrySpeed before hold
            // is applied.
            return Steer(me, toward) * CarrySpeed * hold * keep * Mathf.Lerp(1.15f, 0.8f, P.Careful) * (heavy ? 0.55f : 1f);
        }
    }
}
