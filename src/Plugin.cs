/*
 * Plugin entry point. Awake binds the config entries into static fields that other classes read
 * live through .Value, applies every Harmony patch in the assembly and adds Nudge to the plugin's
 * GameObject. Log and the config are set before Nudge is added, because AddComponent runs
 * Nudge.Awake right away. OnDestroy undoes this by removing the patches and destroying Nudge.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinsNudge
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf removes only the patches this plugin
        /// applied.
        /// </summary>
        public const string Guid = "talvira.valheim.odinsnudge";
        public const string Name = "Odin's Nudge";
        public const string Version = "0.1.1";

        /// <summary>
        /// Assigned first in Awake. Other classes log through it, so it is null before then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Patcher;
        /// <summary>
        /// Captured from Paths.ConfigPath for other classes. The Sound description names this
        /// folder as the place for custom .wav files.
        /// </summary>
        internal static string ConfigFolder;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<bool> NudgeOnDamage;
        internal static ConfigEntry<float> MinDamage;
        internal static ConfigEntry<bool> NudgeOnEnemy;
        internal static ConfigEntry<float> EnemyRadius;
        internal static ConfigEntry<bool> NudgeOnRaid;
        internal static ConfigEntry<bool> NudgeOnDeath;
        internal static ConfigEntry<bool> NudgeOnName;
        internal static ConfigEntry<string> ExtraNames;
        internal static ConfigEntry<bool> FlashTaskbar;
        internal static ConfigEntry<string> Sound;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> WelcomeBack;
        internal static ConfigEntry<float> TextScale;
        internal static ConfigEntry<bool> DebugLog;

        private Nudge _nudge;

        private void Awake()
        {
            Log = Logger;
            ConfigFolder = Paths.ConfigPath;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch.");
            // Values outside an AcceptableValueRange are clamped by BepInEx, so Cooldown stays
            // between 5 and 300 s.
            Cooldown = Config.Bind("General", "Cooldown", 20f,
                new ConfigDescription(
                    "Seconds between knocks of the same kind, 5 to 300. While the trouble lasts " +
                    "(hits still landing, an awake enemy still close, a raid still on), Odin " +
                    "knocks again every Cooldown seconds.",
                    new AcceptableValueRange<float>(5f, 300f)));

            NudgeOnDamage = Config.Bind("Nudges", "NudgeOnDamage", true,
                "Nudge when you take damage while Valheim is in the background.");
            // OnHurt ignores hits below this value. At 0, every hit counts, even zero damage,
            // since 0 < 0 is false.
            MinDamage = Config.Bind("Nudges", "MinDamage", 1f,
                new ConfigDescription(
                    "Smallest hit, after armour, that counts, 0 to 100.",
                    new AcceptableValueRange<float>(0f, 100f)));
            NudgeOnEnemy = Config.Bind("Nudges", "NudgeOnEnemy", true,
                "Nudge when an enemy within EnemyRadius is awake: alerted, hunting or after " +
                "something. Animals only count while they're attacking. Tamed creatures never do.");
            // Threats compares this against each creature's distance to its edge, not to its
            // centre.
            EnemyRadius = Config.Bind("Nudges", "EnemyRadius", 20f,
                new ConfigDescription(
                    "How close to you, in metres, an enemy has to be, 5 to 60.",
                    new AcceptableValueRange<float>(5f, 60f)));
            NudgeOnRaid = Config.Bind("Nudges", "NudgeOnRaid", true,
                "Nudge when a raid or other event starts around you.");
            NudgeOnDeath = Config.Bind("Nudges", "NudgeOnDeath", true,
                "Nudge when you die.");
            NudgeOnName = Config.Bind("Nudges", "NudgeOnName", true,
                "Nudge when someone else's chat line has your character's name in it, as a whole " +
                "word. Your own lines never count.");
            // "Bob, Rag" gives Bob and Rag. Empty entries are dropped, and one-letter names never
            // match.
            ExtraNames = Config.Bind("Nudges", "ExtraNames", "",
                "Other names to listen for in chat, separated by commas (a nickname, your Steam " +
                "name). Empty = just your character's name.");

            FlashTaskbar = Config.Bind("Sound", "FlashTaskbar", true,
                "Flash Valheim's taskbar button until you click back in. Windows only.");
            // The value is stored as text and read elsewhere through Sound.Value.
            Sound = Config.Bind("Sound", "Sound", "knock",
                "What plays with a nudge: knock, horn, none, or the name of a .wav file in the " +
                "BepInEx config folder (16-bit or float PCM).");
            Volume = Config.Bind("Sound", "Volume", 0.8f,
                new ConfigDescription(
                    "How loud the sound is, 0 to 1. The game's master volume still applies.",
                    new AcceptableValueRange<float>(0f, 1f)));

            WelcomeBack = Config.Bind("Messages", "WelcomeBack", true,
                "When you click back into Valheim, Odin says in one line what happened while " +
                "you were away. Nothing, if nothing did.");
            // Multiplies the canvas factor in HudText.Scale directly: 2 doubles the on-screen size
            // at any resolution.
            TextScale = Config.Bind("Messages", "TextScale", 1f,
                new ConfigDescription(
                    "Size of Odin's lines, 0.5 to 2. 1 = sized to match the game's own HUD, " +
                    "which already follows your screen height and the game's GUI scale setting.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            DebugLog = Config.Bind("Debug", "DebugLog", false,
                "Write each thing Odin notices while you're away, and each nudge or why there " +
                "wasn't one, to the BepInEx log.");

            Patcher = new Harmony(Guid);
            // Picks up every [HarmonyPatch] class in this assembly, including the damage, death
            // and chat hooks.
            Patcher.PatchAll(typeof(Plugin).Assembly);

            // Nudge.Instance is set here. Until then the hooks find it null and return.
            _nudge = gameObject.AddComponent<Nudge>();
            Logger.LogInfo($"{Name} {Version} loaded. Odin will tap your shoulder.");
        }

        private void OnDestroy()
        {
            // The ?. covers an Awake that failed before Patcher was created.
            Patcher?.UnpatchSelf();
            if (_nudge != null)
            {
                // Only the Nudge component is destroyed. Its OdinLine and AudioSource stay on the
                // GameObject.
                UnityEngine.Object.Destroy(_nudge);
            }
        }
    }
}
