/*
 * Sets up the mod when the plugin loader calls Awake. It binds each user setting to a static
 * config entry, applies every Harmony patch class declared in this assembly, then creates one
 * hidden GameObject that survives scene loads and carries the BotNet, BotManager and BotListen
 * components. The static fields let other code read settings and write to the log without holding
 * a Plugin reference. Order matters: the logger is assigned first so patch failures can be
 * reported, and all settings are bound before the components are created.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// The loader reads the plugin's identity from these constants, and BepInEx names the plugin's
    /// config file after the Guid. Changing the Guid therefore starts users on a fresh settings
    /// file.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id below, which ties every patch applied here to this
        /// plugin.
        /// </summary>
        public const string Guid = "wellavio.repo.playerbots";
        public const string Name = "RepoBots";
        public const string Version = "0.22.4";

        /// <summary>
        /// Null until Awake assigns it, so any logging through it before then would throw.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These are set once in Awake and not reassigned in this file. Each Value holds what the
        /// config file stored for that section and key, or the default passed to Bind if the key
        /// was absent.
        /// </summary>
        internal static ConfigEntry<int> BotCount;
        internal static ConfigEntry<KeyCode> AddKey;
        internal static ConfigEntry<KeyCode> RemoveKey;
        internal static ConfigEntry<bool> FailWhenPeopleDie;
        internal static ConfigEntry<float> ReviveGiveUpSeconds;
        internal static ConfigEntry<bool> BotsHaul;
        internal static ConfigEntry<bool> BotsFlee;
        internal static ConfigEntry<float> MaxCarryMass;
        internal static ConfigEntry<bool> GentleSetDown;
        internal static ConfigEntry<bool> BotsUseCarts;
        internal static ConfigEntry<bool> BotsExplore;
        internal static ConfigEntry<bool> BotsOpen;
        internal static ConfigEntry<bool> BotsShop;
        internal static ConfigEntry<bool> SingleplayerBots;
        internal static ConfigEntry<bool> CarryLog;
        internal static ConfigEntry<bool> BotsDive;
        internal static ConfigEntry<bool> RealPhysics;
        internal static ConfigEntry<float> CartFanChance;
        internal static ConfigEntry<bool> BotsTalk;
        internal static ConfigEntry<bool> KeyboardMouse;
        internal static ConfigEntry<bool> ChatCommands;
        internal static ConfigEntry<bool> VoiceCommands;
        internal static ConfigEntry<bool> VoiceShowText;
        internal static ConfigEntry<bool> BotSlang;
        internal static ConfigEntry<bool> Personalities;
        internal static ConfigEntry<string> AIApiKey;
        internal static ConfigEntry<string> AIModel;

        private void Awake()
        {
            // This must come first, because the catch block in the patch loop below logs through
            // Log.
            Log = Logger;
            // A setting is identified by its section and key pair. Renaming either one makes the
            // loader treat it as a new entry, so users lose their stored value and get the
            // default.
            BotCount = Config.Bind("Bots", "Count", 2, "How many bots join the host on every level (host only).");
            AddKey = Config.Bind("Controls", "AddBot", KeyCode.F8, "Host only. Adds one bot right now (and raises Count).");
            RemoveKey = Config.Bind("Controls", "RemoveBots", KeyCode.F9, "Host only. Removes every bot and sets Count to 0.");
            FailWhenPeopleDie = Config.Bind("Bots", "FailWhenPeopleDie", false,
                "If true, the level fails the moment every real player is dead, even with bots alive. If false, the bots get a chance to carry your heads to the truck and revive you.");
            ReviveGiveUpSeconds = Config.Bind("Bots", "ReviveGiveUpSeconds", 120f,
                "With every real player dead, the level fails if the bots haven't revived anyone after this many seconds.");
            BotsHaul = Config.Bind("Bots", "BotsHaul", true,
                "Bots carry valuables they've seen to the active extraction point, and turn on the next extraction point.");
            BotsFlee = Config.Bind("Bots", "BotsFlee", true,
                "Bots drop what they're carrying and run when a monster gets close or hurts them.");
            RealPhysics = Config.Bind("Bots", "RealPhysics", true,
                "Bots move with a real physics body built like a player's (momentum, gravity, falling, stamina, jumping, getting pushed). Off = the older smooth walking that ignores physics.");
            BotsDive = Config.Bind("Bots", "BotsDive", false,
                "Bots throw themselves into a roll to escape a monster that's right on them (leaves them helpless for a moment).");
            CarryLog = Config.Bind("Debug", "CarryLog", true,
                "Write a line to the log every few seconds while a bot carries loot (helps track down carrying problems).");
            SingleplayerBots = Config.Bind("Bots", "SingleplayerBots", true,
                "Singleplayer starts a private offline game (no internet needed, nobody can join) so bots can play with you; pick how many on the lobby screen. Turn off for the game's normal singleplayer.");
            BotsShop = Config.Bind("Bots", "BotsShop", true,
                "In the shop, bots put things the team needs in the buy zone (health packs, crystals, upgrades), staying within their share of the money. People still press the buy button.");
            BotsOpen = Config.Bind("Bots", "BotsOpen", true,
                "Bots open chests, cabinets, wardrobes, fridges, lockers and safes to look for loot inside.");
            BotsExplore = Config.Bind("Bots", "BotsExplore", true,
                "Bots split up and search rooms nobody has checked yet (finding loot as they go) instead of following you around.");
            CartFanChance = Config.Bind("Bots", "CartFanChance", 0.5f,
                "Each round, the chance a bot really wants the cart: it takes charge of it straight away (if nobody's using it), brings it to the loot, fills it and takes it to extraction. Without a fan, a bot still takes over a cart nobody has touched for a while.");
            BotsUseCarts = Config.Bind("Bots", "BotsUseCarts", true,
                "Bots load valuables into a nearby cart and push loaded carts to extraction.");
            KeyboardMouse = Config.Bind("Bots", "KeyboardMouse", true,
                "Bots move like a player on keyboard and mouse: eight key directions at full speed (tapping to go slow), steering by turning the camera, mouse-like flicks when they look around. Off = smooth analog movement.");
            BotsTalk = Config.Bind("Talking", "BotsTalk", true,
                "Bots talk out loud (the game's text-to-speech voice): calling out monsters, asking for help, saying where their head is when they die, answering you.");
            ChatCommands = Config.Bind("Talking", "ChatCommands", true,
                "Bots listen to chat. Say a bot's name (or 'everyone') plus a command or question, e.g. 'bolt follow me', 'everyone to the truck', 'rusty where's the cart', 'grab that'. Unnamed commands go to the nearest bot that can hear you.");
            VoiceCommands = Config.Bind("Talking", "VoiceCommands", true,
                "Talk to the bots with your mic instead of typing: anything you could type in chat works said out loud ('bolt follow me', 'everyone to the truck'). Uses Windows speech recognition, which needs 'Online speech recognition' turned on in Windows Settings > Privacy & security > Speech. Only listens while bots are around and your in-game mic is open (push to talk and mute count). Each player sets this for themselves.");
            BotSlang = Config.Bind("Talking", "BotSlang", true,
                "Bots type like players: gonna, u, ngl, fr, bro, the odd typo fixed with *word. Each bot has its own amount of slang and favourite words (new ones for each save). Off = plainer talk.");
            VoiceShowText = Config.Bind("Talking", "VoiceShowText", true,
                "Show what the speech recognition heard at the bottom of the screen for a few seconds.");
            Personalities = Config.Bind("Bots", "Personalities", true,
                "Each bot gets its own personality (brave/jumpy, greedy, helpful, chatty, clingy/lone wolf, careful/clumsy) that changes how it plays and talks. Kept per save in BepInEx/config/RepoBots/personas.");
            // The key name here differs from the field name. Existing config files match on the
            // key, so the key is what must stay stable.
            AIApiKey = Config.Bind("Talking", "ClaudeApiKey", "",
                "Optional, host only. An Anthropic API key (console.anthropic.com). With it, bots answer anything you say to them by name using Claude, still only from what they know, and can act on it. Each reply is one small API call that you pay for. Empty = built-in replies only.");
            AIModel = Config.Bind("Talking", "ClaudeModel", "claude-haiku-5-5",
                "Which Claude model writes the replies.");
            // The field is called GentleSetDown but is stored under the key "GentleCarry". Code
            // reads it through the field, while files on disk hold it under the key.
            GentleSetDown = Config.Bind("Bots", "GentleCarry", true,
                "Bots lower loot to the floor before letting go (instead of dropping it), carry fragile things slower and brake before they bump into walls.");
            // The default of 5 is a physics mass. The description says heavier valuables are left
            // for players.
            MaxCarryMass = Config.Bind("Bots", "MaxCarryMass", 5f,
                "Bots only pick up valuables up to this heavy (physics mass). Big stuff is left for you.");

            // One Harmony instance applies all of this plugin's patches under the plugin Guid.
            var harmony = new Harmony(Guid);
            // Every type in this assembly is scanned, so a new patch class is picked up without
            // being registered here.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                // With inherit set to false, only a HarmonyPatch attribute declared directly on
                // the type counts, so subclasses of a patch class are not patched a second time.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                {
                    // Each class gets its own try/catch. If one class fails to patch, the error is
                    // logged and the loop moves on to the remaining classes instead of aborting
                    // the whole startup.
                    try { harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception e) { Log.LogError($"Patch {type.Name} failed: {e}"); }
                }
            }

            // This one object hosts the components for the whole session.
            var go = new GameObject(Name);
            // Without this call, the object and its components would be destroyed on the next
            // scene load, such as changing levels.
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes. It
            // also stops Unity's unused-asset cleanup from unloading it.
            go.hideFlags = HideFlags.HideAndDontSave;
            // On an active object, each component's Awake runs as soon as it is added. BotNet
            // therefore initialises before BotManager, and BotManager before BotListen.
            go.AddComponent<BotNet>();
            go.AddComponent<BotManager>();
            go.AddComponent<BotListen>();
            // This runs only after patching and component creation have finished. A patch failure
            // still reaches this line.
            Log.LogInfo($"{Name} {Version} loaded");
        }
    }
}
