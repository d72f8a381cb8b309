using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots;

/// <summary>
/// Brain for one bot.
/// </summary>
internal partial class BotBrain
{
    /// <summary>Should this be carried gently: a valuable that is close to our
    /// hands and not too heavy to lower.</summary>
    private bool WantsGentle(PhysGrabObject held)
    {
        if (held == null || held.dead || _dropNow || held.GetComponent<ValuableObject>() == null) return false;
        // In the cart or indestructible: nothing to be careful about.
        if (held.impactDetector != null && (held.impactDetector.inCart || held.impactDetector.isIndestructible)) return false;
        // Gentle carry needs the thing close to the hands. Measured against 2.2 m, a valuable
        // still swinging far from the hold point isn't lowered.
        return Vector3.Distance(held.centerPoint, HoldPoint(false)) < 2.2f
            && !IsHeavy(held, HeavyLimit);
    }

    // ============================ setting down ============================

    private void BeginSetDown(PhysGrabObject held, string why)
    {
        // Calling this again for the same object does not restart the clock or reset the resting
        // timer.
        if (_setDown == held) return;
        _setDown = held;
        _setDownStarted = Time.time;
        _setDownRestingSince = -1f;
        _setDownWhy = why;
    }

    /// <summary>
    /// Runs every frame while a set-down is in progress.
    ///
    /// Lets go once the thing has rested on the floor for a moment, at once
    /// when we're in a hurry (just hurt, or a threat close by), or after 2.5 s.
    /// </summary>
    private bool SetDownTick(out Vector3? lookAt)
    {
        lookAt = null;
        if (_setDown == null) return false;

        var held = BotGrab.Held(_bot);
        // Any change in what is held ends the set-down without a release, so some other way of
        // letting go is never doubled.
        if (held != _setDown || held == null || held.dead || _bot.HeldView == 0)
        { _setDown = null; return false; }          // dropped / lost / thrown some other way

        lookAt = held.centerPoint;

        // Something is already wrong — stop being careful.
        bool hurry = Time.time - _bot.LastHurtTime < 1f;
        if (!hurry)
            foreach (var t in KnownThreats())
                if (t.Rule != ThreatRule.Harmless
                    && Vector3.Distance(t.Position, _bot.Position) < 5f)
                { hurry = true; break; }

        // Resting counts only after 0.15 s of staying still. A positive timestamp means the clock
        // is running and -1 means not resting.
        bool resting = _setDownRestingSince > 0f && Time.time - _setDownRestingSince > 0.15f;

        if (hurry || resting || Time.time - _setDownStarted > 2.5f)
            FinishSetDown(held, hurry ? "hurry" : resting ? "set down" : "timed out");

        return true;
    }

    private void FinishSetDown(PhysGrabObject held, string how)
    {
        // The set-down is cleared before the release, so the next SetDownTick does not see a stale
        // object.
        _setDown = null;
        BotCareLog.Released(_bot, held, _setDownWhy + ", " + how);
        BotGrab.Release(_bot);
    }

    /// <summary>
    /// While setting down, the puller moves DOWN with the object: it follows
    /// the floor below the thing, starting from the physics grab point. The
    /// carry spring then chases that, so the thing comes down with no spring
    /// force left in it for the floor to catch.
    /// </summary>
    private void SetDownPuller()
    {
        var held = _setDown;
        var origin = _bot.Avatar.physGrabber.physGrabPoint.position;

        // How far the whole thing can still go down before it touches something.
        float gap = 2f;
        // A rigidbody sweep casts the whole collider down, so the gap is measured from the lowest
        // point, not the centre. 2 m is also the default when nothing is hit.
        if (held.rb != null && held.rb.SweepTest(Vector3.down, out var hit, 2f, QueryTriggerInteraction.Ignore))
            gap = hit.distance;
        float speed = held.rb != null ? held.rb.velocity.magnitude : 0f;

        if (gap < Skin && speed < 0.15f)
        {
            // On the floor. Start the clock when it STAYS there, not the moment
            // it first touches — it bobs for a frame.
            if (_setDownRestingSince < 0f) _setDownRestingSince = Time.time;
            _bot.Puller = origin;
            return;
        }
        // Any movement or gap resets the resting clock, so a bounce starts the 0.15 s over.
        _setDownRestingSince = -1f;

        // It wants to rest skin off the floor, and we never ask for more than
        // 25 cm at a time, so we come down as the clearance appears.
        float want = Mathf.Clamp(gap * 0.5f, Skin, 0.25f);
        // Never ask for more than the gap plus 1 cm. For a gap of 0.3 m, the bot asks for 0.15 m.
        // For a gap of 1 m, it asks for the 0.25 m cap.
        _bot.Puller = origin + Vector3.down * Mathf.Min(want, gap + 0.01f);
    }

