using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots;

/// <summary>
/// The robot's whole decision loop. Every few ticks it looks at the situation and picks
/// one job: deal with a monster if one is close, otherwise get an objective done, otherwise
/// do a useful odd job, otherwise follow someone, otherwise just wander around being useful.
/// </summary>
internal partial class BotBrain
{
    private const float PeopleSightRange = 30f;
    private const float ShareRange = 15f;
    private const float ForgetPerson = 90f;

    public static bool MuteReplies;

    private static float _boxesAt;
    private static bool _boxesFound;
    private float _boxLookAt;
    private float _openCheckAt;
    private Box _openBox;
    private OpenStep _openStep;
    private bool _openAsked;
    private Vector3? _openSpot;
    private float _openSpotAt;
    private int _openSpotTries;
    private Vector3 _openLocal;
    private float _openBest;
    private float _openProgressAt;
    private int _openFlips;
    private int _openRegrabs;
    private float _peekUntil;
    private int _peekBefore;
    private int _openSweep;
    private Vector3 _openSweepAt;

    private const float WalkSpeed = 3.2f;
    private const float SprintSpeed = 5.6f;
    private const float CarrySpeed = 2.2f;
    private const float CrouchSpeed = 1.6f;
    private const float CrawlSpeed = 0.9f;
    private const float Accel = 18f;
    private const float EyeHeight = 1.5f;
    private const float ReachDistance = 3.5f;
    private const float Radius = 0.32f;
    private const float BodyHeight = 1.7f;
    private const float StepHeight = 0.4f;
    private const float Skin = 0.03f;
    private const int Stand = 0;
    private const int Crouch = 1;
    private const int Crawl = 2;

    private static BotBrain _activator;
    private readonly BotInfo _bot;
    private int _corner;
    private float _repathAt;
    private Vector3 _pathGoal;
    private Job _job;
    private Job _jobBeforeFreeze;
    private float _thinkAt;
    private float _jobStarted;
    private PlayerAvatar _leader;
    private bool _walking;
    private bool _sprinting;
    private readonly float _followDist;
    private readonly float _sideBias;
    private Threat _danger;
    private Vector3 _fleeTo;
    private float _fleeUntil;
    private bool _fleeRun;
    private float _freezeUntil;
    private bool _quiet;
    private Vector3 _hideSpot;
    private bool _hideUnder;
    private float _hideStarted;
    private int _posture;
    private float _heardUpTo;
    private Vector3 _attention;
    private float _attentionNext;
    private float _listenUntil;
    private float _attentionUntil;
    private LevelPoint _explore;
    private float _exploreStarted;
    private float _scanAt;
    private float _scanYaw;
    private bool _wasTumbling;
    private float _tumbleStarted;
    private bool _tumbleOnPurpose;
    private float _nextDiveAt;
    private PhysGrabObject _target;
    private PlayerAvatar _reviveOf;
    private PhysGrabCart _cart;
    private PhysGrabCart _pushing;
    private Carry _carry;
    private float _deliverStarted;
    private float _grabbedAt;
    private float _itemBlocked;
    private float _crampedCheckAt;
    private bool _itemCramped;
    private int _wedgedCount;
    private Vector3? _approachFrom;
    private ExtractionPoint _activateTarget;
    private Vector3 _progressPos;
    private float _progressAt;
    private Vector3 _sidestep;
    private float _sidestepUntil;
    private bool _wasDisabled;
    private BotBody _body;
    private PhysGrabObject _bodyIgnoresHeld;
    private float _glanceAt;
    private float _glanceYaw;
    private float _seeAt;
    private float _tagAlongUntil;
    private float _tagAlongRollAt;
    private ExtractionPoint _reviveEP;
    private float _headCartCheckAt;

    private const float SightRange = 22f;
    private const float SightHalfAngle = 60f;
    private const float FeelRange = 3f;
    private const float RememberSeen = 5f;
    private const float RememberHeard = 4f;

