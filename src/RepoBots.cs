/*
 * Hooks bots into the game in four ways: every chat message is passed on to the bots, bot colours
 * are kept per save file, a player's gaze and the nearest extraction, cart or dead head are found
 * for giving bots orders, and the gumball's per-player lists are padded as bots join. BotListen
 * hears chat on every client, while BotChat runs only on the master during the main game state.
 * Colours are read from a text file under the config folder once per save file and written back
 * whenever a bot's colour changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoBots
{
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    internal static class ChatHeardPatch
    {
        static void Postfix(PlayerAvatar __instance, string _message)
        {
            // Chat is passed to BotListen on every client, before the master and game-state check
            // below.
            BotListen.OthersSaid(_message);
            if (!PhotonNetwork.IsMasterClient || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
            // An exception from bot chat is logged here instead of leaving the postfix and
            // reaching the game's chat RPC.
            try { BotChat.Heard(__instance, _message); } catch (Exception e) { Plugin.Log.LogError($"Bot chat failed: {e}"); }
        }
    }

    // Colours given to bots are remembered per save file so a bot keeps its colour.
    internal static class BotColors
    {
        /// <summary>
        /// Name of the save whose colours Saved currently holds; Load reads the file again only
        /// when this changes.
        /// </summary>
        private static string _loadedFor;

        private static string Folder => Path.Combine(Paths.ConfigPath, "RepoBots", "colors");

        private static string SaveName()
        {
            string file = StatsManager.instance ? StatsManager.instance.saveFileCurrent : null;
            // Without a current save file the colours go to "_nosave.txt".
            return string.IsNullOrEmpty(file) ? "_nosave" : file;
        }

        private static void Load()
        {
            string file = SaveName();
            if (_loadedFor == file) return;
            // The name is recorded and the map cleared before reading, so a missing or unreadable
            // file leaves an empty map and is not read again for this save.
            _loadedFor = file; Saved.Clear();
            try
            {
                string path = Path.Combine(Folder, file + ".txt");
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split('=');
                    // One "steamId=colour" per line; a line that does not split into exactly two
                    // parts or has a non-number colour is skipped, and a repeated ID keeps its
                    // last value, so "abc=3" sets Saved["abc"] to 3.
                    if (parts.Length == 2 && int.TryParse(parts[1], out int colour)) Saved[parts[0]] = colour;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read bot colors: " + e.Message); }
        }

        private static void Store()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, int> p in Saved) lines.Add(p.Key + "=" + p.Value);
                // The whole map is written out each time, replacing the save's file.
                File.WriteAllLines(Path.Combine(Folder, SaveName() + ".txt"), lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't save bot colors: " + e.Message); }
        }

        private static readonly Dictionary<string, int> Saved = new Dictionary<string, int>();

        public static int For(string steamId)
        {
            Load();
            // With no colour list the count falls back to 1, so only colour 0 can be chosen.
            int count = MetaManager.instance != null && MetaManager.instance.colors != null && MetaManager.instance.colors.Count > 0 ? MetaManager.instance.colors.Count : 1;
            // A valid colour the game already holds for this bot wins over the saved one.
            int colour = StatsManager.instance != null ? StatsManager.instance.GetPlayerColor(steamId) : -1;
            if (colour < 0 || colour >= count)
                colour = Saved.TryGetValue(steamId, out int kept) && kept >= 0 && kept < count ? kept : Random.Range(0, count);
            if (StatsManager.instance != null) StatsManager.instance.SetPlayerColor(steamId, colour);
            // The file is rewritten only when the stored colour is missing or differs.
            if (!Saved.TryGetValue(steamId, out int have) || have != colour) { Saved[steamId] = colour; Store(); }
            return colour;
        }
    }

    // What a player is looking at, and the nearest things a bot can be sent to.
    internal static class BotCommands
    {
        /// <summary>
        /// Shared hit buffer for every Gaze call; a ray that meets more than 32 colliders keeps
        /// only 32 of them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        // The first thing the camera is pointing at — a bot to follow, a thing to grab, an extraction
        // point, or a spot to walk to. The speaker's own body and players who aren't bots are passed over.
        private static bool Gaze(PlayerAvatar who, out int view, out Vector3 point, out string label)
        {
            view = 0; point = Vector3.zero; label = null;
            Transform cam = who.localCamera ? who.localCamera.transform : null;
            // For the local player the main camera stands in for the avatar's own camera.
            if (who == PlayerAvatar.instance && CameraUtils.Instance && CameraUtils.Instance.MainCamera)
                cam = CameraUtils.Instance.MainCamera.transform;
            if (!cam) return false;
            int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, 40f, ~0, QueryTriggerInteraction.Ignore);
            // Only the first n entries are sorted; entries past n are left from earlier casts and
            // never read.
            Array.Sort(Hits, 0, n, Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance)));
            Transform own = who.transform.root;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (!c || c.transform.root == own) continue;
                // For the local player, colliders under the player controller's root are passed
                // over as well.
                if (PlayerController.instance && who == PlayerAvatar.instance && c.transform.root == PlayerController.instance.transform.root) continue;
                PlayerAvatar hit = c.GetComponentInParent<PlayerAvatar>();
                // A collider under a tumbling body carries no avatar; take the one its tumble belongs to.
                if (!hit && c.GetComponentInParent<PlayerTumble>() is PlayerTumble tumble) hit = tumble.playerAvatar;
                if (hit)
                {
                    // The speaker and players who are not bots are skipped rather than ending the
                    // search, so the ray carries on past them.
                    if (hit == who || !BotRegistry.IsBot(hit)) continue;
                    view = hit.photonView.ViewID; label = hit.playerName + ": follow me"; return true;
                }
                PhysGrabObject grabbable = c.GetComponentInParent<PhysGrabObject>();
                if (grabbable && grabbable.photonView)
                {
                    view = grabbable.photonView.ViewID;
                    // A cart is checked before a death head; anything else grabbable is "grab
                    // that", and the hit point is kept for it.
                    label = grabbable.GetComponent<PhysGrabCart>() ? "take that cart"
                          : grabbable.GetComponent<PlayerDeathHead>() ? "bring that head back"
                          : "grab that";
                    point = Hits[i].point;
                    return true;
                }
                if (c.GetComponentInParent<ExtractionPoint>() is ExtractionPoint ep && ep.photonView)
                {
                    view = ep.photonView.ViewID; label = "turn on that extraction"; return true;
                }
                // The first solid collider that is none of the above ends the search as a spot to
                // walk to.
                if (!c.isTrigger) { point = Hits[i].point; label = "go there"; return true; }
            }
            return false;
        }

        public static Vector3? GazePoint(PlayerAvatar who)
        {
            // A zero point means none was found: bot and extraction hits leave point at zero, so
            // they give null here too.
            if (!who || !Gaze(who, out _, out Vector3 point, out _) || point == Vector3.zero) return null;
            return point;
        }

        public static PhysGrabObject GazeObject(PlayerAvatar who)
        {
            // View 0 means the gaze ended on a spot to walk to, with no network object.
            if (!who || !Gaze(who, out int view, out _, out _) || view == 0) return null;
            PhotonView pv = PhotonView.Find(view);
            return pv ? pv.GetComponent<PhysGrabObject>() : null;
        }

        public static ExtractionPoint NearestIdleExtraction(Vector3 from)
        {
            RoundDirector rd = RoundDirector.instance;
            // No extraction is offered while one is already active.
            if (!rd || rd.extractionPointActive) return null;
            ExtractionPoint best = null;
            float bestDist = float.MaxValue;
            foreach (GameObject go in rd.extractionPointList)
            {
                ExtractionPoint ep = go ? go.GetComponent<ExtractionPoint>() : null;
                // Locked extraction points and any not in the Idle state are passed over.
                if (!ep || ep.isLocked || !ep.StateIs(ExtractionPoint.State.Idle)) continue;
                float d = Vector3.Distance(ep.transform.position, from);
                if (d < bestDist) { bestDist = d; best = ep; }
            }
            return best;
        }

        public static PhysGrabCart NearestCart(Vector3 from)
        {
            PhysGrabCart best = null;
            float bestDist = float.MaxValue;
            foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            {
                // Only carts with a grab object and inCart set are considered.
                if (!cart || !cart.physGrabObject || !cart.inCart) continue;
                float d = Vector3.Distance(cart.transform.position, from);
                if (d < bestDist) { bestDist = d; best = cart; }
            }
            return best;
        }

        // A head the round is still running for: triggered and waiting to be brought back to the truck.
        public static PlayerAvatar NearestDead(Vector3 from)
        {
            PlayerAvatar best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
            {
                if (!a || !a.isDisabled || !a.playerDeathHead || !a.playerDeathHead.triggered || !a.playerDeathHead.physGrabObject) continue;
                // A bot's head counts forty metres further away, so a human's head is fetched first.
                float d = Vector3.Distance(a.playerDeathHead.physGrabObject.centerPoint, from) + (BotRegistry.IsBot(a) ? 40f : 0f);
                if (d < bestDist) { bestDist = d; best = a; }
            }
            return best;
        }
    }

    [HarmonyPatch(typeof(GumballValuable), "CheckForLeftPlayers")]
    internal static class GumballJoinPatch
    {
        /// <summary>
        /// Runs before CheckForLeftPlayers, so the lists are long enough before the gumball indexes
        /// them by player.
        /// </summary>
        static void Prefix(GumballValuable __instance)
        {
            // Bots can join after the gumball has built its per-player lists, so pad them up to the
            // current player count before the gumball indexes them.
            var players = SemiFunc.PlayerGetList();
            if (players == null || __instance.hypnosisLine == null) return;
            while (__instance.playerInSight.Count < players.Count) __instance.playerInSight.Add(false);
            while (__instance.previouslySeenList.Count < players.Count) __instance.previouslySeenList.Add(false);
            while (__instance.hypnosisLines.Count < players.Count)
            {
                // The new line's index equals the list's current length, so each added line
                // belongs to the player at that index.
                PlayerAvatar who = players[__instance.hypnosisLines.Count];
                GameObject line = UnityEngine.Object.Instantiate(__instance.hypnosisLine, __instance.transform.position, Quaternion.identity);
                // The line is first placed at zero offset under that player's camera override
                // transform, then moved under the gumball's parent with its world pose kept.
                if (who != null && who.localCamera != null) line.transform.SetParent(who.localCamera.GetOverrideTransform());
                line.transform.localPosition = Vector3.zero;
                line.transform.localRotation = Quaternion.identity;
                EyeLines eyes = line.GetComponent<EyeLines>();
                if (eyes != null && who != null) eyes.InitializeLine(who);
                line.transform.SetParent(__instance.HypnosisLinesParenTransform);
                // New lines start inactive.
                line.SetActive(false);
                __instance.hypnosisLines.Add(line);
            }
        }
    }
}
