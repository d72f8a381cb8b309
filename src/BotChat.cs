using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Reads what people type in chat or say into the mic as orders and questions for the bots.
/// Runs on the master client only.
/// </summary>
internal static class BotChat
{
    /// <summary>What a question asks about; the brain words the answer.</summary>
    public enum Ask { Unknown, Hello, Thanks, Sorry, Insult, Laugh, Loot, Money, Monsters, Health, Doing, WhereAreYou, WhereThing, WhoAreYou, Stats }

    private enum Order { None, Release, ShopStop, ShopWant, Revive, Activate, Cart, Grab, Open, Heal, Follow, Come, GoTo, Truck, Hold }

    /// <summary>How far from the speaker a bot hears a line that names no bot.</summary>
    private const float HearRange = 30f;

    /// <summary>The spellings BotSlang writes, folded back to the words they stand for.</summary>
    private static readonly Dictionary<string, string> Slang = new Dictionary<string, string>
    {
        ["gonna"] = "going to", ["wanna"] = "want to", ["gotta"] = "got to", ["kinda"] = "kind of",
        ["cuz"] = "because", ["bc"] = "because", ["prob"] = "probably", ["prolly"] = "probably",
        ["u"] = "you", ["ur"] = "your", ["ok"] = "okay", ["k"] = "okay", ["aight"] = "okay",
        ["yea"] = "yes", ["ye"] = "yes", ["yep"] = "yes", ["yuh"] = "yes",
        ["nah"] = "no", ["nope"] = "no", ["nahh"] = "no",
        ["rly"] = "really", ["hella"] = "really", ["lowkey"] = "really",
        ["smth"] = "something", ["somethin"] = "something", ["tho"] = "though", ["rn"] = "right now",
        ["idk"] = "i dont know", ["tbh"] = "to be honest", ["ngl"] = "to be honest", ["omg"] = "oh my god",
        ["nothin"] = "nothing", ["wut"] = "what", ["wat"] = "what", ["ty"] = "thanks", ["thx"] = "thanks",
        ["omw"] = "on my way",
    };

    private static readonly Regex Everyone = new Regex(@"\b(everyone|everybody)\b");
    private static readonly Regex Me = new Regex(@"\bme\b");

    // "where's the cart", "where are you": what follows the where is the subject.
    private static readonly Regex WhereQ = new Regex(@"\bwhere(?:s| is| are| r)? (.+)$");
    private static readonly Regex You = new Regex(@"^(?:are |r |did |have |do )?you\b");

    /// <summary>Things asked after, as BotBrain.WhereIs reads them.</summary>
    private static readonly (Regex said, string subject)[] Things =
    {
        (new Regex(@"\bcarts?\b"), "cart"),
        (new Regex(@"\btrucks?\b"), "truck"),
        (new Regex(@"\bextract(ion|ions)?\b"), "extraction"),
        (new Regex(@"\b(monsters?|enemy|enemies)\b"), "monster"),
        (new Regex(@"\b(loot|valuables?)\b"), "loot"),
    };

    /// <summary>What the host can ask the bots to buy, as BotBrain.ShopScore compares it.</summary>
    private static readonly (Regex said, string kind)[] ShopKinds =
    {
        (new Regex(@"\b(health|heal|healing|medkits?|meds)\b"), "health"),
        (new Regex(@"\b(crystals?|energy|power|charge|batter(y|ies))\b"), "crystal"),
        (new Regex(@"\bupgrades?\b"), "upgrade"),
        (new Regex(@"\b(weapons?|guns?|grenades?|mines|melee)\b"), "weapon"),
        (new Regex(@"\b(anything|everything|whatever|something|stuff)\b"), "any"),
    };

