using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace RepoBots;

internal partial class BotBrain
{
    /// <summary>
    /// Per-bot box bookkeeping. An explicit order to open a box adds it to the seen set and removes
    /// it from the done and skip sets, so earlier outcomes can't block that order.
    /// </summary>
    private readonly HashSet<Box> _boxSeen = new HashSet<Box>();
    private readonly HashSet<Box> _boxDone = new HashSet<Box>();
    /// <summary>
    /// Filled when the bot gives up on a box: after 20 seconds on the job, after the fourth regrab,
    /// or when no standing spot can be found.
    /// </summary>
    private readonly HashSet<Box> _boxSkip = new HashSet<Box>();

    /// <summary>
    /// Counts remembered valuables whose grab centre lies inside the furniture bounds. Expand(0.6)
    /// adds 0.6 to each dimension, so a 1×1×1 box becomes 1.6×1.6×1.6 and centres up to 0.3 past
    /// each face still count. Bounds is a value type, so only the local copy grows.
    /// </summary>
    private int SeenInside(Box b)
    {
        Bounds box = b.Furniture;
        box.Expand(0.6f);
        int n = 0;
        foreach (ValuableObject v in Seen)
            if (v != null && v.physGrabObject != null && box.Contains(v.physGrabObject.centerPoint))
                n++;
        return n;
    }

    /// <summary>
    /// Uses the same 0.6 margin as SeenInside. If SeenInside rose above the stored count, this
    /// returns a match, taken in HashSet enumeration order. It returns null when nothing qualifies.
    /// </summary>
    private ValuableObject FirstInside(Box b)
    {
        Bounds box = b.Furniture;
        box.Expand(0.6f);
        foreach (ValuableObject v in Seen)
            if (v != null && v.physGrabObject != null && box.Contains(v.physGrabObject.centerPoint))
                return v;
        return null;
    }

    /// <summary>
    /// Either +1 or -1. OpenPuller multiplies its 35-degree swing by it. It is set from
    /// OpenDirection on each grab and negated on every stall.
    /// </summary>
    private float _openSign = 1f;

