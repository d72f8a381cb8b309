/*
 * Runs a bot's cart work: finding where seen loot clusters, starting and ending cart pushes,
 * steering a held cart past walls and monsters, keeping clear of a cart a threat sits at,
 * escorting a cart a person holds, and backing through doors while carrying. StartPush writes the
 * shared push state (_job, _pushing, _cartGoal, _cartDest, _carry) and claims the cart. DriveCart
 * and PushAroundMonsters then turn that state into a movement vector each frame, and CartArrived
 * or DropJob ends it. Many timers use -1 to mean "not started" and are compared with Time.time
 * across frames. MeasureCart caches the cart box that CartFits and PathAhead read, so it runs
 * first in DriveCart.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots;

internal partial class BotBrain
{
    /// <summary>
    /// Returns false and changes nothing when the push is refused. On success it resets detour and
    /// route-wait state, so a block from an earlier push cannot carry over. It calls DropJob before
    /// writing the new job fields, then claims the cart and restarts path progress.
    /// </summary>
    private bool StartPush(PhysGrabCart cart, CartGoal goal, Vector3 dest, string what)
    {
        // A person within 3 m of the cart, or a cart that is not Available, stops the push before
        // any state is touched.
        if (!Available(cart.physGrabObject) || PersonNear(cart.transform.position, 3f))
        {
            return false;
        }
        // A goal equal to default(CartGoal) skips the SafeSpot test on dest; every other goal
        // needs a safe destination.
        if (ThreatNear(cart.transform.position, 7f) != null || (goal != default(CartGoal) && !SafeSpot(dest)))
        {
            return false;
        }
        _detour = null;
        _routeWaitSince = -1f;
        _routeLogged = false;
        DropJob();
        _cartForPerson = false;
        _job = Job.Cart;
        _pushing = cart;
        _cartGoal = goal;
        _cartDest = dest;
        _carry = Carry.Approach;
        _jobStarted = Time.time;
        // The cart's grab object is mapped to this brain in the shared Claims table.
        Claims[cart.physGrabObject] = this;
        _corners.Clear();
        ResetProgress();
        Plugin.Log.LogInfo(_bot.Name + " " + what);
        return true;
    }

    /// <summary>
    /// Logs the outcome, stamps the park time and lets go of the cart. When the cart was fetched
    /// for a person, it also stamps HumanTouchedAt 60 seconds into the future and gives up the
    /// shared _driver slot if this brain holds it.
    /// </summary>
    private void CartArrived(PhysGrabCart cart)
    {
        Plugin.Log.LogInfo(_cartGoal == CartGoal.OutOfExtraction
            ? _bot.Name + " got the cart back out"
            : _bot.Name + " parked the cart by the loot");
        _cartParkedAt = Time.time;
        ReleaseHeld();
        if (_cartForPerson)
        {
            _cartForPerson = false;
            HumanTouchedAt[cart] = Time.time + 60f;
            if (_driver == this)
            {
                _driver = null;
            }
            Plugin.Log.LogInfo(_bot.Name + " left the cart with the person who asked for it");
        }
        DropJob();
    }

    /// <summary>
    /// Picks a parking point near the densest seen loot. Each valuable weighs 1 + min(value/2000,
    /// 3), so a 3000 item weighs 2.5 and anything from 6000 up weighs 4. Each spot sums the weights
    /// of spots within 8 m and 2.5 m of height, itself included. The best sum must reach 2: a lone
    /// item qualifies only from 2000 up. The unweighted mean of that group is then snapped to the
    /// NavMesh within 4 m and must pass SafeSpot, otherwise null.
    /// </summary>
    private Vector3? LootZone()
    {
        if (ValuableDirector.instance == null)
        {
            return null;
        }
        var spots = new List<Vector3>();
        var weights = new List<float>();
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
        {
            if (valuable == null || !Seen.Contains(valuable) || valuable.physGrabObject == null || valuable.physGrabObject.dead)
            {
                continue;
            }
            PhysGrabObject item = valuable.physGrabObject;
            if (item.roomVolumeCheck != null && (item.roomVolumeCheck.inExtractionPoint || item.roomVolumeCheck.inTruck))
            {
                continue;
            }
            // Only blacklist entries ending more than 1000 seconds from now exclude an item;
            // shorter bans still count toward the zone.
            if (Blacklist.TryGetValue(item, out float until) && until > Time.time + 1000f)
            {
                continue;
            }
            // Items already in a cart, or with no recorded position in _thingPos, add nothing.
            if (!InSomeCart(item) && _thingPos.TryGetValue(item, out Vector3 pos))
            {
                spots.Add(pos);
                weights.Add(1f + Mathf.Min(valuable.dollarValueCurrent / 2000f, 3f));
            }
        }
        float bestWeight = 0f;
        Vector3 bestCenter = Vector3.zero;
        for (int i = 0; i < spots.Count; i++)
        {
            float weight = 0f;
            Vector3 sum = Vector3.zero;
            float count = 0f;
            for (int j = 0; j < spots.Count; j++)
            {
                if (Vector3.Distance(spots[i], spots[j]) <= 8f && Mathf.Abs(spots[i].y - spots[j].y) <= 2.5f)
                {
                    weight += weights[j];
                    sum += spots[j];
                    count++;
                }
            }
            // The strict comparison keeps the earlier spot on a tie.
            if (weight > bestWeight)
            {
                bestWeight = weight;
                // count is at least 1 here, because each spot is within range of itself.
                bestCenter = sum / count;
            }
        }
        if (bestWeight < 2f)
        {
            return null;
        }
        if (!NavMesh.SamplePosition(bestCenter, out NavMeshHit hit, 4f, -1) || !SafeSpot(hit.position))
        {
            return null;
        }
        return hit.position;
    }

    /// <summary>
    /// Returns true on the first seen, Available valuable outside any cart whose recorded position
    /// is strictly closer than range. Unlike LootZone, it applies no extraction or blacklist
    /// filter.
    /// </summary>
    private bool LootNear(Vector3 p, float range)
    {
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
        {
            if (valuable != null && Seen.Contains(valuable) && valuable.physGrabObject != null
                && Available(valuable.physGrabObject) && !InSomeCart(valuable.physGrabObject)
                && _thingPos.TryGetValue(valuable.physGrabObject, out Vector3 pos) && Vector3.Distance(pos, p) < range)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries offsets of dist from p. Direction 0 is world forward (+Z), so a reachable point on
    /// that side is always preferred over the others.
    /// </summary>
    private static Vector3 AwayFrom(Vector3 p, float dist)
    {
        for (int i = 0; i < 12; i++)
        {
            // Twelve directions, spaced by 30 degrees, are tried in order; the first
            // hit on the mesh within 3 m wins, and the input point comes back if none hits.
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
            if (NavMesh.SamplePosition(p + dir * dist, out NavMeshHit hit, 3f, -1))
            {
                return hit.position;
            }
        }
        return p;
    }

    /// <summary>
    /// Only threats that are not Harmless, or are aggressive, count. It returns the closest one
    /// strictly inside range, or null when there is none.
    /// </summary>
    private Threat ThreatNear(Vector3 p, float range)
    {
        Threat nearest = null;
        float best = range;
        foreach (Threat threat in KnownThreats())
        {
            if (threat.Rule != ThreatRule.Harmless || threat.Aggressive)
            {
                float dist = Vector3.Distance(threat.Position, p);
                if (dist < best)
                {
                    best = dist;
                    nearest = threat;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Prefers the loot zone when it lies more than 14 m from the threat and is safe. Otherwise it
    /// fans out from the threat toward the bot's side, 15 m out. The angle sequence is 0, -25, 25,
    /// -50, 50 and so on, up to -125 degrees at i = 9. The first safe NavMesh hit within 3 m wins.
    /// </summary>
    private Vector3? SaferCartSpot(Vector3 threat)
    {
        Vector3? zone = LootZone();
        if (zone.HasValue && Vector3.Distance(zone.Value, threat) > 14f && SafeSpot(zone.Value))
        {
            return zone;
        }
        Vector3 away = Flat(_bot.Position - threat);
        // If the bot stands on the threat's spot there is no direction to flee along, so world
        // forward is used.
        if (away.sqrMagnitude < 0.01f)
        {
            away = Vector3.forward;
        }
        away.Normalize();
        for (int i = 0; i < 10; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, (i % 2 == 0 ? 1 : -1) * 25f * ((i + 1) / 2), 0f) * away;
            if (NavMesh.SamplePosition(threat + dir * 15f, out NavMeshHit hit, 3f, -1) && SafeSpot(hit.position))
            {
                return hit.position;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true while the bot should stay in the Guard job. A threat within 7 m of the cart
    /// records its time and place. A new flee spot is picked on the first sighting, or when the
    /// threat comes within 8 m of the current spot. Guarding lasts 3 seconds past the last
    /// sighting. Then the cart is pushed to a safer spot if one lies more than 6 m away, and the
    /// result of StartPush is returned.
    /// </summary>
    private bool GuardCart(PhysGrabCart cart)
    {
        Vector3 cartPos = cart.transform.position;
        Threat threat = ThreatNear(cartPos, 7f);
        if (threat != null)
        {
            _cartThreatAt = Time.time;
            _cartThreatPos = threat.Position;
            if (!_guarding)
            {
                Plugin.Log.LogInfo(_bot.Name + " is keeping clear of the cart, " + threat.Kind + " is at it");
                _guarding = true;
                _guardSpot = null;
            }
            if (!_guardSpot.HasValue || Vector3.Distance(_guardSpot.Value, threat.Position) < 8f)
            {
                _guardSpot = FleeSpot(threat.Position, null);
            }
            _job = Job.Guard;
            return true;
        }
        if (!_guarding)
        {
            return false;
        }
        if (Time.time - _cartThreatAt < 3f)
        {
            _job = Job.Guard;
            return true;
        }
        _guarding = false;
        _guardSpot = null;
        Vector3? safer = SaferCartSpot(_cartThreatPos);
        if (safer.HasValue && Flat(safer.Value - cartPos).magnitude > 6f)
        {
            return StartPush(cart, CartGoal.LootZone, safer.Value, "is moving the cart somewhere safer");
        }
        return false;
    }

    /// <summary>
    /// Always aims the look at the nearest known cart, half a metre up. Movement is zero when there
    /// is no guard spot or the bot is within 1 m of it.
    /// </summary>
    private Vector3 DoGuard(out Vector3? lookAt)
    {
        lookAt = null;
        PhysGrabCart cart = NearestKnownCart();
        if (cart != null)
        {
            lookAt = cart.transform.position + Vector3.up * 0.5f;
        }
        if (!_guardSpot.HasValue || Flat(_guardSpot.Value - _bot.Position).magnitude < 1f)
        {
            return Vector3.zero;
        }
        return Steer(_bot.Position, _guardSpot.Value) * WalkSpeed;
    }

    /// <summary>
    /// A threat within 6 m of the cart itself takes priority over any threat along the path.
    /// </summary>
    private Threat RouteThreat(Vector3 pos, Vector3 cartPos)
    {
        Threat atCart = ThreatNear(cartPos, 6f);
        if (atCart != null)
        {
            return atCart;
        }
        Vector3 from = pos;
        float walked = 0f;
        // Only path corners ahead of the current one are checked, stopping once 15 metres
        // of route have been walked.
        for (int i = _corner; i < _corners.Count && walked < 15f; i++)
        {
            Vector3 to = _corners[i];
            foreach (Threat threat in KnownThreats())
            {
                if ((threat.Rule != ThreatRule.Harmless || threat.Aggressive) && DistanceToSegment(threat.Position, from, to) < 5f)
                {
                    return threat;
                }
            }
            walked += Vector3.Distance(from, to);
            from = to;
        }
        return null;
    }

    /// <summary>
    /// Projects p onto segment ab, clamps the fraction to 0..1 and measures to that point; a
    /// near-zero-length segment measures to a. For example, a=(0,0,0), b=(10,0,0) and p=(12,0,3)
    /// give t=1.2, clamped to 1, so the distance is sqrt(4+9), about 3.61.
    /// </summary>
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 segment = b - a;
        float lengthSq = segment.sqrMagnitude;
        float t = lengthSq < 1e-06f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, segment) / lengthSq);
        return Vector3.Distance(p, a + segment * t);
    }

    /// <summary>
    /// Samples 12 points 9 m from the threat, snapped within 2.5 m. Points that end up closer than
    /// 7 m to the threat, or fail SafeSpot, are dropped. Of the rest it picks the one with the
    /// shortest pos-to-point-to-dest total, or returns null if none survive.
    /// </summary>
    private Vector3? DetourAround(Vector3 threat, Vector3 pos, Vector3 dest)
    {
        Vector3? best = null;
        float bestCost = float.MaxValue;
        for (int i = 0; i < 12; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
            if (NavMesh.SamplePosition(threat + dir * 9f, out NavMeshHit hit, 2.5f, -1)
                && Vector3.Distance(hit.position, threat) >= 7f && SafeSpot(hit.position))
            {
                float cost = Vector3.Distance(pos, hit.position) + Vector3.Distance(hit.position, dest);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = hit.position;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// A null return means the route is clear and the caller drives normally; any vector replaces
    /// normal driving. An active detour is followed until the bot is within 2 m of it. Then it is
    /// cleared and the route is checked again in the same frame.
    /// </summary>
    private Vector3? PushAroundMonsters(Vector3 pos, PhysGrabCart cart, Vector3 dest, ref Vector3? lookAt)
    {
        if (_detour.HasValue)
        {
            if (Flat(_detour.Value - pos).magnitude < 2f)
            {
                _detour = null;
            }
            else
            {
                return Steer(pos, _detour.Value) * CarrySpeed;
            }
        }
        Threat threat = RouteThreat(pos, cart.transform.position);
        if (threat == null)
        {
            _routeWaitSince = -1f;
            _routeLogged = false;
            return null;
        }
        // The wait clock starts at the first blocked frame and is reset only when the route is
        // clear. Time spent on detours therefore counts toward the 15 second limit below.
        if (_routeWaitSince < 0f)
        {
            _routeWaitSince = Time.time;
        }
        // With no active detour, a new one is searched for every blocked frame, so a waiting bot
        // moves off as soon as a detour point appears.
        _detour = DetourAround(threat.Position, pos, dest);
        // The log line is written once per blocked spell and re-armed when the route clears.
        if (!_routeLogged)
        {
            _routeLogged = true;
            Plugin.Log.LogInfo(_bot.Name + " is " + (_detour.HasValue ? "taking the cart around" : "waiting with the cart for") + " " + threat.Kind);
        }
        if (_detour.HasValue)
        {
            return Steer(pos, _detour.Value) * CarrySpeed;
        }
        lookAt = cart.transform.position;
        // With no detour the bot holds the cart still, and after 15 seconds of being
        // blocked it lets go and abandons the push.
        if (Time.time - _routeWaitSince > 15f)
        {
            Plugin.Log.LogInfo(_bot.Name + " gave up pushing the cart past " + threat.Kind);
            ReleaseHeld();
            DropJob();
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Acts only while pushing a cart with something held. It uses the cart's own rigidbody and
    /// falls back to the grab object's, and skips kinematic bodies. VelocityChange adds 4 m/s
    /// horizontally away from the threat plus 0.5 m/s up, whatever the cart's mass.
    /// </summary>
    private void ShoveCartAway(Vector3 threat)
    {
        if (_job != Job.Cart || _pushing == null || _bot.HeldView == 0)
        {
            return;
        }
        Rigidbody rb = _pushing.rb != null ? _pushing.rb : _pushing.physGrabObject.rb;
        if (rb == null || rb.isKinematic)
        {
            return;
        }
        Vector3 away = Flat(_pushing.transform.position - threat);
        // When the threat stands on the cart's spot, the push goes away from the bot instead.
        if (away.sqrMagnitude < 0.01f)
        {
            away = Flat(_pushing.transform.position - _bot.Position);
        }
        away.Normalize();
        rb.AddForce(away * 4f + Vector3.up * 0.5f, ForceMode.VelocityChange);
        Plugin.Log.LogInfo(_bot.Name + " shoved the cart clear before running");
    }

    /// <summary>
    /// Only one brain escorts at a time, through the shared _escort slot. A holder whose avatar is
    /// gone or disabled, or who is neither escorting nor hauling for the escort, is treated as
    /// stale and cleared. The first person-held cart in Carts whose recorded position is within 25
    /// m is taken.
    /// </summary>
    private bool TryStartEscort()
    {
        if (!Plugin.BotsUseCarts.Value || !SemiFunc.RunIsLevel())
        {
            return false;
        }
        if (_escort != null && _escort != this)
        {
            bool escortActive = _escort._bot.Avatar != null && !_escort._bot.Avatar.isDisabled
                && (_escort._job == Job.Escort || _escort._escortHaul);
            if (escortActive)
            {
                return false;
            }
            _escort = null;
        }
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart != null && PersonHolds(cart) && _thingPos.TryGetValue(cart.physGrabObject, out Vector3 cartPos)
                && Vector3.Distance(cartPos, _bot.Position) <= 25f)
            {
                // Calling this again while already escorting does not repeat the log line.
                if (_job != Job.Escort)
                {
                    Plugin.Log.LogInfo(_bot.Name + " is going along with the cart");
                }
                DropJob();
                _escort = this;
                _escortCart = cart;
                _job = Job.Escort;
                _jobStarted = Time.time;
                _escortLostAt = -1f;
                _cartStillSince = -1f;
                _corners.Clear();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Allows an 8 second grace after the person lets go. The clock starts on the first frame with
    /// no holder and resets whenever the cart is held again.
    /// </summary>
    private bool EscortStillNeeded()
    {
        if (_escortCart == null)
        {
            return false;
        }
        if (PersonHolds(_escortCart))
        {
            _escortLostAt = -1f;
            return true;
        }
        if (_escortLostAt < 0f)
        {
            _escortLostAt = Time.time;
        }
        return Time.time - _escortLostAt < 8f;
    }

    /// <summary>
    /// Refreshes the cart's recorded position each frame. A cart counts as still below 0.3 m/s.
    /// </summary>
    private Vector3 DoEscort(out bool sprint, out Vector3? lookAt)
    {
        sprint = false;
        lookAt = null;
        PhysGrabCart cart = _escortCart;
        if (!EscortStillNeeded())
        {
            _escortCart = null;
            DropJob();
            return Vector3.zero;
        }
        Vector3 cartPos = cart.transform.position;
        _thingPos[cart.physGrabObject] = cartPos;
        float cartSpeed = cart.rb != null ? Flat(cart.rb.velocity).magnitude : 0f;
        if (cartSpeed < 0.3f)
        {
            if (_cartStillSince < 0f)
            {
                _cartStillSince = Time.time;
            }
        }
        else
        {
            _cartStillSince = -1f;
        }
        // After the cart has stood still for 1.5 seconds and the bot's hands are empty, the
        // bot loads loot within 9 m instead of just standing by.
        if (_cartStillSince > 0f && Time.time - _cartStillSince > 1.5f && _bot.HeldView == 0)
        {
            PhysGrabObject loot = NearbyLootFor(cartPos, 9f);
            if (loot != null)
            {
                // The escort hands over to a Haul job aimed at this cart. _escortHaul keeps
                // TryStartEscort treating this brain as the active escort while it hauls.
                StartCarry(Job.Haul, loot, cart);
                _escortHaul = true;
                Plugin.Log.LogInfo(_bot.Name + " is putting " + loot.name + " in the cart");
                return Vector3.zero;
            }
        }
        // The bot keeps 2.8 m from the cart on whichever side it already stands. If it is on top
        // of the cart, it uses the cart's right side.
        Vector3 side = Flat(_bot.Position - cartPos);
        if (side.sqrMagnitude < 0.01f)
        {
            side = cart.transform.right;
        }
        Vector3 spot = cartPos + side.normalized * 2.8f;
        lookAt = cartPos + Vector3.up * 0.5f;
        float dist = Flat(spot - _bot.Position).magnitude;
        // The bot stops within 0.8 m of its spot and sprints when more than 8 m away.
        if (dist < 0.8f)
        {
            return Vector3.zero;
        }
        sprint = dist > 8f;
        return Steer(_bot.Position, spot) * (sprint ? SprintSpeed : WalkSpeed);
    }

    /// <summary>
    /// Returns the nearest eligible valuable strictly within range, or null. Eligible means seen,
    /// Available, on a non-kinematic body, not over HeavyLimit, not in a cart, not in extraction or
    /// the truck, and with a recorded position.
    /// </summary>
    private PhysGrabObject NearbyLootFor(Vector3 p, float range)
    {
        PhysGrabObject nearest = null;
        float best = float.MaxValue;
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
        {
            if (valuable == null || !Seen.Contains(valuable) || valuable.physGrabObject == null)
            {
                continue;
            }
            PhysGrabObject item = valuable.physGrabObject;
            if (!Available(item) || item.rb == null || item.rb.isKinematic || IsHeavy(item, HeavyLimit) || InSomeCart(item))
            {
                continue;
            }
            if (item.roomVolumeCheck != null && (item.roomVolumeCheck.inExtractionPoint || item.roomVolumeCheck.inTruck))
            {
                continue;
            }
            if (_thingPos.TryGetValue(item, out Vector3 pos))
            {
                float dist = Vector3.Distance(pos, p);
                if (dist < range && dist < best)
                {
                    best = dist;
                    nearest = item;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Measures only once per cart. The eight corners of each solid, enabled collider's world box
    /// are taken into the cart's local space and merged. For a rotated cart this gives a box that
    /// is larger than the true shape.
    /// </summary>
    private void MeasureCart(PhysGrabCart cart)
    {
        if (_cartMeasured == cart)
        {
            return;
        }
        _cartMeasured = cart;
        bool any = false;
        Bounds local = default(Bounds);
        foreach (Collider collider in cart.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled)
            {
                continue;
            }
            Bounds world = collider.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose min or max for x, y and z. Corner 5 (binary
                // 101) is max.x, min.y, max.z.
                Vector3 point = new Vector3(
                    (corner & 1) == 0 ? world.min.x : world.max.x,
                    (corner & 2) == 0 ? world.min.y : world.max.y,
                    (corner & 4) == 0 ? world.min.z : world.max.z);
                Vector3 localPoint = cart.transform.InverseTransformPoint(point);
                if (!any)
                {
                    local = new Bounds(localPoint, Vector3.zero);
                    any = true;
                }
                else
                {
                    local.Encapsulate(localPoint);
                }
            }
        }
        // With no usable collider, a 1 by 1 by 1.4 box centred half a metre up is used.
        if (!any)
        {
            local = new Bounds(Vector3.up * 0.5f, new Vector3(1f, 1f, 1.4f));
        }
        // Half extents are shrunk to 90 percent so the sweeps in CartFits tolerate slight contact.
        _cartHalf = local.extents * 0.9f;
        _cartCenterLocal = local.center;
    }

    /// <summary>
    /// Sweeps the cart's box dist metres along dir in the cart's rotation. The box is raised 0.12 m
    /// and lowered 0.15 m in height, with at least 0.05 m left, so the floor is not hit.
    /// </summary>
    private bool CartFits(PhysGrabCart cart, Vector3 dir, float dist)
    {
        Vector3 center = cart.transform.TransformPoint(_cartCenterLocal) + Vector3.up * 0.12f;
        Vector3 half = new Vector3(_cartHalf.x, Mathf.Max(0.05f, _cartHalf.y - 0.15f), _cartHalf.z);
        int count = Physics.BoxCastNonAlloc(center, half, dir, Hits, cart.transform.rotation, dist, CartWallMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider collider = Hits[i].collider;
            // Hits at distance 0, meaning overlaps at the sweep's start, are ignored, along with
            // Ignored colliders and the cart's own parts. Any other hit blocks.
            if (collider != null && Hits[i].distance > 0f && !Ignored(collider) && !collider.transform.IsChildOf(cart.transform))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks dist metres of horizontal leg length along the path from the current corner and
    /// interpolates inside the leg that reaches it. With no corners the result is dest.
    /// </summary>
    private Vector3 PathAhead(Vector3 pos, Vector3 dest, float dist)
    {
        Vector3 from = pos;
        Vector3 ahead = dest;
        float left = dist;
        for (int i = _corner; i < _corners.Count; i++)
        {
            Vector3 corner = _corners[i];
            float leg = Flat(corner - from).magnitude;
            if (leg >= left)
            {
                ahead = from + (corner - from) * (left / Mathf.Max(leg, 0.001f));
                left = 0f;
                break;
            }
            left -= leg;
            from = corner;
        }
        // The path ran out before dist metres, so the last corner is used.
        if (left > 0f && _corners.Count > 0)
        {
            ahead = _corners[_corners.Count - 1];
        }
        // The point is pushed off the nearest NavMesh edge to a clearance of max(0.6, half width +
        // 0.25). A half width of 0.45 gives 0.7, so an edge 0.3 m away moves the point 0.4 m
        // inward.
        float clearance = Mathf.Max(0.6f, _cartHalf.x + 0.25f);
        if (NavMesh.FindClosestEdge(ahead, out NavMeshHit edge, -1) && edge.distance < clearance)
        {
            Vector3 push = Flat(ahead - edge.position);
            // Within 5 cm of the edge (0.0025 is 0.05 squared) the away direction is unreliable,
            // so the edge normal is used.
            push = push.sqrMagnitude > 0.0025f ? push.normalized : Flat(edge.normal).normalized;
            ahead += push * (clearance - edge.distance);
        }
        return ahead;
    }

    /// <summary>
    /// Trusts the grab for 1.2 seconds after grabbing. After that the cart must be in handle mode
    /// with this grabber first in the list. If not for over 0.8 seconds, the bot lets go and
    /// returns to Approach, and the method returns false. A grabber yaw more than 25 degrees off
    /// the bot's yaw for over 0.5 seconds is forced to the bot's yaw every frame after that.
    /// </summary>
    private bool CartHeldRight(PhysGrabCart cart)
    {
        PhysGrabber grabber = _bot.Avatar.physGrabber;
        if (grabber == null || Time.time - _grabbedAt < 1.2f)
        {
            return true;
        }
        PhysGrabObjectGrabArea area = cart.physGrabObjectGrabArea;
        bool onHandle = cart.cartActive && area != null && area.listOfAllGrabbers.Count > 0 && area.listOfAllGrabbers[0] == grabber;
        if (!onHandle)
        {
            // The first bad frame only starts the clock.
            if (_cartModeBadSince < 0f)
            {
                _cartModeBadSince = Time.time;
            }
            else if (Time.time - _cartModeBadSince > 0.8f)
            {
                _cartModeBadSince = -1f;
                bool holdsHandle = area != null && area.listOfAllGrabbers.Contains(grabber);
                Plugin.Log.LogInfo(string.Format("{0} is dragging the cart instead of pushing it (handle mode {1}, on handle {2}): grabbing the handle again", _bot.Name, cart.cartActive, holdsHandle));
                ReleaseHeld();
                _carry = Carry.Approach;
                _jobStarted = Time.time;
                return false;
            }
        }
        else
        {
            _cartModeBadSince = -1f;
        }
        if (Mathf.Abs(Mathf.DeltaAngle(grabber.transform.eulerAngles.y, _bot.Yaw)) > 25f)
        {
            if (_cartAimBadSince < 0f)
            {
                _cartAimBadSince = Time.time;
            }
            else if (Time.time - _cartAimBadSince > 0.5f)
            {
                if (!_cartAimLogged)
                {
                    _cartAimLogged = true;
                    Plugin.Log.LogInfo(string.Format("{0}'s grabber faces {1:0} but the bot faces {2:0} ({3} under {4}): turning it",
                        _bot.Name, grabber.transform.eulerAngles.y, _bot.Yaw, grabber.transform.name,
                        grabber.transform.parent != null ? grabber.transform.parent.name : "-"));
                }
                grabber.transform.rotation = Quaternion.Euler(0f, _bot.Yaw, 0f);
            }
        }
        else
        {
            _cartAimBadSince = -1f;
        }
        return true;
    }

    /// <summary>
    /// Returns motion along the bot's current facing. Turning comes only from lookAt, aimed 4 m out
    /// along the chosen heading. During a back-up it reverses at 1.1 while looking off to the side
    /// chosen when the back-up began.
    /// </summary>
    private Vector3 DriveCart(PhysGrabCart cart, Vector3 dest, ref Vector3? lookAt)
    {
        if (!CartHeldRight(cart))
        {
            return Vector3.zero;
        }
        Vector3 pos = _bot.Position;
        MeasureCart(cart);
        Vector3 facing = Flat(Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward).normalized;
        Vector3 eye = Eye();
        if (Time.time < _cartBackUntil)
        {
            lookAt = eye + (facing + _cartBackTurn * 0.35f).normalized * 4f;
            return -facing * 1.1f;
        }
        Vector3 steer = Steer(pos, dest);
        Vector3 want = Flat(PathAhead(pos, dest, 2.2f) - pos);
        // If the point 2.2 m ahead is within 0.2 m of the bot, the plain steering direction is
        // used instead.
        if (want.sqrMagnitude < 0.04f)
        {
            want = steer;
        }
        if (want.sqrMagnitude < 0.0001f)
        {
            return Vector3.zero;
        }
        want.Normalize();
        Vector3 heading = want;
        bool fits = false;
        // Headings are tried closest-first, alternating sides: 0, 15, -15, 30, -30, 50, -50. The
        // first one where the cart clears 0.7 m wins.
        foreach (float angle in new[] { 0f, 15f, -15f, 30f, -30f, 50f, -50f })
        {
            Vector3 tried = Quaternion.Euler(0f, angle, 0f) * want;
            if (CartFits(cart, tried, 0.7f))
            {
                heading = tried;
                fits = true;
                break;
            }
        }
        lookAt = eye + heading * 4f;
        float turn = Vector3.Angle(facing, heading);
        // A Careful of 0 keeps full CarrySpeed and a Careful of 1 drops it to 65 percent.
        float speed = CarrySpeed * Mathf.Lerp(1f, 0.65f, P.Careful);
        Vector3 move;
        // With no clear heading or a turn over 35 degrees the bot only turns in place; past
        // 15 degrees it creeps at 45 percent.
        if (!fits || turn > 35f)
        {
            move = Vector3.zero;
        }
        else
        {
            move = facing * speed * (turn > 15f ? 0.45f : 1f);
        }
        // With no rigidbody the cart speed is taken as 1, so the stuck test never fires.
        float cartSpeed = cart.physGrabObject.rb != null ? Flat(cart.physGrabObject.rb.velocity).magnitude : 1f;
        // Stuck means trying to move or finding no clear heading while the cart moves under 0.15
        // m/s, more than 2 seconds after the grab. After 1.2 seconds of that, the bot backs up for
        // 1.1 seconds, turning toward whichever side clears 0.5 m, and the path and progress are
        // reset.
        if ((move.sqrMagnitude > 0.1f || !fits) && cartSpeed < 0.15f && Time.time - _grabbedAt > 2f)
        {
            if (_cartBlockedSince < 0f)
            {
                _cartBlockedSince = Time.time;
            }
            else if (Time.time - _cartBlockedSince > 1.2f)
            {
                _cartBlockedSince = -1f;
                _cartBackUntil = Time.time + 1.1f;
                Vector3 sideways = Vector3.Cross(Vector3.up, facing);
                _cartBackTurn = CartFits(cart, sideways, 0.5f) ? sideways : -sideways;
                _corners.Clear();
                ResetProgress();
                Plugin.Log.LogInfo(_bot.Name + " is backing the cart up, it's caught on something");
            }
        }
        else
        {
            _cartBlockedSince = -1f;
        }
        return move;
    }

    private bool OpeningDoor => _door != null;

    /// <summary>
    /// A claim counts only if another live brain still has this same hinge as its current door;
    /// stale entries in DoorClaims are ignored.
    /// </summary>
    private bool DoorTakenByOther(PhysGrabHinge hinge)
    {
        return DoorClaims.TryGetValue(hinge, out BotBrain other) && other != null && other != this
            && other._door != null && other._door.Hinge == hinge && other.Alive;
    }

    /// <summary>
    /// Keeps a bot that holds something passing a door back first. It ends when the hinge is gone,
    /// broken or dead, the hands are empty, _backUntil has passed, or walk drops under 0.5 m/s. It
    /// also ends when the door is no longer ahead for over 0.8 seconds.
    /// </summary>
    private bool BackThroughDoor(Vector3 walk, ref Vector3 desired, ref Vector3? lookAt)
    {
        PhysGrabHinge hinge = _backDoor;
        Vector3 flatWalk = Flat(walk);
        if (hinge == null || hinge.physGrabObject == null || hinge.broken || hinge.dead || _bot.HeldView == 0
            || Time.time > _backUntil || flatWalk.sqrMagnitude < 0.25f)
        {
            _backDoor = null;
            return false;
        }
        if (DoorAhead(walk) != hinge)
        {
            if (_backClearSince < 0f)
            {
                _backClearSince = Time.time;
            }
            else if (Time.time - _backClearSince > 0.8f)
            {
                _backDoor = null;
                return false;
            }
        }
        else
        {
            _backClearSince = -1f;
        }
        Vector3 dir = flatWalk.normalized;
        Vector3 eye = Eye();
        lookAt = eye - dir * 4f;
        // Until the bot faces more than 120 degrees away from the walk direction (dot below -0.5),
        // it only turns in place.
        if (Vector3.Dot(Flat(Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward), dir) > -0.5f)
        {
            desired = Vector3.zero;
            return true;
        }
        // Speed follows walk, up to a fixed cap.
        desired = dir * Mathf.Min(flatWalk.magnitude, 1.9200001f);
        Collider collider = hinge.GetComponentInChildren<Collider>();
        // The bot shoulders the door at most every 0.2 seconds, and only while its body point 0.9
        // m up is within 0.9 m of the hinge's collider.
        if (collider != null && Time.time >= _backPushAt)
        {
            Vector3 body = _bot.Position + Vector3.up * 0.9f;
            if ((collider.ClosestPoint(body) - body).magnitude < 0.9f)
            {
                _backPushAt = Time.time + 0.2f;
                Shoulder(hinge, walk, 1.2f);
            }
        }
        return true;
    }
}
