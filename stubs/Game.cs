// Stand-in for the game's assembly: not the game, only the types and members Odin's Nudge calls and its
// example needs to drive them. Character.Damage deals a hit the way the game's damage call would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name;
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_radius = 0.5f;
    public bool m_tamed;

    private void Awake() => s_characters.Add(this);
    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public float GetRadius() => m_radius;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;

    // The hit lands: health drops, OnDamaged runs, and OnDeath when the health runs out.
    public void Damage(HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        OnDamaged(hit);
        if (IsDead())
        {
            OnDeath();
        }
    }

    protected virtual void OnDamaged(HitData hit) { }
    protected virtual void OnDeath() { }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public string m_playerName = "";

    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
        Console.WriteLine($"[game] {m_playerName} takes {hit.GetTotalDamage():0.#} damage, health {Math.Max(m_health, 0f):0}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Console.WriteLine($"[game] {m_playerName} died.");
    }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public bool m_huntPlayer;
    public Character m_target;

    // Different factions are enemies; a tamed creature is no one's.
    public static bool IsEnemy(Character a, Character b)
    {
        return a.GetFaction() != b.GetFaction() && !a.IsTamed() && !b.IsTamed();
    }

    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_target != null;
    public bool HuntPlayer() => m_huntPlayer;
}

public class MonsterAI : BaseAI { }

public class RandomEvent
{
    public string m_name;
    public string m_startMessage;
}

public class RandEventSystem
{
    public static RandEventSystem instance;

    public RandomEvent m_activeEvent;

    public RandomEvent GetActiveEvent() => m_activeEvent;
}

public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    // Replaces each $word it knows; the rest stays as it is.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class Talker
{
    public enum Type { Normal }
}

public class UserInfo
{
    public string Name;

    public string GetDisplayName() => Name;
}

public struct ZDOID
{
    public long UserID;
}

public class ZNet
{
    public static ZNet instance;

    public ZDOID LocalPlayerCharacterID;
}

public class Chat
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(long senderID, Talker.Type type, UserInfo sender, string text)
    {
        Console.WriteLine($"[chat] {sender.GetDisplayName()}: {text}");
    }
}

public class Hud
{
    public static Hud instance;
    public static bool m_userHidden;

    public static bool IsUserHidden() => m_userHidden;

    // This stand-in has no HUD of its own to hide; only the player's toggle hides it.
    public bool IsVisible() => true;
}

public class MessageHud
{
    public static MessageHud instance;

    public TMP_Text m_messageCenterText;
}

public static class GuiScaler
{
    public static float m_largeGuiScale = 1f;
}