    internal string CareInfo(PhysGrabObject o)
    {
        var vel = Flat(_bot.Velocity);
        return $"{_job}/{_carry}{(_setDown != null ? " setting down" : "")}, walking {vel.magnitude:0.0} m/s, {Vector3.Distance(o.centerPoint, HoldPoint(false)):0.0}m from hands, {Time.time - _grabbedAt:0.0}s after grabbing";
    }

    // ============================ shopping ============================
    //
    // In the shop we spend from the team's money: we carry what we want into
    // the buy zone, and take it back to its shelf if the team goes over budget
    // or the host tells us to stop.

    /// <summary>The host tells the bots to stop buying, or what to buy.</summary>
    internal static void ShopStopNow() { _stopVisit = SemiFunc.RunIsShop() ? _shopVisitNo : _shopVisitNo + 1; _wantVisit = -1; }
    internal static void ShopWantNow(string what) { _wantVisit = SemiFunc.RunIsShop() ? _shopVisitNo : _shopVisitNo + 1; _shopWant = what; _stopVisit = -1; }

    private static bool ShopStopped => _stopVisit == _shopVisitNo;
    private static string ShopWant => _wantVisit == _shopVisitNo ? _shopWant : null;

    /// <summary>Some bot has put something in the buy zone.</summary>
    internal static bool AnyBotPurchases => ShopBought.Count > 0;

    private static ExtractionPoint ShopZone()
    {
        var t = ShopManager.instance != null ? ShopManager.instance.extractionPoint : null;
        return t != null ? t.GetComponent<ExtractionPoint>() : null;
    }

    private static bool ZoneReady(ExtractionPoint z) =>
        z.StateIs(ExtractionPoint.State.Active) || z.StateIs(ExtractionPoint.State.Idle);

    private static int Currency => SemiFunc.StatGetRunCurrency();   // in thousands

    /// <summary>What's in the buy zone now, in thousands.</summary>
    private static int ZoneCost => SemiFunc.ShopGetTotalCost();

    private static bool InZone(ItemAttributes ia) =>
        ia != null && ia.roomVolumeCheck != null && ia.roomVolumeCheck.inExtractionPoint;

    /// <summary>
    /// Starts a new visit when the level changes, and keeps the stock list current.</summary>
    private static void ShopTeam()
    {
        // A new LevelGenerator instance marks a new shop visit. Every per-visit list and one-time
        // line is reset, so nothing from the last shop carries over.
        if (_shopVisit != LevelGenerator.Instance)
        {
            _shopVisit = LevelGenerator.Instance;
            _shopVisitNo++;
            _shopSince = Time.time;
            ShopStock.Clear();
            ShopBought.Clear();
            NewShopWants();                      // a fresh pick per visit
            ShelfSpot.Clear();
            BadShelves.Clear();
            WentShopping.Clear();
            _budgetSaid = _doneSaid = _buttonSaid = false;
            _stockAt = 0f;
            Plugin.Log.LogInfo($"Shop visit {_shopVisitNo}: ${Currency}k to spend");
        }

        // Recount the stock now and then, and forget anything that's gone.
        if (Time.time >= _stockAt)
        {
            // The stock is recounted at most every 2 s, because FindObjectsOfType walks the whole
            // scene.
            _stockAt = Time.time + 2f;
            ShopStock.Clear();
            foreach (var ia in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
            {
                if (ia == null || ia.item == null || !ia.shopItem || ia.value <= 0) continue;
                var pg = ia.GetComponent<PhysGrabObject>();
                if (pg == null || pg.dead) continue;
                ShopStock.Add(ia);
                // A shelf spot is recorded only the first time the item is seen resting outside
                // the zone and unheld, so a later carry never overwrites where it came from.
                if (!ShelfSpot.ContainsKey(ia) && !InZone(ia) && pg.playerGrabbing.Count == 0)
                    ShelfSpot[ia] = pg.centerPoint;  // remember where it came from, to put it back there
            }
            var gone = new List<ItemAttributes>();
            // Destroyed items are gathered first and removed afterwards, since removing from a
            // dictionary while enumerating it throws.
            foreach (var ib in ShopBought)
                if (ib.Key == null || ib.Value == null) gone.Add(ib.Key);
            foreach (var k in gone) ShopBought.Remove(k);
        }

        // Remember which players have left the truck to go shopping.
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !BotRegistry.IsBot(p) && !p.isDisabled
                && p.RoomVolumeCheck != null && !p.RoomVolumeCheck.inTruck)
                WentShopping.Add(p);
    }