    /// <summary>
    /// Runs one step of the open job as a small state machine on _openStep: Peek waits and counts,
    /// Pull swings the held door, and any other step walks to a spot and grabs. The return value is
    /// the wanted flat velocity, with zero meaning stand still; lookAt tells Tick where to face.
    /// </summary>
    private Vector3 DoOpen(out Vector3? lookAt)
    {
        lookAt = null;
        Box b = _openBox;
        if (BoxGone(b)) { FinishOpen(looked: false); return Vector3.zero; }

        Vector3 eye = Eye();
        Vector3 center = b.Door.centerPoint;
        float angle = OpenAngle(b);
        float now = Time.time;

        // Peek phase: face the furniture centre until _peekUntil passes, then scan and compare
        // against the count stored before opening.
        if (_openStep == OpenStep.Peek)
        {
            lookAt = b.Furniture.center;
            if (now < _peekUntil) return Vector3.zero;

            LookForValuablesNow();
            int after = SeenInside(b);
            // Only items that became visible while opening and peeking count as found, because
            // StartOpen stored the count from before the lid moved; items seen earlier through a
            // gap are not reported again.
            int found = after - _peekBefore;
            Plugin.Log.LogInfo($"{_bot.Name} looked in the {b.Kind}: {(found > 0 ? found + " things" : "empty")}");
            // Every finished peek counts as "opened"; "found" is added only when something new
            // turned up.
            BotSave.Add(_bot.SteamId, "opened");
            if (found > 0) BotSave.Add(_bot.SteamId, "found");

            if (found > 0)
            {
                ValuableObject first = FirstInside(b);
                Say(Line("openfound", item: b.Kind), Info, "openfound:" + _bot.Name, 15f);
                // Setting _thinkAt to 0 makes Tick run Think on the very next frame, unless the
                // bot is setting something down, instead of waiting up to 0.4 seconds to react to
                // the find.
                if (first != null) _thinkAt = 0f;
            }
            else if (_openAsked || Random.value < 0.35f)
            {
                // An ordered bot always reports an empty box on the Info channel. An unordered one
                // only does so on about 35% of peeks, as chatter.
                Say(Line("openempty", item: b.Kind), _openAsked ? Info : Chatter, "openempty:" + _bot.Name, _openAsked ? 5f : 45f);
            }
            FinishOpen(looked: true);
            return Vector3.zero;
        }

        if (_openStep == OpenStep.Pull)
        {
            // the hold is checked against the view id we grabbed
            int viewNow = b.Door.photonView != null ? b.Door.photonView.ViewID : 0;
            // Regrabbing sends the bot back to the approach step. Approach drops the job once
            // _openRegrabs exceeds 3, so the fourth regrab ends it.
            if (_bot.HeldView != viewNow || viewNow == 0) { _openStep = OpenStep.Approach; _openRegrabs++; return Vector3.zero; }

            // _openLocal is in door-local space, so the look point follows the grab spot as the
            // door swings.
            lookAt = b.Door.transform.TransformPoint(_openLocal);
            if (angle >= OpenTarget(b))
            {
                BeginPeek(b);
                return Vector3.zero;
            }
            // Only gains above 3 degrees count as progress, so small jitter doesn't reset the
            // stall timer. Example: with a best of 20 degrees, 22 changes nothing, while 24
            // becomes the new best and restarts the timer.
            if (angle > _openBest + 3f)
            {
                _openBest = angle;
                _openProgressAt = now;
            }
            else
            {
                // A door that has stalled past 45 degrees for 0.9 seconds is treated as open
                // enough to peek. Lids must still reach OpenTarget.
                if (now - _openProgressAt > 0.9f && angle >= 45f && !IsLid(b))
                {
                    BeginPeek(b);
                    return Vector3.zero;
                }
                // After a stall the pull direction is reversed and the timer restarts, so each
                // direction gets a full 0.9-second window; the fourth reversal gives up and lets
                // go of the door.
                if (now - _openProgressAt > 0.9f)
                {
                    // not moving: try pulling the other way round
                    _openSign = -_openSign;
                    _openFlips++;
                    _openProgressAt = now;
                    if (_openFlips > 3)
                    {
                        Plugin.Log.LogInfo($"{_bot.Name} couldn't get the {b.Kind} open");
                        // The grip is released before FinishOpen, so the bot doesn't keep holding
                        // the door once the job ends.
                        BotGrab.Release(_bot);
                        Say(Line("openstuck", item: b.Kind), _openAsked ? Info : Chatter, "openstuck:" + _bot.Name);
                        FinishOpen(looked: false);
                        return Vector3.zero;
                    }
                }
            }
            // step back out of the door's swing while it's being pulled
            Vector3 anchor = HingeAnchor(b, out Vector3 along);
            // Twice the door centre's offset from the hinge line approximates the door's full
            // swing reach, plus a 0.2 margin. Example: a centre 0.45 from the line gives 1.1. The
            // bot's position is raised to the centre's height before the same measure is taken.
            float clear = FromAxis(center, anchor, along) * 2f + 0.2f;
            if (FromAxis(new Vector3(_bot.Position.x, center.y, _bot.Position.z), anchor, along) < clear)
            {
                Vector3 radial = Flat(_bot.Position - center);
                // Back away from the door centre at 1.2 speed. Within 0.1 of the centre, where
                // that direction is unreliable, the bot steps straight back from its own facing
                // instead.
                return (radial.sqrMagnitude > 0.01f ? radial.normalized : -Flat(Quaternion.Euler(0f, _bot.Yaw, 0f) * Vector3.forward)) * 1.2f;
            }
            return Vector3.zero;
        }

        // Approach phase: walk to a standing spot, then grab a point on the door.
        lookAt = center;
        if (LooksOpen(b))
        {
            // already open, or already being pushed open by someone else
            if (!OpenClaims.TryGetValue(b, out BotBrain holder) || holder == this)
            {
                BeginPeek(b);
                return Vector3.zero;
            }
        }
        if (now - _jobStarted > 20f || _openRegrabs > 3)
        {
            Plugin.Log.LogInfo($"{_bot.Name} gave up on the {b.Kind}");
            _boxSkip.Add(b);
            FinishOpen(looked: false);
            return Vector3.zero;
        }

        if ((center - eye).magnitude < 3.2f && PickDoorPoint(b, eye, out Vector3 grabPoint, out PhysGrabObjectCollider grabCollider))
        {
            Vector3 anchor = HingeAnchor(b, out Vector3 along);
            // This margin is 0.1, while the pull step backs off inside 0.2. So a bot standing
            // between the two can grab, then step back once pulling begins.
            float clear = FromAxis(center, anchor, along) * 2f + 0.1f;
            bool clearNow = FromAxis(new Vector3(_bot.Position.x, center.y, _bot.Position.z), anchor, along) >= clear;
            // After two spot searches the bot grabs even from inside the swing, rather than
            // hunting for room forever.
            if (clearNow || _openSpotTries >= 2)
            {
                if (BotGrab.GrabAt(_bot, b.Door, grabPoint, grabCollider))
                {
                    // Records what the pull step needs: the grab point in door space, the swing
                    // direction, the starting angle as the progress baseline, and the stall timer
                    // start.
                    _openLocal = b.Door.transform.InverseTransformPoint(grabPoint);
                    _openSign = OpenDirection(b, grabPoint, eye);
                    _openBest = angle;
                    _openProgressAt = now;
                    _openStep = OpenStep.Pull;
                    Plugin.Log.LogInfo($"{_bot.Name} grabbed the {b.Kind} door");
                    return Vector3.zero;
                }
            }
        }

        // A standing spot is re-picked every 4 seconds. Every search, successful or not, counts
        // toward _openSpotTries.
        if (!_openSpot.HasValue || now - _openSpotAt > 4f)
        {
            _openSpot = FindOpenSpot(b);
            _openSpotAt = now;
            _openSpotTries++;
            if (!_openSpot.HasValue)
            {
                // Gives up when a search finds nothing and at least three searches have been made
                // in total.
                if (_openSpotTries > 2)
                {
                    Plugin.Log.LogInfo($"{_bot.Name} can't get to the {b.Kind}");
                    _boxSkip.Add(b);
                    if (_openAsked) Say(Line("cantreach"), Info);
                    FinishOpen(looked: false);
                    return Vector3.zero;
                }
                // With no spot yet, the bot heads straight for the door centre and tries again
                // after the next 4-second window.
                return Steer(_bot.Position, center) * WalkSpeed;
            }
        }
        // Within 0.35 of the spot, it waits in place for the grab check above to succeed.
        if (Flat(_openSpot.Value - _bot.Position).magnitude < 0.35f) return Vector3.zero;
        return Steer(_bot.Position, _openSpot.Value) * WalkSpeed;
    }

