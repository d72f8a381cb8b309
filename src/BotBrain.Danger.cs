/*
 * Decides each tick whether danger should override a bot's work, and picks what work it takes up
 * next. AssessDanger ranks the known threats into freeze, flee or hide, swaps the bot's job to
 * match, then hands the old job back once things calm down. DropJob clears everything a job set
 * up. The Claims map, which its static use in PruneClaims shows is shared by every brain, keeps
 * two bots off the same object. TryStartRevive and TryStartHaul filter candidates through
 * Available, SafeSpot, OnNavmesh and InSomeCart, pick a cart with HeadCart, CartFor or KnownCart,
 * and hand off to StartCarry.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using HarmonyLib;

namespace RepoBots;

// One brain per bot. Decides what to do and drives the avatar.
internal partial class BotBrain
{
    /// <summary>
    /// Rolls at most once every 25 s, whether or not anyone is near. The chance is Clamp01((Social
    /// - 0.45) * 1.6), so Social 0.8 gives 0.56 and any Social of 0.45 or less gives 0. A
    /// successful roll needs the nearest person within 25 m and opens a 25 s window. The result is
    /// true only inside that window and while PickLeader finds someone.
    /// </summary>
    private bool TagAlong()
    {
        float now = Time.time;
        if (now >= _tagAlongRollAt)
        {
            _tagAlongRollAt = now + 25f;
            float chance = Mathf.Clamp01((P.Social - 0.45f) * 1.6f);
            PlayerAvatar person = NearestPerson(_bot.Position);
            Vector3? where = null;
            if (person != null)
            {
                where = PersonPos(person);
            }
            if (where.HasValue && Vector3.Distance(where.Value, _bot.Position) < 25f && Random.value < chance)
            {
                _tagAlongUntil = now + 25f;
                Plugin.Log.LogInfo(_bot.Name + " is tagging along with " + person.playerName + " for a bit");
            }
        }
        // The window can stay open past later rolls that fail, because a failed roll never
        // shortens _tagAlongUntil.
        return now < _tagAlongUntil && PickLeader() != null;
    }

    /// <summary>
    /// Counts failures per object and blacklists it, which Available then honours. The first two
    /// failures block it for blacklistFor seconds. From the third on, the block is 99999 s, so the
    /// object is in effect dropped for the rest of the level.
    /// </summary>
    private void Failed(PhysGrabObject o, float blacklistFor)
    {
        if (o == null)
        {
            return;
        }
        Fails.TryGetValue(o, out int count);
        count++;
        Fails[o] = count;
        Blacklist[o] = Time.time + (count >= 3 ? 99999f : blacklistFor);
        if (count >= 3)
        {
            Plugin.Log.LogInfo(string.Format("{0} is leaving {1} alone (failed {2} times)", _bot.Name, o.name, count));
        }
    }

    /// <summary>
    /// The compiler fills who and line with the calling member and line. They appear in the log,
    /// and who also goes to ShopJobEnded. The method always leaves the bot on Job.Follow, so a
    /// caller that wants another job must set it afterwards, as AssessDanger does.
    /// </summary>
    private void DropJob([CallerMemberName] string who = "", [CallerLineNumber] int line = 0)
    {
        if (_target != null && (_job == Job.Haul || _job == Job.Revive))
        {
            Plugin.Log.LogInfo(string.Format("{0} stopped {1} of {2} ({3}:{4}, {5})",
                _bot.Name, _job, _target.name, who, line, _bot.HeldView != 0 ? "holding" : "not holding"));
        }
        if (_bot.HeldView != 0)
        {
            ReleaseHeld();
        }
        // A claim is removed only when this brain owns it, so clearing a stale _target never frees
        // an object another bot has taken.
        if (_target != null && Claims.TryGetValue(_target, out BotBrain targetOwner) && targetOwner == this)
        {
            Claims.Remove(_target);
        }
        if (_pushing != null && Claims.TryGetValue(_pushing.physGrabObject, out BotBrain cartOwner) && cartOwner == this)
        {
            Claims.Remove(_pushing.physGrabObject);
        }
        // This is released only when it points at this brain; another bot's activation is left
        // alone.
        if (_activator == this)
        {
            _activator = null;
        }
        _target = null;
        _reviveOf = null;
        _reviveEP = null;
        _cart = null;
        _pushing = null;
        _activateTarget = null;
        _carryProblemSince = -1f;
        StopAssist();
        if (_healing != null)
        {
            StopHeal(false);
        }
        if (_openBox != null)
        {
            StopOpen();
        }
        _door = null;
        _doorHolding = false;
        _gnome = null;
        _backDoor = null;
        _escortHaul = false;
        _bringTo = null;
        ShopJobEnded(who);
        _shopItem = null;
        _shopPutBack = false;
        // _useItem survives unless the job being dropped is Use itself.
        if (_useItem != null && _job == Job.Use)
        {
            _useItem = null;
        }
        if (_screenMode)
        {
            StopScreen();
        }
        _job = Job.Follow;
    }

    /// <summary>
    /// Returns true while danger behaviour owns the bot this tick. The order of precedence is
    /// freeze (unless something must be fled), flee, hide, the wait after hiding, and finally
    /// restoring the interrupted job. Nerve shrinks every range: at nerve 0 the notice, hide and
    /// unknown ranges are 14, 7 and 9 m, and at nerve 1 they are 7, 3.5 and 3.5 m.
    /// </summary>
    private bool AssessDanger()
    {
        // Both are rebuilt from scratch each call, so a threat that drops out stops muting the bot
        // or steering its gaze.
        _quiet = false;
        _dontLook.Clear();
        Vector3 eye = Eye();
        bool hurtRecently = Time.time - _bot.LastHurtTime < 2f;
        float nerve = Nerve;
        float noticeRange = Mathf.Lerp(14f, 7f, nerve);
        float hideRange = Mathf.Lerp(7f, 3.5f, nerve);
        float unknownRange = Mathf.Lerp(9f, 3.5f, nerve);
        Threat fleeFrom = null;
        bool fleeRun = true;
        Threat freezeFor = null;
        Threat hideFrom = null;
        float fleeDist = float.MaxValue;
        float hideDist = float.MaxValue;
        Perceive();
        // When the bot is heading out (truck job, truck time, a slacker run or the final stage
        // seen), the hide and flee rules are rewritten further down.
        bool leaving = _job == Job.Truck || TruckTime() || _slackerRun || _finalSeen;
        bool inTruck = _bot.Avatar.RoomVolumeCheck != null && _bot.Avatar.RoomVolumeCheck.inTruck;

        foreach (Threat threat in KnownThreats())
        {
            float dist = Vector3.Distance(threat.Position, eye);
            // Threats beyond 40 m and gnomes are skipped before any rule is applied.
            if (dist > 40f || IsGnome(threat))
            {
                continue;
            }
            bool seen = _seenNow.Contains(threat.Parent);
            bool onMe = threat.Target == _bot.Avatar;
            // Activity is judged by substring match on the state name, so any state containing
            // "Stun", "Spawn", "Dead" and so on counts as inactive.
            bool inactive = threat.State.Contains("Leave") || threat.State.Contains("Despawn") || threat.State.Contains("Stun")
                || threat.State.Contains("Spawn") || threat.State.Contains("Disabled") || threat.State.Contains("Dead")
                || threat.State.Contains("Death");

            // Every rule handled here ends in continue, so only threats with some other rule reach
            // the general flee and hide logic below.
            switch (threat.Rule)
            {
                case ThreatRule.Freeze:
                    if (inactive)
                    {
                        continue;
                    }
                    if (dist < 40f)
                    {
                        _quiet = true;
                    }
                    // A freeze is triggered within 9 m, within 16 m while holding something, or
                    // within SightRange when HunterComing says the threat is approaching.
                    if (dist < 9f || (_bot.HeldView != 0 && dist < 16f) || (dist < SightRange && HunterComing(threat)))
                    {
                        freezeFor = threat;
                    }
                    continue;
                case ThreatRule.DontLook:
                    if (dist < 25f)
                    {
                        _dontLook.Add(threat.Position);
                    }
                    // A DontLook threat that is aggressive and targeting this bot within 15 m
                    // makes it walk away (fleeRun false) rather than run.
                    if (threat.Aggressive && onMe && dist < 15f && dist < fleeDist)
                    {
                        fleeFrom = threat;
                        fleeDist = dist;
                        fleeRun = false;
                    }
                    continue;
                case ThreatRule.Harmless:
                    // A harmless-rule threat still counts as a flee candidate when it is
                    // aggressive, its state lacks "Small", and it targets this bot or is within 6
                    // m.
                    if (threat.Aggressive && !threat.State.Contains("Small") && (onMe || dist < 6f) && dist < fleeDist)
                    {
                        fleeFrom = threat;
                        fleeDist = dist;
                        fleeRun = true;
                    }
                    continue;
                case ThreatRule.Explosive:
                    if (threat.Aggressive && dist < 10f && dist < fleeDist)
                    {
                        fleeFrom = threat;
                        fleeDist = dist;
                        fleeRun = true;
                    }
                    continue;
            }

            if (inactive)
            {
                continue;
            }
            bool huntingMe = threat.Aggressive && onMe;
            bool deadly = Deadly.Contains(threat.Kind);
            // Deadly kinds push the point-blank panic radius from 2.5 m to 4.5 m.
            float panicRange = deadly ? 4.5f : 2.5f;
            // Example: a non-deadly threat 2 m away forces a flee even if unseen, and so does any
            // threat within 14 m when the bot was hurt less than 2 s ago.
            bool mustFlee = (huntingMe && (seen || dist < 6f)) || (hurtRecently && dist < 14f) || dist < panicRange;
            if (threat.Kind == "EnemySlowWalker" && dist < 9f)
            {
                mustFlee = true;
            }
            // An unseen threat whose state is still "Unknown" counts as a hide reason inside the
            // nerve-scaled unknownRange.
            bool unknownNear = !seen && threat.State == "Unknown" && dist < unknownRange;
            if (deadly && !seen && threat.State == "Unknown" && dist < 8f && !leaving)
            {
                mustFlee = true;
            }
            // The threat must be aggressive, inside the notice range (at least 12 m for deadly
            // kinds), and chasing nobody, this bot, or someone within 6 m of it.
            bool closeAndHunting = threat.Aggressive
                && dist < (deadly ? Mathf.Max(noticeRange, 12f) : noticeRange)
                && (threat.Target == null || onMe || Vector3.Distance(threat.Target.transform.position, _bot.Position) < 6f);
            // Fleeing wins over hiding, so mustHide is false whenever mustFlee is set.
            bool mustHide = !mustFlee
                && (huntingMe || closeAndHunting || (seen && dist < (deadly ? Mathf.Max(hideRange, 9f) : hideRange)) || unknownNear);
            // While leaving, hiding is allowed only inside the truck and within 14 m. Fleeing
            // needs the bot to be hunted or recently hurt, the threat within 8 m, and the bot
            // outside the truck. Example: leaving, in the truck, with a hunter 10 m off, the bot
            // hides and does not flee.
            if (leaving)
            {
                mustHide = inTruck && (mustHide || mustFlee) && dist < 14f;
                mustFlee = mustFlee && (huntingMe || hurtRecently) && dist < 8f && !inTruck;
            }
            if (threat.Kind == "EnemyRobe" && onMe && dist < 25f)
            {
                _dontLook.Add(threat.Position);
            }
            // The nearest flee candidate wins. Because this is else-if, a must-flee threat farther
            // than the current best is not considered for hiding either.
            if (mustFlee && dist < fleeDist)
            {
                fleeFrom = threat;
                fleeDist = dist;
                fleeRun = true;
            }
            else if (mustHide && dist < hideDist)
            {
                hideFrom = threat;
                hideDist = dist;
            }
        }

        // A flee candidate overrides freezing, so freezing happens only when nothing must be fled.
        if (freezeFor != null && fleeFrom == null)
        {
            if (_job != Job.Freeze)
            {
                // The job is remembered so it can be restored later; Flee and Hide are stored as
                // Follow so they are never resumed.
                _jobBeforeFreeze = _job == Job.Flee || _job == Job.Hide ? Job.Follow : _job;
                _frozeAt = Time.time;
                _sneakTo = null;
                Plugin.Log.LogInfo(_bot.Name + " is holding still, " + freezeFor.Kind + " is nearby");
                if (_job == Job.Flee)
                {
                    _job = Job.Follow;
                }
            }
            if (freezeFor.Kind == "EnemyHunter")
            {
                HuntsmanSneak(freezeFor);
            }
            _danger = freezeFor;
            // Each qualifying tick extends the freeze by 2.5 s, and the check below keeps it
            // running after the trigger stops.
            _freezeUntil = Time.time + 2.5f;
            _job = Job.Freeze;
            return true;
        }
        if (_job == Job.Freeze && Time.time < _freezeUntil)
        {
            return true;
        }

        // On entering flee, _dropNow is true only around the DropJob call: when the threat is
        // within 10 m, is explosive, or the bot was hurt in the last 2 s. It is reset to false
        // right after that call.
        if (fleeFrom != null)
        {
            if (_job != Job.Flee)
            {
                Plugin.Log.LogInfo(_bot.Name + " is getting away from " + fleeFrom.Kind + " (" + fleeFrom.State + ")");
                OnFleeStart(fleeFrom);
                ShoveCartAway(fleeFrom.Position);
                _dropNow = fleeDist < 10f || fleeFrom.Rule == ThreatRule.Explosive || Time.time - _bot.LastHurtTime < 2f;
                DropJob();
                _dropNow = false;
                _job = Job.Flee;
                _fleeTo = FleeSpot(fleeFrom.Position, fleeFrom.Kind);
            }
            else if (Flat(_fleeTo - _bot.Position).magnitude < 1.2f || Vector3.Distance(_fleeTo, fleeFrom.Position) < 6f)
            {
                _fleeTo = FleeSpot(fleeFrom.Position, fleeFrom.Kind);
            }
            _danger = fleeFrom;
            _fleeRun = fleeRun;
            // Flee lasts 2 s past the last tick that picked a flee target, and the check below
            // holds the job until then.
            _fleeUntil = Time.time + 2f;
            return true;
        }
        if (_job == Job.Flee && Time.time < _fleeUntil)
        {
            return true;
        }

        if (hideFrom != null)
        {
            bool inTruckNow = _bot.Avatar.RoomVolumeCheck != null && _bot.Avatar.RoomVolumeCheck.inTruck;
            // For kinds in LooksUnder, and only outside the truck, FindHideSpot is told not to
            // offer spots under cover.
            bool looksUnder = LooksUnder.Contains(hideFrom.Kind) && !inTruckNow;
            // A spot is searched for only on entering Hide, or when the threat has come within 3 m
            // of the current spot.
            if (_job != Job.Hide || Vector3.Distance(_hideSpot, hideFrom.Position) < 3f)
            {
                if (FindHideSpot(hideFrom.Position, !looksUnder, out Vector3 spot, out bool under, inTruckNow))
                {
                    if (_job != Job.Hide)
                    {
                        Plugin.Log.LogInfo(_bot.Name + " is hiding from " + hideFrom.Kind + " (" + hideFrom.State + ")" + (under ? " under something" : ""));
                        ShoveCartAway(hideFrom.Position);
                        DropJob();
                        _hideStarted = Time.time;
                    }
                    _job = Job.Hide;
                    _hideSpot = spot;
                    _hideUnder = under;
                    _corners.Clear();
                }
                else if (inTruckNow)
                {
                    if (_job != Job.Hide)
                    {
                        DropJob();
                        _hideStarted = Time.time;
                    }
                    _job = Job.Hide;
                    _hideSpot = _bot.Position;
                    _hideUnder = false;
                }
                else
                {
                    if (_job != Job.Flee)
                    {
                        Plugin.Log.LogInfo(_bot.Name + " is backing away from " + hideFrom.Kind + " (" + hideFrom.State + ")");
                        ShoveCartAway(hideFrom.Position);
                        DropJob();
                    }
                    _job = Job.Flee;
                    _fleeTo = FleeSpot(hideFrom.Position, null);
                    _fleeRun = false;
                    _fleeUntil = Time.time + 2f;
                }
            }
            _danger = hideFrom;
            // The calm-down timer is reset while a hide threat exists, so the wait below starts
            // only once none qualifies.
            _hideCalmSince = -1f;
            return true;
        }

        // The bot stays hidden while the threat was seen or heard within wait seconds, where wait
        // is Lerp(18, 7, Brave) plus Lerp(12, 4, Brave) if the threat was last placed within 10 m.
        // Example: Brave 0.5 at 8 m gives 12.5 + 8 = 20.5 s. States such as Leave, Despawn, Dead
        // or Disabled skip this wait.
        if (_job == Job.Hide)
        {
            if (_danger != null && _danger.Parent != null && _known.TryGetValue(_danger.Parent, out Percept percept))
            {
                float lastNoticed = Mathf.Max(percept.SeenAt, percept.HeardAt);
                float away = Vector3.Distance(percept.Pos, _bot.Position);
                float wait = Mathf.Lerp(18f, 7f, P.Brave) + (away < 10f ? Mathf.Lerp(12f, 4f, P.Brave) : 0f);
                bool gone = _danger.State.Contains("Leave") || _danger.State.Contains("Despawn")
                    || _danger.State.Contains("Dead") || _danger.State.Contains("Disabled");
                if (!gone && Time.time - lastNoticed < wait)
                {
                    _hideCalmSince = -1f;
                    return true;
                }
            }
            if (_hideCalmSince < 0f)
            {
                _hideCalmSince = Time.time;
            }
            // A further calm period of Lerp(8, 2, Brave) seconds must pass before coming out, for
            // example 5 s at Brave 0.5.
            if (Time.time - _hideCalmSince < Mathf.Lerp(8f, 2f, P.Brave))
            {
                return true;
            }
            Plugin.Log.LogInfo(_bot.Name + " came out of hiding");
            OnCameOutOfHiding();
            _job = Job.Follow;
        }

        // The job is rebuilt from what is still set. A target means Revive or Haul, pushing means
        // Cart, and anything else means Follow. After a freeze, though not after a flee, a
        // remembered non-Follow job replaces Follow.
        if (_job == Job.Flee || _job == Job.Freeze)
        {
            bool wasFleeing = _job == Job.Flee;
            if (_target != null)
            {
                _job = _reviveOf != null ? Job.Revive : Job.Haul;
            }
            else
            {
                _job = _pushing != null ? Job.Cart : Job.Follow;
            }
            if (!wasFleeing && _job == Job.Follow && _jobBeforeFreeze != Job.Follow)
            {
                _job = _jobBeforeFreeze;
                _jobStarted = Time.time;
            }
            _jobBeforeFreeze = Job.Follow;
            if (wasFleeing)
            {
                AfterChase();
            }
            // Returning true when a working job was restored skips the rest of this tick's
            // decision, and _danger is only cleared on the Follow path.
            if (_job != Job.Follow)
            {
                return true;
            }
        }
        _danger = null;
        return false;
    }

    /// <summary>
    /// A claim is dropped when its object is destroyed or its owner no longer targets or pushes it.
    /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
    /// enumerating it throws. The list is only allocated if something is stale.
    /// </summary>
    private static void PruneClaims()
    {
        List<PhysGrabObject> stale = null;
        foreach (KeyValuePair<PhysGrabObject, BotBrain> claim in Claims)
        {
            bool ownerOnIt = claim.Value._target == claim.Key
                || (claim.Value._pushing != null && claim.Value._pushing.physGrabObject == claim.Key);
            if (claim.Key == null || !ownerOnIt)
            {
                if (stale == null)
                {
                    stale = new List<PhysGrabObject>();
                }
                stale.Add(claim.Key);
            }
        }
        if (stale != null)
        {
            foreach (PhysGrabObject key in stale)
            {
                Claims.Remove(key);
            }
        }
    }

    /// <summary>
    /// Rejects dead or incomplete objects, objects claimed by another brain, blacklisted ones, and
    /// ones grabbed by anyone else. A human grab also stamps HumanHeldAt, and the object then stays
    /// off limits for 8 s after the last time this check saw it held.
    /// </summary>
    private bool Available(PhysGrabObject o)
    {
        if (o == null || o.dead || o.rb == null || o.photonView == null)
        {
            return false;
        }
        if (Claims.TryGetValue(o, out BotBrain owner) && owner != this)
        {
            return false;
        }
        if (Blacklist.TryGetValue(o, out float until) && Time.time < until)
        {
            return false;
        }
        foreach (PhysGrabber grabber in o.playerGrabbing)
        {
            if (grabber != null && grabber.playerAvatar != _bot.Avatar)
            {
                if (!BotRegistry.IsBot(grabber.playerAvatar))
                {
                    HumanHeldAt[o] = Time.time;
                }
                return false;
            }
        }
        if (HumanHeldAt.TryGetValue(o, out float heldAt) && Time.time - heldAt < 8f)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rejects hurt zones and spots BotPits refuses, then any threat within 5 m, an aggressive one
    /// within 9 m, or a freeze-rule one within SightRange. Only calm harmless threats are ignored.
    /// </summary>
    private bool SafeSpot(Vector3 p)
    {
        if (InHurtZone(p) || !BotPits.SpotOk(p))
        {
            return false;
        }
        foreach (Threat threat in KnownThreats())
        {
            if (threat.Rule == ThreatRule.Harmless && !threat.Aggressive)
            {
                continue;
            }
            float dist = Vector3.Distance(p, threat.Position);
            if (dist < 5f || (threat.Aggressive && dist < 9f) || (threat.Rule == ThreatRule.Freeze && dist < SightRange))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the nearest extraction point whose spot is on the navmesh and safe, counting idle
    /// unlocked, active and warning states as usable. It returns null when none qualifies, when all
    /// are completed, or when there is no truck spawn point.
    /// </summary>
    private ExtractionPoint ReviveExtraction(Vector3 head)
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null || round.allExtractionPointsCompleted || TruckSafetySpawnPoint.instance == null)
        {
            return null;
        }
        ExtractionPoint best = null;
        float bestDist = float.MaxValue;
        foreach (GameObject go in round.extractionPointList)
        {
            ExtractionPoint ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
            if (ep == null)
            {
                continue;
            }
            bool usable = (ep.StateIs(ExtractionPoint.State.Idle) && !ep.isLocked)
                || ep.StateIs(ExtractionPoint.State.Active)
                || ep.StateIs(ExtractionPoint.State.Warning);
            if (!usable)
            {
                continue;
            }
            Vector3 spot = ExtractionSpot(ep);
            float dist = Vector3.Distance(head, spot);
            if (dist < bestDist && OnNavmesh(spot) && SafeSpot(spot))
            {
                bestDist = dist;
                best = ep;
            }
        }
        return best;
    }

    /// <summary>
    /// Candidates are other disabled players whose death head has been triggered, is not in the
    /// truck or an extraction point, is Available, is not in a cart, and has a remembered position.
    /// The head must be within 80 m, on the navmesh and safe. Score is distance plus 40 for bots,
    /// so a human head 50 m away (score 50) beats a bot's head 15 m away (score 55).
    /// </summary>
    private bool TryStartRevive()
    {
        if (!SemiFunc.RunIsLevel() || TruckSafetySpawnPoint.instance == null)
        {
            return false;
        }
        if (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted)
        {
            return false;
        }
        PlayerAvatar best = null;
        float bestScore = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player == _bot.Avatar || !player.isDisabled || player.playerDeathHead == null)
            {
                continue;
            }
            PlayerDeathHead deathHead = player.playerDeathHead;
            if (!deathHead.triggered || deathHead.inTruck || deathHead.inExtractionPoint
                || !Available(deathHead.physGrabObject) || InSomeCart(deathHead.physGrabObject)
                || !_thingPos.TryGetValue(deathHead.physGrabObject, out Vector3 headPos))
            {
                continue;
            }
            float dist = Vector3.Distance(headPos, _bot.Position);
            if (dist > 80f || !OnNavmesh(headPos) || !SafeSpot(headPos))
            {
                continue;
            }
            float score = dist + (BotRegistry.IsBot(player) ? 40f : 0f);
            if (score < bestScore)
            {
                bestScore = score;
                best = player;
            }
        }
        if (best == null)
        {
            return false;
        }
        // The head's live centre point is used here, not the remembered one, both for the
        // extraction choice and for HeadCart.
        Vector3 head = best.playerDeathHead.physGrabObject.centerPoint;
        ExtractionPoint ep = ReviveExtraction(head);
        StartCarry(Job.Revive, best.playerDeathHead.physGrabObject, HeadCart(head, ep));
        _reviveOf = best;
        _reviveEP = ep;
        string destination = _cart != null ? "the cart"
            : _reviveEP != null ? "an extraction point"
            : "someone (no extraction point it can use)";
        Plugin.Log.LogInfo(_bot.Name + " is taking " + best.playerName + "'s head to " + destination);
        Say(Line("revivestart", person: best.playerName), Info, "revive:" + best.playerName, 60f);
        return true;
    }

    private bool InSomeCart(PhysGrabObject o)
    {
        foreach (PhysGrabCart cart in AllCarts)
        {
            if (cart != null && (cart.itemsInCart.Contains(o) || InCartBox(cart, o.centerPoint) || AboveCart(cart, o.centerPoint)))
            {
                return true;
            }
        }
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart != null && (cart.itemsInCart.Contains(o) || InCartBox(cart, o.centerPoint)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// No cart is offered when carts are off, the round is missing or finished, or the extraction
    /// spot is within 25 m of the head. Otherwise the nearest cart within 12 m of the head is
    /// picked, provided it is idle at least 60 s, not held by a human, not in or within 15 m of the
    /// extraction point, and at least 8 m closer than it. Example: extraction 40 m away, cart 10 m
    /// away, 18 &lt; 40, so the cart is taken.
    /// </summary>
    private PhysGrabCart HeadCart(Vector3 head, ExtractionPoint ep)
    {
        if (!Plugin.BotsUseCarts.Value || RoundDirector.instance == null || RoundDirector.instance.allExtractionPointsCompleted)
        {
            return null;
        }
        Vector3 epSpot = ep != null ? ExtractionSpot(ep) : Vector3.zero;
        float epDist = ep != null ? Vector3.Distance(head, epSpot) : float.MaxValue;
        if (epDist < 25f)
        {
            return null;
        }
        PhysGrabCart best = null;
        float bestDist = float.MaxValue;
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart == null || cart.physGrabObject == null || cart.inCart == null || HumanHolds(cart.physGrabObject))
            {
                continue;
            }
            if (cart.physGrabObject.roomVolumeCheck != null && cart.physGrabObject.roomVolumeCheck.inExtractionPoint)
            {
                continue;
            }
            // Carts used in the last 60 s are passed over, as is any cart without a remembered
            // position.
            if (!_thingPos.TryGetValue(cart.physGrabObject, out Vector3 cartPos) || IdleFor(cart) < 60f)
            {
                continue;
            }
            if (ep != null && Vector3.Distance(cartPos, epSpot) < 15f)
            {
                continue;
            }
            float dist = Vector3.Distance(cartPos, head);
            if (dist < 12f && dist + 8f < epDist && dist < bestDist && OnNavmesh(cartPos) && SafeSpot(cartPos))
            {
                bestDist = dist;
                best = cart;
            }
        }
        return best;
    }

    /// <summary>
    /// Gives the name of the first disabled player whose triggered head is listed in the cart or
    /// sits in its box, or null when there is none.
    /// </summary>
    private static string CartHasHead(PhysGrabCart c)
    {
        if (c == null || GameDirector.instance == null)
        {
            return null;
        }
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || !player.isDisabled || player.playerDeathHead == null || !player.playerDeathHead.triggered)
            {
                continue;
            }
            PhysGrabObject head = player.playerDeathHead.physGrabObject;
            if (head != null && (c.itemsInCart.Contains(head) || InCartBox(c, head.centerPoint)))
            {
                return player.playerName;
            }
        }
        return null;
    }

    /// <summary>
    /// Tests a column above the cart in inCart's local space: within 0.6 on x and z, and y strictly
    /// between 0 and 3.
    /// </summary>
    private static bool AboveCart(PhysGrabCart c, Vector3 p)
    {
        if (c.inCart == null)
        {
            return false;
        }
        Vector3 local = c.inCart.InverseTransformPoint(p);
        return Mathf.Abs(local.x) <= 0.6f && Mathf.Abs(local.z) <= 0.6f && local.y > 0f && local.y < 3f;
    }

    /// <summary>
    /// Tests a box in inCart's local space: up to 0.5 on x and z and 0.6 on y either side of its
    /// origin.
    /// </summary>
    private static bool InCartBox(PhysGrabCart c, Vector3 p)
    {
        if (c.inCart == null)
        {
            return false;
        }
        Vector3 local = c.inCart.InverseTransformPoint(p);
        return Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.y) <= 0.6f && Mathf.Abs(local.z) <= 0.5f;
    }

    /// <summary>
    /// True as soon as any grabber is not registered as a bot; the bot's own grab never counts.
    /// </summary>
    private bool HumanHolds(PhysGrabObject o)
    {
        foreach (PhysGrabber grabber in o.playerGrabbing)
        {
            if (grabber != null && !BotRegistry.IsBot(grabber.playerAvatar))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Nearest remembered cart within 60 m that is not in an extraction point. Unlike HeadCart and
    /// CartFor, it does not skip carts a human holds.
    /// </summary>
    private PhysGrabCart KnownCart()
    {
        PhysGrabCart best = null;
        float bestDist = float.MaxValue;
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart == null || cart.physGrabObject == null || cart.inCart == null)
            {
                continue;
            }
            if (cart.physGrabObject.roomVolumeCheck != null && cart.physGrabObject.roomVolumeCheck.inExtractionPoint)
            {
                continue;
            }
            if (_thingPos.TryGetValue(cart.physGrabObject, out Vector3 cartPos))
            {
                float dist = Vector3.Distance(cartPos, _bot.Position);
                if (dist < 60f && dist < bestDist)
                {
                    bestDist = dist;
                    best = cart;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Falls back from the known cart's remembered position to the truck spawn point, then to null.
    /// </summary>
    private Vector3? BaseSpot()
    {
        PhysGrabCart cart = KnownCart();
        if (cart != null && _thingPos.TryGetValue(cart.physGrabObject, out Vector3 cartPos))
        {
            return cartPos;
        }
        if (TruckSafetySpawnPoint.instance != null)
        {
            return TruckSafetySpawnPoint.instance.transform.position;
        }
        return null;
    }

    /// <summary>
    /// A cart is offered only for long trips: the item's trip over 35 m, with the cart within 10 m
    /// of the item and closer than half the trip. Example: a 40 m trip and a cart 8 m away gives 8
    /// &lt; 10 and 8 &lt; 20, so the cart is used. It reads the live cart position, not _thingPos.
    /// </summary>
    private PhysGrabCart CartFor(Vector3 item, Vector3 extraction)
    {
        PhysGrabCart best = null;
        float bestDist = float.MaxValue;
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart == null || cart.physGrabObject == null || cart.inCart == null || HumanHolds(cart.physGrabObject))
            {
                continue;
            }
            if (cart.physGrabObject.roomVolumeCheck != null && cart.physGrabObject.roomVolumeCheck.inExtractionPoint)
            {
                continue;
            }
            float dist = Vector3.Distance(cart.inCart.position, item);
            float trip = Vector3.Distance(item, extraction);
            if (dist < 10f && trip > 35f && dist < 0.5f * trip && dist < bestDist && OnNavmesh(cart.transform.position))
            {
                bestDist = dist;
                best = cart;
            }
        }
        return best;
    }

    /// <summary>
    /// Items go to the active extraction point, or, when there is none and carts are on, into the
    /// known cart. With neither, no haul starts.
    /// </summary>
    private bool TryStartHaul()
    {
        ExtractionPoint ep = ActiveExtraction();
        if (!SemiFunc.RunIsLevel() || ValuableDirector.instance == null)
        {
            return false;
        }
        PhysGrabCart cart = ep == null && Plugin.BotsUseCarts.Value ? KnownCart() : null;
        if (ep == null && cart == null)
        {
            return false;
        }
        Vector3 dropSpot = ep != null ? ExtractionSpot(ep) : cart.inCart.position;
        bool canTeamUp = BotRegistry.Bots.Count >= 2;
        PhysGrabObject best = null;
        float bestScore = float.MaxValue;
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
        {
            if (valuable == null || !Seen.Contains(valuable))
            {
                continue;
            }
            PhysGrabObject item = valuable.physGrabObject;
            if (!Available(item) || item.rb.isKinematic)
            {
                continue;
            }
            int helpers = HelpersNeeded(item, Plugin.MaxCarryMass.Value);
            // Items needing helpers are allowed only with at least two bots, fewer helpers than
            // bots, and mass up to 2.5 times MaxCarryMass. Example: three bots, one helper and a
            // max of 100 allow up to 250.
            if (helpers > 0 && !(canTeamUp && helpers < BotRegistry.Bots.Count && item.rb.mass <= Plugin.MaxCarryMass.Value * 2.5f))
            {
                continue;
            }
            if (item.roomVolumeCheck != null && (item.roomVolumeCheck.inExtractionPoint || item.roomVolumeCheck.inTruck))
            {
                continue;
            }
            if (!Recall(item, out Vector3 itemPos))
            {
                continue;
            }
            // The cart driver only takes items within 20 m of the nearest known cart.
            if (_driver == this)
            {
                PhysGrabCart nearCart = NearestKnownCart();
                if (nearCart != null && _thingPos.TryGetValue(nearCart.physGrabObject, out Vector3 nearCartPos)
                    && Vector3.Distance(itemPos, nearCartPos) > 20f)
                {
                    continue;
                }
            }
            float dist = Vector3.Distance(itemPos, _bot.Position);
            if (dist > 60f || !OnNavmesh(itemPos) || !SafeSpot(itemPos) || InSomeCart(item))
            {
                continue;
            }
            // Worth is dollars / 500 times Lerp(0.4, 2.5, Greed), capped at Lerp(8, 30, Greed).
            // Example: at Greed 0.5 a $5000 item scores 10 * 1.45 = 14.5, under the cap of 19. The
            // lowest score wins: distance plus half the drop distance minus worth.
            float worth = Mathf.Min(valuable.dollarValueCurrent / 500f * Mathf.Lerp(0.4f, 2.5f, P.Greed), Mathf.Lerp(8f, 30f, P.Greed));
            float score = dist + 0.5f * Vector3.Distance(itemPos, dropSpot) - worth;
            if (score < bestScore)
            {
                bestScore = score;
                best = item;
            }
        }
        if (best == null)
        {
            return false;
        }
        // Without an extraction point the haul goes to the known cart itself. With one, CartFor
        // may add a cart stop when carts are enabled.
        PhysGrabCart haulCart = ep == null ? cart : (Plugin.BotsUseCarts.Value ? CartFor(best.centerPoint, dropSpot) : null);
        StartCarry(Job.Haul, best, haulCart);
        Plugin.Log.LogInfo(_bot.Name + " is hauling " + best.name + (_cart != null ? " to the cart" : ""));
        OnHaulStart(best);
        return true;
    }
}
