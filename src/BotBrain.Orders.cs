/*
 * Handles orders that human players give a bot and questions they ask it in chat, plus guarding
 * the bot's movement at pit edges. Each order method checks that the bot is alive, frees the
 * object it needs from any other bot's claim, and then either records an order or starts a job
 * directly (haul, cart, revive, activate). An order is stored in shared fields: kind, who gave it,
 * target position, absolute deadline, an arrival flag and a lost-sight timer. RunOrder reports
 * whether an order still governs the bot and puts the job back to Job.Order. DoOrder turns that
 * order into a movement vector and an optional look target. Answers are built as strings and
 * return null to stay silent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoBots
{
    internal partial class BotBrain
    {
        /// <summary>
        /// Records where and when a human player was last heard from, in _people; null, disabled
        /// and bot avatars are ignored.
        /// </summary>
        private void HeardFrom(PlayerAvatar p)
        {
            if (p == null || p.isDisabled || BotRegistry.IsBot(p)) return;
            PersonMemory pm;
            // The first report for an avatar creates its memory entry and later ones overwrite it,
            // so each avatar has at most one entry.
            if (!_people.TryGetValue(p, out pm)) { pm = new PersonMemory(); _people[p] = pm; }
            pm.Pos = p.transform.position; pm.Time = Time.time;
        }

        // ================================================================================
        // Orders from the player
        // ================================================================================
        private void StartOrder(OrderKind kind, PlayerAvatar by, Vector3 pos, float seconds)
        {
            // The current job is dropped before the order fields are written, so the old job is
            // let go first; the string is the reason tag passed to DropJob.
            DropJob("StartOrder");
            _order = kind; _orderBy = by; _orderPos = pos;
            // _orderUntil is an absolute deadline: a Follow given at time 100 with 600 seconds
            // ends once Time.time passes 700. An _orderLostSince of -1 means the bot hasn't lost
            // sight of the person.
            _orderUntil = Time.time + seconds; _orderArrived = false; _orderStuck = 0; _orderLostSince = -1f;
            _job = Job.Order; _jobStarted = Time.time;
            // Clearing the path corners makes the bot route afresh toward the new target.
            _corners.Clear(); ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " was told to " + kind + (by != null ? " by " + by.playerName : ""));
        }

        /// <summary>
        /// Does nothing when no order is active. The job goes back to Follow only if it is still
        /// Job.Order, so a job other than Job.Order is left as it is.
        /// </summary>
        public void ClearOrder(bool say)
        {
            if (_order == OrderKind.None) return;
            Plugin.Log.LogInfo(_bot.Name + " is done with " + _order);
            _order = OrderKind.None; _orderBy = null;
            if (_job == Job.Order) _job = Job.Follow;
            if (say) Say(Line("ackrelease"), 3);
        }

        public void OrderFollow(PlayerAvatar by)
        {
            if (!Alive || by == null) return;
            // Repeating Follow from the same player toggles it off, with the release
            // acknowledgement.
            if (_order == OrderKind.Follow && _orderBy == by) { ClearOrder(true); return; }
            HeardFrom(by);
            // Durations differ per order: Follow 600 seconds, Come 120, Hold and GoTo 150, Truck
            // 300.
            StartOrder(OrderKind.Follow, by, by.transform.position, 600f);
            Say(Ack(Line("ackfollow")), 3);
        }

        public void OrderCome(PlayerAvatar by)
        {
            if (!Alive || by == null) return;
            HeardFrom(by);
            // The target is the caller's position at this moment; DoOrder refreshes it while the
            // bot can see them.
            StartOrder(OrderKind.Come, by, by.transform.position, 120f);
            // Straight-line distance against PeopleSightRange only picks which acknowledgement
            // line is said.
            bool far = Vector3.Distance(by.transform.position, _bot.Position) > PeopleSightRange;
            Say(Ack(far ? Line("ackcomefar") : Line("ackcome")), 3);
        }

        public void OrderHold(PlayerAvatar by)
        {
            if (!Alive) return;
            // Hold pins the bot's own current position, not the caller's, so by may be null here.
            StartOrder(OrderKind.Hold, by, _bot.Position, 150f);
            Say(Ack(Line("ackhold")), 3);
        }

        public void OrderGoTo(PlayerAvatar by, Vector3 point)
        {
            if (!Alive) return;
            NavMeshHit hit;
            // The point is snapped to the nav mesh within 2.5 units on any area (mask -1); if
            // nothing is that close, the bot says it can't reach it and no order starts.
            if (NavMesh.SamplePosition(point, out hit, 2.5f, -1)) point = hit.position;
            else { Say(Line("cantreach"), 3); return; }
            StartOrder(OrderKind.GoTo, by, point, 150f);
            Say(Ack(Line("ackgo")), 3);
        }

        public void OrderTruck(PlayerAvatar by)
        {
            // Without a truck spawn point the order is ignored silently.
            if (!Alive || TruckSafetySpawnPoint.instance == null) return;
            StartOrder(OrderKind.Truck, by, TruckSafetySpawnPoint.instance.transform.position, 300f);
            Say(Ack(Pick(new[] { "Heading to the truck.", "Back to the truck.", "See you at the truck." })), 3);
        }

        // "Grab that": pick up what's in front of the player and bring it to them, or haul
        // it to extraction on its own.
        public void OrderGrab(PlayerAvatar by, PhysGrabObject o, bool bringToPerson)
        {
            if (!Alive || o == null || o.dead) return;
            // Grab isn't an order kind: any running order is ended quietly and the carry job
            // replaces it.
            ClearOrder(false);
            HeardFrom(by);
            BotBrain owner;
            // Another bot holding a claim on the object drops its job, so two bots don't carry the
            // same thing.
            if (Claims.TryGetValue(o, out owner) && owner != this) owner.DropJob("OrderGrab");
            // Removing the object from Blacklist and Fails keeps earlier failed attempts from
            // stopping this carry.
            Blacklist.Remove(o); Fails.Remove(o);
            // The object's current position is remembered so later answers about it have a
            // position.
            _thingPos[o] = o.centerPoint;
            ValuableObject v = o.GetComponent<ValuableObject>();
            if (v != null) Seen.Add(v);

            PhysGrabCart cart = null;
            PlayerAvatar target = null;
            ExtractionPoint ep = ActiveExtraction();
            // Destination choice: asked to bring it, or not a valuable, goes to the player. With
            // no active extraction a known cart is used, or the player if no cart is known. With
            // an active extraction CartFor picks a cart only when BotsUseCarts is on; otherwise
            // cart and target both stay null and the item is hauled alone.
            if (bringToPerson || v == null) target = by;
            else if (ep == null)
            {
                cart = KnownCart();
                if (cart == null) target = by;
            }
            else if (Plugin.BotsUseCarts.Value) cart = CartFor(o.centerPoint, ExtractionSpot(ep));

            StartCarry(Job.Haul, o, cart);
            // A null _bringTo means the haul goes to a cart or to extraction rather than to a
            // person.
            _bringTo = target;
            string name = ItemName(o);
            Say(Ack(target != null ? Pick(new[] { "Bringing you the " + name + ".", "I'll get the " + name + " for you." })
                                   : "Grabbing the " + name + "."), 3);
        }

        // "Drive this cart."
        public void OrderCart(PlayerAvatar by, PhysGrabCart c, bool toPerson)
        {
            if (!Alive || c == null) return;
            ClearOrder(false);
            HeardFrom(by);
            // Remove before Add keeps this call from adding a second entry for the cart.
            Carts.Remove(c); Carts.Add(c);
            _thingPos[c.physGrabObject] = c.transform.position;
            BotBrain owner;
            // As with grabbing, a bot holding a claim on the cart drops its job so only this bot
            // drives it.
            if (Claims.TryGetValue(c.physGrabObject, out owner) && owner != this) owner.DropJob("OrderCart");
            Blacklist.Remove(c.physGrabObject);
            HumanTouchedAt.Remove(c);

            // Three outcomes follow: a loaded cart goes to the active extraction, a cart asked for
            // goes to the player, and otherwise the bot only becomes the driver and its own cart
            // handling takes over.
            ExtractionPoint ep = ActiveExtraction();
            // Loaded cart with an objective still active: take it to extraction.
            if (!toPerson && ep != null && c.itemsInCartCount > 0)
            {
                _driver = this;
                ForcePush(c, CartGoal.Extraction, ExtractionSpot(ep));
                Say(Ack(Pick(new[] { "Taking the cart to extraction.", "Cart's going in." })), 3);
                return;
            }

            if (toPerson && by != null)
            {
                // The cart is parked 2.5 units from the player on the side the bot is coming from.
                // If the bot is within about 0.1 units flat of the player (squared length under
                // 0.01), the player's facing is used instead. Example: bot 10 units east of the
                // player gives a spot 2.5 units east of them.
                Vector3 away = Flat(_bot.Position - by.transform.position);
                Vector3 dest = by.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : by.transform.forward) * 2.5f;
                NavMeshHit h;
                // The spot is snapped to the nav mesh within 2 units; if that fails, the raw spot
                // is used.
                if (NavMesh.SamplePosition(dest, out h, 2f, -1)) dest = h.position;
                _driver = this;
                ForcePush(c, CartGoal.LootZone, dest);
                // Set after ForcePush, which calls DropJob, so this marks the push just started as
                // one for a person.
                _cartForPerson = true;
                Say(Ack(Pick(new[] { "Bringing the cart over.", "Cart's coming to you." })), 3);
                return;
            }
            _driver = this;
            _cartFan = 1;
            _cartDecideAt = 0f;
            Say(Ack(ep == null
                    ? Pick(new[] { "I'll take the cart. I'll fill it up.", "Cart's mine. I'll load it." })
                    : Pick(new[] { "I'll drive the cart.", "I've got the cart." })), 3);
        }

        /// <summary>
        /// Starts a cart push directly, bypassing the order fields: detour and route-wait state are
        /// reset, the old job is dropped, then the Cart job starts in the Approach phase toward
        /// dest. The claim entry is what makes other bots' order handlers treat the cart as taken.
        /// </summary>
        private void ForcePush(PhysGrabCart cart, CartGoal goal, Vector3 dest)
        {
            _detour = null; _routeWaitSince = -1f; _routeLogged = false;
            DropJob("ForcePush");
            _job = Job.Cart; _pushing = cart; _cartGoal = goal; _cartDest = dest;
            _carry = Carry.Approach; _jobStarted = Time.time;
            Claims[cart.physGrabObject] = this;
            _corners.Clear(); ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " was told to push the cart (" + goal + ")");
        }

        // "Revive that one": someone's head is in front of the player.
        public bool OrderRevive(PlayerAvatar by, PlayerAvatar dead)
        {
            // Returns false when the request can't apply: the bot is dead, the target isn't
            // disabled, or there's no death head. True means the request was handled, including
            // the refusals below. Once every extraction point is completed in a level, carrying
            // the head in is turned down.
            if (!Alive || dead == null || !dead.isDisabled || dead.playerDeathHead == null) return false;
            // All extractions are done already: no need to carry the head in.
            if (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted && SemiFunc.RunIsLevel())
            {
                Say(Pick(new[] { "no need, extractions are all done", "theyll be fine, were done here" }), 3);
                return true;
            }
            PlayerDeathHead head = dead.playerDeathHead;
            // Only a head that is triggered and has a grab object can be carried.
            if (!head.triggered || head.physGrabObject == null) return false;
            // A repeat request for the same person only gets a reply, so the running revive isn't
            // restarted.
            if (_job == Job.Revive && _reviveOf == dead) { Say(Pick(new[] { "Already on it.", "Yeah, getting it.", "Working on it." }), 3); return true; }
            ClearOrder(false);
            BotBrain owner;
            if (Claims.TryGetValue(head.physGrabObject, out owner) && owner != this) owner.DropJob("OrderRevive");
            Blacklist.Remove(head.physGrabObject);
            _thingPos[head.physGrabObject] = head.physGrabObject.centerPoint;
            StartCarry(Job.Revive, head.physGrabObject, null);
            _reviveOf = dead;
            // The extraction point for the revive is chosen from where the head is now.
            _reviveEP = ReviveExtraction(head.physGrabObject.centerPoint);
            Say(Ack(Pick(new[] { "Getting " + dead.playerName + "'s head.", "I'll bring " + dead.playerName + " back." })), 3);
            return true;
        }

        // "Turn it on": switch on an extraction point nobody's turned on yet.
        public void OrderActivate(PlayerAvatar by, ExtractionPoint ep)
        {
            if (!Alive || ep == null) return;
            // Only an idle, unlocked point can be switched on, and only when no other extraction
            // is active.
            if (!ep.StateIs(ExtractionPoint.State.Idle) || ep.isLocked)
            {
                Say(Pick(new[] { "That one can't be turned on right now.", "Can't use that one." }), 3);
                return;
            }
            if (RoundDirector.instance != null && RoundDirector.instance.extractionPointActive)
            {
                Say(Pick(new[] { "There's already one going.", "Finish the other extraction first." }), 3);
                return;
            }
            ClearOrder(false);
            DropJob("OrderActivate");
            // Activate is a job rather than an order, so the order was cleared first and RunOrder
            // won't pull the bot back to it.
            _job = Job.Activate; _activateTarget = ep; _activator = this; _jobStarted = Time.time;
            Say(Ack("Turning it on."), 3);
        }

        /// <summary>
        /// Returns false when there is no order, or when the order has just ended because its
        /// deadline passed or the followed person is gone or disabled. Otherwise it returns true
        /// and the order governs the bot.
        /// </summary>
        private bool RunOrder()
        {
            if (_order == OrderKind.None) return false;
            if (Time.time > _orderUntil
                || (_order == OrderKind.Follow && (_orderBy == null || _orderBy.isDisabled)))
            {
                ClearOrder(false);
                return false;
            }
            if (_order == OrderKind.Follow)
            {
                // During Follow, an assist that is still needed continues, and helping the person
                // is only tried with empty hands (HeldView 0); either keeps the order in force
                // without switching the job.
                if (_job == Job.Assist && AssistStillNeeded()) return true;
                if (_bot.HeldView == 0 && TryHelpPerson()) return true;
            }
            // Any other job is cut off: an assist is stopped, a held object is released, and
            // routing restarts for the order.
            if (_job != Job.Order)
            {
                if (_job == Job.Assist) StopAssist();
                if (_bot.HeldView != 0) ReleaseHeld("RunOrder");
                _job = Job.Order;
                _corners.Clear();
            }
            return true;
        }

        /// <summary>
        /// Returns the desired velocity for the active order; zero means stand still. sprint and
        /// lookAt are always assigned, defaulting to walking and no look target.
        /// </summary>
        private Vector3 DoOrder(out bool sprint, out Vector3? lookAt)
        {
            sprint = false; lookAt = null;
            Vector3 pos = _bot.Position;
            switch (_order)
            {
                case OrderKind.Follow:
                {
                    Vector3 mv = DoFollow(out sprint, _orderBy);
                    Vector3? personPos = _orderBy != null ? PersonPos(_orderBy) : null;
                    // Lost means the person's position is unknown, or the bot is within 2.5 flat
                    // units of where it thinks they are yet can't see them, meaning it reached the
                    // spot and they weren't there.
                    bool lost = _orderBy != null &&
                        (personPos == null || (!SeesPerson(_orderBy) && Flat(personPos.Value - pos).magnitude < 2.5f));
                    // Seeing the person again resets the lost timer, so the 30 seconds start over
                    // on the next loss.
                    if (!lost) { _orderLostSince = -1f; return mv; }
                    // The "lost" line is said once, when losing sight starts. After
                    // 30 seconds the order is dropped, and until then the bot looks
                    // around.
                    if (_orderLostSince < 0f) { _orderLostSince = Time.time; Say(Line("lost", person: _orderBy.playerName), 1); }
                    else if (Time.time - _orderLostSince > 30f)
                    {
                        Say(Pick(new[] { "lost you, going back to work", "cant find you, ill go loot", "where did you go, ok im going back to work" }), 1);
                        ClearOrder(false);
                    }
                    else LookAroundWhileWaiting(ref lookAt);
                    // Movement continues while lost, so the bot keeps heading to the last known
                    // position as it looks around.
                    return mv;
                }

                case OrderKind.Come:
                {
                    // While the caller is visible the target follows them, so Come ends where they
                    // are now, not where they called from.
                    if (_orderBy != null && SeesPerson(_orderBy)) _orderPos = _orderBy.transform.position;
                    float dist = Flat(_orderPos - pos).magnitude;
                    // Arrival needs both a flat distance under 2.5 and a height difference under
                    // 2, so standing above or below on another floor doesn't count.
                    if (dist < 2.5f && Mathf.Abs(_orderPos.y - pos.y) < 2f)
                    {
                        // Arrival turns Come into Hold at the current spot, and the Hold lasts
                        // 60 seconds from now, not the usual Hold duration of 150.
                        _order = OrderKind.Hold; _orderPos = pos; _orderUntil = Time.time + 60f;
                        Say(Line("arrived"), 3);
                        return Vector3.zero;
                    }
                    // Sprints only while more than 8 units away.
                    sprint = dist > 8f;
                    return Steer(pos, _orderPos) * (sprint ? SprintSpeed : WalkSpeed);
                }

                case OrderKind.GoTo:
                case OrderKind.Truck:
                {
                    // The truck spot gets a looser radius, 2.5, than a GoTo point, 1.2. Arriving
                    // doesn't end either order; the bot waits and looks around until the deadline
                    // passes.
                    float near = _order == OrderKind.Truck ? 2.5f : 1.2f;
                    if (Flat(_orderPos - pos).magnitude < near && Mathf.Abs(_orderPos.y - pos.y) < 2f)
                    {
                        // The arrival flag makes the line play once, and only for GoTo; it also
                        // switches OrderDoing's wording.
                        if (!_orderArrived)
                        {
                            _orderArrived = true;
                            if (_order == OrderKind.GoTo) Say(Line("arrived"), 1);
                        }
                        LookAroundWhileWaiting(ref lookAt);
                        return Vector3.zero;
                    }
                    // GoTo and Truck sprint only beyond 15 units.
                    sprint = Flat(_orderPos - pos).magnitude > 15f;
                    return Steer(pos, _orderPos) * (sprint ? SprintSpeed : WalkSpeed);
                }

                case OrderKind.Hold:
                {
                    // Hold walks back only when shoved more than 1.5 units from its spot, so small
                    // drift is left alone.
                    if (Flat(_orderPos - pos).magnitude > 1.5f)
                        return Steer(pos, _orderPos) * WalkSpeed;
                    LookAroundWhileWaiting(ref lookAt);
                    return Vector3.zero;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// While the ordering person is visible, the bot looks at them about 1.4 units above their
        /// feet for the first 2 seconds of every 6 (Time.time % 6). Otherwise it looks at a point 5
        /// units out from its eye, at a random yaw within 120 degrees either side of its current
        /// yaw. That yaw is picked again every 1.5 to 3.5 seconds.
        /// </summary>
        private void LookAroundWhileWaiting(ref Vector3? lookAt)
        {
            if (_orderBy != null && SeesPerson(_orderBy) && (Time.time % 6f) < 2f)
                lookAt = _orderBy.transform.position + Vector3.up * 1.4f;
            else
            {
                if (Time.time >= _scanAt)
                {
                    _scanAt = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
                    _scanYaw = _bot.Yaw + UnityEngine.Random.Range(-120f, 120f);
                }
                lookAt = Eye() + Quaternion.Euler(0f, _scanYaw, 0f) * Vector3.forward * 5f;
            }
        }

        /// <summary>
        /// A status sentence for the current order, worded from the bot's side; "Nothing much"
        /// covers no order.
        /// </summary>
        private string OrderDoing()
        {
            switch (_order)
            {
                case OrderKind.Follow: return _orderBy != null ? "Following " + _orderBy.playerName + ", like I was told" : "Following you";
                case OrderKind.Come: return _orderBy != null ? "Coming to " + _orderBy.playerName : "Coming to you";
                case OrderKind.Hold: return "Waiting here, like you said";
                case OrderKind.GoTo: return _orderArrived ? "Waiting where you sent me" : "Going where you sent me";
                case OrderKind.Truck: return "Waiting at the truck";
            }
            return "Nothing much";
        }

        // ================================================================================
        // Chat input: a recognized question becomes an answer here.
        // ================================================================================
        public void Answer(BotChat.Ask ask, PlayerAvatar asker, string subject)
        {
            string reply = AnswerText(ask, asker, subject);
            // A null reply means the bot stays silent.
            if (reply != null) Say(reply, 3);
        }

        // Returns null when the bot would say nothing (chattiness gate).
        private string AnswerText(BotChat.Ask ask, PlayerAvatar asker, string subject = null)
        {
            PlayerAvatar me = _bot.Avatar;
            switch (ask)
            {
                case BotChat.Ask.WhereAreYou:
                {
                    if (me.isDisabled)
                    {
                        // A dead bot reports where its own head is, when it has one.
                        if (me.playerDeathHead != null && me.playerDeathHead.physGrabObject != null)
                            return "I'm dead. My head's " + Where(me.playerDeathHead.physGrabObject.centerPoint, true, asker) + ".";
                        return "I'm dead.";
                    }
                    // Within 4 units of the asker the bot just says it's right there.
                    if (asker != null && Vector3.Distance(asker.transform.position, _bot.Position) < 4f)
                        return Pick(new[] { "Right here.", "Right next to you." });
                    string mine = RoomName(_bot.Position);
                    string rel = asker != null ? Where(_bot.Position, true, asker) : null;
                    // The room name is added only when the relative phrase doesn't already contain
                    // it; with no asker the room name alone is used, or a vague reply when the
                    // room is unknown too.
                    if (rel != null && mine != null && !rel.Contains(mine)) return "im in " + mine + ", " + rel;
                    if (rel == null) return mine != null ? "im in " + mine : "somewhere in here";
                    return "im " + rel;
                }

                case BotChat.Ask.Doing: return DoingNow() + ".";

                case BotChat.Ask.Health:
                {
                    if (me.isDisabled) return "Dead. Not great.";
                    // The 35 cut-off compares raw health, not a share of max: 40 of 100 gives the
                    // "out of" line, 20 gives "Not good".
                    int h = me.playerHealth.health, max = me.playerHealth.maxHealth;
                    if (h >= max) return Pick(new[] { "Full health.", "Never better.", "All " + Words(h) + " health." });
                    if (h >= 35) return "I'm at " + Words(h) + " out of " + Words(max) + ".";
                    return "Not good, " + Words(h) + " health.";
                }

                case BotChat.Ask.Money:
                {
                    // In the shop, money questions get a shop-specific answer instead.
                    if (SemiFunc.RunIsShop() && ShopManager.instance != null) return ShopMoneyAnswer();
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    PhysGrabCart cart = NearestKnownCart();
                    if (cart != null) sb.Append(cart.haulCurrent > 0 ? "Cart's got " + Money(cart.haulCurrent) + ". " : "Cart's empty. ");
                    RoundDirector rd = RoundDirector.instance;
                    // The amount still needed is clamped at zero: goal 5000 with 6000 hauled
                    // reports 0 more. Without an active extraction the count of completed points
                    // is given instead.
                    if (rd != null && ActiveExtraction() != null && rd.extractionHaulGoal > 0)
                        sb.Append("Extraction needs " + Money(Mathf.Max(0, rd.extractionHaulGoal - rd.currentHaul)) + " more.");
                    else if (rd != null) sb.Append(Words(rd.extractionPointsCompleted) + " of " + Words(rd.extractionPoints) + " extractions done.");
                    // Trim drops the trailing space left by a cart sentence when nothing follows
                    // it.
                    return sb.ToString().Trim();
                }

                case BotChat.Ask.Monsters:
                {
                    List<string> bits = new List<string>();
                    // Harmless threats are left out unless they are aggressive, and at most the
                    // first three are named.
                    foreach (Threat th in KnownThreats())
                        if (th.Rule != ThreatRule.Harmless || th.Aggressive)
                            bits.Add(MonsterName(th.Kind) + " " + Where(th.Position, true, asker));
                    if (bits.Count == 0) return Pick(new[] { "Nothing right now.", "Haven't seen anything lately.", "All clear, as far as I know." });
                    return string.Join(". ", bits.GetRange(0, Mathf.Min(3, bits.Count))) + ".";
                }

                case BotChat.Ask.Loot:
                {
                    ValuableObject best = null; int count = 0;
                    // Counts remembered valuables that still exist and are neither in a cart nor
                    // inside an extraction point; the best one is the highest current value, and
                    // ties keep the first found.
                    foreach (ValuableObject v in Seen)
                    {
                        if (v == null || v.physGrabObject == null || v.physGrabObject.dead || InSomeCart(v.physGrabObject)) continue;
                        if (v.physGrabObject.roomVolumeCheck != null && v.physGrabObject.roomVolumeCheck.inExtractionPoint) continue;
                        count++;
                        if (best == null || v.dollarValueCurrent > best.dollarValueCurrent) best = v;
                    }
                    if (best == null) return Pick(new[] { "Haven't found anything left.", "Nothing I know of that isn't already in." });
                    Vector3 at; _thingPos.TryGetValue(best.physGrabObject, out at);
                    return "I know " + Words(count) + " things. Best is a " + ItemName(best.physGrabObject) + ", " + Money(best.dollarValueCurrent) + ", " + Where(at, true, asker) + ".";
                }

                case BotChat.Ask.WhereThing: return WhereIs(subject, asker);

                case BotChat.Ask.WhoAreYou:
                    // The history sentence is added only once the bot has more than one level on
                    // record.
                    return Hist("levels") <= 1
                        ? "I'm " + _bot.Name + ". People say I'm " + P.Describe() + "."
                        : "I'm " + _bot.Name + ". People say I'm " + P.Describe() + ". " + HistoryText() + ".";

                case BotChat.Ask.Stats: return HistoryText();

                case BotChat.Ask.Hello: return Line("hello", person: asker != null ? asker.playerName : null);
                case BotChat.Ask.Thanks: return Line("thanks");
                case BotChat.Ask.Insult: return Line("insult");
                case BotChat.Ask.Sorry: return Line("sorry");
                // A laugh gets a reply only when the bot's Chatty trait exceeds 0.4; otherwise
                // null keeps it quiet.
                case BotChat.Ask.Laugh: return P.Chatty > 0.4f ? Line("laugh") : null;
                case BotChat.Ask.Unknown: return Line("unknown");
            }
            return null;
        }

        // Answers "where is ..." from what the bot remembers: the cart, the truck, the
        // active extraction, monsters, loot, or a person by name. For a person it only
        // knows where they were when it last saw them.
        private string WhereIs(string subject, PlayerAvatar asker)
        {
            // The cart is reported at its remembered position, not its live one.
            if (subject == "cart")
            {
                PhysGrabCart c = NearestKnownCart();
                Vector3 p;
                if (c == null || !_thingPos.TryGetValue(c.physGrabObject, out p)) return "Haven't seen the cart.";
                return "Cart's " + Where(p, true, asker) + ".";
            }
            if (subject == "extraction" || subject == "truck")
            {
                Vector3? spot = null;
                if (subject == "truck")
                {
                    if (TruckSafetySpawnPoint.instance != null) spot = TruckSafetySpawnPoint.instance.transform.position;
                }
                else
                {
                    ExtractionPoint ep = ActiveExtraction();
                    if (ep == null) return "none's turned on right now";
                    spot = ExtractionSpot(ep);
                }
                if (spot == null) return "no idea";
                // When the bot doesn't remember the room containing the spot, CheckMap may start a
                // map check with a callback that asks WhereIs again and says the result casually.
                // If it does, the map-check line is said now; if not, the bot offers a hedged
                // guess.
                if (!Remembers(RoomAt(spot.Value)))
                {
                    // Doesn't remember that room: check the map, or give a guess.
                    PlayerAvatar who = asker;
                    string what = subject;
                    if (CheckMap("asked where the " + subject + " is", delegate { Say(Casual(WhereIs(what, who)), 3); }))
                        return Line("mapcheck");
                    return "not sure, i think its " + Where(spot.Value, true, asker);
                }
                return (subject == "truck" ? "truck's " : "extraction's ") + Where(spot.Value, true, asker);
            }
            if (subject == "monster") return AnswerText(BotChat.Ask.Monsters, asker, null);
            if (subject == "loot") return AnswerText(BotChat.Ask.Loot, asker, null);

            // Player names are compared in lower case with subject, so a mixed-case subject
            // matches no one.
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || p.playerName == null || p.playerName.ToLowerInvariant() != subject) continue;
                // A question about the bot itself is answered as "where are you".
                if (p == _bot.Avatar) return AnswerText(BotChat.Ask.WhereAreYou, asker, null);
                if (p.isDisabled)
                {
                    PhysGrabObject head = p.playerDeathHead != null ? p.playerDeathHead.physGrabObject : null;
                    Vector3 headPos;
                    return head != null && _thingPos.TryGetValue(head, out headPos)
                        ? p.playerName + " is dead. Head's " + Where(headPos, true, asker) + "."
                        : p.playerName + " is dead, I don't know where the head is.";
                }
                if (BotRegistry.IsBot(p))
                {
                    BotInfo bi = BotRegistry.Get(p);
                    // Another bot's live position is given only when it is within 25 units;
                    // farther away the bot says it hasn't seen them.
                    return bi != null && Vector3.Distance(bi.Position, _bot.Position) < 25f
                        ? p.playerName + " is " + Where(bi.Position, true, asker) + "."
                        : "Haven't seen " + p.playerName + " in a bit.";
                }
                // Human players are reported where the bot last remembered them, not where they
                // are now.
                Vector3? personPos = PersonPos(p);
                return personPos != null ? "Last I saw, " + p.playerName + " was " + Where(personPos.Value, true, asker) + "." : "No idea where " + p.playerName + " is.";
            }
            // Reached when subject matches no keyword and no player name.
            return "Not sure.";
        }

        // About to walk or be carried over the edge of a pit: steer along it, or back off.
        private void PitGuard(ref Vector3 desired)
        {
            // Adjusts desired so the bot doesn't go over a pit edge. Both where the bot wants to
            // go and where its momentum carries it are checked, because a shove can move it toward
            // a pit it isn't steering into.
            Vector3 pos = _bot.Position;
            Vector3 want = Flat(desired);
            Vector3 moving = _body != null && _body.Rb != null ? Flat(_body.Rb.velocity) : Flat(_bot.Velocity);
            if (_body != null && !_body.Grounded) return;       // already airborne: too late to steer
            bool wantsMove = want.magnitude >= 0.05f;
            bool actuallyMoving = moving.magnitude > 0.3f;
            // Standing still: nothing to guard.
            if (!wantsMove && moving.magnitude < 0.3f) { _pitBlockedSince = -1f; return; }
            if (BotPits.IsPit(pos)) return;                     // already in one: steering accomplishes nothing
            // A shove can carry the bot toward a pit while it wants to go elsewhere.
            bool momentumToward = actuallyMoving && PitAhead(pos, moving.normalized, moving.magnitude);
            // The probe for the wanted direction uses the larger of wanted and actual speed, so
            // the look-ahead grows when the bot is already moving fast.
            bool wantToward = wantsMove && PitAhead(pos, want.normalized, Mathf.Max(want.magnitude, moving.magnitude));
            if (!momentumToward && !wantToward) { _pitBlockedSince = -1f; return; }
            if (_pitBlockedSince < 0f) _pitBlockedSince = Time.time;

            // Logging is limited to once every 5 seconds while the bot keeps hitting edges.
            if (Time.time - _pitLogAt > 5f)
            {
                _pitLogAt = Time.time;
                Plugin.Log.LogInfo(_bot.Name + " stopped at the edge of a pit (" + _job + ", at " + pos.x.ToString("F1") + "," + pos.y.ToString("F1") + "," + pos.z.ToString("F1") + ": " + BotPits.LastWhy + ")");
            }
            // Speed is at least 0.5 so a bot carried by momentum with no wish to move still probes
            // and backs off. Example: zero desired speed backs off at 0.5 × 0.6 = 0.3.
            float speed = Mathf.Max(want.magnitude, 0.5f);
            if (wantToward && wantsMove)
            {
                // Go around it: try sides at growing angles, skipping any that also lead into
                // a pit or that follow the momentum carrying the bot toward the edge.
                Vector3 wantDir = want.normalized;
                // Angles alternate right and left and widen, so the smallest turn that avoids the
                // pit wins.
                float[] sides = { 35f, -35f, 65f, -65f, 95f, -95f };
                for (int i = 0; i < sides.Length; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, sides[i], 0f) * wantDir;
                    if (PitAhead(pos, d, speed)) continue;
                    // A side within about 45 degrees of the momentum (dot at least 0.7) would keep
                    // the bot sliding toward the edge, so it is skipped.
                    if (momentumToward && Vector3.Dot(d, moving.normalized) >= 0.7f) continue;
                    // A free side is taken at 70% of the speed, capped at WalkSpeed.
                    desired = d * Mathf.Min(speed, WalkSpeed) * 0.7f; return;
                }
            }
            // No free side: back off.
            Vector3 backDir = momentumToward ? -moving.normalized : -want.normalized;
            // Backing off reverses the momentum when momentum is what's heading into the pit,
            // otherwise the wanted direction, at 60% of the capped speed. The sidestep and the
            // path corners are cleared so the route is planned again away from the edge.
            desired = backDir * Mathf.Min(speed, WalkSpeed) * 0.6f;
            _sidestepUntil = 0f; _corners.Clear();
        }

        /// <summary>
        /// At speed 0 the far probe is 0.55, raised to the 0.7 minimum; at speed 5 it would be
        /// 1.65, capped at 1.6.
        /// </summary>
        private static bool PitAhead(Vector3 pos, Vector3 dir, float speed)
        {
            // Look further ahead the faster the bot goes.
            float ahead = Mathf.Clamp(0.55f + speed * 0.22f, 0.7f, 1.6f);
            // Two probes: a fixed short one at 0.45 catches an edge right at the feet, and the
            // second reaches further with speed. Example: speed 2 gives 0.55 + 0.44 = 0.99 ahead,
            // still clamped to the range from 0.7 to 1.6.
            return BotPits.IsPit(pos + dir * 0.45f) || BotPits.IsPit(pos + dir * ahead);
        }

        // How fast a valuable can hit something before it breaks, scaled down by its
        // fragility. Indestructible objects and non-valuables are treated as safe.
        private static float SafeBumpSpeed(PhysGrabObject o)
        {
            // 99 stands for a speed the code treats as too high to matter.
            PhysGrabObjectImpactDetector d = o != null ? o.impactDetector : null;
            if (d == null || d.isIndestructible || o.GetComponent<ValuableObject>() == null) return 99f;
            float f = d.fragility * d.fragilityMultiplier;
            // Only a combined fragility above 1 lowers the limit: 2.5 gives 37.5 / 2.5 = 15, while
            // 1 or less keeps 99.
            return f > 1f ? 37.5f / f : 99f;
        }
    }
}
