/*
 * Holds the memory that every BotBrain shares through static fields: containers and their hinges,
 * who has claimed which object or door, time-limited blacklists, room names, shop stock and the
 * items each bot wants to use. The rest drives one bot using an item in the lobby. RememberWant
 * records which bot an item is for. TryStartUseItem picks the nearest usable item and switches to
 * Job.Use. DoUse is then stepped each tick to walk to the item, grab it and press its toggle.
 * FinishUse credits a completed use, and StopUse puts the item down and gives up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace RepoBots
{
    internal partial class BotBrain
    {
        // --- memory ---
        internal static readonly List<string> Conversation = new List<string>();

        /// <summary>
        /// Links a hinge to the grabbable door it swings, together with a kind label and the bounds
        /// of the furniture around it.
        /// </summary>
        internal class Box
        {
            public PhysGrabHinge Hinge;
            public PhysGrabObject Door;
            public string Kind;
            public Bounds Furniture;
        }

        internal static readonly List<Box> Boxes = new List<Box>();
        /// <summary>
        /// Finds the Box that belongs to a hinge.
        /// </summary>
        private static readonly Dictionary<PhysGrabHinge, Box> BoxOf = new Dictionary<PhysGrabHinge, Box>();
        /// <summary>
        /// Records which bot has claimed the opening of each box.
        /// </summary>
        private static readonly Dictionary<Box, BotBrain> OpenClaims = new Dictionary<Box, BotBrain>();
        /// <summary>
        /// Case-insensitive container-name pattern. The \b after "bin" needs a word boundary, so
        /// "bin" followed by a space or the end of the name matches, but "binder" does not.
        /// </summary>
        private static readonly Regex BoxName = new Regex(
            "chest|wardrobe|bookshel|cabinet|fridge|locker|safe|garbage bin|bin\\b|bajamaja|toilet",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// The pattern "shelves \(" matches the literal text "shelves (", because the parenthesis
        /// is escaped.
        /// </summary>
        private static readonly Regex NotBox = new Regex(
            "door|stall|vent|hatch|hinges|garage car|helicopter|mount|painting|shelves \\(",
            RegexOptions.IgnoreCase);

        private class Percept
        {
            public Vector3 Pos;
            /// <summary>
            /// Starts at -100 so a new percept reads as long past when the game clock begins at
            /// zero.
            /// </summary>
            public float SeenAt = -100f;
            public float HeardAt = -100f;
        }

        private class PersonMemory
        {
            public Vector3 Pos;
            public float Time = -100f;
            public bool SeenNow;
        }

        /// <summary>
        /// A text waiting to go out at time At, with a priority and an optional callback After.
        /// </summary>
        private class Pending
        {
            public float At;
            public string Text;
            public int Prio;
            public bool CanReply;
            public Action After;
        }
        private static readonly string[] Okays = new[] { "On it.", "Okay.", "Got it.", "Sure thing.", "You got it.", "Will do." };
        // What teammates said, and when.
        private static readonly Dictionary<string, float> TeamSaid = new Dictionary<string, float>();
        private static readonly Dictionary<PlayerAvatar, bool> WasDead = new Dictionary<PlayerAvatar, bool>();
        private static readonly Dictionary<PlayerAvatar, int> LastHp = new Dictionary<PlayerAvatar, int>();
        private static int _extractionsSeen = -1;
        private static int _watchFrame = -1;

        private static readonly HashSet<string> Generic = new HashSet<string>
            { "n", "s", "e", "w", "start", "room", "module", "level", "normal", "passage", "dead end", "deadend", "extraction", "truck" };
        private static readonly HashSet<string> Deadly = new HashSet<string>
            { "EnemyRobe", "EnemyRunner", "EnemyHead", "EnemySlowWalker", "EnemyBeamer", "EnemyTumbler", "EnemyFloater" };
        private static readonly HashSet<string> LooksUnder = new HashSet<string>
            { "EnemyRobe", "EnemyRunner", "EnemySlowWalker", "EnemyHead" };

        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "NavmeshOnly", "PlayerOnlyCollision");
        private static readonly int MoveMask = LayerMask.GetMask(
            "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
        /// <summary>
        /// Fixed 24-slot hit buffer, static, so all bots reuse the same array.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];

        /// <summary>
        /// Records which bot claims each grabbable object; TryStartUseItem adds the item it chose.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, BotBrain> Claims = new Dictionary<PhysGrabObject, BotBrain>();
        /// <summary>
        /// Maps an object to the Time.time until which it is blacklisted; StopUse writes now + 30
        /// s.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, float> Blacklist = new Dictionary<PhysGrabObject, float>();
        private static readonly Dictionary<PhysGrabObject, int> Fails = new Dictionary<PhysGrabObject, int>();
        // when each thing was last touched by a human (Time.time)
        private static readonly Dictionary<PhysGrabObject, float> HumanHeldAt = new Dictionary<PhysGrabObject, float>();
        private static readonly Collider[] Overlaps = new Collider[16];

        // ----- the cart -----
        private static readonly Dictionary<PhysGrabCart, float> HumanTouchedAt = new Dictionary<PhysGrabCart, float>();
        private static readonly Collider[] Nearby = new Collider[64];
        private static readonly int CartWallMask = LayerMask.GetMask("Default", "StaticGrabObject");
        private static readonly List<PhysGrabCart> AllCarts = new List<PhysGrabCart>();
        private enum CartGoal { Extraction, LootZone, OutOfExtraction }

        // ----- hinged doors and gates -----
        private static readonly int HingeMask = LayerMask.GetMask("PhysGrabObjectHinge");
        private static readonly RaycastHit[] DoorHits = new RaycastHit[8];
        private static readonly Dictionary<PhysGrabHinge, BotBrain> DoorClaims = new Dictionary<PhysGrabHinge, BotBrain>();
        private enum OpenStep { Approach, Pull, Peek }

        private static readonly Dictionary<PlayerAvatar, PlayerHealthGrab> NeckOf = new Dictionary<PlayerAvatar, PlayerHealthGrab>();
        // ----- what is in each room -----
        static readonly int RoomMask = LayerMask.GetMask("RoomVolume");
        private static readonly int RoomLayer = LayerMask.GetMask("RoomVolume");
        private static readonly Collider[] MapHits = new Collider[8];
        /// <summary>
        /// Item is the item asset name and Owner is a bot's SteamId; humans are never owners.
        /// </summary>
        private class Want { public string Item; public string Owner; }
        private static readonly Dictionary<string, string> RoomNames = new Dictionary<string, string>();
        private static readonly Collider[] RoomHits = new Collider[8];
        private static readonly Dictionary<PhysGrabObject, System.Collections.Generic.List<BotBrain>> Helpers =
            new Dictionary<PhysGrabObject, System.Collections.Generic.List<BotBrain>>();
        /// <summary>
        /// Can hold duplicates of one item name; each entry stands for one intended use.
        /// </summary>
        private static readonly List<Want> Wants = new List<Want>();
        private static readonly List<ItemAttributes> ShopStock = new List<ItemAttributes>();
        private static readonly Dictionary<ItemAttributes, BotBrain> ShopBought = new Dictionary<ItemAttributes, BotBrain>();
        private static readonly Dictionary<ItemAttributes, Vector3> ShelfSpot = new Dictionary<ItemAttributes, Vector3>();
        private static int _stopVisit = -1;
        private static int _wantVisit = -1;
        private static readonly List<Vector3> BadShelves = new List<Vector3>();
        private static readonly HashSet<PlayerAvatar> WentShopping = new HashSet<PlayerAvatar>();

        private enum Carry { Approach, Hold, Deliver }
        private enum Job { Follow, Flee, Freeze, Hide, Revive, Haul, Cart, Activate, Explore, Truck, Assist, Escort, Guard, Order, Heal, Open, HangOut, Gnome, Use }
        internal enum OrderKind { None, Follow, Come, Hold, GoTo, Truck }

        /// <summary>
        /// An upgrade is always wanted by this bot. A health pack is wanted for the first player
        /// Hurt() returns, or for this bot if nobody is hurt. When that player is human the owner
        /// stays null and nothing is recorded.
        /// </summary>
        private void RememberWant(ItemAttributes ia)
        {
            if (ia == null || ia.item == null) return;
            string owner = null;
            if (IsUpgrade(ia)) owner = _bot.SteamId;
            else if (IsHealthPack(ia))
            {
                List<PlayerAvatar> hurt = Hurt(); PlayerAvatar user = hurt.Count > 0 ? hurt[0] : _bot.Avatar;
                owner = BotRegistry.IsBot(user) ? BotRegistry.Get(user)?.SteamId : null;
            }
            if (owner == null) return;
            Wants.Add(new Want { Item = ia.item.name, Owner = owner });
            Plugin.Log.LogInfo(_bot.Name + " wants " + ia.item.itemName + " used by " + (owner == _bot.SteamId ? "itself" : owner));
        }
        /// <summary>
        /// Removes only the most recently added entry with this item name, whatever its owner, so
        /// two wants for the same item need two calls.
        /// </summary>
        private static void ForgetWant(ItemAttributes ia)
        {
            if (ia == null || ia.item == null) return;
            int i = Wants.FindLastIndex(w => w.Item == ia.item.name);
            if (i >= 0) Wants.RemoveAt(i);
        }

        // Wants belong to one visit.
        private static void NewShopWants() { Wants.Clear(); }

        /// <summary>
        /// True when any enabled human below max health is found; bots are not counted.
        /// </summary>
        bool HumanHurt()
        {
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
                if (a != null && !a.isDisabled && !BotRegistry.IsBot(a) && a.playerHealth != null
                    && a.playerHealth.health < a.playerHealth.maxHealth) return true;
            return false;
        }

        /// <summary>
        /// Runs at most once every 1.5 s. The timer is only pushed forward after the guard passes,
        /// so while the bot is busy or in danger the check stays due.
        /// </summary>
        private bool TryStartUseItem()
        {
            if (!SemiFunc.RunIsLobby() || Time.time < _useCheckAt || _bot.HeldView != 0 || _bot.HoldingStatic || InDanger())
                return false;
            _useCheckAt = Time.time + 1.5f;
            PlayerHealth health = _bot.Avatar.playerHealth;
            bool hurt = health != null && health.health < health.maxHealth;
            ItemAttributes best = null;
            float bestDist = float.MaxValue;
            foreach (ItemAttributes ia in Object.FindObjectsOfType<ItemAttributes>())
            {
                if (ia == null || ia.item == null) continue;
                PhysGrabObject body = ia.GetComponent<PhysGrabObject>();
                if (body == null || body.dead || !Available(body) || TakenForUse(ia)) continue;
                // True when a Want for this item name is owned by this bot.
                bool mine = Wants.Exists(w => w.Item == ia.item.name && w.Owner == _bot.SteamId);
                bool use;
                if (IsUpgrade(ia)) use = mine;
                else if (IsHealthPack(ia))
                {
                    ItemHealthPack pack = ia.GetComponent<ItemHealthPack>();
                    // A pack is used only if the bot is hurt and the pack is unused. It must also
                    // be wanted by this bot, or no human may be hurt, which leaves unreserved
                    // packs to hurt humans first.
                    use = hurt && !pack.used && (mine || !HumanHurt());
                }
                else use = false;
                if (!use) continue;
                float dist = Vector3.Distance(body.centerPoint, _bot.Position);
                // Keeps the nearest item within 25 m. With candidates at 10 m and 30 m the 10 m
                // one wins; with only the 30 m one nothing is chosen.
                if (dist < 25f && dist < bestDist)
                {
                    bestDist = dist;
                    best = ia;
                }
            }
            if (best == null) return false;
            // Ends the previous job before the Job.Use state below is written.
            DropJob();
            _job = Job.Use;
            _useItem = best;
            _useName = ShopName(best);
            _useKey = best.item.name;
            _useStarted = Time.time;
            // -1 means the toggle has not been pressed yet; DoUse tests for <0 and >0.
            _usePressedAt = -1f;
            PhysGrabObject target = best.GetComponent<PhysGrabObject>();
            Claims[target] = this;
            _target = target;
            _thingPos[target] = target.centerPoint;
            _carry = Carry.Approach;
            _corners.Clear();
            ResetProgress();
            Plugin.Log.LogInfo(_bot.Name + " is going to use " + best.item.itemName);
            return true;
        }

        /// <summary>
        /// Scans every brain so that two bots never pick the same item.
        /// </summary>
        private static bool TakenForUse(ItemAttributes ia)
        {
            foreach (BotBrain b in BotManager.Brains)
                if (b != null && b._useItem == ia) return true;
            return false;
        }

        private bool UseStillGoing()
        {
            // A use job lasts at most 25 s from its start.
            return _useItem != null && Time.time - _useStarted < 25f;
        }

        /// <summary>
        /// Returns a movement velocity, with zero meaning stand still, and sets lookAt to the item.
        /// It walks to the item and grabs it, waits 0.8 s, presses the toggle once, and releases 3
        /// s after the press.
        /// </summary>
        private Vector3 DoUse(out Vector3? lookAt)
        {
            lookAt = null;
            ItemAttributes ia = _useItem;
            PhysGrabObject body = ia != null ? ia.GetComponent<PhysGrabObject>() : null;
            // Covers an item that is gone, or a health pack already spent. A use that was already
            // pressed is still credited through FinishUse.
            if (ia == null || body == null || body.dead || (IsHealthPack(ia) && ia.GetComponent<ItemHealthPack>().used))
            {
                if (_usePressedAt > 0f) FinishUse(ia);
                _useItem = null;
                DropJob();
                return Vector3.zero;
            }
            Vector3 eye = Eye();
            lookAt = body.centerPoint;
            if (_bot.HeldView == 0 || BotGrab.Held(_bot) != body)
            {
                // The grip was lost after pressing, so the job is given up rather than grabbing
                // the item again.
                if (_usePressedAt > 0f)
                {
                    StopUse();
                    return Vector3.zero;
                }
                if ((body.centerPoint - eye).magnitude <= ReachDistance && BotGrab.CanGrab(_bot, body, eye, null, ReachDistance)
                    && BotGrab.Grab(_bot, body, eye, null))
                {
                    _grabbedAt = Time.time;
                    return Vector3.zero;
                }
                // Within 0.8 m on the ground plane but not grabbable: wait instead of pushing into
                // the item.
                if (Flat(body.centerPoint - _bot.Position).magnitude < 0.8f) return Vector3.zero;
                return Steer(_bot.Position, body.centerPoint) * WalkSpeed;
            }
            if (_usePressedAt < 0f && Time.time - _grabbedAt > 0.8f)
            {
                ItemToggle toggle = ia.GetComponent<ItemToggle>();
                // Without an enabled toggle the item cannot be used, so it is put down.
                if (toggle == null || toggle.disabled)
                {
                    StopUse();
                    return Vector3.zero;
                }
                _usePressedAt = Time.time;
                toggle.ToggleItem(true, _bot.Avatar.photonView.ViewID);
                Plugin.Log.LogInfo(_bot.Name + " used " + ia.item.itemName);
            }
            // Three seconds after the press the bot lets go.
            if (_usePressedAt > 0f && Time.time - _usePressedAt > 3f) StopUse();
            return Vector3.zero;
        }

        private void FinishUse(ItemAttributes ia)
        {
            // Falls back to the name stored at job start when the item has already been destroyed.
            string label = ia != null && ia.item != null ? ShopName(ia) : _useName ?? "thing";
            // Removes this bot's own want first and another owner's want for the same item only if
            // none is found.
            int i = Wants.FindIndex(w => w.Item == _useKey && w.Owner == _bot.SteamId);
            if (i < 0) i = Wants.FindIndex(w => w.Item == _useKey);
            if (i >= 0) Wants.RemoveAt(i);
            BotSave.Add(_bot.SteamId, "used", 1);
            // The item may already be gone, so the item name is also checked for "health" (and not
            // "upgrade") to tell a heal from an upgrade.
            string key = _useKey != null ? _useKey.ToLowerInvariant() : "";
            bool heal = (ia != null && IsHealthPack(ia)) || (ia == null && key.Contains("health") && !key.Contains("upgrade"));
            Say(heal ? Line("usedheal", item: label)
                     : Line("usedupgrade", item: label),
                0, "used:" + _bot.Name, 8f);
            // Heals 20 for a player-health upgrade. For example, a gone item keyed "item upgrade
            // player health" contains "upgrade", so heal is false, and it contains "health", so
            // the heal runs.
            if (!heal && (ia != null ? ia.GetComponent<ItemUpgradePlayerHealth>() != null : key.Contains("health")))
                BotHealth.Heal(_bot.Avatar.playerHealth, 20, false);
        }

        /// <summary>
        /// Clears _useItem before releasing. The 30 s blacklist entry keeps the bot from taking the
        /// same item straight back.
        /// </summary>
        private void StopUse()
        {
            Plugin.Log.LogInfo(_bot.Name + " put the " + (_useItem != null && _useItem.item != null ? _useItem.item.itemName : "item") + " down");
            ItemAttributes ia = _useItem;
            _useItem = null;
            if (_bot.HeldView != 0) ReleaseHeld();
            if (ia != null)
            {
                PhysGrabObject body = ia.GetComponent<PhysGrabObject>();
                if (body != null) Blacklist[body] = Time.time + 30f;
            }
            DropJob();
        }

        /// <summary>
        /// Only in the lobby: each other enabled bot below half its max health is passed to
        /// LearnHurt. At 40/100 a bot is learned; at 50/100 it is not.
        /// </summary>
        private void LearnTeamHealthInTruck()
        {
            if (!SemiFunc.RunIsLobby()) return;
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
                if (a != null && a != _bot.Avatar && !a.isDisabled && BotRegistry.IsBot(a) && a.playerHealth != null
                    && a.playerHealth.health < a.playerHealth.maxHealth * 0.5f)
                    LearnHurt(a);
        }
    }
}