    private float _escapeLogAt;
    private float _liftUntil;
    private float _snagGraceUntil;
    private PhysGrabObject _holdSizeOf;
    private float _holdHalfH;
    private Vector3 _avoidDir;
    private float _avoidUntil;
    private bool _pathFailed;
    private bool _pathPartial;
    private float _yawVel;
    private float _pitchVel;
    private float _tapPhase;
    private bool _jobWantsToMove;
    private float _grabCrouchUntil;
    private float _carryLogAt;
    private float _helpAskedAt;
    private float _haulCheckAt;
    private Vector3 _haulCheckPos;
    private static BotBrain _driver;
    private static BotBrain _escort;
    private CartGoal _cartGoal;
    private Vector3 _cartDest;
    private float _cartDecideAt;
    private bool _cartForPerson;
    private PhysGrabCart _escortCart;
    private bool _escortHaul;
    private bool _guarding;
    private Vector3 _cartThreatPos;
    private Vector3? _guardSpot;
    private Vector3? _detour;
    private bool _routeLogged;
    private PhysGrabCart _cartMeasured;
    private Vector3 _cartHalf;
    private Vector3 _cartCenterLocal;
    private float _cartBackUntil;
    private Vector3 _cartBackTurn;
    private bool _cartAimLogged;
    private Box _door;
    private bool _doorHolding;
    private Vector3 _doorLocal;
    private float _doorStarted;
    private float _doorBest;
    private float _doorProgressAt;
    private int _doorFlips;
    private float _doorCheckAt;
    private PhysGrabHinge _backDoor;
    private float _backUntil;
    private float _backPushAt;
    private float _doorWaitUntil;
    private Vector3 _doorWaitFrom;
    private EnemyParent _gnome;
    private float _gnomeSlamAt;
    private bool _gnomeUp;
    private float _gnomeCheckAt;
    private Vector3? _hangSpot;
    private Vector3 _hangAnchor;
    private bool _hangAnchored;
    private float _hangMoveAt;
    private bool _hangMoving;
    private float _hangLookAt;
    private Vector3? _hangLook;
    private bool _hangInShop;
    private ItemAttributes _browsing;
    private PlayerAvatar _hangWho;
    private static float _necksAt;
    private PlayerAvatar _healing;
    private int _healStartHp;
    private int _healTargetHp;
    private float _healProgressAt;
    private bool _healAsked;
    private float _healCheckAt;
    private Vector3? _sneakTo;
    private bool _sneakUnder;
    private Vector3 _hunterLastPos;
    private float _hunterLastAt;
    private Vector3 _hunterVel;
    private float _frozeAt;
    private Vector3 _zoneCenter;
    private float _zoneRadius;
    private float _zoneUntil;
    private float _escapeUntil;
    private Vector3 _escapeTo;
    private float _mapLearnAt;
    private bool _mapOut;
    private float _mapUntil;
    private float _mapNextAllowed;
    private Action _mapAfter;
    private float _memoryAt;
    private float _shareAt;
    private static float _allCartsAt;
    private OrderKind _order;
    private PlayerAvatar _orderBy;
    private Vector3 _orderPos;
    private float _orderUntil;
    private bool _orderArrived;
    private PlayerAvatar _bringTo;
    private bool _orderMoving;
    private int _orderStuck;
    private PhysGrabObject _setDown;
    private float _setDownStarted;
    private string _setDownWhy;
    private bool _dropNow;
    private bool _savingStamina;
    private ItemAttributes _shopItem;
    private bool _shopPutBack;
    private float _shopCheckAt;
    private float _shopNothingLogAt;
    private static UnityEngine.Object _shopVisit;
    private static int _shopVisitNo;
    private static float _shopSince;
    private static float _stockAt;
    private static bool _budgetSaid;
    private static bool _doneSaid;
    private static bool _buttonSaid;
    private static float _overSaidAt;
    private static string _shopWant;
    private BotPersona _persona;
    private List<string> _voices;
    private SlangStyle _slang;
    private float _talkAt;
    private bool _greeted;
    private float _banterAt;
    private bool _deadLineSaid;
    private PhysGrabObject _heldTalk;
    private string _heldName;
    private float _heldValue;
    private static float _anyTalkAt;

    private const int Chatter = 0;
    private const int Info = 1;
    private const int Urgent = 2;
    private const int Reply = 3;

    private string _typing;
    private string _typingPlain;
    private string _typingFix;
    private int _typingPrio;
    private float _typingDone;
    private bool _typingReply;
    private string _typingTopic;
    private Action _typingAfter;
    private string _deferred;
    private int _deferredPrio;
    private float _deferredAt;
    private bool _deferredReply;
    private string _deferredTopic;
    private Action _deferredAfter;
    private PhysGrabObject _assist;
    private bool _slackerRun;
    private bool _screenMode;
    private float _screenStarted;
    private float _screenGrabbedAt;
    private float _screenNudgeAt;
    private bool _finalSeen;
    private ItemAttributes _useItem;
    private float _useStarted;
    private float _usePressedAt;
    private float _useCheckAt;
    private string _useName;
    private string _useKey;