    private static readonly Regex ReleaseSaid = new Regex(
        @"\b(stop|quit|dont|no more) follow(ing)?\b|\bunfollow\b|\bgo (loot|looting|explore|exploring)\b|\bdo your (own )?thing\b|\byou(re| are) free\b|\bstop waiting\b");
    private static readonly Regex ShopStopSaid = new Regex(@"\b(stop|quit|dont|no more) (buying|shopping|buy)\b");
    private static readonly Regex BuySaid = new Regex(@"\b(buy|purchase)\b");
    private static readonly Regex ReviveSaid = new Regex(@"\b(revive|resurrect|rez)\b|\bheads?\b.*\bback\b|\bback\b.*\bheads?\b");
    private static readonly Regex BackSaid = new Regex(@"\bback\b");
    private static readonly Regex ActivateSaid = new Regex(
        @"\bactivate\b|^(?=.*\bextract(ion|ions)?\b).*\b(turn|switch|start|press|push|hit|open)\b");
    private static readonly Regex CartSaid = new Regex(@"^(?=.*\bcarts?\b).*\b(take|bring|get|drive|push|grab|use|fetch|move)\b");
    private static readonly Regex GrabSaid = new Regex(
        @"\b(grab|fetch|carry)\b|\b(get|bring|take|pick up|pick|give) (me )?(that|this|it|those)\b|\bpick (that|this|it) up\b");
    private static readonly Regex ToMe = new Regex(@"\b(bring|fetch|give)\b|\bto me\b|\bget me\b|\bover here\b");
    private static readonly Regex OpenSaid = new Regex(@"\bopen\b");
    private static readonly Regex All = new Regex(@"\b(everything|all|every)\b");
    private static readonly Regex HealSaid = new Regex(@"\bheal\b|\bgive me (some )?health\b");
    private static readonly Regex FollowSaid = new Regex(@"\bfollow\b|\bcome with me\b");
    private static readonly Regex ComeSaid = new Regex(@"\bcome (here|to me|over|back)\b|\bover here\b|\bget (over )?here\b|^come$");
    private static readonly Regex GoToSaid = new Regex(@"\bgo (over )?there\b|\bgo here\b|\bmove (over )?there\b");
    private static readonly Regex TruckSaid = new Regex(@"\b(to|in|into) (the )?truck\b");
    private static readonly Regex HoldSaid = new Regex(
        @"\b(wait|stay|halt)\b|\bhold (on|up|still|position|here)\b|^stop$|\bstop (there|here|moving)\b|\bdont move\b");

    /// <summary>Questions and small talk, first match wins.</summary>
    private static readonly (Regex said, Ask ask)[] Questions =
    {
        (new Regex(@"\bwhat (are )?you (doing|up to)\b"), Ask.Doing),
        (new Regex(@"\bwho (are )?you\b|\bwhats your name\b|\bwhat is your name\b"), Ask.WhoAreYou),
        (new Regex(@"\b(stats|statistics|score|your record)\b|\bhow many (levels|deaths|times)\b"), Ask.Stats),
        (new Regex(@"\b(health|hp|hurt)\b|\bhow are you\b"), Ask.Health),
        (new Regex(@"\b(money|cash|budget|haul|dollars?|bucks)\b|\bhow much\b"), Ask.Money),
        (new Regex(@"\b(monsters?|enemy|enemies|danger)\b"), Ask.Monsters),
        (new Regex(@"\b(loot|valuables?|treasure)\b|\bfound anything\b"), Ask.Loot),
        (new Regex(@"\b(stupid|idiot|dumb|useless|trash|noob|moron|loser|suck|sucks)\b|\bshut up\b|\bbad bot\b|\bhate you\b"), Ask.Insult),
        (new Regex(@"\b(sorry|oops|apologies|mb)\b|\bmy bad\b"), Ask.Sorry),
        (new Regex(@"\b(thanks|thank|cheers)\b|\bappreciate it\b"), Ask.Thanks),
        (new Regex(@"\b(l+o+l+|lmf?a+o+|rofl|xd+|(ha){2,}h?|(he){2,}h?)\b"), Ask.Laugh),
        (new Regex(@"\b(hello|hi|hey|hiya|howdy|sup|yo|greetings)\b|\bwhats up\b|\bgood (morning|evening)\b"), Ask.Hello),
    };

    /// <summary>A chat line. Bots' own lines are never orders.</summary>
    public static void Heard(PlayerAvatar from, string message)
    {
        if (from == null || BotRegistry.IsBot(from)) return;
        BotBrain.Remember(from.playerName, message);
        if (!Plugin.ChatCommands.Value) return;
        Obey(from, message);
    }

    /// <summary>Words a player said into the mic; BotListen has already checked VoiceCommands.</summary>
    public static void HeardVoice(PlayerAvatar from, string text)
    {
        if (from == null) return;
        BotBrain.Remember(from.playerName, text);
        Obey(from, text);
    }