    /// <summary>
    /// Zeroes _seeAt before scanning, so the peek count comes from a scan made at that moment.
    /// </summary>
    private void LookForValuablesNow()
    {
        _seeAt = 0f;
        LookForValuables();
    }

    private void BeginPeek(Box b)
    {
        _openStep = OpenStep.Peek;
        // Careful bots peek for longer, blending from 0.7 toward 1.6, and a 0.85 to 1.2
        // random factor keeps several bots from finishing in step.
        _peekUntil = Time.time + Mathf.Lerp(0.7f, 1.6f, P.Careful) * Random.Range(0.85f, 1.2f);
    }

    /// <summary>
    /// Sets the point the bot's hold is pulled toward. While peeking, that is the grab spot itself,
    /// so the door stays where it is. While pulling, the held point is rotated 35 degrees about the
    /// hinge axis by _openSign, and the target is clamped to within 4 of the eye. Because the
    /// target is recomputed from the door's current pose, it stays 35 degrees ahead. Example: a
    /// grip 0.8 from the axis gives a target about 0.48 away along the swing.
    /// </summary>
    private void OpenPuller()
    {
        Box b = _openBox;
        if (BoxGone(b)) return;
        if (_openStep == OpenStep.Peek) { _bot.Puller = b.Door.transform.TransformPoint(_openLocal); return; }
        if (_openStep != OpenStep.Pull) return;

        Vector3 anchor = HingeAnchor(b, out Vector3 along);
        Vector3 held = b.Door.transform.TransformPoint(_openLocal);
        Vector3 dest = anchor + Quaternion.AngleAxis(_openSign * 35f, along) * (held - anchor);
        Vector3 eye = Eye();
        _bot.Puller = eye + Vector3.ClampMagnitude(dest - eye, 4f);
    }

