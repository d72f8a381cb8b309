/*
 * Builds the bot's spoken text (monster names, its saved career, numbers and money as words, a
 * line for its current job) and runs three jobs: grabbing the truck screen, going to the truck,
 * and helping carry heavy valuables. StartScreen turns on _screenMode, and DoTruck then hands
 * every tick to DoScreen until StopScreen clears it. Carrying together rests on the static Helpers
 * dictionary, shared by all brains: StartAssist adds a brain under the object and StopAssist
 * removes it. HelperCount and HelpersNeeded compare against that dictionary so no more bots join
 * than the object asks for. TruckTime, FinalExtractionFinishing and ForceTruck decide when
 * TryStartTruck switches the job to Truck.
 */
using BepInEx;
using Photon.Pun;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace RepoBots
{
    internal partial class BotBrain
    {
        /// <summary>
        /// What a monster is called when the bot has to say its name.
        /// </summary>
        internal static string MonsterName(string kind)
        {
            // A null kind matches no case and falls through to default, which returns "monster".
            switch (kind)
            {
                case "EnemyHead":          return "Headman";
                case "EnemyRunner":        return "Reaper";
                case "EnemyThinMan":       return "Shadow Child";
                case "EnemyCeilingEye":    return "Peeper";
                case "EnemyHunter":        return "Huntsman";
                case "EnemyRobe":          return "Robe";
                case "EnemyDuck":          return "Apex Predator";
                case "EnemyBang":          return "Banger";
                case "EnemySlowWalker":    return "Trudge";
                case "EnemyAnimal":        return "Animal";
                case "EnemyBeamer":        return "Clown";
                case "EnemyBowtie":        return "Bowtie";
                case "EnemyFloater":       return "Mentalist";
                case "EnemyGnome":         return "Gnome";
                case "EnemyHidden":        return "Hidden";
                case "EnemySlowMouth":     return "Spewer";
                case "EnemyTumbler":       return "Chef";
                case "EnemyUpscream":      return "Upscream";
                case "EnemyValuableThrower": return "Rugrat";
                case "EnemyBirthdayBoy":   return "Birthday Boy";
                case "EnemyElsa":          return "Elsa";
                case "EnemyTick":          return "Tick";
                case "EnemySpinny":        return "roulette monster";
                case "EnemyHeartHugger":   return "Heart Hugger";
                case "EnemyOogly":         return "Oogly";
                case "EnemyBombThrower":   return "bomb thrower";
                case "EnemyBombThrowerHead": return "bomb";
                case "EnemyTricycle":      return "tricycle kid";
                case "EnemyShadow":        return "shadow monster";

                default:
                    // Checked before the general rule so that longer names starting with EnemyHead
                    // are still called Headman and are not split into words.
                    if (kind != null && kind.StartsWith("EnemyHead")) return "Headman";
                    // Anything else named EnemySomething: turn what is left into a name.
                    if (kind != null && kind.StartsWith("Enemy") && kind.Length > 5)
                        return Regex.Replace(kind.Substring(5), "([a-z])([A-Z])", "$1 $2");
                    // Reached for null, for exactly "Enemy", and for anything not starting with
                    // "Enemy". Otherwise the general rule above turns, for example, "EnemyBigFoot"
                    // into "Big Foot".
                    return "monster";
            }
        }

        // ---- history -------------------------------------------------------

        /// <summary>A number the bot keeps for us, 0 until it has been asked.</summary>
        private int Hist(string key) { return BotSave.Get(_bot.SteamId, key); }

        /// <summary>
        /// How long the bot has been here, spoken the way a person would.
        /// </summary>
        internal string HistoryText()
        {
            // All six counters are read from BotSave under this bot's SteamId, so each bot speaks
            // its own record.
            int lv = Hist("levels");
            int dd = Hist("deaths");
            int mon = Hist("money");
            int rs = Hist("rescues");
            int hl = Hist("healed");
            int op = Hist("opened");

            // Zero or one level, and any negative count, gives the first-level line, so everything
            // below always has at least two levels.
            if (lv <= 1) return "this is my first level on this save";

            // The level and death phrases are always present; the others appear only when
            // positive. Example: levels 5, deaths 1, money 1200, rest 0 gives "been on five
            // levels, died once, hauled one grand".
            var parts = new List<string> { "been on " + Words(lv) + " levels" };
            parts.Add(dd == 0 ? "never died" : dd == 1 ? "died once" : "died " + Words(dd) + " times");
            if (mon > 0) parts.Add("hauled " + Money(mon));
            if (rs > 0) parts.Add(rs == 1 ? "brought one head back" : "brought " + Words(rs) + " heads back");
            if (hl > 0) parts.Add("gave away " + Words(hl) + " health");
            if (op > 0) parts.Add("opened " + Words(op) + " cabinets and chests");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A remark based on how long the bot has been coming here. Null when
        /// there is nothing worth saying.
        /// </summary>
        private string HistoryGreet()
        {
            int lv = Hist("levels");
            int dd = Hist("deaths");
            // Under three levels there is no remark, so callers must handle null.
            if (lv < 3) return null;

            // One roll serves both tests. A deathless record uses greetclean 40% of the time,
            // three or more deaths use greetdeaths half the time, and anything else falls to
            // greetsave. Zero deaths and three or more cannot both hold, so at most one special
            // line is possible.
            float r = Random.value;
            if (dd == 0 && r < 0.4f) return Line("greetclean", num: Words(lv));
            if (dd >= 3 && r < 0.5f)  return Line("greetdeaths", num: Words(dd));
            return Line("greetsave", num: Words(lv));
        }

        /// <summary>
        /// Numbers as words, lowercase, so every listener hears the same sentence.
        /// </summary>
        internal static string Words(int n)
        {
            // Negatives are spoken as "minus" followed by the positive value.
            if (n < 0) return "minus " + Words(-n);
            string[] ones = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight",
                              "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen",
                              "sixteen", "seventeen", "eighteen", "nineteen" };
            string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty",
                              "seventy", "eighty", "ninety" };
            // Each band recurses on its quotient and remainder. Example: 342 gives "three hundred"
            // plus Words(42), "forty two", so "three hundred forty two". From a million up only
            // the millions are spoken: 2,500,000 gives "two million".
            if (n < 20)   return ones[n];
            if (n < 100)  return tens[n / 10] + (n % 10 != 0 ? " " + ones[n % 10] : "");
            if (n < 1000) return ones[n / 100] + " hundred" + (n % 100 != 0 ? " " + Words(n % 100) : "");
            if (n < 1000000) return Words(n / 1000) + " thousand" + (n % 1000 != 0 ? " " + Words(n % 1000) : "");
            return Words(n / 1000000) + " million";
        }

        /// <summary>
        /// Dollars as spoken: in grand from a thousand up, to the nearest fifty
        /// from a hundred up, exact below that.
        /// </summary>
        internal static string Money(float dollars)
        {
            // Rounded to whole dollars before the bands are chosen. Example: 99.6 rounds to 100,
            // so the fifties band applies and gives "one hundred bucks". 149 gives 149/50 = 2.98,
            // rounded to 3, then 150, "one hundred fifty bucks". 1234 gives round(1.234) = 1, "one
            // grand".
            int d = Mathf.RoundToInt(dollars);
            if (d >= 1000) return Words(Mathf.RoundToInt(d / 1000f)) + " grand";
            if (d >= 100) return Words(Mathf.RoundToInt(d / 50f) * 50) + " bucks";
            return Words(d) + " bucks";
        }

        // ---- what is it doing right now -----------------------------------
        // One line, in its own words, of what the main loop is on with.

        private static string Pick(params string[] lines)
        {
            // Random.Range with ints excludes the upper bound, so each line has the same chance.
            return lines[Random.Range(0, lines.Length)];
        }

        internal string DoingNow()
        {
            // The death check comes before the job switch, so a disabled avatar reports being dead
            // whatever _job still says.
            PlayerAvatar a = _bot.Avatar;
            if (a != null && a.isDisabled)
                return "I'm dead, waiting for someone to bring my head back";
            switch (_job)
            {
                case Job.Freeze: return "Holding still, Huntsman's close";
                case Job.Flee:   return _danger != null ? "Running from a " + MonsterName(_danger.Kind) : "Running";
                case Job.Hide:   return _danger != null ? "Hiding from a " + MonsterName(_danger.Kind) : "Hiding";
                case Job.Revive: return _reviveOf != null ? "Bringing " + _reviveOf.playerName + "'s head back" : "Bringing a head back";
                case Job.Haul:
                    if (_shopItem != null)
                        return _shopPutBack ? "Putting this " + ShopName(_shopItem) + " back"
                                            : "Taking this " + ShopName(_shopItem) + " to the buy zone";
                    // The named destination goes in order: a person in _bringTo, then the cart,
                    // then extraction.
                    return _target != null
                        ? "Taking this " + ItemName(_target) + " to " + (_bringTo != null ? _bringTo.playerName : (_cart != null ? "the cart" : "extraction"))
                        : "Carrying stuff";
                case Job.Cart:
                    return _cartGoal == CartGoal.Extraction ? "Taking the cart to extraction"
                         : _cartGoal == CartGoal.OutOfExtraction ? "Getting the cart back out of extraction"
                         : "Moving the cart over to the loot";
                case Job.Activate:   return "Turning on an extraction point";
                case Job.Heal:       return _healing != null ? "Healing " + _healing.playerName : "Healing someone";
                case Job.Open:       return _openBox != null ? "Checking a " + _openBox.Kind + " for loot" : "Looking in the furniture for loot";
                case Job.Explore:
                    // RoomName can give null, and then the generic loot line is used.
                    string where = _explore != null ? RoomName(_explore.transform.position) : null;
                    return where != null ? "Checking out " + where : "Looking around for loot";
                case Job.Truck:
                    return "Heading to the truck";
                case Job.HangOut:
                    return SemiFunc.RunIsShop() ? "Just hanging out in the shop" : "Just hanging out in the truck";
                case Job.Gnome:
                    return "Smashing a gnome";
                case Job.Use:        return _useItem != null ? "Using my " + ShopName(_useItem) : "Using something I bought";
                case Job.Assist:   return "Helping carry something heavy";
                case Job.Escort:   return "Sticking with the cart, filling it up";
                case Job.Guard:    return "Watching the cart, there's a monster near it";
                case Job.Order:       return OrderDoing();
                // Covers Follow and any other job without a case.
                default:              return _leader != null ? "Tagging along with " + _leader.playerName : "Looking for you guys";
            }
        }

        // ---- the truck screen ---------------------------------------------
        // Walk up, grab it and keep holding it, letting go once a chat box
        // comes up on it or it has been held long enough.

        /// <summary>Walk up to the truck screen and grab it.</summary>
        public void StartScreen()
        {
            // A bot already on the truck job keeps its job and its _jobStarted; any other job is
            // dropped first. _screenStarted starts the 30-second limit that DoScreen checks.
            if (_job != Job.Truck) { DropJob(); _job = Job.Truck; _jobStarted = Time.time; }
            _screenMode = true;
            _screenStarted = Time.time;
            _corners.Clear();
        }
        public bool OnScreen { get { return _screenMode; } }

        /// <summary>
        /// Null when there is no truck screen instance or it has no StaticGrabObject. Every caller
        /// checks for this.
        /// </summary>
        private static StaticGrabObject Screen()
        {
            return TruckScreenText.instance != null
                ? TruckScreenText.instance.GetComponent<StaticGrabObject>() : null;
        }

        /// <summary>
        /// Where the grab has to land: the centre of the screen's grab area,
        /// failing that the centre of its collider, failing that the object itself.
        /// </summary>
        private static Vector3 ScreenPoint(StaticGrabObject sgo)
        {
            // The first non-null collider found across the grab areas, in list order, gives the
            // point.
            PhysGrabObjectGrabArea area = sgo.GetComponent<PhysGrabObjectGrabArea>()
                                       ?? sgo.GetComponentInChildren<PhysGrabObjectGrabArea>();
            if (area != null)
                foreach (PhysGrabObjectGrabArea.GrabArea ga in area.grabAreas)
                    foreach (Collider c in ga.grabAreaColliders)
                        if (c != null) return c.bounds.center;
            if (sgo.colliderTransform != null)
            {
                Collider col = sgo.colliderTransform.GetComponent<Collider>();
                return col != null ? col.bounds.center : sgo.colliderTransform.position;
            }
            return sgo.transform.position;
        }

        public void StopScreen()
        {
            // Releases only when a static hold exists, so calling this twice or without a grab is
            // harmless to the hold and just clears the mode.
            if (_bot.HoldingStatic) BotGrab.ReleaseStatic(_bot, Screen());
            _screenMode = false;
        }

        /// <summary>
        /// Gives this tick's movement, where zero means stand still. lookAt is set to the grab
        /// point once the screen exists. Any exit condition calls StopScreen, so the next DoTruck
        /// tick goes back to normal truck movement.
        /// </summary>
        private Vector3 DoScreen(out Vector3? lookAt)
        {
            lookAt = null;
            StaticGrabObject sgo = Screen();
            TruckScreenText t = TruckScreenText.instance;
            if (sgo == null || t == null) { StopScreen(); return Vector3.zero; }
            Vector3 at = ScreenPoint(sgo);
            lookAt = at;

            // Ends once the chat box is no longer idle, meaning the screen is in use, or 30
            // seconds after StartScreen.
            if (t.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle
                || Time.time - _screenStarted > 30f)
            { StopScreen(); return Vector3.zero; }

            // If someone else grabs the screen before the bot holds it, the bot gives up. Once the
            // bot holds it, other grabbers no longer stop it.
            foreach (PhysGrabber held in sgo.playerGrabbing)
                if (held != null && held.playerAvatar != _bot.Avatar && !_bot.HoldingStatic)
                { StopScreen(); return Vector3.zero; }

            if (_bot.HoldingStatic)
            {
                // Setting Puller to the grab point keeps the hold still, with no pull away from
                // the screen.
                _bot.Puller = at;
                // After a moment of holding, start the screen's chat if it has
                // not begun, trying again at most once a second.
                if (!t.chatActive && Time.time - _screenGrabbedAt > 0.6f && Time.time >= _screenNudgeAt)
                { _screenNudgeAt = Time.time + 1f; t.StartChat(); }
                return Vector3.zero;
            }

            Vector3 eye = Eye();
            // A grab needs both reach distance and a clear GrabLine from the eye, with the
            // screen's own transform passed to that check.
            if ((at - eye).magnitude < ReachDistance
                && BotGrab.GrabLine(_bot, eye, at, t.transform))
            {
                Plugin.Log.LogInfo(_bot.Name + " grabbed the truck screen");
                BotGrab.GrabStatic(_bot, sgo, at);
                _screenGrabbedAt = Time.time;
                return Vector3.zero;
            }

            // Walk to the nearest navmesh point, then lean in towards the screen.
            Vector3 stand = at;
            // Searches up to 2.5 units for navmesh. If none is found, the bot steers at the screen
            // point itself.
            if (NavMesh.SamplePosition(at, out NavMeshHit screenHit, 2.5f, NavMesh.AllAreas)) stand = screenHit.position;
            // Within 0.4 units of the stand point, Steer is skipped and a slow 0.8 push goes
            // straight toward the screen on the flat.
            if (Flat(stand - _bot.Position).magnitude < 0.4f)
                return Flat(at - _bot.Position).normalized * 0.8f;
            return Steer(_bot.Position, stand) * WalkSpeed;
        }

        /// <summary>
        /// Wipe the statics that live on the class rather than on an instance.
        /// </summary>
        private static void ResetTeamStatics()
        {
            // Helpers is the only static cleared here. Clearing it forgets every assist
            // registration for every brain at once.
            Helpers.Clear();
        }

        // ---- releasing what we are holding ---------------------------------

        private void ReleaseHeld([System.Runtime.CompilerServices.CallerMemberName] string who = "",
                                 [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Remember where it was before the grab lets go.
            PhysGrabObject held = BotGrab.Held(_bot);
            // The position is stored before any early return, so it is kept even when a set-down
            // in progress owns the object.
            if (held != null && !held.dead) _thingPos[held] = held.centerPoint;

            // A set-down already running on this same object is left alone, and nothing is
            // released here.
            if (_setDown != null && _setDown == held) return;   // mid-setdown owns it
            // The caller's member name and line, filled in by the compiler attributes, label the
            // release or set-down in the care log.
            if (Plugin.GentleSetDown.Value && WantsGentle(held))
                BeginSetDown(held, who + ":" + line);
            else
            {
                BotCareLog.Released(_bot, held, who + ":" + line);
                BotGrab.Release(_bot);
            }
        }

        // ---- teamwork -------------------------------------------------------

        private float HeavyLimit { get { return Plugin.MaxCarryMass.Value; } }

        /// <summary>How many bots are already on this item, assisting or hauling.</summary>
        private static int HelperCount(PhysGrabObject o)
        {
            List<BotBrain> list;
            // Counts the brains StartAssist registered under this object, or 0 when it has none.
            return Helpers.TryGetValue(o, out list) ? list.Count : 0;
        }

        /// <summary>
        /// How many extra pairs of hands it wants, by its mass over the limit
        /// and by the valuable's size, at most two.
        /// </summary>
        private static int HelpersNeeded(PhysGrabObject o, float limit)
        {
            if (o == null || o.rb == null) return 0;
            // Extra hands by mass are ceil(mass/limit) - 1, clamped to 1..2. With limit 10: mass
            // 12 gives 1, mass 25 gives 2, and mass 45 gives 4, clamped to 2. Mass exactly at the
            // limit needs none.
            int byMass = o.rb.mass > limit
                ? Mathf.Clamp(Mathf.CeilToInt(o.rb.mass / limit) - 1, 1, 2) : 0;
            int byVolume = 0;
            ValuableObject v = o.GetComponent<ValuableObject>();
            if (v != null)
            {
                // The very tall ones want two, anything big or larger one.
                if (v.volumeType == ValuableVolume.Type.VeryTall) byVolume = 2;
                else if (v.volumeType >= ValuableVolume.Type.Big) byVolume = 1;
            }
            return Mathf.Max(byMass, byVolume);
        }

        /// <summary>
        /// Heavy means at least one helper is wanted, by mass or by size.
        /// </summary>
        public static bool IsHeavy(PhysGrabObject o, float limit) { return HelpersNeeded(o, limit) > 0; }

        // ===========================================================
        //  Truck time
        // ===========================================================

        /// <summary>
        /// The level has been won - every extraction on the run is done. In the
        /// shop, time has run out or the truck screen's chat box is up.
        /// </summary>
        public static bool TruckTime()
        {
            // Without a truck safety spawn point it is never truck time, whatever the run state.
            if (TruckSafetySpawnPoint.instance == null) return false;
            if (SemiFunc.RunIsShop())
            {
                if (ShopManager.instance == null || LevelGenerator.Instance == null
                    || !LevelGenerator.Instance.Generated) return false;
                // ShopTeam runs on every check once the shop is generated, before the time and
                // chat-box tests.
                ShopTeam();
                return ShopTimeUp() || (TruckScreenText.instance != null
                    && TruckScreenText.instance.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle);
            }
            // Outside the shop this is true only in a level whose RoundDirector reports all
            // extraction points complete.
            return SemiFunc.RunIsLevel() && RoundDirector.instance != null
                && RoundDirector.instance.allExtractionPointsCompleted;
        }

        /// <summary>
        /// Send the bot to the truck now, whether or not the level is done.
        /// </summary>
        public void ForceTruck()
        {
            // _slackerRun lets TryStartTruck pass without truck time, makes DoTruck sprint the
            // whole way, and picks the "slacker" line.
            _slackerRun = true;
            DropJob();
            _job = Job.Truck;
            _jobStarted = Time.time;
            _corners.Clear();
        }

        /// <summary>
        /// The last extraction is finishing and the bot is near it or can see
        /// it. Returns true once this has been observed, and keeps returning
        /// true after.
        /// </summary>
        private bool FinalExtractionFinishing()
        {
            // Once the flag is latched, later calls return true without checking anything, even if
            // the extraction state changes.
            if (_finalSeen) return true;
            RoundDirector rd = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel() || rd == null || rd.extractionPointCurrent == null) return false;
            // Only once all the other points are done.
            if (rd.extractionPointsCompleted < rd.extractionPoints - 1) return false;
            ExtractionPoint ep = rd.extractionPointCurrent;
            if (!ep.StateIs(ExtractionPoint.State.Extracting)
                && !ep.StateIs(ExtractionPoint.State.Complete)) return false;
            Vector3 spot = ExtractionSpot(ep);
            // Counts only within 20 units, or when the point one unit above the extraction spot is
            // in sight.
            if (Vector3.Distance(spot, _bot.Position) > 20f
                && !CanSee(spot + Vector3.up, PeopleSightRange, ep.transform)) return false;
            Plugin.Log.LogInfo(_bot.Name + " sees the last extraction finishing");
            _finalSeen = true;
            return true;
        }

        private bool TryStartTruck()
        {
            // Any of three triggers starts the trip: truck time, a forced run, or having seen the
            // last extraction finishing.
            if (!TruckTime() && !_slackerRun && !FinalExtractionFinishing()) return false;
            if (_job != Job.Truck)
            {
                Plugin.Log.LogInfo(_bot.Name + " is heading to the truck");
                // The bot speaks only in levels. In the shop it changes job silently.
                if (SemiFunc.RunIsLevel())
                    Say(_slackerRun ? Line("slacker")
                                    : Line("truck"),
                        _slackerRun ? 2 : 1, _slackerRun ? null : "truck", 120f);
                DropJob();
                _job = Job.Truck;
                _jobStarted = Time.time;
                _corners.Clear();
            }
            return true;
        }

        private Vector3 DoTruck(out bool sprint, out Vector3? lookAt)
        {
            // Sprinting starts from _slackerRun; otherwise it turns on only beyond 15 units.
            sprint = _slackerRun;
            lookAt = null;
            // While the screen mode is on, all truck movement goes through DoScreen.
            if (_screenMode) return DoScreen(out lookAt);
            Vector3 spot = TruckSafetySpawnPoint.instance.transform.position;
            bool inTruck = _bot.Avatar.RoomVolumeCheck != null && _bot.Avatar.RoomVolumeCheck.inTruck;

            // Close enough to the spawn point inside the truck (or in the shop)
            // counts as arrived.
            float toSpot = Flat(spot - _bot.Position).magnitude;
            // The arrival radius is 2.5 units inside the truck, or 4 units in the shop whether or
            // not the room check says truck.
            if ((inTruck && toSpot < 2.5f)
                || (SemiFunc.RunIsShop() && toSpot < 4f))
            {
                lookAt = HangLook();
                return Vector3.zero;
            }

            // Far off, so run.
            if (Flat(spot - _bot.Position).magnitude > 15f) sprint = true;

            return Steer(_bot.Position, spot) * (sprint ? SprintSpeed : WalkSpeed);
        }

        // ---- helping carry --------------------------------------------------

        /// <summary>
        /// A person nearby is carrying something too heavy on their own, so go
        /// and lend a hand.
        /// </summary>
        private bool TryHelpPerson()
        {
            // Only an empty-handed bot that is not already assisting looks for someone to help.
            if (_bot.HeldView != 0 || _job == Job.Assist || ValuableDirector.instance == null) return false;
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                PhysGrabObject o = v != null ? v.physGrabObject : null;
                // Skips items that are not heavy or already have as many helpers as HelpersNeeded
                // asks for.
                if (o == null || o.dead || !IsHeavy(o, HeavyLimit) || HelperCount(o) >= HelpersNeeded(o, HeavyLimit)) continue;
                bool personOnIt = false;
                // Only a person, not a bot, holding the item sets off this check.
                foreach (PhysGrabber g in o.playerGrabbing)
                    if (g != null && !BotRegistry.IsBot(g.playerAvatar)) personOnIt = true;
                if (!personOnIt) continue;
                float d = Vector3.Distance(o.centerPoint, _bot.Position);
                // The reach grows with P.Helpful: 0 gives 8 units, 0.5 gives 16.5, 1 gives 25.
                // Sight is waived within 6 units. TryStartAssist then searches again on its own
                // terms, may pick another, nearer item, and bots count as holders there.
                if (d < Mathf.Lerp(8f, 25f, P.Helpful)
                    && (CanSee(o.centerPoint, SightRange, o.transform) || d < 6f))
                    return TryStartAssist();
            }
            return false;
        }

        /// <summary>The nearest heavy item someone else is carrying that still wants hands.</summary>
        private bool TryStartAssist()
        {
            // With hauling turned off in the config, the bot never assists.
            if (!Plugin.BotsHaul.Value || ValuableDirector.instance == null) return false;
            PhysGrabObject best = null;
            float bestDist = float.MaxValue;
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                if (v == null || v.physGrabObject == null) continue;
                PhysGrabObject o = v.physGrabObject;
                if (o.dead || o.rb == null || !IsHeavy(o, HeavyLimit) || o.playerGrabbing.Count == 0
                    || HelperCount(o) >= HelpersNeeded(o, HeavyLimit)) continue;
                bool othersOnIt = false;
                foreach (PhysGrabber g in o.playerGrabbing)
                    if (g != null && g.playerAvatar != _bot.Avatar) othersOnIt = true;
                if (!othersOnIt) continue;
                // An item out of sight is still a candidate within 6 units.
                if (!CanSee(o.centerPoint, SightRange, o.transform)
                    && Vector3.Distance(o.centerPoint, _bot.Position) > 6f) continue;
                float d = Vector3.Distance(o.centerPoint, _bot.Position);
                // The nearest item within 25 units wins, and only if SafeSpot accepts its
                // position.
                if (d < 25f && d < bestDist && SafeSpot(o.centerPoint)) { bestDist = d; best = o; }
            }
            if (best == null) return false;
            StartAssist(best);
            return true;
        }

        private void StartAssist(PhysGrabObject o)
        {
            DropJob();
            _job = Job.Assist;
            _assist = o;
            _carry = Carry.Approach;
            _jobStarted = Time.time;
            List<BotBrain> list;
            // The first helper creates the list. StopAssist removes the entry again when the list
            // empties.
            if (!Helpers.TryGetValue(o, out list)) Helpers[o] = list = new List<BotBrain>();
            list.Add(this);
            _corners.Clear();
            ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " is helping carry " + o.name);
            // The speech key holds the object's instance id, giving each item its own key.
            Say(Line("assist"), 0, "assist:" + o.GetInstanceID());
        }

        /// <summary>Get the nearest free bot to come and help with this.</summary>
        private bool CallForHelp(PhysGrabObject o)
        {
            // Asks only while the item still wants hands. It picks the nearest alive,
            // empty-handed, order-free bot within 35 units that is following, exploring, or still
            // walking up to something to open.
            if (o == null || o.dead || HelperCount(o) >= HelpersNeeded(o, HeavyLimit)) return false;
            BotBrain best = null;
            float bestDist = 35f;
            foreach (BotBrain b in BotManager.Brains)
            {
                if (b == null || b == this || !b.Alive || b._bot.HeldView != 0 || b._bot.HoldingStatic
                    || b._order != default) continue;
                bool free = b._job == Job.Follow || b._job == Job.Explore
                    || (b._job == Job.Open && b._openStep == OpenStep.Approach);
                if (!free) continue;
                float d = Vector3.Distance(b.Position, o.centerPoint);
                if (d < bestDist && b.SafeSpot(o.centerPoint)) { bestDist = d; best = b; }
            }
            if (best == null) return false;
            Plugin.Log.LogInfo(best.Name + " heard " + _bot.Name + " ask for a hand");
            best.StartAssist(o);
            return true;
        }

        private bool AssistStillNeeded()
        {
            PhysGrabObject o = _assist;
            // An assist ends 120 seconds after it started, or as soon as no one but this bot holds
            // the item.
            if (o == null || o.dead || Time.time - _jobStarted > 120f) return false;
            foreach (PhysGrabber g in o.playerGrabbing)
                if (g != null && g.playerAvatar != _bot.Avatar) return true;
            return false;
        }

        /// <summary>
        /// Everyone else let go while we still hold it, so carry it on to
        /// extraction or the cart ourselves.
        /// </summary>
        private bool TakeOverCarry(PhysGrabObject o)
        {
            // Taking over needs the bot to still hold this very object, be out of danger, and be
            // in a level.
            if (o == null || o.dead || _bot.HeldView == 0 || BotGrab.Held(_bot) != o
                || InDanger() || !SemiFunc.RunIsLevel()) return false;
            // An item already inside an extraction point has nowhere further to go, so the assist
            // just ends.
            if (o.roomVolumeCheck != null && o.roomVolumeCheck.inExtractionPoint) return false;
            ExtractionPoint ep = ActiveExtraction();
            // A cart is looked for only when no extraction is active and carts are enabled.
            PhysGrabCart cart = ep == null && Plugin.BotsUseCarts.Value ? KnownCart() : null;
            if (ep == null && cart == null) return false;
            // Unregisters from Helpers before the job becomes Haul, so the item's helper count
            // drops by one.
            StopAssist();
            _job = Job.Haul;
            _target = o;
            _cart = cart;
            _carry = Carry.Hold;
            _carryProblemSince = -1f;
            _jobStarted = Time.time;
            // Set as if the grab happened two seconds ago. Claims then marks the object as this
            // bot's haul.
            _grabbedAt = Time.time - 2f;
            _helpAskedAt = Time.time;
            _wedgedCount = 0;
            _haulCheckAt = 0f;
            _haulMoved = true;
            Claims[o] = this;
            _corners.Clear();
            ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " took over carrying " + o.name);
            return true;
        }

        private void StopAssist()
        {
            List<BotBrain> list;
            if (_assist != null && Helpers.TryGetValue(_assist, out list))
            {
                list.Remove(this);
                if (list.Count == 0) Helpers.Remove(_assist);
            }
            _assist = null;
        }

        /// <summary>Who is steering the carry - a person before a bot.</summary>
        private PhysGrabber AssistLeader()
        {
            // A person takes the lead over a bot. Among grabbers of the same kind, the first in
            // the list stays the leader.
            if (_assist == null) return null;
            PhysGrabber lead = null;
            foreach (PhysGrabber g in _assist.playerGrabbing)
            {
                if (g == null || g.playerAvatar == _bot.Avatar) continue;
                if (lead == null || (!BotRegistry.IsBot(g.playerAvatar) && BotRegistry.IsBot(lead.playerAvatar)))
                    lead = g;
            }
            return lead;
        }

        private Vector3 DoAssist(out Vector3? lookAt)
        {
            lookAt = null;
            PhysGrabObject o = _assist;
            // When the assist is over, the bot carries the item on itself if TakeOverCarry allows,
            // and otherwise drops the job.
            if (!AssistStillNeeded())
            {
                if (TakeOverCarry(o)) return Vector3.zero;
                DropJob();
                return Vector3.zero;
            }
            Vector3 at = o.centerPoint;
            lookAt = at;
            Vector3 eye = Eye();

            if (_carry == Carry.Approach)
            {
                // A grab is tried within 4 units. A failed grab ends the assist rather than
                // retrying.
                if (BotGrab.CanGrab(_bot, o, eye, null, 4f))
                {
                    if (BotGrab.Grab(_bot, o, eye, null))
                    {
                        _carry = Carry.Hold;
                        _grabbedAt = Time.time;
                        return Vector3.zero;
                    }
                    DropJob();
                    return Vector3.zero;
                }
                return Steer(_bot.Position, at) * WalkSpeed;
            }

            // If the grip is lost, the bot goes back to approaching and stands still this tick.
            if (_bot.HeldView == 0 || BotGrab.Held(_bot) != o)
            {
                _carry = Carry.Approach;
                return Vector3.zero;
            }

            // Stay on our own side of it, shifted the way the leader is pulling;
            // if our side is blocked, drop in behind it instead.
            Vector3 side = Flat(_bot.Position - at);
            // When the bot is right over the centre, an arbitrary side is used so the direction is
            // never zero.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            PhysGrabber lead = AssistLeader();
            Vector3 heading = Vector3.zero;
            if (lead != null && lead.physGrabPoint != null)
            {
                Vector3 pull = Flat(lead.physGrabPointPullerPosition - lead.physGrabPoint.position);
                Vector3 toLead = Flat(lead.playerAvatar.transform.position - at);
                // The heading is the leader's pull if it is longer than 0.2 units (0.04 squared),
                // else the direction toward the leader's body, else none.
                heading = pull.sqrMagnitude > 0.04f ? pull.normalized
                        : toLead.sqrMagnitude > 0.04f ? toLead.normalized : Vector3.zero;
            }
            // Stands 1.8 units out on the bot's own side. If that spot is off the navmesh or a
            // Default-layer wall lies between, and a heading is known, it moves 1.8 behind the
            // item instead. It then shifts 0.8 along the heading.
            Vector3 stand = at + side.normalized * 1.8f;
            if (heading != Vector3.zero
                && (!OnNavmesh(stand)
                    || Physics.Linecast(at, stand + Vector3.up * 0.2f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)))
                stand = at - heading * 1.8f;
            stand += heading * 0.8f;

            float d = Flat(stand - _bot.Position).magnitude;
            if (d < 0.4f) return Vector3.zero;
            // Speed blends from CarrySpeed at 0.4 units to WalkSpeed at 1.9 units. At 1.15 units
            // the blend is halfway.
            return Steer(_bot.Position, stand) * Mathf.Lerp(CarrySpeed, WalkSpeed, Mathf.Clamp01((d - 0.4f) / 1.5f));
        }

        /// <summary>Pull the same way the leader pulls, and not lower than chest height.</summary>
        private void AssistPuller()
        {
            PhysGrabber lead = AssistLeader();
            PhysGrabber mine = _bot.Avatar.physGrabber;
            if (lead == null || mine == null) return;
            // The bot copies the leader's pull vector, measured from the leader's grab point, and
            // applies it at its own grip.
            Vector3 pull = lead.physGrabPointPullerPosition - lead.physGrabPoint.position;
            Vector3 grip = mine.physGrabPoint.position;
            float chest = _bot.Position.y + EyeHeight - 0.55f;
            // The upward pull is at least 60% of the gap from the grip up to chest height.
            // Example: a grip 0.5 below chest forces at least 0.3 up.
            pull.y = Mathf.Max(pull.y, (chest - grip.y) * 0.6f);
            // The pull is capped at 1.2 units from the grip.
            _bot.Puller = grip + Vector3.ClampMagnitude(pull, 1.2f);
        }

        private static bool IsUpgrade(ItemAttributes ia)
        {
            if (ia == null || ia.item == null) return false;
            // Counts as an upgrade by item type, or by an ItemUpgrade component flagged as a
            // player upgrade. A missing component gives null, which is not true.
            if (ia.item.itemType == SemiFunc.itemType.player_upgrade) return true;
            ItemUpgrade up = ia.GetComponent<ItemUpgrade>();
            return up?.isPlayerUpgrade == true;
        }

        private static bool IsHealthPack(ItemAttributes ia)
        {
            // Recognised only by the ItemHealthPack component, not by item type.
            return ia != null && ia.GetComponent<ItemHealthPack>() != null;
        }
    }
}