    /// <summary>Lower case, apostrophes dropped ("where's" is "wheres"), anything else that isn't a
    /// letter or digit a space; single-spaced, "" when there are no words.</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        StringBuilder sb = new StringBuilder(text.Length);
        foreach (char c in text.ToLowerInvariant())
        {
            if (c == '\'' || c == '\u2019' || c == '\u2018' || c == '`') continue;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Normalized text with slang spelled out ("u" is "you", "gonna" is "going to"), so
    /// typed slang and heard speech compare equal.</summary>
    public static string Canonical(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++)
            if (Slang.TryGetValue(words[i], out string full)) words[i] = full;
        return string.Join(" ", words);
    }

    private static void Obey(PlayerAvatar by, string message)
    {
        string text = Canonical(Normalize(message));
        if (text.Length == 0) return;

        // The one a line asks after or wants brought back is named in it too, but isn't spoken to:
        // "rusty where's bolt" is for Rusty.
        string names = text;
        PlayerAvatar dead = null;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            if (p != null && p.isDisabled && (p == by ? Me.IsMatch(text) : Mentions(text, p.playerName))) { dead = p; break; }

        Ask ask = Ask.Unknown;
        string subject = null;
        Match asked = WhereQ.Match(text);
        if (asked.Success)
        {
            string rest = asked.Groups[1].Value;
            foreach (var (said, thing) in Things)
                if (said.IsMatch(rest)) { subject = thing; break; }
            if (subject != null) ask = Ask.WhereThing;
            else if (You.IsMatch(rest)) ask = Ask.WhereAreYou;
            else
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || !Mentions(rest, p.playerName)) continue;
                    ask = Ask.WhereThing;
                    // WhereIs compares the lower-cased player name.
                    subject = p.playerName.ToLowerInvariant();
                    names = text.Substring(0, asked.Groups[1].Index) + Without(rest, p.playerName);
                    break;
                }
            }
        }

        Order order = ask == Ask.Unknown ? OrderIn(text, dead != null) : Order.None;
        if (order == Order.Revive && dead != null && dead != by) names = Without(names, dead.playerName);
        if (order == Order.None && ask == Ask.Unknown)
        {
            foreach (var (said, a) in Questions)
                if (said.IsMatch(text)) { ask = a; break; }
        }

        // Spoken to: the bots named, every bot for "everyone", otherwise the nearest that hears.
        List<BotBrain> to = new List<BotBrain>();
        bool everyone = Everyone.IsMatch(names);
        foreach (BotBrain b in BotManager.Brains)
            if (b != null && (everyone || Mentions(names, b.Name))) to.Add(b);
        bool named = !everyone && to.Count > 0;
        if (to.Count == 0)
        {
            // A bot's name with no such bot here: meant for nobody here.
            foreach (string n in BotManager.Names)
                if (Mentions(names, n)) return;
            // Letting go, unnamed, is for the bots this speaker gave orders to.
            if (order == Order.Release)
                foreach (BotBrain b in BotManager.Brains)
                    if (b != null && b.CurrentOrder != BotBrain.OrderKind.None && b.OrderedBy == by) to.Add(b);
            if (to.Count == 0)
            {
                BotBrain near = Nearest(BotManager.Brains, by.transform.position, HearRange);
                if (near == null) return;
                to.Add(near);
            }
        }

        if (order == Order.ShopStop || order == Order.ShopWant)
        {
            string kind = ShopKind(text);
            if (order == Order.ShopStop) BotBrain.ShopStopNow();
            else BotBrain.ShopWantNow(kind);
            to[0].SayAck(order == Order.ShopStop ? "Okay, no more buying."
                : kind == "any" ? "Okay, I'll get what we need."
                : "Okay, getting " + (kind == "health" ? "health packs" : kind + "s") + ".");
            return;
        }

        // One thing is fetched, pushed or switched on by one bot: the nearest of those spoken to.
        if (to.Count > 1 && (order == Order.Revive || order == Order.Activate || order == Order.Cart
            || order == Order.Grab || order == Order.Open || order == Order.Heal))
        {
            BotBrain one = Nearest(to, by.transform.position, float.MaxValue);
            if (one == null) return;
            to.Clear(); to.Add(one);
        }

        if (order != Order.None)
        {
            PhysGrabObject looked = order == Order.Grab || order == Order.Cart || order == Order.Revive || order == Order.Open
                ? BotCommands.GazeObject(by) : null;
            Vector3? point = order == Order.GoTo ? BotCommands.GazePoint(by) : null;
            foreach (BotBrain b in to) Give(b, order, by, text, looked, point, dead);
            return;
        }

        if (ask != Ask.Unknown)
        {
            for (int i = 0; i < to.Count; i++)
                to[i].AnswerLater(Random.Range(0.4f, 1f) + i * 1.2f, ask, by, subject);
            return;
        }

        // Said to a bot by name and understood as nothing: the AI answers, or the scripted shrug.
        if (named)
            foreach (BotBrain b in to) BotAI.Reply(b, by, message);
    }

    private static Order OrderIn(string text, bool deadNamed)
    {
        if (ReleaseSaid.IsMatch(text)) return Order.Release;
        if (ShopStopSaid.IsMatch(text)) return Order.ShopStop;
        if (BuySaid.IsMatch(text) && ShopKind(text) != null) return Order.ShopWant;
        if (ReviveSaid.IsMatch(text) || (deadNamed && BackSaid.IsMatch(text))) return Order.Revive;
        if (ActivateSaid.IsMatch(text)) return Order.Activate;
        if (CartSaid.IsMatch(text)) return Order.Cart;
        if (GrabSaid.IsMatch(text)) return Order.Grab;
        if (OpenSaid.IsMatch(text)) return Order.Open;
        if (HealSaid.IsMatch(text)) return Order.Heal;
        if (FollowSaid.IsMatch(text)) return Order.Follow;
        if (ComeSaid.IsMatch(text)) return Order.Come;
        if (GoToSaid.IsMatch(text)) return Order.GoTo;
        if (TruckSaid.IsMatch(text)) return Order.Truck;
        if (HoldSaid.IsMatch(text)) return Order.Hold;
        return Order.None;
    }

    /// <summary>Hands one bot its order; the brain says its own reply.</summary>
    private static void Give(BotBrain b, Order order, PlayerAvatar by, string text, PhysGrabObject looked, Vector3? point, PlayerAvatar dead)
    {
        PhysGrabCart cart = looked != null ? looked.GetComponent<PhysGrabCart>() : null;
        PlayerDeathHead head = looked != null ? looked.GetComponent<PlayerDeathHead>() : null;
        switch (order)
        {
            case Order.Release: b.ClearOrder(true); break;
            case Order.Follow: b.OrderFollow(by); break;
            case Order.Come: b.OrderCome(by); break;
            case Order.Hold: b.OrderHold(by); break;
            case Order.GoTo: if (point != null) b.OrderGoTo(by, point.Value); break;
            case Order.Truck: b.OrderTruck(by); break;
            case Order.Heal: b.OrderHeal(by); break;
            case Order.Open: b.OrderOpen(by, looked, All.IsMatch(text)); break;
            case Order.Activate: b.OrderActivate(by, BotCommands.NearestIdleExtraction(by.transform.position)); break;
            case Order.Cart:
                b.OrderCart(by, cart != null ? cart : BotCommands.NearestCart(b.Position), ToMe.IsMatch(text));
                break;
            case Order.Grab:
                // "Grab that" at a head or a cart means bringing them back or taking the cart.
                if (head != null) b.OrderRevive(by, head.playerAvatar);
                else if (cart != null) b.OrderCart(by, cart, ToMe.IsMatch(text));
                else b.OrderGrab(by, looked, ToMe.IsMatch(text));
                break;
            case Order.Revive:
                // The one named, else the head looked at, else the nearest head.
                if (dead != null && b.OrderRevive(by, dead)) break;
                if (head != null && b.OrderRevive(by, head.playerAvatar)) break;
                b.OrderRevive(by, BotCommands.NearestDead(by.transform.position));
                break;
        }
    }

    private static string ShopKind(string text)
    {
        foreach (var (said, kind) in ShopKinds)
            if (said.IsMatch(text)) return kind;
        return null;
    }

    /// <summary>The living bot nearest to a spot, within range; null when none.</summary>
    private static BotBrain Nearest(IEnumerable<BotBrain> brains, Vector3 at, float range)
    {
        BotBrain best = null;
        float bestDist = range;
        foreach (BotBrain b in brains)
        {
            if (b == null || !b.Alive) continue;
            float d = Vector3.Distance(b.Position, at);
            if (d < bestDist) { bestDist = d; best = b; }
        }
        return best;
    }

    /// <summary>Whether the canonical text has this name as whole words.</summary>
    private static bool Mentions(string text, string name)
    {
        string n = Canonical(Normalize(name));
        return n.Length > 0 && (" " + text + " ").Contains(" " + n + " ");
    }

    private static string Without(string text, string name)
    {
        string n = Canonical(Normalize(name));
        return n.Length == 0 ? text : (" " + text + " ").Replace(" " + n + " ", " ").Trim();
    }
}