    // ordered over something. if it's a door, that door; otherwise the closed one nearest
    // to where you stand, favouring the way you're facing
    public void OrderOpen(PlayerAvatar by, PhysGrabObject looked, bool all)
    {
        if (!Alive) return;
        FindBoxes();
        HeardFrom(by);
        Box best = null;

        if (looked != null)
        {
            PhysGrabHinge hinge = looked.GetComponent<PhysGrabHinge>();
            // Looking at a hinge that isn't a known box gets a reply and nothing else. Looking at
            // anything without a hinge falls back to the nearest-box search.
            if (hinge != null && !BoxOf.TryGetValue(hinge, out best)) { Say(Line("opendoor"), Reply); return; }
        }

        Vector3 from = by != null ? by.transform.position : _bot.Position;
        if (best == null)
        {
            float bestScore = float.MaxValue;
            // With no orderer, facing is zero and the score is plain distance from the bot.
            Vector3 facing = by != null ? Flat(by.transform.forward) : Vector3.zero;
            foreach (Box x in Boxes)
            {
                if (BoxGone(x) || LooksOpen(x)) continue;
                Vector3 center = x.Door.centerPoint;
                float dist = Vector3.Distance(center, from);
                if (dist > 10f) continue;
                // Facing lowers the score by up to 2. Example: a box 4 away straight ahead scores
                // 2, and one 3 away directly behind scores 5, so the box ahead wins. Boxes farther
                // than 10, gone or already open are skipped.
                float score = dist - Vector3.Dot(Flat(center - from).normalized, facing) * 2f;
                if (score < bestScore) { bestScore = score; best = x; }
            }
        }

        if (best == null) { Say(Line("opennone"), Reply); return; }
        ClearOrder(false);
        // Another bot's claim is only taken over if that bot is actually working on this box.
        if (OpenClaims.TryGetValue(best, out BotBrain other) && other != this && other != null && other._openBox == best)
            other.DropJob(nameof(OrderOpen));
        _boxSeen.Add(best);
        _boxDone.Remove(best);
        _boxSkip.Remove(best);
        StartOpen(best, asked: true);
        _openSweep = all ? 6 : 0;
        _openSweepAt = from;

        Say(Ack(Line(all ? "ackopenall" : "ackopen", item: best.Kind)), Reply);
    }

    /// <summary>
    /// Path buffers are reused between queries rather than allocated each time. _corners is cleared
    /// on revive and after tumbling, so an old route is never resumed.
    /// </summary>
    private readonly NavMeshPath _path = new NavMeshPath();
    private readonly List<Vector3> _corners = new List<Vector3>();
    private readonly List<Vector3> _dontLook = new List<Vector3>();
    private float _hideCalmSince = -1f;
    private readonly Dictionary<EnemyParent, Percept> _known = new Dictionary<EnemyParent, Percept>();
    private readonly List<Threat> _knownList = new List<Threat>();
    private readonly HashSet<EnemyParent> _seenNow = new HashSet<EnemyParent>();
    private int _knownFrame = -1;
    /// <summary>
    /// Timestamps of -1 mean the condition is not running; the carry log tests _blockedSince &gt; 0
    /// for this. Start values of -100 and -99 act as times long past.
    /// </summary>
    private float _carryProblemSince = -1f;
    private float _blockedSince = -1f;
    private float _snagSince = -1f;
    private float _cartApproachAt = -1f;
    /// <summary>
    /// Starts true, so a held haul isn't judged as stalled before any 20-second check has run.
    /// </summary>
    private bool _haulMoved = true;
    private int _cartFan = -1;
    private float _cartParkedAt = -100f;
    private float _cartStillSince = -1f;
    private float _escortLostAt = -1f;
    private float _cartThreatAt = -100f;
    private float _routeWaitSince = -1f;
    private float _cartBlockedSince = -1f;
    private float _cartModeBadSince = -1f;
    private float _cartAimBadSince = -1f;
    private float _doorSign = 1f;
    private readonly Dictionary<PhysGrabHinge, float> _doorRest = new Dictionary<PhysGrabHinge, float>();
    private float _backClearSince = -1f;
    private readonly Dictionary<PlayerAvatar, float> _knowHurt = new Dictionary<PlayerAvatar, float>();
    private readonly Dictionary<RoomVolume, float> _rooms = new Dictionary<RoomVolume, float>();
    /// <summary>
    /// A point far off the level, so the first real goal never matches it.
    /// </summary>
    private Vector3 _routeCheckedGoal = new Vector3(9999f, 9999f, 9999f);
    private float _mapIdleAt = -1f;
    private readonly Dictionary<PlayerAvatar, PersonMemory> _people = new Dictionary<PlayerAvatar, PersonMemory>();
    /// <summary>
    /// The valuables this bot has noticed. The box counts in SeenInside and FirstInside are drawn
    /// from it.
    /// </summary>
    private readonly HashSet<ValuableObject> Seen = new HashSet<ValuableObject>();
    private readonly Dictionary<PhysGrabObject, Vector3> _thingPos = new Dictionary<PhysGrabObject, Vector3>();
    private readonly List<PhysGrabCart> Carts = new List<PhysGrabCart>();
    private readonly HashSet<LevelPoint> Visited = new HashSet<LevelPoint>();
    private float _orderLostSince = -1f;
    private float _pitLogAt = -99f;
    private float _pitBlockedSince = -1f;
    private float _setDownRestingSince = -1f;
    private float _greetAt = -1f;
    private float _diedAt = -1f;
    private readonly List<Pending> _pending = new List<Pending>();
    private float _cps = -1f;