    /// <summary>Say something back to a player who just talked to this bot, after a short pause and
    /// a little bit of typing - the way answering a person in a call does, instead of the bot
    /// shouting it the instant they've finished. Nothing is said when there is no answer.</summary>
    public void AnswerLater(float delay, BotChat.Ask ask, PlayerAvatar asker, string subject)
    {
        HeardFrom(asker);

        string text = AnswerText(ask, asker, subject);
        if (text == null)
            return;

        // Delays of 0.05 seconds or less are said right away instead of being queued.
        if (delay <= 0.05f)
            Say(text, Reply);
        else
            SayLater(delay, text, Reply, true);
    }

    /// <summary>Say a short acknowledgement aloud as a reply.</summary>
    public void SayAck(string text)
    {
        Say(text, Reply);
    }

    /// <summary>What this bot is able to say to the AI right now, and how to say it.</summary>
    internal string AIBriefing(PlayerAvatar asker)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("You are " + this._bot.Name + ", a crew member in the co-op horror game R.E.P.O.: " +
                      "little robots sent into creepy places to grab valuables and haul them to an extraction " +
                      "point while avoiding monsters. You're one of the crew, talking out loud with a " +
                      "text-to-speech voice to your teammate " + asker.playerName + ".");
        sb.AppendLine("Your personality: " + this.P.Describe() + ". Talk like that.");
        sb.AppendLine("Reply with ONE short spoken line, under 15 words. Casual, a bit funny, no emojis, " +
                      "no stage directions, no quotes, spell numbers as words.");
        sb.AppendLine("Only use the facts below. If you don't know something, say so; never make up where things are.");
        sb.AppendLine("If they're asking you to do something, end your reply with one tag: " +
                      "[FOLLOW] (follow them), [COME] (go to them), [WAIT] (stay where you are), " +
                      "[FREE] (go back to looting on your own), [TRUCK] (go to the truck), [GRAB] (pick up what " +
                      "they're looking at), [BRING] (bring them what they're looking at), [CART] (take charge of " +
                      "the cart). Otherwise no tag.");
        sb.AppendLine();
        sb.AppendLine("What you know right now:");

        sb.AppendLine("- You are: " + DoingNow() + ".");

        PlayerAvatar me = this._bot.Avatar;
        if (me != null && me.playerHealth != null)
            sb.AppendLine("- Your health: " + me.playerHealth.health + " of " + me.playerHealth.maxHealth + ".");

        sb.AppendLine("- You remember " + this._rooms.Count + " rooms of this level.");

        sb.AppendLine("- This save so far: " + HistoryText() + ". Level " +
                      Words((RunManager.instance != null ? RunManager.instance.levelsCompleted : 0) + 1) + " of the run.");

        string room = RoomName(this._bot.Position);
        if (room != null)
            sb.AppendLine("- You're in " + room + ".");

        // The asker's position is given only while they are alive.
        if (asker != null && !asker.isDisabled)
            sb.AppendLine("- " + asker.playerName + " is " + Where(asker.transform.position, false) + " (from you).");

        // Only the monsters the bot knows about get brought up.
        List<Threat> threats = KnownThreats();
        if (threats.Count == 0)
            sb.AppendLine("- No monsters seen or heard lately.");
        foreach (Threat t in threats)
            sb.AppendLine("- A " + MonsterName(t.Kind) + " " + Where(t.Position, true, asker) +
                          " (from " + asker.playerName + "'s view)" + (t.Aggressive ? ", and it's angry" : "") + ".");

        string loot = AnswerText(BotChat.Ask.Loot, asker);
        if (loot != null)
            sb.AppendLine("- Loot: " + loot);

        string cash = AnswerText(BotChat.Ask.Money, asker);
        if (!string.IsNullOrEmpty(cash))
            sb.AppendLine("- Money: " + cash);

        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            if (p != null && p != me && p.isDisabled)
                sb.AppendLine("- " + p.playerName + " is dead.");

