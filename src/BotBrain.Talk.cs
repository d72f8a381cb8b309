/*
 * Turns a bot's game events into chat lines and paces them so they look typed by a person. Say
 * filters each line by priority, per-topic cooldown, chattiness and danger, then either starts
 * typing, queues the line behind the current one, or parks it in a single deferred slot until the
 * bot is out of danger. TalkTick runs each tick: it releases due SayLater entries through Say,
 * advances typing through TypingTick, and runs the static TeamWatch, which compares player deaths,
 * revives, health and extraction counts against what it saw before and picks a witness bot to
 * comment. Sent lines can make a nearby bot react through OthersReact. Where, RoomName and
 * ItemName turn positions and objects into short spoken phrases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoBots;

internal partial class BotBrain
{
    /// <summary>
    /// Priorities run 0 (idle chatter) to 3 (scheduled follow-ups). Each level below 3 is gated
    /// harder: prio &lt; 3 waits for _talkAt, prio &lt; 2 also waits for _anyTalkAt, and prio 0 and
    /// 1 pass a random roll scaled by P.Chatty. Returns true when the line is typing or queued,
    /// false when it was dropped or only deferred.
    /// </summary>
    private bool Say(string text, int prio, string topic = null, float topicCooldown = 30f, bool canReply = true, Action after = null)
    {
        if (!Plugin.BotsTalk.Value || string.IsNullOrEmpty(text) || (prio == 3 && MuteReplies))
        {
            return false;
        }
        PlayerAvatar avatar = _bot.Avatar;
        if (avatar == null || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return false;
        }
        float time = Time.time;
        if (_job == Job.Freeze || _quiet)
        {
            return false;
        }
        if (prio < 3 && time < _talkAt)
        {
            return false;
        }
        if (prio < 2 && time < _anyTalkAt)
        {
            return false;
        }
        if (topic != null && TeamSaid.TryGetValue(topic, out var saidAt) && time - saidAt < topicCooldown)
        {
            return false;
        }
        // With Chatty 0.2 a prio 0 line gets through only if the roll is at most 0.35.
        if (prio == 0 && UnityEngine.Random.value > 0.15f + P.Chatty)
        {
            return false;
        }
        if (prio == 1 && UnityEngine.Random.value > 0.45f + 0.7f * P.Chatty)
        {
            return false;
        }
        if (topic != null)
        {
            TeamSaid[topic] = time;
        }
        text = Casual(text);
        if (text.Length == 0)
        {
            return false;
        }
        // Example: 5 words with typeTime 1.5 s gives _talkAt = now + 5.25 and _anyTalkAt = now +
        // 3.8. That spaces out the bot's next normal line further than its next important one.
        int words = text.Split(' ').Length;
        float typeTime = (avatar.isDisabled ? 0.3f : TypeTime(text));
        _talkAt = time + typeTime + 2f + words * 0.35f;
        _anyTalkAt = time + typeTime + 0.8f + words * 0.3f;
        // Prio 0 lines and pain, flee, knocked-over and noise topics are never deferred, because
        // they would be stale once the bot is safe again.
        bool canDefer = prio >= 1 && (topic == null || (!topic.StartsWith("flee:") && !topic.StartsWith("ow:") && !topic.StartsWith("knocked:") && topic != "noise"));
        if (!avatar.isDisabled && TalkBlocked())
        {
            // Only one deferred line is kept. A new one replaces it when its priority is equal or
            // higher.
            if (canDefer && (_deferred == null || prio >= _deferredPrio))
            {
                _deferred = text;
                _deferredPrio = prio;
                _deferredAt = time;
                _deferredReply = canReply;
                _deferredTopic = topic;
                _deferredAfter = after;
            }
            return false;
        }
        if (_typing != null)
        {
            // A line that arrives while another is being typed is queued at prio 3, so when it
            // comes back through Say it skips the cooldowns and chance rolls. Its topic is not
            // carried along.
            _pending.Add(new Pending
            {
                At = time + 0.4f,
                Text = text,
                Prio = 3,
                CanReply = canReply,
                After = after
            });
            return true;
        }
        StartTyping(text, prio, canReply, topic, after, typeTime);
        return true;
    }

    private bool Typing => _typing != null;

    /// <summary>
    /// Lazily computes a typing speed from the bot's name and SteamId, so the same bot types at the
    /// same speed every time. A negative _cps means it has not been computed yet.
    /// </summary>
    private float CharsPerSecond
    {
        get
        {
            if (_cps < 0f)
            {
                // The loop is the 32-bit FNV-1a hash, and the shifts and multiply after it spread
                // the bits before taking a value modulo 1000.
                uint hash = 2166136261u;
                foreach (char c in _bot.Name + _bot.SteamId)
                {
                    hash = (hash ^ c) * 16777619u;
                }
                hash ^= hash >> 15;
                hash *= 739982445u;
                hash ^= hash >> 12;
                // The base speed falls in 3.5 to just under 11 letters a second; hash % 1000 = 500
                // gives 7.25. Chatty bots type up to 1.2 times faster and careful bots down to 0.9
                // times slower, and Mathf.Lerp clamps both traits to 0..1.
                float baseCps = 3.5f + (hash % 1000u) / 1000f * 7.5f;
                _cps = baseCps * Mathf.Lerp(0.85f, 1.2f, P.Chatty) * Mathf.Lerp(1.1f, 0.9f, P.Careful);
                Plugin.Log.LogInfo($"{_bot.Name} types {_cps:0.0} letters a second");
            }
            return _cps;
        }
    }

    private float TypeTime(string text)
    {
        // Example: 20 letters at 8 letters a second gives 0.35 + 2.5 × (0.85..1.2), so roughly 2.5
        // to 3.35 seconds.
        return 0.35f + text.Length / CharsPerSecond * UnityEngine.Random.Range(0.85f, 1.2f);
    }

    /// <summary>
    /// True while fleeing, freezing, guarding, inside an escape window, still walking to a hiding
    /// spot (more than 0.6 m from it on the flat), within 2 s of being hurt, or when a threat is
    /// near.
    /// </summary>
    private bool InDanger()
    {
        if (_job == Job.Flee || _job == Job.Freeze || _job == Job.Guard || Time.time < _escapeUntil)
        {
            return true;
        }
        if (_job == Job.Hide && (Flat(_hideSpot - _bot.Position)).magnitude > 0.6f)
        {
            return true;
        }
        if (Time.time - _bot.LastHurtTime < 2f)
        {
            return true;
        }
        foreach (Threat threat in KnownThreats())
        {
            // Non-harmless or aggressive threats other than gnomes count within 5 m. Aggressive
            // ones also count within 12 m or when targeting this bot.
            if (!IsGnome(threat) && (threat.Rule != ThreatRule.Harmless || threat.Aggressive) && (Vector3.Distance(threat.Position, _bot.Position) < 5f || (threat.Aggressive && (threat.Target == _bot.Avatar || Vector3.Distance(threat.Position, _bot.Position) < 12f))))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Blocks typing while in danger, quiet, hiding or assisting. Otherwise the answer is whatever
    /// _slackerRun holds.
    /// </summary>
    private bool TalkBlocked()
    {
        if (!InDanger() && !_quiet && _job != Job.Hide && _job != Job.Assist)
        {
            return _slackerRun;
        }
        return true;
    }

    /// <summary>
    /// _typingPlain keeps the text from before slang, so a line that gets cut off and deferred is
    /// typed again from the clean version. Urgent lines are handed to BotSlang.Apply with the
    /// urgent flag set. Apply can also return a correction line in fix, which TypingTick sends
    /// after the message.
    /// </summary>
    private void StartTyping(string text, int prio, bool canReply, string topic, Action after, float typeTime)
    {
        bool urgent = prio == 2 || (topic != null && (topic.StartsWith("flee:") || topic.StartsWith("ow:") || topic.StartsWith("knocked:")));
        string fix = null;
        _typingPlain = text;
        if (Plugin.BotSlang.Value)
        {
            text = BotSlang.Apply(text, Slang, urgent, out fix);
        }
        _typingFix = fix;
        _typing = text;
        _typingPrio = prio;
        _typingDone = Time.time + typeTime;
        _typingReply = canReply;
        _typingTopic = topic;
        _typingAfter = after;
    }

    /// <summary>
    /// Advances the single typing slot. If the bot becomes blocked mid-typing, the message is
    /// dropped or moved into the deferred slot. When _typingDone is reached it is sent. With
    /// nothing being typed, the deferred line is retried once talking is allowed again.
    /// </summary>
    private void TypingTick()
    {
        float time = Time.time;
        PlayerAvatar avatar = _bot.Avatar;
        if (avatar == null)
        {
            return;
        }
        if (_typing != null)
        {
            if (!avatar.isDisabled && TalkBlocked())
            {
                Plugin.Log.LogInfo(_bot.Name + " stopped typing to get away");
                // Unlike Say, this overwrites the deferred slot no matter what priority is already
                // stored there.
                if (_typingPrio >= 1 && (_typingTopic == null || (!_typingTopic.StartsWith("flee:") && !_typingTopic.StartsWith("ow:") && !_typingTopic.StartsWith("knocked:"))))
                {
                    _deferred = _typingPlain ?? _typing;
                    _deferredPrio = _typingPrio;
                    _deferredAt = time;
                    _deferredReply = _typingReply;
                    _deferredTopic = _typingTopic;
                    _deferredAfter = _typingAfter;
                }
                _typing = null;
            }
            else
            {
                // The slot is cleared before the state check, so a line that finishes after the
                // game has left the Main state is discarded rather than sent later.
                if (!(time < _typingDone))
                {
                    string typing = _typing;
                    _typing = null;
                    if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
                    {
                        return;
                    }
                    avatar.ChatMessageSend(typing);
                    Remember(_bot.Name, typing);
                    Plugin.Log.LogInfo(_bot.Name + " says: " + typing);
                    if (_typingFix != null)
                    {
                        SayLater(UnityEngine.Random.Range(0.5f, 1.3f), _typingFix, 3, canReply: false);
                    }
                    _typingFix = null;
                    if (_typingReply)
                    {
                        OthersReact(typing, _typingPrio, _typingTopic);
                    }
                    // The after callback runs only when the message was actually sent. Dropped or
                    // cut-off lines never call it unless they are later re-typed from the deferred
                    // slot.
                    _typingAfter?.Invoke();
                }
            }
        }
        else
        {
            if (_deferred == null)
            {
                return;
            }
            // Deferred lines expire after 10 s. When released, they start typing directly with a
            // fresh type time, without going back through Say's cooldown and chance checks.
            if (time - _deferredAt > 10f)
            {
                _deferred = null;
            }
            else if (!avatar.isDisabled && !TalkBlocked())
            {
                string deferred = _deferred;
                _deferred = null;
                StartTyping(deferred, _deferredPrio, _deferredReply, _deferredTopic, _deferredAfter, TypeTime(deferred));
            }
        }
    }

    /// <summary>
    /// Discards the message being typed or the deferred message when its topic matches. Lines
    /// queued by SayLater have no topic and are not affected.
    /// </summary>
    private void CancelTyping(string topic)
    {
        if (_typing != null && _typingTopic == topic)
        {
            Plugin.Log.LogInfo(_bot.Name + " deleted \"" + _typing + "\" without sending it");
            _typing = null;
            _typingFix = null;
        }
        if (_deferred != null && _deferredTopic == topic)
        {
            _deferred = null;
        }
    }

    /// <summary>
    /// Queued lines are released by TalkTick once At has passed, and go through Say with no topic.
    /// </summary>
    private void SayLater(float delay, string text, int prio, bool canReply = true, Action after = null)
    {
        _pending.Add(new Pending
        {
            At = Time.time + delay,
            Text = text,
            Prio = prio,
            CanReply = canReply,
            After = after
        });
    }

    /// <summary>
    /// Picks a random living bot other than this one within range, or null when there is none.
    /// </summary>
    private BotBrain NearbyBot(float range)
    {
        List<BotBrain> list = new List<BotBrain>();
        foreach (BotBrain brain in BotManager.Brains)
        {
            if (brain != null && brain != this && brain.Alive && Vector3.Distance(brain.Position, _bot.Position) < range)
            {
                list.Add(brain);
            }
        }
        if (list.Count <= 0)
        {
            return null;
        }
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// One random bot within 18 m may answer. Sightings get a prio 1 reaction. Plain prio 0 chatter
    /// gets a prio 0 reply, with a 30% chance of tagging the speaker's name. Neither reaction can
    /// itself trigger a reply, which stops bots from answering each other in a loop.
    /// </summary>
    private void OthersReact(string text, int prio, string topic)
    {
        BotBrain other = NearbyBot(18f);
        if (other == null)
        {
            return;
        }
        if (topic != null && topic.StartsWith("spot:"))
        {
            if (UnityEngine.Random.value < 0.3f + 0.3f * other.P.Chatty)
            {
                other.SayLater(UnityEngine.Random.Range(1.2f, 2.2f), other.Line("spotreact", person: Name), 1, canReply: false);
            }
        }
        else if (prio == 0 && UnityEngine.Random.value < 0.25f + 0.4f * other.P.Chatty)
        {
            string reply = other.Line("botreply", person: Name);
            if (reply != null && UnityEngine.Random.value < 0.3f)
            {
                reply = reply + " " + Name;
            }
            other.SayLater(UnityEngine.Random.Range(1.6f, 3f), reply, 0, canReply: false);
        }
    }

    private bool AskTeammate()
    {
        BotBrain other = NearbyBot(25f);
        // The teammate must be within 25 m and not hiding, fleeing or frozen.
        if (other == null || other._job == Job.Hide || other._job == Job.Flee || other._job == Job.Freeze)
        {
            return false;
        }
        List<BotChat.Ask> list = new List<BotChat.Ask>
        {
            BotChat.Ask.Doing,
            BotChat.Ask.Loot,
            BotChat.Ask.Monsters,
            BotChat.Ask.Health
        };
        // A "where are you" question is only added beyond 10 m, and a money question only while an
        // extraction is active.
        if (Vector3.Distance(other.Position, _bot.Position) > 10f)
        {
            list.Add(BotChat.Ask.WhereAreYou);
        }
        if (ActiveExtraction() != null)
        {
            list.Add(BotChat.Ask.Money);
        }
        BotChat.Ask ask = list[UnityEngine.Random.Range(0, list.Count)];
        string ev = ask switch
        {
            BotChat.Ask.Doing => "askdoing", 
            BotChat.Ask.Loot => "askloot", 
            BotChat.Ask.Monsters => "askmonsters", 
            BotChat.Ask.Health => "askhealth", 
            BotChat.Ask.WhereAreYou => "askwhere", 
            _ => "askmoney"
        };
        // If Say drops the question because of the 25 s "ask" cooldown, the timing gates or the
        // chance roll, no answer is scheduled and the caller falls back to normal banter.
        if (!Say(Line(ev, person: other.Name), 0, "ask", 25f, canReply: false))
        {
            return false;
        }
        // The answer is prio 3, so it skips the cooldowns and chance rolls. After it is sent, the
        // asker says thanks 55% of the time.
        BotBrain bot = this;
        other.SayLater(UnityEngine.Random.Range(1.8f, 3.2f), other.AnswerText(ask, _bot.Avatar), 3, canReply: false, delegate
        {
            if (UnityEngine.Random.value < 0.55f)
            {
                bot.SayLater(UnityEngine.Random.Range(1.5f, 2.5f), bot.Line("askthanks", person: other.Name), 3, canReply: false);
            }
        });
        return true;
    }

    private void TalkTick()
    {
        float time = Time.time;
        // Walks the pending list backwards so RemoveAt does not shift entries that have not been
        // checked yet. Each line gets one attempt through Say and is lost if Say rejects it.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (time >= _pending[i].At)
            {
                Pending pending = _pending[i];
                _pending.RemoveAt(i);
                Say(pending.Text, pending.Prio, null, 30f, pending.CanReply, pending.After);
            }
        }
        TypingTick();
        // TeamWatch is static and guards itself to run once per frame, even though every brain
        // calls it here.
        TeamWatch();
        PlayerAvatar avatar = _bot.Avatar;
        if (avatar == null)
        {
            return;
        }
        if (avatar.isDisabled)
        {
            // _diedAt marks when the bot went down. The death line is said once, 3 s later, and
            // names where the bot's death head lies. Both flags reset as soon as the avatar is
            // active again.
            if (_diedAt < 0f)
            {
                _diedAt = time;
            }
            if (!_deadLineSaid && time - _diedAt > 3f && avatar.playerDeathHead != null && avatar.playerDeathHead.physGrabObject != null)
            {
                _deadLineSaid = true;
                Say(Line("died", where: Where(avatar.playerDeathHead.physGrabObject.centerPoint, false)), 2);
            }
            return;
        }
        _diedAt = -1f;
        _deadLineSaid = false;
        WatchHeldItem();
        // Greetings and banter only happen in a level, the shop or the lobby.
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
        {
            return;
        }
        if (!_greeted)
        {
            // The greeting is scheduled 4 to 14 s after first becoming eligible. In the shop it
            // uses the shop line. Elsewhere it tries a history greeting 40% of the time and falls
            // back to the normal greeting when that returns null.
            if (_greetAt < 0f)
            {
                _greetAt = time + UnityEngine.Random.Range(4f, 14f);
            }
            if (time >= _greetAt)
            {
                _greeted = true;
                Say((SemiFunc.RunIsShop() ? Line("shop") : ((!(UnityEngine.Random.value < 0.4f)) ? Line("greet") : (HistoryGreet() ?? Line("greet")))), 0, "greet", 5f);
            }
        }
        if (!(time >= _banterAt))
        {
            return;
        }
        // The interval is scaled by (1.4 - Chatty): Chatty 0.4 keeps 35 to 80 s, and Chatty 1
        // shrinks it to 14 to 32 s.
        _banterAt = time + UnityEngine.Random.Range(35f, 80f) * (1.4f - P.Chatty);
        // Banter needs a calm job, plus either 45 s since the level loaded or hanging out. Because
        // of short-circuiting, AskTeammate is only tried in a level with a 40% roll, and banter is
        // said when that is skipped or the question fails.
        if ((_job == Job.Follow || _job == Job.Explore || _job == Job.Order || _job == Job.Truck || _job == Job.HangOut) && (Time.timeSinceLevelLoad > 45f || _job == Job.HangOut) && (!SemiFunc.RunIsLevel() || !(UnityEngine.Random.value < 0.4f) || !AskTeammate()))
        {
            Say(Banter(), 0, "banter", 25f);
        }
    }

    /// <summary>
    /// In the lobby, the level count from history is given as words, with a minimum of one.
    /// Elsewhere there is a 30% chance of a factual remark about the nearest known cart's haul,
    /// what the extraction still needs, or more than three known valuables not yet in a cart;
    /// otherwise a stock banter line is used.
    /// </summary>
    private string Banter()
    {
        if (SemiFunc.RunIsLobby())
        {
            return Line("trucktalk", num: Words(Mathf.Max(1, Hist("levels"))));
        }
        if (SemiFunc.RunIsShop())
        {
            return Line("shoptalk");
        }
        if (UnityEngine.Random.value < 0.3f)
        {
            List<string> remarks = new List<string>();
            RoundDirector round = RoundDirector.instance;
            PhysGrabCart cart = NearestKnownCart();
            if (cart != null && cart.haulCurrent > 0)
            {
                remarks.Add("carts got " + Money(cart.haulCurrent) + " in it");
            }
            if (round != null && round.extractionHaulGoal > 0 && ActiveExtraction() != null)
            {
                remarks.Add("we need " + Money(Mathf.Max(0, round.extractionHaulGoal - round.currentHaul)) + " more for this extraction");
            }
            int known = 0;
            foreach (ValuableObject valuable in Seen)
            {
                if (valuable != null && valuable.physGrabObject != null && !valuable.physGrabObject.dead && !InSomeCart(valuable.physGrabObject))
                {
                    known++;
                }
            }
            if (known > 3)
            {
                remarks.Add("i know where " + Words(known) + " more things are");
            }
            if (remarks.Count > 0)
            {
                return remarks[UnityEngine.Random.Range(0, remarks.Count)];
            }
        }
        return Line("banter");
    }

    /// <summary>
    /// Tracks the held valuable between calls. When the remembered object has been destroyed or
    /// marked dead and nothing is held, the bot says it broke. A drop in value while it is still
    /// held is reported as damage.
    /// </summary>
    private void WatchHeldItem()
    {
        PhysGrabObject held = ((_bot.HeldView != 0) ? BotGrab.Held(_bot) : null);
        // Casting to object tests whether a reference is stored at all, while Unity's overloaded
        // == also reports a destroyed object as null. Together they catch an object that existed
        // and has since been destroyed.
        if ((object)_heldTalk != null && (_heldTalk == null || _heldTalk.dead) && held == null)
        {
            Say(Line("itembroke", item: (_heldName != null) ? _heldName : "thing"), 1, "broke:" + _bot.Name, 8f);
            _heldTalk = null;
            return;
        }
        ValuableObject valuable = ((held != null) ? held.GetComponent<ValuableObject>() : null);
        if (valuable == null)
        {
            _heldTalk = null;
            return;
        }
        // The damage threshold is max(30, 5% of the last value): a 1000 item must drop below 950
        // to be mentioned. _heldValue is updated on each call, so each drop is measured from the
        // previous check.
        if (held == _heldTalk && valuable.dollarValueCurrent < _heldValue - Mathf.Max(30f, _heldValue * 0.05f))
        {
            Say(Line("itemdamaged", item: ItemName(held), money: Money(_heldValue - valuable.dollarValueCurrent)), 1, "broke:" + _bot.Name, 8f);
        }
        _heldName = ItemName(held);
        _heldTalk = held;
        _heldValue = valuable.dollarValueCurrent;
    }

    /// <summary>
    /// Shared across all bots. WasDead and LastHp remember each player's last state, so only
    /// changes produce lines. The first sighting of a player only records a baseline.
    /// </summary>
    private static void TeamWatch()
    {
        if (_watchFrame == Time.frameCount || GameDirector.instance == null)
        {
            return;
        }
        _watchFrame = Time.frameCount;
        RoundDirector round = RoundDirector.instance;
        if (round != null && SemiFunc.RunIsLevel())
        {
            // A negative _extractionsSeen takes the current count as the baseline, so extractions
            // already completed are not announced. Each later increase makes one random living bot
            // announce it.
            if (_extractionsSeen < 0)
            {
                _extractionsSeen = round.extractionPointsCompleted;
            }
            if (round.extractionPointsCompleted > _extractionsSeen)
            {
                _extractionsSeen = round.extractionPointsCompleted;
                BotBrain anyBot = AnyAliveBot();
                anyBot?.SayLater(1f, anyBot.Line("extractdone"), 1);
            }
        }
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null)
            {
                continue;
            }
            bool isDisabled = player.isDisabled;
            // Deaths and revives are reported by the best witness within 22 m. A death closer than
            // 18 m to the witness includes where it happened.
            if (WasDead.TryGetValue(player, out var wasDead) && wasDead != isDisabled)
            {
                Vector3 at = (BotRegistry.Get(player)?.Position ?? player.transform.position);
                BotBrain witness = Witness(player, at, 22f);
                if (witness != null)
                {
                    string playerName = player.playerName;
                    if (isDisabled && Vector3.Distance(witness.Position, at) < 18f)
                    {
                        witness.SayLater(UnityEngine.Random.Range(0.6f, 1.5f), witness.Line("persondiedwhere", where: witness.Where(at, false), person: playerName), 2);
                    }
                    else if (isDisabled)
                    {
                        witness.SayLater(UnityEngine.Random.Range(0.6f, 1.5f), witness.Line("persondied", person: playerName), 2);
                    }
                    else
                    {
                        witness.SayLater(UnityEngine.Random.Range(1f, 2f), witness.Line("personrevived", person: playerName), 1);
                    }
                }
            }
            WasDead[player] = isDisabled;
            if (!isDisabled && !BotRegistry.IsBot(player) && player.playerHealth != null)
            {
                int health = player.playerHealth.health;
                // A human whose health falls by 10 or more since the last check, while
                // IsHealingSomeone(player) is false, gets one comment from a witness within 12 m.
                // Every living bot that sees the player or is within 8 m calls LearnHurt.
                if (LastHp.TryGetValue(player, out var lastHp) && health <= lastHp - 10 && !IsHealingSomeone(player))
                {
                    BotBrain witness = Witness(player, player.transform.position, 12f);
                    witness?.Say(witness.Line("humanhurt", person: player.playerName), 0, "humanhurt:" + player.playerName, 30f);
                    foreach (BotBrain brain in BotManager.Brains)
                    {
                        if (brain != null && brain.Alive && (brain.SeesPerson(player) || Vector3.Distance(brain.Position, player.transform.position) < 8f))
                        {
                            brain.LearnHurt(player);
                        }
                    }
                }
                LastHp[player] = health;
            }
        }
    }

    private static BotBrain AnyAliveBot()
    {
        List<BotBrain> list = new List<BotBrain>();
        foreach (BotBrain brain in BotManager.Brains)
        {
            if (brain != null && brain.Alive)
            {
                list.Add(brain);
            }
        }
        if (list.Count <= 0)
        {
            return null;
        }
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// Returns the closest living bot other than the player's own within range. A bot that can see
    /// the player counts its distance as half: a seeing bot at 16 m (counted as 8) wins over a bot
    /// at 10 m that cannot see.
    /// </summary>
    private static BotBrain Witness(PlayerAvatar p, Vector3 at, float range)
    {
        BotBrain result = null;
        float bestDist = range;
        foreach (BotBrain brain in BotManager.Brains)
        {
            if (brain != null && brain.Alive && brain._bot.Avatar != p)
            {
                float dist = Vector3.Distance(brain.Position, at);
                if (brain.SeesPerson(p))
                {
                    dist *= 0.5f;
                }
                if (dist < bestDist)
                {
                    bestDist = dist;
                    result = brain;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The topic uses the threat's parent instance ID when there is one, so the same monster is not
    /// announced again inside the cooldown, while a different one of the same kind still can be.
    /// </summary>
    private void OnSpotted(Threat t)
    {
        float dist = Vector3.Distance(t.Position, _bot.Position);
        string monster = MonsterName(t.Kind).ToLowerInvariant();
        string where = Where(t.Position, false);
        string topic = "spot:" + ((t.Parent != null) ? t.Parent.GetInstanceID().ToString() : t.Kind);
        switch (t.Rule)
        {
        case ThreatRule.Freeze:
            // Freeze-rule threats are only called out when they are more than 26 m away. Closer
            // ones produce no line here.
            if (dist > 26f)
            {
                Say(Line("spothuntsman", where: where), 2, topic, 60f);
            }
            break;
        case ThreatRule.DontLook:
            Say((t.Kind == "EnemyCeilingEye") ? Line("spotpeeper", where: where) : Line("spotdontlook", monster, where), 2, topic, 60f);
            break;
        case ThreatRule.Harmless:
            Say(Line("spotharmless", monster, where), 1, topic, 90f);
            break;
        case ThreatRule.Explosive:
            Say(Line("spotbanger", where: where), 2, topic, 45f);
            break;
        default:
        {
            // Other threats are prio 2 when aggressive or within 12 m, so they skip the general
            // talk gap; otherwise they are prio 1.
            int prio = ((t.Aggressive || dist < 12f) ? 2 : 1);
            Say((t.Kind == "EnemyRobe") ? Line("spotrobe", where: where) : Line("spot", monster, where), prio, topic, 45f);
            break;
        }
        }
    }

    private void OnFleeStart(Threat t)
    {
        if (t.Target == _bot.Avatar)
        {
            Say(Line("flee", MonsterName(t.Kind).ToLowerInvariant()), 2, "flee:" + _bot.Name, 12f);
        }
    }

    /// <summary>
    /// Below 35 health the bot asks for help and teammates within 25 m learn of it. Below 70,
    /// teammates within 8 m learn, so below 35 both calls run. At 70 or more, only a hit of 10 or
    /// more gets a short pained line.
    /// </summary>
    public void OnHurt(int damage)
    {
        PlayerAvatar avatar = _bot.Avatar;
        if (avatar != null && avatar.playerHealth != null && !avatar.isDisabled)
        {
            int health = avatar.playerHealth.health;
            if (health > 0)
            {
                if (health < 35)
                {
                    Say(Line("hurtbad", hp: Words(health)), 1, "hurt:" + _bot.Name, 25f);
                    TeamLearnsHurt(_bot.Avatar, _bot.Position, 25f);
                }
                if (health < 70)
                {
                    TeamLearnsHurt(_bot.Avatar, _bot.Position, 8f);
                }
                else if (damage >= 10)
                {
                    Say(Line("hurtsmall"), 0, "ow:" + _bot.Name, 6f);
                }
            }
        }
    }

    private void OnRevived()
    {
        SayLater(1.5f, Line("revived"), 1);
    }

    private void OnKnockedOver()
    {
        Say(Line("knocked"), 0, "knocked:" + _bot.Name, 15f);
    }

    private void OnCameOutOfHiding()
    {
        SayLater(0.8f, Line("unhide"), 0);
    }

    private void OnHeardNoise()
    {
        Say(Line("heardnoise"), 0, "noise", 40f);
    }

    /// <summary>
    /// Turns an object name into a spoken phrase. Example: "Valuable_GoldVase02(Clone)" becomes
    /// "_GoldVase02", then " GoldVase02", then " GoldVase", then "gold vase". Returns "thing" for
    /// null or when nothing is left.
    /// </summary>
    private string ItemName(PhysGrabObject o)
    {
        if (o == null)
        {
            return "thing";
        }
        string text = o.name.Replace("(Clone)", "");
        text = Regex.Replace(text, "^(Valuable|Item)\\s*", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "[_\\-]+", " ");
        text = Regex.Replace(text, "\\s*\\d+$", "");
        text = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
        text = text.Trim().ToLowerInvariant();
        if (text.Length != 0)
        {
            return text;
        }
        return "thing";
    }

    private void OnHaulStart(PhysGrabObject o)
    {
        ValuableObject valuable = ((o != null) ? o.GetComponent<ValuableObject>() : null);
        if (valuable != null)
        {
            float worth = valuable.dollarValueCurrent;
            // The brag threshold goes from 4000 down to 1200 as Greed rises; Greed 0.5 gives 2600.
            // The 999 s topic per object means in practice one brag per item.
            float bragAt = Mathf.Lerp(4000f, 1200f, P.Greed);
            if (!(worth < bragAt))
            {
                Say(Line("haulbrag", item: ItemName(o), money: Money(worth)), 1, "haul:" + o.GetInstanceID(), 999f);
            }
        }
    }

    private void OnNeedHelp(PhysGrabObject o)
    {
        Say(Line("needhelp", item: ItemName(o)), 2, "help:" + o.GetInstanceID(), 20f);
        CallForHelp(o);
    }

    /// <summary>
    /// Finds a room volume in a 0.25 m sphere 0.5 m above the point, trigger colliders included.
    /// Only as many hits as RoomHits holds are checked, in the order returned.
    /// </summary>
    internal static string RoomName(Vector3 p)
    {
        int hitCount = Physics.OverlapSphereNonAlloc(p + Vector3.up * 0.5f, 0.25f, RoomHits, RoomMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hitCount; i++)
        {
            RoomVolume roomVolume = ((RoomHits[i] != null) ? RoomHits[i].GetComponentInParent<RoomVolume>() : null);
            if (roomVolume == null)
            {
                continue;
            }
            if (roomVolume.Truck)
            {
                return "the truck";
            }
            if (roomVolume.Extraction)
            {
                return "the extraction room";
            }
            // Names are cached by volume name plus module name. A null result is cached too, so
            // each volume is cleaned and logged once.
            string key = roomVolume.name + "|" + ((roomVolume.Module != null) ? roomVolume.Module.name : "");
            if (!RoomNames.TryGetValue(key, out var roomName))
            {
                if (!(roomVolume.Module != null) || !roomVolume.Module.name.StartsWith("Start Room"))
                {
                    // Start room modules are always "start room". Otherwise the volume name is
                    // tried first and the module name is the fallback.
                    roomName = CleanRoom(roomVolume.name) ?? ((roomVolume.Module != null) ? CleanRoom(roomVolume.Module.name) : null);
                }
                else
                {
                    roomName = "start room";
                }
                RoomNames[key] = roomName;
                Plugin.Log.LogInfo("Room '" + roomVolume.name + "' (module '" + ((roomVolume.Module != null) ? roomVolume.Module.name : "-") + "') is called: " + (roomName ?? "(no name)"));
            }
            if (roomName != null)
            {
                return "the " + roomName;
            }
        }
        return null;
    }

    /// <summary>
    /// Example: "Module - Kitchen_02 (Big)(Clone)" gives "Kitchen_02 (Big)" after the last " - ",
    /// then "Kitchen 02 ", then "kitchen". Names under 3 letters, names containing "volume" or
    /// starting with "module", and entries in Generic give null.
    /// </summary>
    private static string CleanRoom(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }
        string text = raw.Replace("(Clone)", "");
        int dash = text.LastIndexOf(" - ");
        if (dash >= 0)
        {
            text = text.Substring(dash + 3);
        }
        text = Regex.Replace(text, "\\(.*?\\)", "");
        text = Regex.Replace(text, "[_\\-]+", " ");
        text = Regex.Replace(text, "\\d+", "");
        text = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
        text = text.Trim().ToLowerInvariant();
        if (text.Length < 3 || text.Contains("volume") || text.StartsWith("module") || Generic.Contains(text))
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Describes a point relative to the bot, or to a living listener when forListener is set,
    /// using the listener's camera yaw when there is one. More than 2.5 m higher or lower counts as
    /// another floor.
    /// </summary>
    private string Where(Vector3 p, bool forListener, PlayerAvatar listener = null)
    {
        Vector3 origin = _bot.Position;
        float yaw = _bot.Yaw;
        string who = "me";
        string whose = "my";
        if (forListener && listener != null && !listener.isDisabled)
        {
            origin = listener.transform.position;
            yaw = ((listener.localCamera != null) ? listener.localCamera.transform.eulerAngles.y : listener.transform.eulerAngles.y);
            who = "you";
            whose = "your";
        }
        Vector3 offset = Flat(p - origin);
        float dist = offset.magnitude;
        float rise = p.y - origin.y;
        string floor = ((rise > 2.5f) ? "upstairs" : ((rise < -2.5f) ? "downstairs" : null));
        string room = RoomName(p);
        string originRoom = RoomName(origin);
        // Within 3.5 m on the flat and on the same floor, the answer is just "right next to" me or
        // you.
        if (dist < 3.5f && floor == null)
        {
            return "right next to " + who;
        }
        string direction;
        // SignedAngle around the up axis is positive for points clockwise when seen from above,
        // which is the right-hand side in Unity. Within 40° is ahead, beyond 140° is behind.
        float angle = Vector3.SignedAngle(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, offset, Vector3.up);
        if (Mathf.Abs(angle) < 40f)
        {
            direction = "ahead of " + who;
        }
        else if (Mathf.Abs(angle) > 140f)
        {
            direction = "behind " + who;
        }
        else if (!(angle > 0f))
        {
            direction = "to " + whose + " left";
        }
        else
        {
            direction = "to " + whose + " right";
        }
        string far = ((dist > 30f) ? ", way over there" : "");
        // A known room that differs from the origin's room takes precedence over direction.
        // Example: a point 10 m away and 3 m up in the kitchen gives "upstairs in the kitchen".
        // The truck never gets ", way over there".
        if (room != null && room != originRoom)
        {
            return ((floor != null) ? (floor + " in ") : "in ") + room + ((room == "the truck") ? "" : far);
        }
        if (floor != null)
        {
            return floor + ", " + direction;
        }
        return direction + far;
    }
}