    /// <summary>
    /// Index staggers bots so they don't overlap. Index 0 gets follow distance 2.2 and side bias
    /// +0.8, index 1 gets 2.8 and -0.8, index 2 gets 3.4 and +1.1, and index 3 gets 2.2 and -1.1;
    /// Index / 2 is integer division. First thinks are also spaced 0.2 seconds apart per index.
    /// </summary>
    public BotBrain(BotInfo bot)
    {
        _bot = bot;
        _followDist = 2.2f + bot.Index % 3 * 0.6f;
        _sideBias = (bot.Index % 2 == 0 ? 1f : -1f) * (0.8f + 0.3f * (bot.Index / 2));
        _progressPos = bot.Position;
        _progressAt = Time.time;
        _thinkAt = Time.time + 0.2f * bot.Index;
        if (SemiFunc.RunIsLevel()) BotSave.Add(bot.SteamId, "levels");
    }

    /// <summary>
    /// Clears the static tables shared by all bots, such as claims, blacklists, failures and door
    /// claims, so nothing carries from one level into the next.
    /// </summary>
    public static void ResetLevel()
    {
        Claims.Clear();
        Blacklist.Clear();
        HumanHeldAt.Clear();
        ResetMemoryStatics();
        Fails.Clear();
        ResetTeamStatics();
        ResetCartStatics();
        ResetTalkStatics();
        ResetBoxStatics();
        DoorClaims.Clear();
        _activator = null;
        BotThreats.ResetLevel();
        BotSenses.ResetLevel();
    }

    public void Forget()
    {
        DropJob(nameof(Forget));
    }

    /// <summary>
    /// A non-kinematic body takes the push as an instant velocity change. Otherwise the push is
    /// added to the kinematic velocity, which the movement step then eases back toward the wanted
    /// speed at Accel.
    /// </summary>
    public void Shove(Vector3 force)
    {
        if (_body != null && _body.Rb != null && !_body.Rb.isKinematic)
        {
            _body.Rb.AddForce(force, ForceMode.VelocityChange);
            return;
        }
        _bot.Velocity += force;
    }