        if (Conversation.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Recent chat:");
            foreach (var line in Conversation)
                sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>Carry out (or ignore) the tag the AI may have put on the end of its reply, then
    /// say the rest aloud. An unknown tag is just ignored.</summary>
    internal void FromAI(string text, PlayerAvatar from)
    {
        string action = BotAI.TakeAction(ref text);
        // Quotes and spaces are trimmed only at the ends, after the action tag has been taken off.
        text = text.Trim('"', ' ');
        // Replies are cut to 140 characters, which can stop mid-word.
        if (text.Length > 140)
            text = text.Substring(0, 140);

        // Spell out numbers so the speech voice reads them as words.
        text = System.Text.RegularExpressions.Regex.Replace(text, "\\d+", m => int.TryParse(m.Value, out int n) ? Words(n) : m.Value);

        Plugin.Log.LogInfo(this._bot.Name + " (Claude) -> " + text + (action != null ? " [" + action + "]" : ""));

        // The orders don't speak their own replies here; the AI's line is said instead.
        MuteReplies = true;
        try
        {
            switch (action)
            {
                // A repeat follow order from the same person is ignored, so the bot doesn't restart
                // following them.
                case "FOLLOW":  if (this._order != OrderKind.Follow || this._orderBy != from) OrderFollow(from); break;
                case "COME":    OrderCome(from); break;
                case "WAIT":    OrderHold(from); break;
                case "FREE":    ClearOrder(false); break;
                case "TRUCK":   OrderTruck(from); break;
                case "CART":
                    PhysGrabCart nearby = BotCommands.NearestCart(this._bot.Position);
                    if (nearby != null)
                        OrderCart(from, nearby, false);
                    break;
                case "GRAB":
                case "BRING":
                    PhysGrabObject looked = BotCommands.GazeObject(from);
                    if (looked != null)
                        OrderGrab(from, looked, action == "BRING");
                    break;
            }
        }
        finally
        {
            MuteReplies = false;
        }

        // The AI's line is spoken after the mute is cleared, so it is heard even when an order
        // ran.
        Say(text, Reply);
    }

    // ---------------------------------------------------------------------------------- opening things

    /// Forget every lid, ready for the new map. The static list and its hinge lookup have to go
    /// too: a chest at the same spot as last level is a different chest.
    private static void ResetBoxStatics()
    {
        // The hinge lookup is keyed by hinge object; leaving it filled would skip or mismatch the
        // hinges of the new level.
        Boxes.Clear();
        BoxOf.Clear();
        // Claims point at bots and boxes from the old level and have to be cleared along with
        // them.
        OpenClaims.Clear();
        _boxesAt = 0f;
        _boxesFound = false;
    }

    /// <summary>Find every lid in the generated level: a hinge on a chest / cabinet / wardrobe /
    /// shelf and the like. Done once the level has been generated; until then it tries again
    /// every five seconds.</summary>
    internal static void FindBoxes()
    {
        // The five-second wait is set before the generation check, so an ungenerated level is
        // polled at most once every five seconds.
        if (_boxesFound || Time.time < _boxesAt || !SemiFunc.RunIsLevel())
            return;
        _boxesAt = Time.time + 5f;

        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;

        foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
        {
            // Hinges already recorded are skipped, as are hinges with no grab object.
            if (hinge == null || BoxOf.ContainsKey(hinge) || hinge.physGrabObject == null)
                continue;

            // Tell boxes apart by the name of the furniture the hinge sits on.
            Transform body = hinge.transform.parent;
            if (body == null)
                continue;
            string name = body.name;
            // Furniture is included only when its name matches the box pattern and doesn't match
            // the exclusion pattern.
            if (NotBox.IsMatch(name) || !BoxName.IsMatch(name))
                continue;

            Box box = new Box { Hinge = hinge, Door = hinge.physGrabObject, Kind = KindOf(name) };

            // Where the furniture is, and how big it is.
            bool got = false;
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
            {
                if (r == null)
                    continue;
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    if (r.enabled)
                    {
                        // A default Bounds sits at the world origin, so the first renderer has
                        // to *replace* it, not expand it. Expanding is right for every renderer
                        // after that.
                        if (!got)
                            box.Furniture = r.bounds;
                        else
                            box.Furniture.Encapsulate(r.bounds);
                        got = true;
                    }
            }
            // Without a visible mesh, a one-metre cube around the lid stands in for the furniture
            // bounds.
            if (!got)
                box.Furniture = new Bounds(hinge.physGrabObject.centerPoint, Vector3.one);

            Boxes.Add(box);
            BoxOf[hinge] = box;
        }

        // Found is set even when no lids turned up, so a level without any isn't searched again
        // until the reset.
        _boxesFound = true;
        Plugin.Log.LogInfo(string.Format("Found {0} things that open (chests, cabinets, wardrobes...)", Boxes.Count));
    }

    /// <summary>What to call it in a sentence, read from the furniture's name.</summary>
    private static string KindOf(string name)
    {
        string n = name.ToLowerInvariant();
        if (n.Contains("chest")) return "chest";
        if (n.Contains("wardrobe")) return "wardrobe";
        if (n.Contains("bookshel")) return "bookshelf";
        if (n.Contains("fridge")) return "fridge";
        if (n.Contains("locker")) return "locker";
        if (n.Contains("safe")) return "safe";
        if (n.Contains("cabinet")) return "cabinet";
        if (n.Contains("garbage") || System.Text.RegularExpressions.Regex.IsMatch(n, "(^| )bin( |$)")) return "trash can";
        if (n.Contains("bajamaja")) return "porta potty";
        if (n.Contains("toilet")) return "toilet";
        return "cabinet";
    }

    /// <summary>This lid is gone, broken or has lost its joint.</summary>
    private static bool BoxGone(Box b)
    {
        return b == null || b.Hinge == null || b.Door == null ||
               b.Hinge.broken || b.Hinge.dead || b.Hinge.joint == null;
    }

    /// <summary>How open this lid is right now, in degrees: 0 is shut. Read off the hinge
    /// joint's angle.</summary>
    internal static float OpenAngle(Box b)
    {
        return b.Hinge.joint == null ? 0f : Mathf.Abs(b.Hinge.joint.angle);
    }

    /// <summary>How far to swing this lid before stopping: based on the biggest turn its hinge
    /// allows, or 180 degrees when it has no limits at all.</summary>
    internal static float OpenTarget(Box b)
    {
        HingeJoint joint = b.Hinge.joint;
        JointLimits lim = joint.limits;
        // Only the larger of the two limit magnitudes counts, since the lid may open towards
        // either the negative or positive side.
        float max = joint.useLimits ? Mathf.Max(Mathf.Abs(lim.min), Mathf.Abs(lim.max)) : 180f;

        // A lid on a level hinge goes close to its stop; a side door only part of the way.
        HingeAnchor(b, out Vector3 axis);
        // An axis with a small vertical part lies flat, so this is a chest-style lid. The 0.5
        // cutoff matches the check in IsLid.
        bool horizontal = Mathf.Abs(axis.y) < 0.5f;

        if (horizontal)
            return Mathf.Max(max - 8f, Mathf.Min(max, 95f));
        // A side door swings to 70 percent of its limit, never past 75 degrees. A 90-degree limit
        // gives 63; no limits gives min(75, 126) = 75.
        return Mathf.Min(75f, max * 0.7f);
    }

    /// <summary>Is this a horizontal lid (chest top) rather than a side door: its hinge line
    /// lies flat rather than standing up.</summary>
    internal static bool IsLid(Box b)
    {
        Vector3 axis;
        HingeAnchor(b, out axis);
        return Mathf.Abs(axis.y) < 0.5f;
    }

    /// <summary>The lid already stands open, measured off the hinge joint.</summary>
    private static bool LooksOpen(Box b)
    {
        return OpenAngle(b) > 30f;
    }

    // ------------------------------------------------------------------------------ deciding to bother

    // How far away a box may be for this bot to bother: greedier bots go further.
    private float BoxRange => Mathf.Lerp(8f, 16f, this.P.Greed);

    /// <summary>Keep an eye out for loot boxes: remember the ones in clear sight nearby, and mark
    /// the ones already hanging open as done.</summary>
    private void LookForBoxes()
    {
        if (Time.time < this._boxLookAt)
            return;
        this._boxLookAt = Time.time + 0.8f;

        FindBoxes();
        if (Boxes.Count == 0)
            return;

        Vector3 eye = Eye();
        foreach (Box b in Boxes)
        {
            if (BoxGone(b) || this._boxDone.Contains(b))
                continue;
            Vector3 at = b.Door.centerPoint;
            // 196 is 14 squared, so only lids within 14 m of the eye are looked at.
            if ((at - eye).sqrMagnitude > 196f)
                continue;
            if (!InView(at, 65f, 2.5f))
                continue;
            // The door and its furniture are passed to the line check so the lid's own body
            // doesn't block the view of itself.
            if (!ClearLine(eye, at, b.Door, b.Hinge.transform.parent))
                continue;

            this._boxSeen.Add(b);
            // A lid that's already hanging open is done, unless another bot is working on it.
            if (LooksOpen(b))
            {
                BotBrain other;
                // A lid that opened by itself or was left open by this bot counts as done; one
                // another bot is still swinging is left alone so it isn't dropped halfway.
                if (!OpenClaims.TryGetValue(b, out other) || other == this)
                    this._boxDone.Add(b);
            }
        }
    }

    /// <summary>Would this bot open this one? Not every chest gets opened: greedier and more
    /// careful bots are likelier to, sociable ones less so. Decided the same way every time for
    /// the same bot and box. Toilets and porta potties are rarely opened.</summary>
    private bool WantsToOpen(Box b)
    {
        const int n = 65535;
        // The roll is a stable fraction from 0 to 1 built from the bot's name hash and the hinge
        // instance ID, so the same bot always makes the same call on the same lid. The & binds
        // looser than + and *, so the mask applies to the whole sum. For example, a masked value
        // of 32767 gives a roll of about 0.5.
        float roll = (Name.GetHashCode() * 31 + b.Hinge.GetInstanceID() & n) / (float)n;

        // With every trait at 0 the chance is 0.45; full greed and care with no social side give
        // 1.10, so that bot opens every lid it considers. A chance at or below 0 means the lid is
        // never opened.
        float chance = 0.45f + 0.45f * this.P.Greed + 0.20f * this.P.Careful - 0.15f * this.P.Social;
        if (b.Kind == "toilet" || b.Kind == "porta potty")
            chance -= 0.35f;
        return roll < chance;
    }

    private bool TryStartOpen()
    {
        if (Time.time < this._openCheckAt || !SemiFunc.RunIsLevel() || Boxes.Count == 0)
            return false;
        this._openCheckAt = Time.time + 1f;

        if (this._bot.HeldView != 0 || this._bot.HoldingStatic || InDanger() || TruckTime() || this._slackerRun)
            return false;

        Box pick = null;
        float best = float.MaxValue;
        float range = this.BoxRange;
        foreach (Box b in this._boxSeen)
        {
            if (BoxGone(b) || this._boxDone.Contains(b) || this._boxSkip.Contains(b))
                continue;

            BotBrain holder;
            // A claim only blocks this bot while the holder is still working on that very lid; a
            // stale claim left in the table is ignored.
            if (OpenClaims.TryGetValue(b, out holder) && holder != this && holder != null && holder._openBox == b)
                continue;

            // A lid that's already up has nothing left in it - mark it done and move on.
            if (LooksOpen(b))
            {
                this._boxDone.Add(b);
                continue;
            }

            Vector3 at = b.Door.centerPoint;
            float d = Vector3.Distance(at, this._bot.Position);
            // Lids beyond BoxRange are skipped here but not put on the skip list, so they can be
            // picked up later once the bot is closer.
            if (d > range || !SafeSpot(at))
                continue;

            // A refusal is stored, so the roll isn't made again for this lid; the outcome would be
            // the same anyway.
            if (!WantsToOpen(b))
            {
                this._boxSkip.Add(b);
                continue;
            }
            if (d < best)
            {
                best = d;
                pick = b;
            }
        }

        if (pick == null)
            return false;

        StartOpen(pick, false);

        // Toilets always get a line; anything else only sometimes.
        if (pick.Kind == "toilet" || pick.Kind == "porta potty")
            Say(Line("opentoilet", item: pick.Kind), Chatter, "opentoilet:" + this._bot.Name, 120f);
        else if (UnityEngine.Random.value < 0.3f)
            Say(Line("openbox", item: pick.Kind), Chatter, "openbox:" + this._bot.Name, 40f);
        return true;
    }

    /// <summary>Start opening a specific lid. <paramref name="asked"/> when a player asked for
    /// it.</summary>
    private void StartOpen(Box b, bool asked)
    {
        // Any current job is dropped first, so whatever it was holding or claiming is let go
        // before the lid is claimed.
        DropJob("StartOpen", 235);
        this._job = Job.Open;
        this._openBox = b;
        this._peekBefore = SeenInside(b);
        this._openStep = OpenStep.Approach;
        this._openAsked = asked;
        this._openSpot = null;
        this._openSpotAt = 0f;
        this._openSpotTries = 0;
        this._openFlips = 0;
        this._openRegrabs = 0;
        this._jobStarted = Time.time;
        // The claim is overwritten, so a second bot starting on the same lid takes the claim away
        // from the first.
        OpenClaims[b] = this;
        this._corners.Clear();
        ResetProgress();

        Plugin.Log.LogInfo(this._bot.Name + " is going to open a " + b.Kind + " (" + b.Hinge.transform.parent.name + ")");
    }

    private void StopOpen()
    {
        Box b = this._openBox;
        this._openBox = null;
        if (b == null)
            return;

        BotBrain holder;
        // The claim is removed only when this bot still holds it, so another bot's claim on the
        // same lid stays.
        if (OpenClaims.TryGetValue(b, out holder) && holder == this)
            OpenClaims.Remove(b);

        // Let go of the lid if the bot is still holding it.
        if (this._bot.HeldView != 0 && b.Door != null && b.Door.photonView != null && this._bot.HeldView == b.Door.photonView.ViewID)
            BotGrab.Release(this._bot);
    }

    /// Still working on a lid that's there, and not for too long.
    private bool OpenStillGoing()
    {
        // An opening attempt gives up after 30 seconds, counted from the job's start.
        return this._openBox != null && !BoxGone(this._openBox) && Time.time - this._jobStarted < 30f;
    }

    /// <summary>Done with this lid: mark it done and, when opening everything nearby, go on to
    /// the next one.</summary>
    private void FinishOpen(bool looked)
    {
        Box finished = this._openBox;
        if (finished != null)
        {
            this._boxDone.Add(finished);

            // Bots nearby count it as done too.
            if (looked)
                foreach (BotBrain other in BotManager.Brains)
                    if (other != null && other != this && other.Alive &&
                        Vector3.Distance(other.Position, finished.Door.centerPoint) < 10f)
                        other._boxDone.Add(finished);
        }

        StopOpen();
        DropJob("FinishOpen", 280);
        // Resetting the think time makes the bot pick its next job on the very next tick.
        this._thinkAt = 0f;

        // Opening everything: as soon as that lid is done, open the next one too.
        if (this._openSweep > 0 && looked)
        {
            this._openSweep--;
            Box more = NextInSweep();
            if (more != null)
            {
                // StartOpen doesn't reset the sweep count, but the count is kept and put back so
                // nothing in between can clear it.
                int left = this._openSweep;
                StartOpen(more, true);
                this._openSweep = left;
                return;
            }
            // That's all of them - say so.
            this._openSweep = 0;
            Say(Line("opensweepdone"),
                Info, "opensweepdone:" + this._bot.Name, 20f);
        }
    }

    /// <summary>The nearest unopened lid within ten metres of where the sweep started that no
    /// other bot is working on.</summary>
    private Box NextInSweep()
    {
        Box pick = null;
        float best = float.MaxValue;
        foreach (Box b in Boxes)
        {
            if (BoxGone(b) || this._boxDone.Contains(b) || LooksOpen(b))
                continue;

            BotBrain holder;
            if (OpenClaims.TryGetValue(b, out holder) && holder != this && holder != null && holder._openBox == b)
                continue;

            // Distance is measured from where the sweep started, not from the bot, so the sweep
            // stays in one area however far the bot walks.
            float d = Vector3.Distance(b.Door.centerPoint, this._openSweepAt);
            if (d < 10f && d < best)
            {
                best = d;
                pick = b;
            }
        }
        return pick;
    }

    // ------------------------------------------------------------------------------- where to stand

    /// <summary>Where the lid turns about - and which way its axis points, normalised, because the
    /// callers all want a direction, not a length.</summary>
    internal static Vector3 HingeAnchor(Box b, out Vector3 axis)
    {
        HingeJoint joint = b.Hinge.joint;
        // The axis is normalised because FromAxis and the projections depend on a unit axis. A
        // longer axis would scale the dot product and throw off the distances.
        axis = joint.transform.TransformDirection(joint.axis).normalized;
        return joint.transform.TransformPoint(joint.anchor);
    }

    /// <summary>Distance from a point to the hinge line rather than the hinge point itself, so a
    /// standing spot further out along a long hinge span isn't charged for being out along it.</summary>
    private static float FromAxis(Vector3 p, Vector3 anchor, Vector3 axis)
    {
        Vector3 d = p - anchor;
        // The part of the offset along the axis is removed, leaving the distance straight out from
        // the hinge line.
        return (d - axis * Vector3.Dot(d, axis)).magnitude;
    }

    /// <summary>Somewhere to stand while opening this lid: on the navmesh around it, far enough
    /// from the hinge line that the lid swings clear, within reach and with a clear line to it.
    /// Spots close to the bot and out in front of the furniture are preferred. None when there
    /// is no such spot.</summary>
    private Vector3? FindOpenSpot(Box b)
    {
        Vector3 origin = b.Door.centerPoint;
        Vector3 anchor = HingeAnchor(b, out Vector3 axis);

        // Stand at least twice as far from the hinge line as the lid's middle, plus a little.
        float min = FromAxis(origin, anchor, axis) * 2f + 0.35f;

        Vector3? best = null;
        float bestCost = float.MaxValue;

        for (int n = 0; n < 16; n++)
        {
            // Sixteen headings 22.5 degrees apart make a full circle, each tried at three
            // distances, for 48 candidates in all.
            Vector3 heading = Quaternion.Euler(0f, n * 22.5f, 0f) * Vector3.forward;

            foreach (float range in new[] { 1.3f, 1.9f, 2.6f })
            {
                if (!NavMesh.SamplePosition(origin + heading * range, out NavMeshHit hit, 1.2f, -1))
                    continue;
                Vector3 spot = hit.position;
                // A spot is dropped only when it is off both from the bot's height and from the
                // lid's height, so a spot on the bot's own floor is kept even when the lid sits
                // higher.
                if (Mathf.Abs(spot.y - this._bot.Position.y) > 3f && Mathf.Abs(spot.y - origin.y) > 2.5f)
                    continue;

                // Measured to the hinge line at the lid's height.
                Vector3 from = new Vector3(spot.x, origin.y, spot.z);
                if (FromAxis(from, anchor, axis) < min)
                    continue;

                Vector3 eye = spot + Vector3.up * EyeHeight;
                // The eye must stay within 3.1 m of the lid, a little under ReachDistance, so the
                // grab still reaches once the bot is standing there.
                if ((origin - eye).magnitude > 3.1f)
                    continue;
                if (!BotGrab.GrabLine(this._bot, eye, origin, b.Door.transform))
                    continue;

                // Prefer spots close by and out in front of the furniture.
                Vector3 away = Flat(origin - b.Furniture.center);
                // The squeeze runs from -1 behind the furniture to 1 straight out in front. It
                // counts as 0 when the lid's middle is within 0.1 m of the furniture's centre,
                // where no front can be told.
                float squeeze = away.sqrMagnitude > 0.01f ? Vector3.Dot(Flat(spot - origin).normalized, away.normalized) : 0f;
                // Being straight out front counts as much as standing 1.5 m closer to
                // the bot.
                float cost = Vector3.Distance(spot, this._bot.Position) - squeeze * 1.5f;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = spot;
                }
            }
        }
        return best;
    }

