// The start of Odin's Nudge: does BepInEx's part (the config folder, Plugin added to a GameObject) and the
// game's part (a world with a local player, game events read one a line, frames between them) through the
// stand-ins in stubs/. Usage: dotnet run --project example -- CONFIG_FOLDER [PLAYER_NAME] < events.txt
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;

namespace OdinsNudge.Example
{
    public sealed class Game
    {
        /// <summary>
        /// The local player's user id, given to ZNet and to chat sent as "me"; every other sender
        /// gets an id of at least 2.
        /// </summary>
        private const long LocalUserId = 1;

        private readonly GameObject _bepInEx;
        private readonly GameObject _world;
        private readonly Player _player;
        private readonly Chat _chat = new Chat();
        /// <summary>
        /// Creatures from the "enemy" event, by name; "hit" and "gone" look them up here, and a
        /// repeated name replaces the entry.
        /// </summary>
        private readonly Dictionary<string, Character> _creatures = new Dictionary<string, Character>();
        /// <summary>
        /// Texts seen on a canvas at the last frame; Frame prints only those missing from this set.
        /// </summary>
        private HashSet<string> _onScreen = new HashSet<string>();

        public Game(string configFolder, string playerName = "Ragnar")
        {
            // BepInEx: the config folder, then the plug-in on its own object.
            Paths.ConfigPath = configFolder;
            // The path has to be set before AddComponent, because BaseUnityPlugin's constructor
            // combines it into the .cfg path when AddComponent creates the plug-in.
            _bepInEx = new GameObject("BepInEx_Manager");
            _bepInEx.AddComponent<Plugin>();

            // The game: the world and its systems.
            Application.isFocused = true;
            _world = new GameObject("World");
            // The player stands at the origin, so a creature spawned at x metres is x metres away
            // from it.
            _player = Spawn<Player>("Player", 0f);
            _player.m_playerName = playerName;
            _player.m_faction = Character.Faction.Players;
            Player.m_localPlayer = _player;
            Hud.instance = new Hud();
            Hud.m_userHidden = false;
            MessageHud.instance = new MessageHud();
            MessageHud.instance.m_messageCenterText = new GameObject("MessageCenter", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            MessageHud.instance.m_messageCenterText.font = new TMP_FontAsset { name = "Norse" };
            MessageHud.instance.m_messageCenterText.transform.SetParent(_world.transform, false);
            ZNet.instance = new ZNet { LocalPlayerCharacterID = new ZDOID { UserID = LocalUserId } };
            RandEventSystem.instance = new RandEventSystem();
            Localization.instance = new Localization();
            Localization.instance.AddWord("event_army_start", "The ground is shaking!");
            Localization.instance.AddWord("event_wolves_start", "You are being hunted!");
            Localization.instance.AddWord("event_foresttrolls_start", "The ground is shaking!");
            // A first frame after setup gives components their first Update and records what is
            // already on screen, so it isn't printed as new later.
            Frame();
        }

        // One game event, then a frame.
        public void Do(string line)
        {
            // Runs of spaces collapse, so a blank line gives no words and FirstOrDefault below is
            // null.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Flags are searched only from the fourth word on, so the event, the name and the
            // distance never count: in "enemy Troll 10 attacking" only "attacking" is searched.
            // Math.Min keeps the start index inside shorter arrays.
            bool Has(string flag) => Array.IndexOf(w, flag, Math.Min(3, w.Length)) >= 0;
            switch (w.FirstOrDefault())
            {
                case null:
                    break;
                case "away":
                case "back":
                    Application.isFocused = w[0] == "back";
                    break;
                case "wait":
                    // Seconds become 0.1 s frames, one fewer here because the switch is always
                    // followed by one more: "wait 2" gives 20 frames, 19 here and 1 after; "wait
                    // 0.1" gives only that last one.
                    for (int i = (int)Math.Round(Number(w[1]) / 0.1f); i > 1; i--)
                    {
                        Frame();
                    }
                    break;
                case "hit":
                    // An attacker that isn't about stands just behind the player for the hit.
                    bool about = w.Length > 2 && _creatures.ContainsKey(w[2]);
                    // With no name the hit comes from no creature; a known name uses that
                    // creature, and an unknown one is spawned 1 m off for this hit only.
                    Character attacker = w.Length > 2 ? (about ? _creatures[w[2]] : Spawn<Character>(w[2], 1f)) : null;
                    _player.Damage(new HitData { m_damage = Number(w[1]), m_attacker = attacker });
                    if (attacker != null && !about)
                    {
                        UnityEngine.Object.Destroy(attacker.gameObject);
                    }
                    break;
                case "enemy":
                    // Form: enemy NAME METRES [flags]; the creature is placed METRES along x.
                    Character creature = Spawn<Character>(w[1], Number(w[2]));
                    _creatures[w[1]] = creature;
                    MonsterAI ai = creature.gameObject.AddComponent<MonsterAI>();
                    // With none of hunting, attacking or calm the creature is alerted, so "enemy
                    // Troll 21" is alerted; calm alone leaves all three AI fields off.
                    ai.m_alerted = Has("alerted") || !(Has("hunting") || Has("attacking") || Has("calm"));
                    ai.m_huntPlayer = Has("hunting");
                    ai.m_target = Has("attacking") ? _player : null;
                    // Animal wins over dummy if both are given; without either the faction is
                    // ForestMonsters.
                    creature.m_faction = Has("animal") ? Character.Faction.AnimalsVeg
                        : Has("dummy") ? Character.Faction.TrainingDummy : Character.Faction.ForestMonsters;
                    creature.m_tamed = Has("tamed");
                    creature.m_health = Has("dead") ? 0f : 100f;
                    break;
                case "gone":
                    UnityEngine.Object.Destroy(_creatures[w[1]].gameObject);
                    _creatures.Remove(w[1]);
                    break;
                case "raid":
                    // "raid NAME [MESSAGE]" starts an event with a one-word message; a bare "raid"
                    // clears it.
                    RandEventSystem.instance.m_activeEvent = w.Length > 1
                        ? new RandomEvent { m_name = w[1], m_startMessage = w.Length > 2 ? w[2] : null } : null;
                    break;
                case "chat":
                    bool me = w[1] == "me";
                    // Other senders get 1 + 1 + a non-negative uint, so never LocalUserId; the
                    // message is the remaining words joined by single spaces.
                    _chat.OnNewChatMessage(me ? LocalUserId : LocalUserId + 1 + (uint)w[1].GetHashCode(), Talker.Type.Normal,
                        new UserInfo { Name = me ? _player.m_playerName : w[1] }, string.Join(" ", w.Skip(2)));
                    break;
                case "hud":
                    // Only "off" hides the HUD; any other word shows it.
                    Hud.m_userHidden = w[1] == "off";
                    break;
                case "screen":
                    Screen.width = int.Parse(w[1]);
                    Screen.height = int.Parse(w[2]);
                    break;
                case "guiscale":
                    GuiScaler.m_largeGuiScale = Number(w[1]);
                    break;
                default:
                    Console.WriteLine($"[example] unknown event: {line}");
                    break;
            }
            // Every line, unknown ones included, ends in a frame, so timers move 0.1 s per event.
            Frame();
        }

        // BepInEx's part at the end: the plug-in's object goes, then the world.
        public void Stop()
        {
            UnityEngine.Object.Destroy(_bepInEx);
            UnityEngine.Object.Destroy(_world);
        }

        private T Spawn<T>(string name, float metres) where T : Character
        {
            GameObject go = new GameObject(name);
            // Under the world, so destroying the world in Stop takes every spawned character with
            // it.
            go.transform.SetParent(_world.transform, false);
            go.transform.position = new Vector3(metres, 0f, 0f);
            T character = go.AddComponent<T>();
            character.m_name = name;
            return character;
        }

        // A frame of 0.1 s; each text that has just come up on a canvas is printed.
        private void Frame()
        {
            Engine.RunFrame(0.1f);
            // A text counts only if visible (alpha above 0), non-empty, on an active object and
            // under a Canvas; texts compare by content, so the same words on two objects print
            // once.
            HashSet<string> now = new HashSet<string>(UnityEngine.Object.FindObjectsOfType<TMP_Text>()
                .Where(t => t.color.a > 0f && !string.IsNullOrEmpty(t.text) && t.GetComponentInParent<Canvas>() != null)
                .Select(t => t.text));
            // A text that stays up is printed once; it prints again only after it has been gone
            // for a frame.
            foreach (string text in now.Except(_onScreen))
            {
                Console.WriteLine("[screen] " + text);
            }
            _onScreen = now;
        }

        /// <summary>
        /// Invariant culture, so "4.9" reads the same on any locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Game game = new Game(args.Length > 0 ? args[0] : "example/config", args.Length > 1 ? args[1] : "Ragnar");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Each input line is echoed ahead of the output it causes.
                Console.WriteLine("> " + line);
                game.Do(line);
            }
            game.Stop();
        }
    }
}