    /// <summary>
    /// Per-frame driver, in order: death and revival handling, tumbling, senses, throttled
    /// thinking, the current job's movement, movement modifiers, door handling, physical or
    /// kinematic motion, then looking and pulling.
    /// </summary>
    public void Tick(float dt)
    {
        PlayerAvatar avatar = _bot.Avatar;
        if (avatar == null) return;
        TalkTick();

        if (avatar.isDisabled || avatar.deadSet)
        {
            // Runs only on the first disabled frame. Everything held or planned is dropped once,
            // and _dropNow is raised only for the length of this cleanup.
            if (!_wasDisabled)
            {
                _dropNow = true;
                _setDown = null;
                BotSave.Add(_bot.SteamId, "deaths");
                ClearOrder(false);
                PutMapAway(false);
                _body?.SetActive(false);
                DropJob(nameof(Tick));
                if (_bot.HeldView != 0) BotGrab.Release(_bot);
                _dropNow = false;
                _bot.Velocity = Vector3.zero;
                _bot.Moving = false;
                _bot.Sprinting = false;
                _bot.Crouching = false;
            }
            _wasDisabled = true;
            return;
        }
        // First frame after revival: heal 1, re-sync position from the avatar, and move the
        // physics body there before re-enabling it.
        if (_wasDisabled)
        {
            _wasDisabled = false;
            BotHealth.Heal(avatar.playerHealth, 1, true);
            BotSave.Add(_bot.SteamId, "revived");
            Plugin.Log.LogInfo($"{_bot.Name} is back on their feet");
            OnRevived();
            _bot.Position = avatar.transform.position;
            _bot.Velocity = Vector3.zero;
            if (_body != null)
            {
                _body.Teleport(_bot.Position);
                _body.SetActive(true);
            }
            ResetProgress();
            _corners.Clear();
        }

        PlayerTumble tumble = avatar.tumble;
        if (tumble != null && tumble.isTumbling)
        {
            WhileTumbling(tumble);
            return;
        }
        if (_wasTumbling)
        {
            _wasTumbling = false;
            // Lands 0.3 below the tumble object's position, then snaps to the ground, so the bot
            // restarts standing where it fell.
            Vector3 landAt = tumble != null ? tumble.transform.position - Vector3.up * 0.3f : avatar.transform.position;
            _bot.Position = SnapToGround(landAt, landAt);
            _bot.Velocity = Vector3.zero;
            if (_body != null)
            {
                _body.Teleport(_bot.Position);
                _body.SetActive(true);
            }
            _corners.Clear();
            ResetProgress();
        }

        UpdateMemory();
        LookForValuables();
        LookForBoxes();
        bool settingDown = SetDownTick(out Vector3? setDownLook);
        // Thinking waits while something is being set down, and otherwise runs at most every 0.4
        // seconds. While opening a door, only danger is assessed, and if that changes the job the
        // door is abandoned.
        if (Time.time >= _thinkAt && !settingDown)
        {
            _thinkAt = Time.time + 0.4f;
            if (!OpeningDoor)
            {
                Think();
            }
            else if (Plugin.BotsFlee.Value)
            {
                Job before = _job;
                if (AssessDanger() && _job != before && OpeningDoor) EndDoor(true);
            }
        }

        Vector3? lookAt = null;
        bool frozenLow = false;
        bool sprint = false;
        bool crouch = false;
        Vector3 want;
        if (settingDown)
        {
            want = Vector3.zero;
            lookAt = setDownLook;
        }
        else
        {
            switch (_job)
            {
                case Job.Freeze:
                    want = DoFreeze(out frozenLow);
                    crouch = true;
                    break;
                case Job.Flee:
                    want = DoFlee(out sprint);
                    break;
                case Job.Hide:
                    want = DoHide(out crouch, out lookAt);
                    break;
                case Job.Revive:
                case Job.Haul:
                    want = DoCarry(out lookAt);
                    break;
                case Job.Cart:
                    want = DoCart(out lookAt);
                    break;
                case Job.Activate:
                    want = DoActivate();
                    break;
                case Job.Explore:
                    want = DoExplore();
                    break;
                case Job.Truck:
                    want = DoTruck(out sprint, out lookAt);
                    break;
                case Job.Assist:
                    want = DoAssist(out lookAt);
                    break;
                case Job.Escort:
                    want = DoEscort(out sprint, out lookAt);
                    break;
                case Job.Guard:
                    want = DoGuard(out lookAt);
                    break;
                case Job.Heal:
                    want = DoHeal(out lookAt);
                    break;
                case Job.Open:
                    want = DoOpen(out lookAt);
                    break;
                case Job.HangOut:
                    want = DoHangOut(out lookAt);
                    break;
                case Job.Gnome:
                    want = DoGnome(out lookAt);
                    break;
                case Job.Use:
                    want = DoUse(out lookAt);
                    break;
                case Job.Order:
                    want = DoOrder(out sprint, out lookAt);
                    _orderMoving = want.sqrMagnitude > 0.01f;
                    break;
                default:
                    want = DoFollow(out sprint, null);
                    break;
            }
        }

        // Modifiers apply in order: zone escape, listening stop, map slowdown, typing stop with a
        // look 5 ahead, then quiet crouch. Separation is added after all of them, so even a
        // stopped bot still drifts apart from others.
        EscapingZone(ref want, ref sprint);
        _jobWantsToMove = Flat(want).magnitude > 0.3f;
        if (Time.time < _listenUntil) want = Vector3.zero;
        float mapSlow = MapTick();
        if (mapSlow < 1f)
        {
            want *= mapSlow;
            sprint = false;
        }
        if (Typing)
        {
            want = Vector3.zero;
            sprint = false;
            lookAt = Eye() + Quaternion.Euler(_bot.Pitch, _bot.Yaw, 0f) * Vector3.forward * 5f;
        }
        if (_quiet && _job != Job.Freeze)
        {
            sprint = false;
            crouch = true;
            want = Vector3.ClampMagnitude(want, CrouchSpeed);
        }
        want += Separation(_bot.Position);
        if (Time.time < _grabCrouchUntil) crouch = true;
        // Lies down only within 1.6 of a hide spot marked as under something, or while frozen low.
        bool lieDown = (_job == Job.Hide && _hideUnder && Flat(_hideSpot - _bot.Position).magnitude < 1.6f)
                       || (_job == Job.Freeze && frozenLow);
        UpdatePosture(want, crouch, lieDown);
        // Speed is clamped by the posture actually reached, which can differ from the crouch
        // requested.
        if (_posture == Crawl) want = Vector3.ClampMagnitude(want, CrawlSpeed);
        else if (_posture == Crouch) want = Vector3.ClampMagnitude(want, CrouchSpeed);

        Vector3 wanted = want;
        // wanted keeps the pre-door velocity for logging and look direction, unless DoorTick
        // rewrote the move.
        if (DoorTick(wanted, ref want, ref lookAt))
        {
            wanted = want;
            sprint = false;
        }
        if (Plugin.KeyboardMouse.Value) want = Keys(want, sprint);
        PitGuard(ref want);

        Vector3 velocity;
        if (Plugin.RealPhysics.Value && Body() != null)
        {
            Vector3 escape = EscapeFromCart();
            if (escape != Vector3.zero)
            {
                want = escape * WalkSpeed;
                _body.WantJump = true;
            }
            _body.WantVelocity = want;
            // Sprint hysteresis: below 30% energy the bot stops sprinting, and it resumes only at
            // 75%. Example: energy that fell to 0.25 and recovered to 0.5 still doesn't sprint.
            // Fleeing always sprints.
            if (sprint && _job != Job.Flee && !_slackerRun && _body.EnergyMax > 0f)
            {
                float energy = _body.Energy / _body.EnergyMax;
                if (energy < 0.3f) _savingStamina = true;
                else if (energy >= 0.75f) _savingStamina = false;
                if (_savingStamina) sprint = false;
            }
            _body.WantSprint = sprint;
            _body.Posture = _posture;
            if (ShouldJump(want)) _body.WantJump = true;
            SyncBodyIgnores();
            Vector3 feet = _body.Feet;
            velocity = Flat(_body.Rb.velocity);
            CheckBlocked(want, velocity);
            _bot.Velocity = _body.Rb.velocity;
            _bot.Position = feet;
            _bot.Moving = velocity.sqrMagnitude > 0.2f;
            _bot.Sprinting = _body.Sprinting && _bot.Moving;
            _bot.Grounded = _body.Grounded;
        }
        else
        {
            // Kinematic motion: accelerate toward want, move with collision, snap to ground, then
            // rebuild velocity from the real displacement so walls reduce it. Max(dt, 0.0001)
            // avoids dividing by zero.
            velocity = Flat(_bot.Velocity);
            velocity = Vector3.MoveTowards(velocity, want, Accel * dt);
            Vector3 start = _bot.Position;
            Vector3 moved = MoveWithCollision(start, velocity * dt);
            Vector3 landed = SnapToGround(moved, start);
            velocity = Flat(landed - start) / Mathf.Max(dt, 0.0001f);
            velocity = Vector3.ClampMagnitude(velocity, SprintSpeed);
            CheckBlocked(want, velocity);
            _bot.Velocity = velocity;
            _bot.Position = landed;
            _bot.Moving = velocity.sqrMagnitude > 0.2f;
            _bot.Sprinting = sprint && _bot.Moving && _posture == Stand;
            _bot.Grounded = true;
        }
        _bot.Crouching = _posture >= Crouch;
        _bot.Crawling = _posture == Crawl;

        // Carry diagnostics are logged at most every 3 seconds while holding a haul or revive
        // target.
        if (Plugin.CarryLog.Value && _bot.HeldView != 0 && (_job == Job.Haul || _job == Job.Revive)
            && _target != null && Time.time >= _carryLogAt)
        {
            _carryLogAt = Time.time + 3f;
            Plugin.Log.LogInfo(string.Format(
                "[carry] {0} {1}: at {2:0.0},{3:0.0} speed {4:0.0} want {5:0.0} item {6:0.0}m from hands, {7}, path {8}, blocked {9:0.0}s",
                _bot.Name,
                _target.name.Replace("(Clone)", ""),
                _bot.Position.x,
                _bot.Position.z,
                Flat(velocity).magnitude,
                Flat(wanted).magnitude,
                Vector3.Distance(_target.centerPoint, HoldPoint(true)),
                _carry,
                _pathFailed ? "none" : _pathPartial ? "partial" : (_corners.Count - _corner) + " corners left",
                _blockedSince > 0f ? Time.time - _blockedSince : 0f));
        }

        // With keyboard-and-mouse movement, the view follows the intended move rather than the
        // actual velocity.
        Look(Plugin.KeyboardMouse.Value ? wanted : velocity, lookAt, dt);
        UpdatePuller(dt);
        CheckStuck();
    }

