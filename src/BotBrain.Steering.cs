/*
 * Steers a bot through the level, decides when it jumps, and guides any object it carries to a
 * spot where the object can be dropped. Steer calls Repath, which fills the shared path state
 * (_corners, _corner, _pathFailed, _pathPartial, _pathGoal). Steer, NoWayThere and StraightOk read
 * that state, and ClearWalk and AvoidObjects refine each step. UpdatePuller runs each frame while
 * something is held. It picks a goal from HoldPoint, CartDropGoal or DropPoint and tests moves
 * with ItemPathClear rigidbody sweeps, with PushesInto handling hits that start in contact. It
 * then writes _bot.Puller. FleeSpot, PickLeader and ViewSpot score sampled NavMesh spots or player
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots;

internal partial class BotBrain
{
    /// <summary>
    /// Jumps only when the bot is grounded, standing and empty-handed and its flat desired velocity
    /// is at least 1. Three checks must also pass: a steep face sits ahead at knee height, nothing
    /// is ahead at head height, and a top surface lies just past the face. Example: a ledge top 0.8
    /// m above the feet gives rise 0.8 and a jump; a 0.3 m step gives no jump.
    /// </summary>
    private bool ShouldJump(Vector3 desired)
    {
        if (_body == null || !_body.Grounded || _posture != Stand || _bot.HeldView != 0)
        {
            return false;
        }
        Vector3 dir = Flat(desired);
        if (dir.magnitude < 1f)
        {
            return false;
        }
        dir.Normalize();
        Vector3 position = _bot.Position;
        float reach = 0.75f;
        int mask = MoveMask | LayerMask.GetMask("PlayerOnlyCollision");
        RaycastHit faceHit;
        // The low ray at 0.55 m must hit a non-ignored surface within 0.75 m whose normal.y is
        // under 0.5, so the surface is steep rather than a ramp. A hit by the 1.3 m ray within
        // 1.15 m means the obstacle is too tall to jump.
        if (!(!Physics.Raycast(position + Vector3.up * 0.55f, dir, out faceHit, reach, mask, QueryTriggerInteraction.Ignore) || Ignored(faceHit.collider) ? false : (faceHit.normal.y < 0.5f)) || Physics.Raycast(position + Vector3.up * 1.3f, dir, reach + 0.4f, mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        RaycastHit ledgeHit;
        // The ray starts 1.05 m ahead and 1.3 m up and is 1.3 m long, so it reaches down to foot
        // level. The bot does not jump if the ray misses, or if the face or the landing belongs to
        // a grabbable object.
        if (!Physics.Raycast(position + dir * (reach + 0.3f) + Vector3.up * 1.3f, Vector3.down, out ledgeHit, 1.3f, mask, QueryTriggerInteraction.Ignore) || (ledgeHit.collider.GetComponentInParent<PhysGrabObject>() != null || faceHit.collider.GetComponentInParent<PhysGrabObject>() != null))
        {
            return false;
        }
        float rise = ledgeHit.point.y - position.y;
        return rise > 0.35f && rise < 1.1f;
    }
    /// <summary>
    /// The base point is 1 m ahead along the bot's yaw and 0.95 m up, plus 0.6 m while _liftUntil
    /// has not passed. For a held object outside the cart job, the point is raised so the object's
    /// bottom clears the floor below it.
    /// </summary>
    private Vector3 HoldPoint(bool withLift = true)
    {
        Quaternion rotation = Quaternion.Euler(0f, _bot.Yaw, 0f);
        float lift = ((withLift && Time.time < _liftUntil) ? 0.6f : 0f);
        Vector3 point = _bot.Position + Vector3.up * (0.95f + lift) + rotation * Vector3.forward * 1f;
        PhysGrabObject held = BotGrab.Held(_bot);
        if (held != null && _job != Job.Cart)
        {
            // The half-height is cached per held object and recomputed only when the object
            // changes. It is the largest vertical extent among solid colliders, at least 0.15 and
            // at most 1.
            if (_holdSizeOf != held)
            {
                _holdSizeOf = held;
                _holdHalfH = 0.15f;
                foreach (Collider collider in held.GetComponentsInChildren<Collider>())
                {
                    if (collider != null && !collider.isTrigger)
                    {
                        _holdHalfH = Mathf.Max(_holdHalfH, collider.bounds.extents.y);
                    }
                }
                _holdHalfH = Mathf.Min(_holdHalfH, 1f);
            }
            RaycastHit floorHit;
            // The ray starts 1.9 m above the bot's feet and reaches 1.2 m below them, and hits on
            // grabbable objects are ignored. Example: a floor 0.4 m above the feet with
            // half-height 0.5 gives 0.4 + 0.5 + 0.3 = 1.2, which is above 0.95, so the point
            // rises. The point never goes higher than 1.9 m above the feet.
            if (Physics.Raycast(new Vector3(point.x, _bot.Position.y + 1.5f + 0.4f, point.z), Vector3.down, out floorHit, 3.1f, GroundMask, QueryTriggerInteraction.Ignore) && floorHit.collider.GetComponentInParent<PhysGrabObject>() == null)
            {
                point.y = Mathf.Max(point.y, Mathf.Min(floorHit.point.y + _holdHalfH + 0.3f, _bot.Position.y + 1.5f + 0.4f));
            }
        }
        return point;
    }
    /// <summary>
    /// Moves the item over the cart and then down into it. topY is the top of the inCart volume,
    /// taken as half its absolute vertical lossy scale above its centre, plus the item's
    /// half-height and a 0.3 m margin. The goal is for the item's centre, and grabOffset turns it
    /// into a target for the grab point.
    /// </summary>
    private Vector3 CartDropGoal(PhysGrabObject held, Vector3 grabPoint)
    {
        Transform inCart = _cart.inCart;
        Vector3 cartPos = inCart.position;
        float halfHeight = 0.15f;
        foreach (Collider collider in held.GetComponentsInChildren<Collider>())
        {
            if (collider != null && !collider.isTrigger)
            {
                halfHeight = Mathf.Max(halfHeight, collider.bounds.extents.y);
            }
        }
        Vector3 grabOffset = grabPoint - held.centerPoint;
        float topY = inCart.position.y + Mathf.Abs(inCart.lossyScale.y) * 0.5f + halfHeight + 0.3f;
        Vector3 itemCenter = held.centerPoint;
        Vector3 goal;
        // More than 0.3 m away in flat distance and below topY - 0.1, the item first rises
        // straight up where it is. At or above that height it moves across at topY. Within 0.3 m
        // it is lowered to the cart bottom plus half-height plus 0.15.
        if (Flat(itemCenter - cartPos).magnitude > 0.3f)
        {
            goal = ((!(itemCenter.y < topY - 0.1f)) ? new Vector3(cartPos.x, topY, cartPos.z) : new Vector3(itemCenter.x, topY, itemCenter.z));
        }
        else
        {
            float bottomY = inCart.position.y - Mathf.Abs(inCart.lossyScale.y) * 0.5f;
            goal = new Vector3(cartPos.x, bottomY + halfHeight + 0.15f, cartPos.z);
        }
        Vector3 target = goal + grabOffset;
        // Clamping to 2.6 m from the eye keeps the pull target within reach even when the cart is
        // far off.
        return Eye() + Vector3.ClampMagnitude(target - Eye(), 2.6f);
    }
    /// <summary>
    /// Checked in order: revive with a cart, revive without one (the extraction or else the truck
    /// safety spawn), shop item, cart, active extraction. With none of these the item stays at
    /// HoldPoint. Cart targets are 0.35 m above inCart and extraction targets 0.6 m above the spot.
    /// </summary>
    private Vector3 DropPoint()
    {
        if (_job == Job.Revive && _cart != null && _cart.inCart != null)
        {
            return _cart.inCart.position + Vector3.up * 0.35f;
        }
        if (_job == Job.Revive)
        {
            return ((_reviveEP == null) ? TruckSafetySpawnPoint.instance.transform.position : ExtractionSpot(_reviveEP)) + Vector3.up * 0.6f;
        }
        if (_shopItem != null)
        {
            return ShopDropPoint();
        }
        if (_cart != null && _cart.inCart != null)
        {
            return _cart.inCart.position + Vector3.up * 0.35f;
        }
        ExtractionPoint extraction = ActiveExtraction();
        if (extraction == null)
        {
            return HoldPoint();
        }
        return ExtractionSpot(extraction) + Vector3.up * 0.6f;
    }
    /// <summary>
    /// Runs each frame and moves _bot.Puller, the point the grabber drags the held item toward.
    /// Set-down, cart, assist, door, gnome and open cases hand off to their own logic. The rest
    /// pick a goal, step toward it around obstacles, cap the speed, and give up on an item that
    /// stays wedged.
    /// </summary>
    private void UpdatePuller(float dt)
    {
        if (_bot.HeldView == 0)
        {
            return;
        }
        PhysGrabObject held = BotGrab.Held(_bot);
        if (held == null || held.dead)
        {
            ReleaseHeld();
            return;
        }
        PhysGrabber grabber = _bot.Avatar.physGrabber;
        if (_setDown != null && _setDown == held)
        {
            SetDownPuller();
            return;
        }
        if (_job == Job.Cart)
        {
            // For the cart job the puller sits on the grab point itself instead of on a goal.
            _bot.Puller = grabber.physGrabPoint.position;
            return;
        }
        if (_job == Job.Assist)
        {
            AssistPuller();
            return;
        }
        if (_doorHolding)
        {
            DoorPuller();
            return;
        }
        if (_job == Job.Gnome)
        {
            GnomePuller();
            return;
        }
        if (_job == Job.Open)
        {
            OpenPuller();
            return;
        }
        Vector3 grabPoint = grabber.physGrabPoint.position;
        Vector3 goal = HoldPoint();
        if (_job == Job.Freeze)
        {
            // With the goal on the grab point the distance is zero, so the item holds still,
            // though the stopping check below can still apply.
            goal = grabPoint;
        }
        else if (_carry == Carry.Deliver && _cart != null && _cart.inCart != null && (_job == Job.Haul || _job == Job.Revive))
        {
            goal = CartDropGoal(held, grabPoint);
        }
        else if (_carry == Carry.Deliver)
        {
            goal = Eye() + Vector3.ClampMagnitude(DropPoint() - Eye(), 2.6f);
        }
        Vector3 toGoal = goal - grabPoint;
        float distance = toGoal.magnitude;
        Vector3 next = grabPoint;
        // ItemCramped does five sweeps, so it is checked at most every 0.25 s and the result
        // cached.
        if (Time.time >= _crampedCheckAt)
        {
            _crampedCheckAt = Time.time + 0.25f;
            _itemCramped = ItemCramped(held);
        }
        // Moves are slow and short for 2 s after grabbing and while the item is cramped.
        bool careful = Time.time - _grabbedAt < 2f || _itemCramped;
        if (distance > Skin)
        {
            Vector3 dir = toGoal / distance;
            float step = Mathf.Clamp(distance, 0.15f, 0.7f);
            Vector3 moveDir = Vector3.zero;
            if (ItemPathClear(held, dir, step, out var block))
            {
                moveDir = dir;
            }
            else
            {
                careful = true;
                Vector3 toEye = (Eye() - grabPoint).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                // Fallbacks in order of preference: slide along the blocking surface, straight up,
                // toward the eye along the surface, toward the eye, out along the surface normal,
                // then each side.
                Vector3[] candidates = new[]
                {
                    Vector3.ProjectOnPlane(dir, block.normal).normalized,
                    Vector3.up,
                    Vector3.ProjectOnPlane(toEye, block.normal).normalized,
                    toEye,
                    block.normal,
                    side,
                    -side
                };
                foreach (Vector3 candidate in candidates)
                {
                    // Skipped are near-zero vectors, which appear when a projection onto the
                    // surface collapses, and directions pointing back against dir. Toward-eye and
                    // the surface normal may still back off. Each candidate is swept only 0.25 m.
                    if (candidate.sqrMagnitude < 0.5f || (Vector3.Dot(candidate, dir) < -0.3f && candidate != toEye && candidate != block.normal))
                    {
                        continue;
                    }
                    if (ItemPathClear(held, candidate, 0.25f, out _))
                    {
                        moveDir = candidate;
                        break;
                    }
                }
            }
            // With no clear direction the puller target stays on the grab point, and blocked time
            // builds up toward the 3 s limit.
            if (moveDir == Vector3.zero)
            {
                _itemBlocked += dt;
            }
            else
            {
                _itemBlocked = 0f;
                float stepLength = (careful ? 0.22f : Mathf.Min(distance, 0.9f));
                next = grabPoint + moveDir * stepLength;
            }
        }
        else
        {
            next = goal;
            _itemBlocked = 0f;
        }
        float safeSpeed = SafeBumpSpeed(held);
        Vector3 velocity = ((held.rb != null) ? held.rb.velocity : Vector3.zero);
        float speed = velocity.magnitude;
        // Estimated stopping distance: at 2 m/s it is 0.08 + 4/12 + 0.12 ≈ 0.53 m. If a sweep
        // along the velocity hits within that, the target moves behind the grab point against the
        // motion, by min(0.3, 0.15·speed), here 0.3 m.
        if (Plugin.GentleSetDown.Value && speed > Mathf.Max(safeSpeed, 0.25f))
        {
            float stopDistance = 0.08f + speed * speed / 12f + speed * 0.06f;
            if (!ItemPathClear(held, velocity / speed, stopDistance, out _))
            {
                next = grabPoint - velocity / speed * Mathf.Min(0.3f, speed * 0.15f);
                careful = true;
            }
        }
        // Puller speed is 0.8 m/s when careful. With gentle set-down it is 4 × safe speed clamped
        // to 1.4–3 (safe 0.5 gives 2.0), otherwise 3.
        float pullSpeed = (careful ? 0.8f : (Plugin.GentleSetDown.Value ? Mathf.Clamp(safeSpeed * 4f, 1.4f, 3f) : 3f));
        Vector3 moved = Vector3.MoveTowards(_bot.Puller, next, pullSpeed * dt);
        // The puller stays within 0.3 m of the grab point when careful, 0.55 m for fragile items
        // under gentle set-down, and 1 m otherwise.
        float maxReach = (careful ? 0.3f : ((Plugin.GentleSetDown.Value && safeSpeed < 0.6f) ? 0.55f : 1f));
        _bot.Puller = grabPoint + Vector3.ClampMagnitude(moved - grabPoint, maxReach);
        // The item is abandoned only after more than 3 s blocked, and only when it is the current
        // target.
        if (!(_itemBlocked > 3f) || _target != held)
        {
            return;
        }
        _itemBlocked = 0f;
        ReleaseHeld();
        _carry = Carry.Approach;
        _wedgedCount++;
        // On the second wedge the item is blacklisted for 120 s and the job dropped. The first
        // time, the bot approaches again from 1.4 m away, its direction from the item turned 70°
        // to a random side.
        if (_wedgedCount >= 2)
        {
            Plugin.Log.LogInfo(_bot.Name + " couldn't get " + held.name + " out without breaking it");
            Blacklist[held] = Time.time + 120f;
            DropJob();
        }
        else
        {
            Vector3 away = Quaternion.Euler(0f, (Random.value < 0.5f) ? 70f : (-70f), 0f) * Flat(_bot.Position - held.centerPoint);
            _approachFrom = held.centerPoint + away.normalized * 1.4f;
        }
    }
    /// <summary>
    /// Sweeps the held rigidbody along dir for dist and reports the nearest real blocker. An item
    /// without a rigidbody always counts as clear. The bot's own hierarchy, player avatars and
    /// tumbling players, and the cart during delivery never block.
    /// </summary>
    private bool ItemPathClear(PhysGrabObject held, Vector3 dir, float dist, out RaycastHit block)
    {
        block = default(RaycastHit);
        if (held.rb == null)
        {
            return true;
        }
        RaycastHit[] hits = held.rb.SweepTestAll(dir, dist, QueryTriggerInteraction.Ignore);
        float closest = float.MaxValue;
        bool blocked = false;
        Transform ownRoot = _bot.Avatar.transform.root;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider != null)
            {
                // A hit at distance zero means the item already touches something at the start. It
                // counts only if moving would push further into it, and then its normal becomes
                // the penetration direction.
                if (hit.distance <= 0.001f)
                {
                    Vector3 outward;
                    if (!PushesInto(held, hit.collider, dir, out outward))
                    {
                        continue;
                    }
                    hit.normal = outward;
                }
                Transform hitTransform = hit.collider.transform;
                if (hitTransform.root != ownRoot && hit.collider.GetComponentInParent<PlayerAvatar>() == null && hit.collider.GetComponentInParent<PlayerTumble>() == null && (_cart == null || !hitTransform.IsChildOf(_cart.transform) || _carry != Carry.Deliver) && hit.distance < closest)
                {
                    closest = hit.distance;
                    block = hit;
                    blocked = true;
                }
            }
        }
        return !blocked;
    }
    /// <summary>
    /// Tests each enabled solid collider twice: backed off 0.02 m (overlap deeper than 0.001) and
    /// moved forward by Skin (overlap deeper than 0.015). Either test counts only when the
    /// separation direction opposes dir, with a dot product under -0.25.
    /// </summary>
    private static bool PushesInto(PhysGrabObject held, Collider other, Vector3 dir, out Vector3 outward)
    {
        outward = -dir;
        foreach (Collider collider in held.GetComponentsInChildren<Collider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                continue;
            }
            float depth;
            if (Physics.ComputePenetration(collider, collider.transform.position - dir * 0.02f, collider.transform.rotation, other, other.transform.position, other.transform.rotation, out var direction, out depth) && depth > 0.001f && Vector3.Dot(dir, direction) < -0.25f)
            {
                outward = direction;
                return true;
            }
            if (Physics.ComputePenetration(collider, collider.transform.position + dir * Skin, collider.transform.rotation, other, other.transform.position, other.transform.rotation, out direction, out depth) && depth > 0.015f && Vector3.Dot(dir, direction) < -0.25f)
            {
                outward = direction;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Tries 24 NavMesh spots, 12 headings 30° apart at 1.4 m and 2.4 m from c, each snapped within
    /// 1.2 m. It keeps the spot nearest the bot from which a grab at eye height 1.5 m and reach 3.5
    /// succeeds. Returns null if no spot works.
    /// </summary>
    private Vector3? ViewSpot(PhysGrabObject t, Vector3 c)
    {
        Vector3? result = null;
        float best = float.MaxValue;
        for (int i = 0; i < 12; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
            foreach (float range in new[] { 1.4f, 2.4f })
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(c + dir * range, out hit, 1.2f, -1) && BotGrab.CanGrab(_bot, t, hit.position + Vector3.up * 1.5f, null, 3.5f))
                {
                    float dist = Vector3.Distance(hit.position, _bot.Position);
                    if (dist < best)
                    {
                        best = dist;
                        result = hit.position;
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Stays true while an approach spot is already set. Otherwise it is false if the item can move
    /// 0.6 m toward the eye or toward the eye tilted up. Failing both, it searches 12 headings for
    /// a standing spot 1.5 m out toward which the item can be pulled, with a clear line from eye
    /// height.
    /// </summary>
    private bool NeedsOtherSide(PhysGrabObject t, Vector3 c, Vector3 eye)
    {
        if (_approachFrom.HasValue)
        {
            return true;
        }
        Vector3 toEye = (eye - c).normalized;
        RaycastHit block;
        if (!ItemPathClear(t, toEye, 0.6f, out block))
        {
            if (!ItemPathClear(t, (toEye + Vector3.up).normalized, 0.6f, out block))
            {
                Vector3 bestSpot = Vector3.zero;
                float best = float.MaxValue;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    Vector3 sweep = (dir + Vector3.up * 0.3f).normalized;
                    NavMeshHit hit;
                    if (ItemPathClear(t, sweep, 0.6f, out block) && NavMesh.SamplePosition(c + dir * 1.5f, out hit, 1.5f, -1) && ClearLine(hit.position + Vector3.up * 1.5f, c, t, null))
                    {
                        float dist = Vector3.Distance(hit.position, _bot.Position);
                        if (dist < best)
                        {
                            best = dist;
                            bestSpot = hit.position;
                        }
                    }
                }
                if (best == float.MaxValue)
                {
                    return false;
                }
                // A best spot within 0.6 m of the bot means it is already standing there, so no
                // move is needed.
                if (Flat(bestSpot - _bot.Position).magnitude < 0.6f)
                {
                    return false;
                }
                _approachFrom = bestSpot;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Downward is left out, so resting on the floor does not count as cramped; any other blocked
    /// axis within 0.15 m does.
    /// </summary>
    private bool ItemCramped(PhysGrabObject held)
    {
        Vector3[] directions = new[]
        {
            Vector3.up,
            Vector3.left,
            Vector3.right,
            Vector3.forward,
            Vector3.back
        };
        foreach (Vector3 dir in directions)
        {
            if (!ItemPathClear(held, dir, 0.15f, out var _))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Samples 14 spots 6–14 m out within ±100° of the away direction, snapped within 3 m. A spot's
    /// score is its distance from the threat, plus 8 if hidden (15 for EnemyBeamer), minus 10 if a
    /// beamer could see it within 11 m, minus 0.2 × distance to the nearest player. Example: 10 m,
    /// hidden, player 5 m away gives 17.
    /// </summary>
    private Vector3 FleeSpot(Vector3 threat, string kind = null)
    {
        bool beamer = kind == "EnemyBeamer";
        Vector3 away = Flat(_bot.Position - threat);
        // When the threat sits on the bot's own position, the bot flees backward relative to its
        // yaw.
        if (away.sqrMagnitude < 0.01f)
        {
            away = Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.back;
        }
        away = away.normalized;
        Vector3 bestSpot = _bot.Position;
        float bestScore = float.MinValue;
        for (int i = 0; i < 14; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, Random.Range(-100f, 100f), 0f) * away;
            NavMeshHit hit;
            if (NavMesh.SamplePosition(_bot.Position + dir * Random.Range(6f, 14f), out hit, 3f, -1))
            {
                Vector3 spot = hit.position;
                float score = Vector3.Distance(spot, threat);
                bool hidden = Physics.Linecast(threat, hit.position + Vector3.up * 1f, GroundMask, QueryTriggerInteraction.Ignore);
                if (hidden)
                {
                    score += (beamer ? 15f : 8f);
                }
                if (beamer && !hidden && Vector3.Distance(hit.position, threat) < 11f)
                {
                    score -= 10f;
                }
                PlayerAvatar person = NearestPerson(hit.position);
                if (person != null)
                {
                    score = score - 0.2f * Vector3.Distance(spot, PersonPos(person) ?? hit.position);
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    bestSpot = hit.position;
                }
            }
        }
        // Clearing the corners makes Steer repath on its next call unless the last path had
        // failed.
        _corners.Clear();
        return bestSpot;
    }
    /// <summary>
    /// Halving the current leader's squared distance keeps that leader until another player is
    /// about 1.41 times closer. Example: leader 4 m away (16 becomes 8) against another at 3 m (9):
    /// the leader stays.
    /// </summary>
    private PlayerAvatar PickLeader()
    {
        PlayerAvatar result = null;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            Vector3? personPos = PersonPos(player);
            if (personPos.HasValue)
            {
                float dist = (personPos.Value - _bot.Position).sqrMagnitude;
                if (player == _leader)
                {
                    dist *= 0.5f;
                }
                if (dist < best)
                {
                    best = dist;
                    result = player;
                }
            }
        }
        return result;
    }
    private PlayerAvatar NearestPerson(Vector3 from)
    {
        PlayerAvatar result = null;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            Vector3? personPos = PersonPos(player);
            if (personPos.HasValue)
            {
                float dist = (personPos.Value - from).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    result = player;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// True at once if the points match in flat position; false if they differ by more than 0.6 m
    /// in height. Otherwise sphere casts of radius 0.288 at 0.5 m and 1.2 m must hit nothing
    /// non-ignored, and BotPits must report floor along the way.
    /// </summary>
    private bool ClearWalk(Vector3 from, Vector3 to)
    {
        Vector3 flat = Flat(to - from);
        float distance = flat.magnitude;
        if (distance < 0.01f || Mathf.Abs(to.y - from.y) > 0.6f)
        {
            return distance < 0.01f;
        }
        Vector3 dir = flat / distance;
        foreach (float height in new[] { 0.5f, 1.2f })
        {
            int count = Physics.SphereCastNonAlloc(from + Vector3.up * height, 0.288f, dir, Hits, distance, MoveMask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < count; j++)
            {
                // Zero-distance hits are colliders already overlapping at the start, and they do
                // not block.
                if (Hits[j].distance > 0f && !Ignored(Hits[j].collider))
                {
                    return false;
                }
            }
        }
        return BotPits.FloorAlong(from, to);
    }
    /// <summary>
    /// Returns a flat direction to move in, or zero to stop. A repath happens when 0.5 s have
    /// passed, when a valid path's corners are used up, or when the goal moves more than 1 m.
    /// </summary>
    private Vector3 Steer(Vector3 pos, Vector3 goal)
    {
        if (Time.time < _sidestepUntil)
        {
            return _sidestep;
        }
        if (Time.time >= _repathAt || ((_corner >= _corners.Count && !_pathFailed) || (goal - _pathGoal).sqrMagnitude > 1f))
        {
            Repath(pos, goal);
        }
        // Without a path the bot walks straight only when StraightOk allows it.
        if (_pathFailed)
        {
            if (!StraightOk(pos, goal))
            {
                return Vector3.zero;
            }
            return AvoidObjects(pos, Flat(goal - pos).normalized);
        }
        // On a partial path the target starts as the last reachable corner, not the goal.
        Vector3 target = ((_pathPartial && _corners.Count > 0) ? _corners[_corners.Count - 1] : goal);
        // A corner counts as reached within 0.7 m under RealPhysics and 0.35 m otherwise.
        float reached = (Plugin.RealPhysics.Value ? 0.7f : 0.35f);
        while (_corner < _corners.Count)
        {
            Vector3 corner = _corners[_corner];
            if (Flat(corner - pos).magnitude > reached)
            {
                target = corner;
                break;
            }
            // The last corner of a partial path is never passed, so _corner stays on it.
            if (_pathPartial && _corner == _corners.Count - 1)
            {
                break;
            }
            _corner++;
        }
        // At the end of a partial path the bot tries the straight walk to the real goal.
        if (_pathPartial && _corner >= _corners.Count - 1)
        {
            if (Flat(target - pos).magnitude <= reached)
            {
                if (!StraightOk(pos, goal))
                {
                    return Vector3.zero;
                }
                return AvoidObjects(pos, Flat(goal - pos).normalized);
            }
        }
        bool carrying = _bot.HeldView != 0 && (_job == Job.Haul || _job == Job.Revive);
        // Skips ahead to any later corner reachable in a straight line, except while carrying a
        // haul or revive item.
        while (!carrying && _corner + 1 < _corners.Count && ClearWalk(pos, _corners[_corner + 1]))
        {
            _corner++;
            target = _corners[_corner];
        }
        // While carrying, a target near a NavMesh edge is pushed to 0.9 m from it. Example: an
        // edge 0.3 m away moves the target 0.6 m inward. A target within 0.05 m of the edge uses
        // the edge normal instead.
        if (carrying && NavMesh.FindClosestEdge(target, out var hit, -1) && hit.distance < 0.9f)
        {
            Vector3 offEdge = Flat(target - hit.position);
            offEdge = ((!(offEdge.sqrMagnitude > 0.0025f)) ? Flat(hit.normal).normalized : offEdge.normalized);
            target += offEdge * (0.9f - hit.distance);
        }
        Vector3 toTarget = Flat(target - pos);
        if (toTarget.sqrMagnitude <= 0.0001f)
        {
            return Vector3.zero;
        }
        return AvoidObjects(pos, toTarget.normalized);
    }
    /// <summary>
    /// A detour is kept for 0.6 s unless the new direction turns against it, with a dot product of
    /// -0.2 or less. With nothing within 1.4 m the bot keeps its heading. Otherwise it tries ±40°,
    /// ±70° and ±100° in turn and takes the first with no object within 1.2 m and a clear 1 m walk.
    /// </summary>
    private Vector3 AvoidObjects(Vector3 pos, Vector3 dir)
    {
        if (Time.time < _avoidUntil && Vector3.Dot(_avoidDir, dir) > -0.2f)
        {
            return _avoidDir;
        }
        if (!ObjectAhead(pos, dir, 1.4f))
        {
            return dir;
        }
        foreach (float angle in new[] { 40f, -40f, 70f, -70f, 100f, -100f })
        {
            Vector3 turned = Quaternion.Euler(0f, angle, 0f) * dir;
            if (!ObjectAhead(pos, turned, 1.2f) && ClearWalk(pos, pos + turned * 1f))
            {
                _avoidDir = turned;
                _avoidUntil = Time.time + 0.6f;
                return turned;
            }
        }
        return dir;
    }
    /// <summary>
    /// Only loose grabbable objects count here, since static geometry is left to ClearWalk. The
    /// current target, the assist object, the pushed object and hinged objects are excluded.
    /// </summary>
    private bool ObjectAhead(Vector3 pos, Vector3 dir, float dist)
    {
        foreach (float height in new[] { 0.45f, 1f })
        {
            int count = Physics.SphereCastNonAlloc(pos + Vector3.up * height, 0.32f, dir, Hits, dist, MoveMask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < count; j++)
            {
                Collider collider = Hits[j].collider;
                if (collider == null || Hits[j].distance <= 0f || Ignored(collider))
                {
                    continue;
                }
                PhysGrabObject grab = collider.GetComponentInParent<PhysGrabObject>();
                if (grab == null || (grab != _target && grab != _assist && (_pushing == null || grab != _pushing.physGrabObject)))
                {
                    if (grab != null && collider.GetComponentInParent<PhysGrabHinge>() == null)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    private bool NoWayThere
    {
        get
        {
            // A failed path, or a partial one whose end lies within 1.2 m of the bot after all
            // corners are used, means no way there when the straight walk is also refused.
            if (_pathFailed || (_pathPartial && _corner >= _corners.Count - 1 && _corners.Count > 0 && Flat(_corners[_corners.Count - 1] - _bot.Position).magnitude < 1.2f))
            {
                return !StraightOk(_bot.Position, _pathGoal);
            }
            return false;
        }
    }
    /// <summary>
    /// Refuses goals more than 9 m away in flat distance or more than 1.6 m away in height, and
    /// accepts any within 1.3 m. Otherwise it checks the walk up to 1.3 m short of the goal, at the
    /// bot's own height. Example: a goal 5 m away checks 3.7 m.
    /// </summary>
    private bool StraightOk(Vector3 pos, Vector3 goal)
    {
        Vector3 flat = Flat(goal - pos);
        float distance = flat.magnitude;
        if (distance > 9f || Mathf.Abs(goal.y - pos.y) > 1.6f)
        {
            return false;
        }
        if (distance < 1.3f)
        {
            return true;
        }
        Vector3 offset = flat / distance * (distance - 1.3f);
        Vector3 end = pos + offset;
        return ClearWalk(pos, new Vector3(end.x, pos.y, end.z));
    }
    /// <summary>
    /// State is first set to failed with no corners, so any early return leaves no path. The next
    /// repath comes no sooner than 0.5 s later. The goal is snapped within 3 m, then 8 m, and the
    /// first success wins.
    /// </summary>
    private void Repath(Vector3 from, Vector3 to)
    {
        _repathAt = Time.time + 0.5f;
        _pathGoal = to;
        _corners.Clear();
        _corner = 0;
        _pathFailed = true;
        _pathPartial = false;
        if (!NavMesh.SamplePosition(from, out var fromHit, 2f, -1))
        {
            return;
        }
        foreach (float radius in new[] { 3f, 8f })
        {
            if (NavMesh.SamplePosition(to, out var toHit, radius, -1) && NavMesh.CalculatePath(fromHit.position, toHit.position, -1, _path) && _path.status != NavMeshPathStatus.PathInvalid && _path.corners.Length != 0)
            {
                _pathFailed = false;
                // A path counts as partial when the NavMesh says so or the snapped goal lies more
                // than 1.5 m from the requested goal in flat distance.
                _pathPartial = _path.status == NavMeshPathStatus.PathPartial || Flat(toHit.position - to).magnitude > 1.5f;
                _corners.AddRange(_path.corners);
                // A route over a pit is dropped and the path treated as failed. The log message
                // appears at most once every 5 s.
                if (BotPits.RouteOverPit(_corners, 0))
                {
                    _corners.Clear();
                    _pathFailed = true;
                    if (Time.time - _pitLogAt > 5f)
                    {
                        _pitLogAt = Time.time;
                        Plugin.Log.LogInfo($"{_bot.Name}'s route goes over a pit, not taking it ({_job})");
                    }
                }
                else
                {
                    CheckRoute(to);
                }
                break;
            }
        }
    }
    /// <summary>
    /// True when a NavMesh point lies within 2.5 m and is less than 2.5 m above or below p.
    /// </summary>
    private static bool OnNavmesh(Vector3 p)
    {
        NavMeshHit hit;
        return NavMesh.SamplePosition(p, out hit, 2.5f, -1) && Mathf.Abs(hit.position.y - p.y) < 2.5f;
    }
}