    /// <summary>Where to take hold of the lid: a point on one of its colliders that is within
    /// reach and in clear line from the eye, as far from the hinge line as possible - the hinge
    /// end of the lid barely moves.</summary>
    private bool PickDoorPoint(Box b, Vector3 eye, out Vector3 point, out PhysGrabObjectCollider which)
    {
        point = Vector3.zero;
        which = null;

        Vector3 anchor = HingeAnchor(b, out Vector3 axis);

        float bestScore = float.MinValue;
        foreach (PhysGrabObjectCollider c in b.Door.GetComponentsInChildren<PhysGrabObjectCollider>())
        {
            Collider col = c.GetComponent<Collider>();
            if (col == null || !col.enabled || col.isTrigger)
                continue;

            // A point on the collider out towards the lid's free edge, away from the hinge line.
            Vector3 at = col.bounds.center;
            Vector3 arm = at - anchor;
            Vector3 across = arm - axis * Vector3.Dot(arm, axis);
            // The aim point is pushed 70 percent further from the hinge line than the collider's
            // centre, then pulled back onto the collider's surface.
            Vector3 reach = col.ClosestPoint(at + across * 0.7f);

            // Candidates run from the free edge inward to the point nearest the eye and the
            // collider centre, so some point on the lid is still tried when the far edge is
            // blocked or out of reach.
            foreach (Vector3 candidate in new[] { reach, Vector3.Lerp(at, reach, 0.5f), col.ClosestPoint(eye), at })
            {
                if ((candidate - eye).magnitude > ReachDistance)
                    continue;
                if (!BotGrab.GrabLine(this._bot, eye, candidate, b.Door.transform))
                    continue;

                // Far from the hinge, and not too far from the eye.
                float score = FromAxis(candidate, anchor, axis) - (candidate - eye).magnitude * 0.2f;
                if (score > bestScore)
                {
                    bestScore = score;
                    point = candidate;
                    which = c;
                }
            }
        }
        // False when no collider gave a point in reach with a clear line; point and which are then
        // zero and null.
        return which != null;
    }

