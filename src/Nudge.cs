/*
 * Watches focus every frame. On losing focus it resets the counters and takes a snapshot of the
 * enemies already nearby. While unfocused it tracks the active event every frame and scans for
 * enemies every half second, and Harmony hooks feed damage, death and chat into OnHurt, OnDied and
 * OnChat. Every event goes through Raise, which throttles each Kind by Cooldown and then flashes
 * the taskbar and plays a sound. On regaining focus, Back logs a tally and can schedule Welcome
 * 0.6 s later, which shows a one-line summary through OdinLine and clears the counters.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace OdinsNudge
{
    // Watches the world while Valheim is in the background and knocks (taskbar flash, sound)
    // when something happens; on return, Odin sums it up in one line.
    internal sealed class Nudge : MonoBehaviour
    {
        /// <summary>
        /// The order matters: Summary treats the lowest value as the most serious. The values also
        /// index _lastKnock, so the five members match its length.
        /// </summary>
        internal enum Kind { Death, Raid, Damage, Enemy, Name }

        /// <summary>
        /// Real time of the last knock for each Kind. MinValue means "never", so the cooldown check
        /// passes at once.
        /// </summary>
        private readonly float[] _lastKnock = new float[5];
        /// <summary>
        /// Instance IDs of threats seen in the last scan. _threatsNow is a reusable buffer whose
        /// contents are copied back in after each scan.
        /// </summary>
        private readonly HashSet<int> _threats = new HashSet<int>();
        private readonly HashSet<int> _threatsNow = new HashSet<int>();
        private OdinLine _line;
        private AudioSource _audio;
        private bool _focused = true;
        /// <summary>
        /// Unscaled time before which no new enemy scan runs.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// A negative value means no welcome is pending.
        /// </summary>
        private float _welcomeAt = -1f;

        /// <summary>
        /// Name of the active event last seen, or null. WatchRaid compares against it to spot a new
        /// one.
        /// </summary>
        private string _raid;
        /// <summary>
        /// Kept across summaries so SignOff can avoid repeating its last line.
        /// </summary>
        private string _lastSignOff;
        private int _hits;
        private float _damage;
        private int _deaths;
        private int _enemies;
        private int _raids;
        private string _raidText;
        private int _names;
        private string _namedBy;
        /// <summary>
        /// Set by every knock, including the repeating raid and enemy knocks, which add nothing to
        /// the counters.
        /// </summary>
        private bool _knocked;

        /// <summary>
        /// Gives the static Harmony patches a way in. The patches check it for null and do nothing
        /// when it is.
        /// </summary>
        internal static Nudge Instance { get; private set; }

        private const float ScanInterval = 0.5f;
        private const float WelcomeDelay = 0.6f;

        private void Awake()
        {
            Instance = this;
            _line = gameObject.AddComponent<OdinLine>();
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f;
            // A 2D, pause-ignoring source, so the knock is heard at full level even while the
            // AudioListener is paused.
            _audio.ignoreListenerPause = true;
            _audio.bypassReverbZones = true;
            for (int i = 0; i < _lastKnock.Length; i++)
            {
                _lastKnock[i] = float.MinValue;
            }
        }

        private void OnDestroy()
        {
            // Only clears Instance if it still points at this component, so a newer Nudge's
            // registration survives.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            bool focused = Application.isFocused;
            // Only focus changes call Back or Away, not every frame spent in one state.
            if (focused != _focused)
            {
                _focused = focused;
                if (focused)
                {
                    Back();
                }
                else
                {
                    Away();
                }
            }

            // Uses unscaled time, so the welcome delay holds whatever the game's time scale is.
            if (_welcomeAt >= 0f && Time.unscaledTime >= _welcomeAt)
            {
                _welcomeAt = -1f;
                Welcome();
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // On the start menu and behind loading screens, Player.m_localPlayer is null.
                _raid = null;
                // Once a player exists again, any running event looks new to WatchRaid. It is
                // counted only if the window is unfocused at that moment.
                return;
            }

            // Runs while focused too, so _raid stays current and an event already running when you
            // leave isn't counted as new.
            WatchRaid(focused);

            if (focused || !Plugin.Enabled.Value || Time.unscaledTime < _nextScan)
            {
                return;
            }
            // Scans happen at most every 0.5 s of real time, whatever the frame rate.
            _nextScan = Time.unscaledTime + ScanInterval;

            if (Plugin.NudgeOnEnemy.Value && !player.IsDead())
            {
                WatchEnemies(player);
            }

            // A raid that's still on around you knocks again, throttled by the cooldown.
            if (Plugin.NudgeOnRaid.Value && _raid != null && !player.IsDead())
            {
                // quietly only suppresses the cooldown log line. Because Away stamped the Raid
                // slot, the first repeat comes one Cooldown after you left.
                Raise(Kind.Raid, "raid " + _raid + " still on around you", quietly: true);
            }
        }

        private void Away()
        {
            Clear();
            _threats.Clear();
            for (int i = 0; i < _lastKnock.Length; i++)
            {
                _lastKnock[i] = float.MinValue;
            }

            // What's already around stays quiet; only what shows up after you look away knocks.
            Player player = Player.m_localPlayer;
            if (player != null && Plugin.NudgeOnEnemy.Value)
            {
                // Passing before = null fills _threats as a baseline without picking out any
                // arrival.
                Threats(player, _threats, null, out _);
            }
            if (_threats.Count > 0)
            {
                // Stamping the Enemy slot makes both "still" knocks and any new arrival wait a
                // full Cooldown. A new arrival in that window is still counted in _enemies.
                _lastKnock[(int)Kind.Enemy] = Time.unscaledTime;
            }

            // And a raid already on around you when you looked away is just as much "still
            // here" as one that started.
            if (_raid != null)
            {
                _lastKnock[(int)Kind.Raid] = Time.unscaledTime;
            }

            Note($"Valheim is in the background. Odin is watching ({_threats.Count} awake enemies about already).");
        }

        private void Back()
        {
            // Ends any flashing started by Raise.
            Taskbar.Stop();
            // _knocked can be true with a zero Total only via the repeating raid or enemy knock, so
            // the summary line still runs in that case.
            if (!_knocked && Total() == 0)
            {
                Note("Back in Valheim. Nothing happened.");
                return;
            }
            Note($"Back in Valheim: {_hits} hits ({_damage:0} damage), {_deaths} deaths, " +
                $"{_enemies} enemies, {_raids} raids, {_names} mentions.");
            // A welcome is shown only if something was counted; otherwise the counters are cleared
            // now. When a welcome is scheduled, the counters stay until Welcome reads and clears
            // them.
            if (Plugin.WelcomeBack.Value && Total() > 0)
            {
                _welcomeAt = Time.unscaledTime + WelcomeDelay;
            }
            else
            {
                Clear();
            }
        }

        /// <summary>
        /// _damage is left out; it only shows up alongside _hits.
        /// </summary>
        private int Total() { return _hits + _deaths + _enemies + _raids + _names; }

        private void Clear()
        {
            _hits = _deaths = _enemies = _raids = _names = 0;
            _damage = 0f;
            _raidText = _namedBy = null;
            _knocked = false;
        }

        private string Summary()
        {
            List<string> parts = new List<string>();
            // With any still false, the first Add always sets top, whatever its Kind.
            Kind top = Kind.Name;
            bool any = false;

            void Add(Kind kind, string part)
            {
                parts.Add(part);
                // A lower enum value wins: deaths and hits together give top = Death.
                if (!any || kind < top)
                {
                    top = kind;
                }
                any = true;
            }

            // Parts always come in this order: deaths, raids, hits, enemies, names.
            if (_deaths > 0)
            {
                Add(Kind.Death, _deaths == 1 ? "you died" : $"you died {_deaths} times");
            }
            if (_raids > 0)
            {
                // Trailing '.' or '!' is trimmed so the quote closes cleanly before the ')'.
                Add(Kind.Raid, !string.IsNullOrEmpty(_raidText)
                    ? "a raid started (\"" + _raidText.TrimEnd('.', '!') + "\")" : "a raid started");
            }
            if (_hits > 0)
            {
                Add(Kind.Damage, _hits == 1
                    ? $"you were hit once ({_damage:0} damage)"
                    : $"you were hit {_hits} times ({_damage:0} damage)");
            }
            if (_enemies > 0)
            {
                Add(Kind.Enemy, _enemies == 1 ? "something came looking for you" : $"{_enemies} things came looking for you");
            }
            if (_names > 0)
            {
                Add(Kind.Name, _names == 1
                    ? (_namedBy ?? "someone") + " said your name in chat"
                    : $"chat said your name {_names} times");
            }
            if (!any)
            {
                return null;
            }

            // Three parts join as "you died, a raid started and you were hit 3 times (40 damage)".
            string joined = parts.Count == 1
                ? parts[0]
                : string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray())
                    + " and " + parts[parts.Count - 1];
            // Every part is non-empty, so joined[0] exists.
            return char.ToUpperInvariant(joined[0]) + joined.Substring(1) + " while you were away."
                + " " + SignOff(top);
        }

        // Odin's closing words for the most serious thing that happened, never the same twice in a row.
        private string SignOff(Kind kind)
        {
            // Each Kind has an entry in SignOffs, so this lookup finds a list.
            string[] choices = SignOffs[kind];
            string line = choices[UnityEngine.Random.Range(0, choices.Length)];
            // A repeat moves on to the next entry, wrapping around. With three choices, a repeat
            // of index 2 gives index 0.
            if (line == _lastSignOff && choices.Length > 1)
            {
                line = choices[(Array.IndexOf(choices, line) + 1) % choices.Length];
            }
            _lastSignOff = line;
            return line;
        }

        private static readonly Dictionary<Kind, string[]> SignOffs = new Dictionary<Kind, string[]>
        {
            [Kind.Death] = new[]
            {
                "Odin did knock.",
                "Odin knocked. You were busy. Being dead, mostly.",
                "Odin would rather you heard it from him."
            },
            [Kind.Raid] = new[]
            {
                "Odin knocked. The army didn't wait.",
                "Odin did knock. Loudly."
            },
            [Kind.Damage] = new[]
            {
                "Odin counted.",
                "Odin knocked. Something else was knocking harder.",
                "Odin kept score. You lost."
            },
            [Kind.Enemy] = new[]
            {
                "Odin knocked first.",
                "Odin thought you'd want to know.",
                "They didn't knock. Odin did."
            },
            [Kind.Name] = new[]
            {
                "Odin isn't your secretary, but there it is.",
                "Odin passed the message on."
            },
        };

        internal void OnHurt(float damage, Character attacker)
        {
            // Hits below MinDamage are neither counted nor knocked.
            if (_focused || !Plugin.Enabled.Value || !Plugin.NudgeOnDamage.Value || damage < Plugin.MinDamage.Value)
            {
                return;
            }
            _hits++;
            _damage += damage;
            // A null attacker is reported as "the world".
            Raise(Kind.Damage, $"hit for {damage:0.#} by {(attacker != null ? attacker.m_name : "the world")}");
        }

        internal void OnDied()
        {
            if (_focused || !Plugin.Enabled.Value || !Plugin.NudgeOnDeath.Value)
            {
                return;
            }
            _deaths++;
            Raise(Kind.Death, "you died");
        }

        internal void OnChat(Talker.Type type, UserInfo sender, string text)
        {
            if (_focused || !Plugin.Enabled.Value || !Plugin.NudgeOnName.Value || string.IsNullOrEmpty(text))
            {
                return;
            }
            // The first configured name that matches is used; the rest aren't checked.
            string name = NameIn(text);
            if (name == null)
            {
                return;
            }
            _names++;
            // Only the latest sender is kept. Summary names them only when _names is 1.
            _namedBy = Who(sender);
            Raise(Kind.Name, $"{(_namedBy ?? "someone")} said \"{name}\" ({type})");
        }

        // The active random event around you; a new one while you're away knocks.
        private void WatchRaid(bool focused)
        {
            RandomEvent active = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            string name = active?.m_name;
            // Also returns when both are null. Switching from one event straight to another counts
            // as a new raid; an event ending only resets _raid.
            if (name == _raid)
            {
                return;
            }
            _raid = name;
            if (name == null || focused || !Plugin.Enabled.Value || !Plugin.NudgeOnRaid.Value)
            {
                return;
            }
            _raids++;
            // Only the latest raid's start message is kept for the summary.
            _raidText = Localize(active.m_startMessage);
            Raise(Kind.Raid, "raid " + name + " started around you");
        }

        // Awake enemies within reach. A fresh arrival knocks and is counted; one that's still
        // around knocks again quietly.
        private void WatchEnemies(Player player)
        {
            _threatsNow.Clear();
            Character fresh = Threats(player, _threatsNow, _threats, out Character nearest);
            // _threats is rebuilt from this scan, so an enemy that leaves and comes back counts as
            // fresh again.
            _threats.Clear();
            _threats.UnionWith(_threatsNow);

            if (nearest == null)
            {
                return;
            }
            if (fresh != null)
            {
                _enemies++;
            }
            // A new arrival is reported first. Otherwise the nearest threat knocks quietly with ",
            // still", for example "Greyling 12 m away, still".
            Character shown = fresh ?? nearest;
            string distance = $"{Vector3.Distance(shown.transform.position, player.transform.position):0} m away";
            Raise(Kind.Enemy, $"{shown.m_name} {distance}{(fresh != null ? "" : ", still")}", quietly: fresh == null);
        }

        // Awake enemies within EnemyRadius of the player. Adds each one's id to `into` and
        // hands back the nearest; returns the first one that isn't in `before`, or null.
        private static Character Threats(Player player, HashSet<int> into, HashSet<int> before,
            out Character nearest)
        {
            Character fresh = null;
            nearest = null;
            float nearestReach = float.MaxValue;
            float radius = Plugin.EnemyRadius.Value;
            Vector3 point = player.transform.position;

            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == player || other.IsPlayer() || other.IsDead() || other.IsTamed())
                {
                    continue;
                }
                // Distance is measured to the creature's edge. A centre 22 m away with radius 3
                // gives 19, which is inside the default 20.
                float reach = Vector3.Distance(other.transform.position, point) - other.GetRadius();
                if (reach > radius || !IsThreat(player, other))
                {
                    continue;
                }
                if (reach < nearestReach)
                {
                    nearestReach = reach;
                    nearest = other;
                }
                // Instance IDs stay stable while the object lives, which is what lets scans be
                // compared.
                int id = other.GetInstanceID();
                into.Add(id);
                // Only the first new arrival is returned, so several arriving in one scan add just
                // one to _enemies.
                if (before != null && fresh == null && !before.Contains(id))
                {
                    fresh = other;
                }
            }
            return fresh;
        }

        private static bool IsThreat(Player player, Character other)
        {
            if (!BaseAI.IsEnemy(player, other))
            {
                return false;
            }
            BaseAI ai = other.GetBaseAI();
            if (ai == null)
            {
                return false;
            }
            switch (other.GetFaction())
            {
                case Character.Faction.AnimalsVeg:
                    // Animals only count while they're attacking.
                    return ai is MonsterAI && ai.HaveTarget();
                case Character.Faction.TrainingDummy:
                    return false;
                default:
                    // Everything else counts once it's alerted, has a target or is hunting.
                    return ai.IsAlerted() || ai.HaveTarget() || ai.HuntPlayer();
            }
        }

        // ---------- outputs ----------

        private void Raise(Kind kind, string what, bool quietly = false)
        {
            float now = Time.unscaledTime;
            int slot = (int)kind;
            // quiet is the cooldown time left. With Cooldown 20 and a knock 12 s ago, quiet is 8:
            // there is no knock, and the log says the next one is in 8 s.
            float quiet = Plugin.Cooldown.Value - (now - _lastKnock[slot]);
            if (quiet > 0f)
            {
                if (!quietly)
                {
                    Note($"{kind}: {what}. Knocked for that {now - _lastKnock[slot]:0} s ago; next knock in {quiet:0} s if it keeps up.");
                }
                return;
            }
            // The slot is stamped before any output, so the throttle applies even if there is no
            // flash and no sound.
            _lastKnock[slot] = now;

            // Thanks to &&, Taskbar.Flash is not called when the setting is off.
            bool flashed = Plugin.FlashTaskbar.Value && Taskbar.Flash();
            AudioClip clip = Sounds.Current();
            if (clip != null && Plugin.Volume.Value > 0f)
            {
                _audio.PlayOneShot(clip, Plugin.Volume.Value);
            }

            _knocked = true;
            Note($"Nudge! {kind}: {what}. Flash {(flashed ? "on" : "off")}, sound {(clip != null ? clip.name : "none")}.");
        }

        private void Welcome()
        {
            // Summary runs first because Clear wipes the counters it reads.
            string line = Summary();
            Clear();
            if (line != null)
            {
                _line.Show(line);
            }
        }

        // ---------- names ----------

        // Is any of your names in this line, as a whole word? Letters, digits and underscores
        // next to it mean it's part of a longer word; punctuation counts as a boundary.
        private static string NameIn(string text)
        {
            foreach (string name in Names())
            {
                // Names shorter than two characters are skipped; a single letter would match any
                // standalone letter.
                if (name.Length < 2)
                {
                    continue;
                }
                // Regex.Escape makes names match literally. "Ragn" matches "Ragn!" and "hi ragn"
                // but not "Ragnar" or "Ragn_2".
                string pattern = @"(?<![\p{L}\p{N}_])" + Regex.Escape(name) + @"(?![\p{L}\p{N}_])";
                if (Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    return name;
                }
            }
            return null;
        }

        private static IEnumerable<string> Names()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                yield return player.GetPlayerName().Trim();
            }
            // A null setting becomes one empty entry, which is then skipped.
            foreach (string name in (Plugin.ExtraNames.Value ?? "").Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }

        private static string Who(UserInfo sender)
        {
            if (sender == null)
            {
                return null;
            }
            // If GetDisplayName throws, the sender's Name is used instead.
            try
            {
                string display = sender.GetDisplayName();
                return !string.IsNullOrEmpty(display) ? display : sender.Name;
            }
            catch (Exception)
            {
                return sender.Name;
            }
        }

        // Raid lines are "$event_forest_start"-style tokens in the data, not text.
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            // Without Localization loaded, the raw token is returned minus its leading '$'.
            return Localization.instance != null ? Localization.instance.Localize(token) : token.TrimStart('$');
        }

        private static void Note(string message)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo(message);
            }
        }
    }

    // ---------------------------------------------------------------------------------------
    // The game's hooks. None of them changes what the game decides.
    // ---------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class PlayerDamagedPatch
    {
        private static void Postfix(Player __instance, HitData hit)
        {
            // Only the local player's hits count, and only once a Nudge exists.
            if (__instance == null || __instance != Player.m_localPlayer || hit == null || Nudge.Instance == null)
            {
                return;
            }
            // Hands on the hit's total damage and its attacker.
            Nudge.Instance.OnHurt(hit.GetTotalDamage(), hit.GetAttacker());
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Nudge.Instance == null)
            {
                return;
            }
            Nudge.Instance.OnDied();
        }
    }

    [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
    internal static class ChatMessagePatch
    {
        // Your own lines never nudge.
        private static void Prefix(long senderID, Talker.Type type, UserInfo sender, string text)
        {
            if (Nudge.Instance == null || ZNet.instance == null)
            {
                return;
            }
            // Lines whose sender ID matches the local character's UserID are dropped before
            // OnChat.
            if (senderID == ZNet.instance.LocalPlayerCharacterID.UserID)
            {
                return;
            }
            Nudge.Instance.OnChat(type, sender, text);
        }
    }
}