    /// <summary>
    /// Decides the job every think. Danger and orders come first, then helping people and the shop.
    /// Current jobs are kept while still valid, and then the TryStart calls run in priority order,
    /// ending in Follow.
    /// </summary>
    private void Think()
    {
        PruneClaims();
        if (Plugin.BotsFlee.Value && AssessDanger()) return;

        if (_order != default)
        {
            // During a level, orders are cleared once it is truck time or on a slacker run.
            if (SemiFunc.RunIsLevel() && (TruckTime() || _slackerRun))
                ClearOrder(false);
            else if (RunOrder())
                return;
        }

        if (_job != Job.Revive && _job != Job.Truck && _job != Job.Cart && _job != Job.Heal && TryHelpPerson()) return;
        if (SemiFunc.RunIsShop() && !_slackerRun && _job != Job.Haul && _job != Job.Heal && TryStartShop()) return;

        // A haul or revive is kept for 75 seconds. It can run up to 240 seconds while held, if the
        // target moves more than 4 in each 20-second window. Example: at 100 seconds, 5 moved
        // keeps it and 2 moved ends it. Failure passes the target and 60 to Failed.
        if ((_job == Job.Haul || _job == Job.Revive) && _target != null && !_target.dead)
        {
            if (Time.time - _jobStarted < 75f) return;
            if (_bot.HeldView != 0 && Time.time - _jobStarted < 240f)
            {
                if (Time.time >= _haulCheckAt)
                {
                    _haulMoved = Vector3.Distance(_target.centerPoint, _haulCheckPos) > 4f;
                    _haulCheckPos = _target.centerPoint;
                    _haulCheckAt = Time.time + 20f;
                }
                if (_haulMoved) return;
            }
            Plugin.Log.LogInfo($"{_bot.Name} gave up on {_target.name}");
            Failed(_target, 60f);
            DropJob(nameof(Think));
        }
        else if (_job == Job.Cart && _pushing != null)
        {
            // Cart pushing is dropped after 90 seconds or when truck time arrives.
            if (Time.time - _jobStarted < 90f && !TruckTime()) return;
            DropJob(nameof(Think));
        }
        else if (_job == Job.Activate)
        {
            // Activation is kept only while the target is idle and no extraction point is active.
            if (_activateTarget != null && _activateTarget.StateIs(ExtractionPoint.State.Idle) && !RoundDirector.instance.extractionPointActive) return;
            DropJob(nameof(Think));
        }
        else
        {
            if (_job == Job.Truck && (TruckTime() || _slackerRun || _finalSeen)) return;
            if (_job == Job.Assist && AssistStillNeeded()) return;
            if (_job == Job.Heal && HealStillGoing()) return;
            if (_job == Job.Open && OpenStillGoing() && !TruckTime()) return;
            if (_job == Job.Gnome && GnomeStillGoing() && !TruckTime()) return;
            if (_job == Job.Escort && EscortStillNeeded()) return;
            if (_job == Job.Use && UseStillGoing()) return;
            // Explore and HangOut are not dropped here. They simply get re-evaluated by the start
            // chain below.
            if (_job != default && _job != Job.Explore && _job != Job.HangOut) DropJob(nameof(Think));
        }

        if (TryStartRevive()) return;
        LearnTeamHealthInTruck();
        if (TryStartHeal()) return;
        if (TryStartTruck()) return;
        if (TryStartGnome()) return;
        if (TryStartAssist()) return;
        if (TryStartEscort()) return;
        if (TryStartDrive()) return;
        if (Plugin.BotsHaul.Value && TryStartCart()) return;
        if (Plugin.BotsHaul.Value && TryStartActivate()) return;
        if (Plugin.BotsHaul.Value && TryStartHaul()) return;
        if (Plugin.BotsOpen.Value && TryStartOpen()) return;
        if (SemiFunc.RunIsLobby() && TryStartUseItem()) return;
        // If nothing else applies, the bot hangs out, tags along, explores when allowed, or falls
        // back to following.
        if (HangingOutHere)
        {
            _job = Job.HangOut;
            return;
        }
        if (TagAlong())
        {
            _job = Job.Follow;
            return;
        }
        if (Plugin.BotsExplore.Value && TryStartExplore()) return;
        _job = Job.Follow;
    }
}