    /// <summary>Which way round to swing this lid: -1 or 1. A lid whose limits only allow one
    /// way goes that way; otherwise it's chosen by which of two small turns either way leaves
    /// the grab point nearer the bot's eye.</summary>
    internal static float OpenDirection(Box b, Vector3 grab, Vector3 eye)
    {
        HingeJoint joint = b.Hinge.joint;
        JointLimits lim = joint.limits;
        // Limits that only go negative force the negative direction. The one-degree slack lets a
        // stop at almost zero still count as closed on that side.
        if (joint.useLimits && lim.max <= 1f && lim.min < -1f)
            return -1f;
        // Limits that only go positive force the positive direction.
        if (joint.useLimits && lim.min >= -1f && lim.max > 1f)
            return 1f;

        Vector3 anchor = HingeAnchor(b, out Vector3 axis);
        Vector3 arm = grab - anchor;
        Vector3 ahead = anchor + Quaternion.AngleAxis(30f, axis) * arm;
        Vector3 back = anchor + Quaternion.AngleAxis(-30f, axis) * arm;
        // The grab point is turned 30 degrees each way about the hinge line. The swing that brings
        // it nearer the eye is picked, so the bot pulls the lid towards itself rather than pushing
        // it away.
        return (ahead - eye).sqrMagnitude > (back - eye).sqrMagnitude ? -1 : 1;
    }
}