    /// <summary>True once every player is in the truck, after someone went
    /// shopping or two minutes have gone.</summary>
    private static bool ShopTimeUp()
    {
        bool anyone = false;
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (p == null || BotRegistry.IsBot(p) || p.isDisabled) continue;
            anyone = true;
            if (p.RoomVolumeCheck == null || !p.RoomVolumeCheck.inTruck) return false;
        }
        // With no human players the shop never times out, and the bots keep deciding on their own.
        return anyone ? (WentShopping.Count > 0 || Time.time - _shopSince > 120f) : false;
    }

    private static int ChargeTotal()
    {
        return StatsManager.instance != null
            && StatsManager.instance.runStats.TryGetValue("chargingStationChargeTotal", out var total) ? total : 100;
    }

    /// <summary>What kind of thing this is, for scoring.</summary>
    private static string ShopKind(ItemAttributes ia)
    {
        switch (ia.item.itemType)
        {
            case SemiFunc.itemType.healthPack: return "health";
            case SemiFunc.itemType.power_crystal: return "crystal";
            case SemiFunc.itemType.item_upgrade:
            case SemiFunc.itemType.player_upgrade: return "upgrade";
            case SemiFunc.itemType.grenade:
            case SemiFunc.itemType.melee:
            case SemiFunc.itemType.gun:
            case SemiFunc.itemType.mine:
            case SemiFunc.itemType.cart_laser: return "weapon";
            case SemiFunc.itemType.cart:
            case SemiFunc.itemType.pocket_cart:
            case SemiFunc.itemType.cart_cannon: return "cart";
            default: return "gadget";
        }
    }

    /// <summary>"Health Pack (1)" and "Health Pack" are the same pack, and
    /// "Item Evaluator(003)" is the same machine as "Item Evaluator(005)".</summary>
    internal static string ShopName(ItemAttributes ia)
    {
        var s = ia != null && ia.item != null ? ia.item.itemName : "thing";
        if (s == null) s = "thing";
        // Numbered suffixes like "(1)" or "[003]" are removed first, then any stray brackets, then
        // a leading "item " word. "Item Evaluator(003)" becomes "evaluator".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\(\s*\d+\s*\)|\[\s*\d+\s*\]", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[()\[\]]", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"^\s*item\s+", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim().ToLowerInvariant();
        return s;
    }

    /// <summary>Players below 70% health, most hurt first.</summary>
    private static List<PlayerAvatar> Hurt()
    {
        var l = new List<PlayerAvatar>();
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !p.isDisabled && p.playerHealth != null
                && p.playerHealth.maxHealth > 0
                && p.playerHealth.health < p.playerHealth.maxHealth * 0.7f)
                l.Add(p);
        // Sorted by absolute health, lowest first, so hurt[0] is the person a pack gets announced
        // for.
        l.Sort((a, b) => a.playerHealth.health.CompareTo(b.playerHealth.health));
        return l;
    }

    /// <summary>What the team already has on the way — in the zone or in a
    /// bot's hands — by KIND and by NAME, so we don't bring three of the same pack.</summary>
    private static void Queued(out Dictionary<string, int> kinds, out HashSet<string> names, out int botSpent)
    {
        kinds = new Dictionary<string, int>();
        names = new HashSet<string>();
        botSpent = 0;
        foreach (var ia in ShopStock)
        {
            bool inZone = InZone(ia);
            var pg = ia.GetComponent<PhysGrabObject>();
            // An item only counts as in our hands while its claimer is bringing it in. Items being
            // put back are excluded.
            bool inOurHands = pg != null && Claims.TryGetValue(pg, out var owner)
                              && owner._shopItem == ia && !owner._shopPutBack;
            if (!inZone && !inOurHands) continue;
            string kind = ShopKind(ia);
            kinds.TryGetValue(kind, out var n);
            kinds[kind] = n + 1;
            names.Add(ia.item.name);
            // Items a human put in the zone count toward the kinds and names but not toward what
            // the bots have spent.
            if (inOurHands || ShopBought.ContainsKey(ia))
                botSpent += ia.value;
        }
    }

    /// <summary>How much of the team's money is the bots' to spend: their share
    /// of the team (between a quarter and half), less for greedy bots. When
    /// the host asked for something, all of it.</summary>
    private int BotBudget()
    {
        int humans = 0;
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !BotRegistry.IsBot(p)) humans++;
        var bots = Mathf.Max(1, BotRegistry.Bots.Count);
        // Each bot counts as a share of the team, clamped to 25–50%: 1 bot with 3 humans gives 1/4
        // = 0.25, 3 bots with 1 human gives 3/4, clamped to 0.5. Humans are never counted as fewer
        // than 1, so a table of bots alone still gets half.
        float share = Mathf.Clamp((float)bots / (bots + Mathf.Max(1, humans)), 0.25f, 0.5f);
        if (ShopWant != null) share = 1f;            // asked for specifically
        // Greed scales the share from 1.1 (greed 0) down to 0.7 (greed 1). With $40k, a 0.5 share
        // and greed 0.5, that is floor(40 × 0.5 × 0.9) = $18k.
        return Mathf.FloorToInt(Currency * share * Mathf.Lerp(1.1f, 0.7f, P.Greed));
    }

    /// <summary>How much a bot wants this, for what the shop asks: a health pack
    /// when the team's hurt or has none, a power crystal when the chargers run low,
    /// an upgrade almost always, a weapon or two per team, gadgets only the odd one.
    /// What the host asked for beats everything else.</summary>
    private float ShopScore(ItemAttributes ia, Dictionary<string, int> kinds, HashSet<string> names,
        int hurt, int left)
    {
        string kind = ShopKind(ia);
        kinds.TryGetValue(kind, out var got);
        float raw;
        switch (kind)
        {
            case "health":
                // Health is urgent while there are fewer packs on the way than hurt players. With
                // nobody hurt, a single pack is still wanted if four of them would fit the money.
                raw = got < hurt ? 100f : (got == 0 && left >= ia.value * 4 ? 35f : 0f); break;
            case "crystal":
                // Each crystal already queued counts as 17 charge. With a charge total of 30 and
                // one crystal on the way, the total is 47, so a second crystal drops from 85 to 25
                // and only if the team can afford three of them.
                int charge = ChargeTotal() + 17 * got;
                raw = charge < 40 ? 85f : (charge < 60 && left >= ia.value * 3 ? 25f : 0f); break;
            case "upgrade":
                raw = names.Contains(ia.item.name) ? 10f : 55f; break;
            case "weapon":
                raw = got >= 2 ? 0f : 25f + (1f - P.Brave) * 25f; break;
            case "cart":                                 // nobody hauls a cart into the zone
                raw = 0f; break;
            default:
                raw = names.Contains(ia.item.name) ? 0f : 15f + (P.Greed < 0.3f ? 10f : 0f); break;
        }
        string want = ShopWant;                           // the host asked: anything else is worth nothing
        if (want != null && want != "any")
            raw = kind == want ? Mathf.Max(raw, 60f) + 100f : 0f;
        if (raw <= 0f) return 0f;
        // A low-priority item costing more than half of what is left is skipped. A 0.5 share of
        // "left" stays in reserve for something more useful.
        if (raw < 50f && ia.value * 2 > left) return 0f;   // not worth most of what's left
        // Price takes 1.5 points per thousand off the score, so an upgrade worth 55 stops being
        // wanted once it costs about $37k.
        return raw - ia.value * 1.5f;
    }

    /// <summary>Is this shelf one we already found we can't get to?</summary>
    private static bool BadShelf(ItemAttributes ia)
    {
        var at = ia.transform.position;
        foreach (var b in BadShelves)
            if ((b - at).sqrMagnitude < 2.5f * 2.5f) return true;
        return false;
    }

    /// <summary>CheckStuck or no way there before we got hold of it: don't try
    /// that shelf again.</summary>
    private void ShopJobEnded(string who)
    {
        // A shelf is marked bad only if the bot gave up before ever holding the item. Losing it
        // while carrying says nothing about whether the shelf can be reached.
        if (_shopItem == null || _shopPutBack || _bot.HeldView != 0 || _carry != Carry.Approach) return;
        if (who != "CheckStuck" && !NoWayThere) return;
        if (InZone(_shopItem)) return;                 // we made it: it's one of ours now
        BadShelves.Add(_shopItem.transform.position);
        Plugin.Log.LogInfo($"{_bot.Name} couldn't get to the {_shopItem.item.itemName} ({who}), skipping that shelf");
    }

    private bool TryStartShop()
    {
        if (!SemiFunc.RunIsShop() || ShopManager.instance == null) return false;
        if (Time.time < _shopCheckAt) return false;
        // The shop is checked at most every 1.5 s per bot. The throttle is set before the other
        // checks, so a bot that is busy also waits.
        _shopCheckAt = Time.time + 1.5f;
        if (!Plugin.BotsShop.Value || _bot.HeldView != 0 || !Alive
            || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return false;

        ShopTeam();
        var zone = ShopZone();
        if (zone == null) return false;

        // Over budget or told to stop: take something back first.
        if (TryPutBack(zone)) return true;

        // Nothing more once time's up or the zone is busy.
        if (ShopStopped || ShopTimeUp() || !ZoneReady(zone)) return false;

        Queued(out var kinds, out var names, out var botSpent);
        int share = BotBudget();
        // The smaller of the bots' remaining share and what the team can still afford once the
        // zone is paid for. This can go negative, and then only items scoring 80 or more can pass
        // the check further down.
        int left = Mathf.Min(share - botSpent, Currency - ZoneCost);   // in the zone counts: it gets BOUGHT

        // Say once, early, what there is to spend.
        if (!_budgetSaid && Time.time - _shopSince > 4f)
        {
            _budgetSaid = true;
            Say(Currency > 0
                ? Line("shopbudget", money: Money(Currency * 1000f))
                : Line("shopbroke", money: Money(Currency * 1000f)), 1, "shopbudget", 999);
        }

        var hurt = Hurt();
        ItemAttributes best = null;
        float bestScore = 0f;
        foreach (var ia in ShopStock)
        {
            // More than the team has left would put everything back.
            if (ia.value > Currency - ZoneCost) continue;
            if (InZone(ia)) continue;                   // already ours
            if (BadShelf(ia)) continue;                 // we already found we can't get there
            var pg = ia.GetComponent<PhysGrabObject>();
            // Kinematic items can't be pushed by physics, so they can't be carried.
            if (!Available(pg) || pg.rb.isKinematic) continue;
            if (ia.roomVolumeCheck != null && ia.roomVolumeCheck.inTruck) continue;

            var pos = pg.centerPoint;
            float d = Vector3.Distance(pos, _bot.Position);
            if (d > 70f) continue;                      // too far to walk for
            if (!OnNavmesh(pos)) continue;

            float score = ShopScore(ia, kinds, names, hurt.Count, left);
            if (score <= 0f) continue;
            // Items the team really needs (score 80 and up, such as a health pack for a hurt
            // player or a crystal when charge is low) may use all the team's free money, not just
            // the bot budget.
            if (ia.value > (score >= 80f ? Currency - ZoneCost : left)) continue;
            score -= d * 0.3f;                    // shorter walk is worth a bit
            if (score > bestScore) { bestScore = score; best = ia; }
        }

        if (best == null)
        {
            if (Time.time >= _shopNothingLogAt)
            {
                _shopNothingLogAt = Time.time + 30f;
                Plugin.Log.LogInfo($"{_bot.Name} has nothing to buy (stock {ShopStock.Count}, " +
                    $"${left}k left of ${share}k bot budget, zone ${ZoneCost}k of ${Currency}k)");
            }
            ShopDoneTalk(zone);
            return false;
        }

        var grab = best.GetComponent<PhysGrabObject>();
        DropJob();
        StartCarry(Job.Haul, grab, null);
        _shopItem = best;
        _shopPutBack = false;
        // The item's position is recorded at pickup, both for buying and for putting back.
        _thingPos[grab] = grab.centerPoint;
        Plugin.Log.LogInfo($"{_bot.Name} is buying {best.item.itemName} for ${best.value}k " +
            $"(team has ${Currency}k, zone ${ZoneCost}k, bot budget ${share}k, bots spent ${botSpent}k)");

        string itemName = ShopName(best);
        if (ShopKind(best) == "health" && hurt.Count > 0 && hurt[0] != _bot.Avatar)
            Say(Line("shopheal", item: itemName, person: hurt[0].playerName), 1, "shopgrab:" + _bot.Name, 15f);
        else
            Say(Line("shopgrab", item: itemName, money: Money(best.value * 1000f)), 1, "shopgrab:" + _bot.Name, 15f);
        return true;
    }

    /// <summary>When the zone costs more than the team has (not counting what
    /// other bots are already taking back), or the host told us to stop, take
    /// back the thing of ours we want least.</summary>
    private bool TryPutBack(ExtractionPoint zone)
    {
        // Items other bots are already carrying back out still sit in the zone. Subtracting them
        // keeps several bots from all taking something back for the same overrun.
        int over = ZoneCost - Currency;
        foreach (var b in BotManager.Brains)            // already on their way back out
        {
            if (b == null || b == this || b._shopItem == null || !b._shopPutBack) continue;
            if (InZone(b._shopItem)) over -= b._shopItem.value;
        }
        bool overBudget = over > 0;
        bool toldToStop = ShopStopped;
        if (!overBudget && !toldToStop) return false;
        if (overBudget && Time.time - _overSaidAt > 25f)
        {
            _overSaidAt = Time.time;   // say why we're bringing them back
            Say(Line("shopover", money: Money((ZoneCost - Currency) * 1000f)), 1, "shopover", 25f);
        }

        // Take back the one we want least.
        ItemAttributes back = null;
        float worst = float.MaxValue;
        Queued(out var kinds, out var names, out _);
        foreach (var kv in ShopBought)
        {
            // Only items this bot put in the zone itself are taken back, and never one a human or
            // another bot is holding.
            if (kv.Value != this || kv.Key == null || !InZone(kv.Key)) continue;
            var pg = kv.Key.GetComponent<PhysGrabObject>();
            if (pg == null || pg.dead || HumanHolds(pg)) continue;
            if (Claims.TryGetValue(pg, out var owner) && owner != this) continue;
            // Put-back scoring uses int.MaxValue as "left" so the affordability cutoffs never zero
            // an item out. The ranking then depends only on how much each item is wanted.
            float s = ShopScore(kv.Key, kinds, names, Hurt().Count, int.MaxValue);
            if (s < worst) { worst = s; back = kv.Key; }
        }
        if (back == null) return false;

        var grab = back.GetComponent<PhysGrabObject>();
        DropJob();
        StartCarry(Job.Haul, grab, null);
        _shopItem = back;
        _shopPutBack = true;
        _thingPos[grab] = grab.centerPoint;
        Blacklist.Remove(grab);             // we want it back on a shelf: that claim's done
        Plugin.Log.LogInfo($"{_bot.Name} is putting {back.item.itemName} back " +
                           $"({(overBudget ? $"zone ${ZoneCost}k > ${Currency}k" : "told not to buy")})");
        Say(Line("shopputback", item: ShopName(back)), 1, "shopputback:" + _bot.Name, 10f);
        return true;
    }

    private void ShopDoneTalk(ExtractionPoint zone)
    {
        bool hasAny = false;
        foreach (var kv in ShopBought)
            if (kv.Key != null && InZone(kv.Key)) hasAny = true;

        if (!_doneSaid && hasAny)
        {
            // The done line waits until every bot has finished its carry, so it is said only once
            // for the whole team.
            foreach (var b in BotManager.Brains)      // only once no bot is still carrying something
                if (b != null && b._shopItem != null) return;
            _doneSaid = true;
            Say(Line("shopdone", money: Money(Math.Max(0, Currency - ZoneCost) * 1000f)), 1, "shopdone", 999);
        }
        else if (_doneSaid && !_buttonSaid && hasAny
                 && Time.time - _shopSince > 60f && ZoneReady(zone))
        {
            _buttonSaid = true;
            Say(Line("shopbutton"), 1, "shopbutton", 999);
        }
    }

    /// <summary>Shop carry destination: the zone, or the shelf we took it from
    /// when putting it back.</summary>
    private bool ShopCarry(PhysGrabObject t, Vector3 pos, out Vector3 dest, out bool arrived)
    {
        dest = pos;
        arrived = false;
        var ia = _shopItem;
        var zone = ShopZone();
        if (ia == null || zone == null || !SemiFunc.RunIsShop()) { DropJob(); return false; }
        ShopTeam();

        bool inZone = InZone(ia);
        var spot = ExtractionSpot(zone);
        // When time is up, bringing something in is abandoned and the item dropped where it is.
        // Putting something back still finishes.
        if (ShopTimeUp() && !_shopPutBack)            // someone called time
        { ReleaseHeld(); DropJob(); return false; }
        if (_shopPutBack)
        {
            var away = Flat(pos - spot);
            dest = ShelfSpot.TryGetValue(ia, out var shelf) ? shelf  // back to the shelf it came from
                : spot + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 6f;
            arrived = Flat(dest - pos).magnitude < 2f;
            if (!inZone)                          // out of the zone
            {
                // Once the item is out of the zone, either reaching the shelf or being more than 6
                // m from the zone counts as done.
                if (arrived || Flat(t.centerPoint - spot).magnitude > 6f)
                {
                    Plugin.Log.LogInfo($"{_bot.Name} put {ia.item.itemName} back");
                    ShopBought.Remove(ia);
                    ForgetWant(ia);
                    ReleaseHeld();
                    // The long blacklist keeps every bot from picking this item up again for the
                    // rest of the visit.
                    Blacklist[t] = Time.time + 9999f;
                    DropJob();
                    return false;
                }
            }
            return true;
        }

        if (inZone)
        {
            Plugin.Log.LogInfo($"{_bot.Name} put {ia.item.itemName} (${ia.value}k) in the buy zone, " +
                               $"zone now ${ZoneCost}k of ${Currency}k");
            // The owning bot is recorded so only it takes the item back. A destroyed key is
            // dropped at the next recount.
            ShopBought[ia] = this;                // track it through the swap
            RememberWant(ia);
            ReleaseHeld();
            Blacklist[t] = Time.time + 9999f;     // it's in the zone; leave it there
            // ZoneCost may not include this item yet, so its value is taken off the team's free
            // money as well. The result is floored at zero.
            Say(Line("shopin", item: ShopName(ia), money: Money(Math.Max(0, Currency - ZoneCost - ia.value) * 1000f)), 0, "shopin", 12f);
            DropJob();
            return false;
        }

        // The team's too far over by now: bring it straight back.
        if (ZoneCost + ia.value > Currency || ShopStopped)
        {
            Plugin.Log.LogInfo($"{_bot.Name}: {ia.item.itemName} doesn't fit the money any more");
            Say(Line("shopnomoney", item: ShopName(ia)), 1, "shopnomoney:" + _bot.Name, 15f);
            _shopPutBack = true;
            return true;
        }
        // While the buy zone is busy, wait near it without blocking it.
        if (!ZoneReady(zone))
        {
            if (Flat(spot - pos).magnitude < 4f)
                dest = pos + Flat(pos - spot).normalized * 2f;   // stand clear, don't block it
            return true;
        }
        dest = spot;
        // Close horizontally AND on about the same level.
        arrived = Flat(dest - pos).magnitude < 2.2f && Mathf.Abs(dest.y - pos.y) < 2f;
        return true;
    }

    /// <summary>Where to set a shop item down: over the buy zone, or where we
    /// hold it when putting it back.</summary>
    private Vector3 ShopDropPoint()
    {
        var zone = ShopZone();
        if (_shopPutBack || zone == null) return HoldPoint(true);
        return ExtractionSpot(zone) + Vector3.up * 0.6f;
    }

    /// <summary>What the team's got and what's in the buy zone.</summary>
    internal string ShopMoneyAnswer()
    {
        int have = Currency, zone = ZoneCost;
        if (zone <= 0)
            return "We've got " + Money(have * 1000f) + " and nothing in the buy zone yet.";
        if (zone > have)
            return "We've got " + Money(have * 1000f) + " but there's " + Money(zone * 1000f) + " in the buy zone, take something out.";
        return "We've got " + Money(have * 1000f) + ", " + Money(zone * 1000f) + " is in the buy zone, so " + Money((have - zone) * 1000f) + " left.";
    }

    // ============================ talking ============================

    private BotPersona P => _persona ?? (_persona = BotPersona.For(_bot.SteamId));

    private List<string> Voices => _voices ?? (_voices = MakeVoices());

    private SlangStyle Slang => _slang ?? (_slang = SlangStyle.For(_bot.SteamId, P));

    private List<string> MakeVoices()
    {
        var voices = BotLines.VoicesOf(P);
        // Slang is added only when the setting allows it and the persona's slang level is above
        // 0.55.
        if (Plugin.BotSlang.Value && Slang.Level > 0.55f)
            voices.Add("slang");
        Plugin.Log.LogInfo($"{_bot.Name} talks with slang {Slang.Level:0.00}, says '{Slang.Pet}' a lot");
        return voices;
    }

    private static void ResetTalkStatics()
    {
        TeamSaid.Clear();
        Conversation.Clear();
        _anyTalkAt = 0f;
        WasDead.Clear();
        NeckOf.Clear();
        LastHp.Clear();
        _extractionsSeen = -1;
    }

    /// <summary>Keeps the last 12 lines of chat.</summary>
    internal static void Remember(string who, string text)
    {
        Conversation.Add(who + ": " + text);
        // Oldest lines drop first, so at most 12 are kept.
        if (Conversation.Count > 12) Conversation.RemoveAt(0);
    }

    /// <summary>Lower case, no full stops, exclamation or question marks, single spaces.</summary>
    private static string Casual(string text)
    {
        text = text.Trim().ToLowerInvariant();
        // Only dots followed by a space or the end are removed, so decimals such as "2.5" survive.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\.(\s|$)", "$1");
        text = text.Replace("!", "").Replace("?", "");
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim().TrimEnd(',');
    }

    /// <summary>A line for this event in one of our voices, with the blanks filled in.</summary>
    private string Line(string ev, string monster = null, string where = null, string item = null,
        string money = null, string person = null, string hp = null, string num = null)
    {
        var line = BotLines.Get(ev, Voices);
        if (line == null) return null;
        // Missing values get a generic word so no {placeholder} is ever spoken.
        return line.Replace("{monster}", monster ?? "something")
                   .Replace("{where}", where ?? "over there")
                   .Replace("{item}", item ?? "thing")
                   .Replace("{money}", money ?? "a lot")
                   .Replace("{person}", person ?? "dude")
                   .Replace("{hp}", hp ?? "low")
                   .Replace("{n}", num ?? "a few");
    }
}
