// Stand-in for the game's world (global namespace, as the game names it): items, creatures and
// their AI, taming, the player and the GUI checks. Creatures move along the direction their AI
// sets; nothing is drawn, effects show nothing, messages to the player are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;
    public List<GameObject> m_items = new();

    private void Awake()
    {
        instance = this;
        // Only these nine items exist here; the game's ObjectDB holds every item prefab.
        foreach (var name in new[] { "Raspberry", "Blueberries", "Carrot", "Turnip", "Mushroom", "Cloudberry", "Onion", "KnifeButcher", "Stone" })
        {
            var prefab = new GameObject(name, false);
            prefab.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
            m_items.Add(prefab);
        }
    }

    public GameObject? GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public GameObject? m_dropPrefab;
        public int m_stack = 1;

        internal ItemData Clone() => (ItemData)MemberwiseClone();
    }

    // A dropped copy gets its own item data, not the prefab's.
    private void Awake() => m_itemData = m_itemData.Clone();

    public void RemoveOne()
    {
        if (--m_itemData.m_stack <= 0) Destroy(gameObject);
    }
}

public sealed class EffectList
{
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform? parent = null) => Array.Empty<GameObject>();
}

public sealed class Sadle : MonoBehaviour
{
}

public sealed class HitData
{
    /// <summary>
    /// Damage is one plain number here; the game's HitData carries damage by type, applied with the
    /// target's resistances.
    /// </summary>
    public float m_damage = 10f;
    public Character? m_attacker;

    public Character? GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public float m_speed = 2f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_health = 100f;
    private Vector3 m_moveDir;
    private bool m_run;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    private void Update()
    {
        if (m_moveDir.sqrMagnitude > 0f)
            transform.position += m_moveDir * ((m_run ? m_runSpeed : m_speed) * Time.deltaTime);
    }

    private ZDO? Zdo => GetComponent<ZNetView>() is { } view && view.IsValid() ? view.GetZDO() : null;
    public int GetLevel() => Zdo?.GetInt(ZDOVars.s_level, 1) ?? 1;
    public void SetLevel(int level) => Zdo?.Set(ZDOVars.s_level, level);
    public bool IsTamed() => Zdo?.GetBool(ZDOVars.s_tamed) ?? false;
    public void SetTamed(bool tamed) => RPC_SetTamed(ZNet.GetUID(), tamed);
    public void SetRun(bool run) => m_run = run;
    internal void SetMoveDir(Vector3 direction) => m_moveDir = direction;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTamed(long sender, bool tamed) => Zdo?.Set(ZDOVars.s_tamed, tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        GetComponent<BaseAI>()?.Alert();
        // Death here only destroys the object; the game's death also plays effects and drops loot.
        if (IsDead()) ZNetScene.instance?.Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
#pragma warning disable CS0169 // set by the plug-in through reflection
    private Tameable? m_tamable;
#pragma warning restore CS0169
    private float m_alertedUntil = -1f;

    public void MoveTowards(Vector3 direction, bool run)
    {
        var character = GetComponent<Character>();
        character.SetMoveDir(direction.normalized);
        character.SetRun(run);
    }

    public void StopMoving() => GetComponent<Character>().SetMoveDir(Vector3.zero);

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var way = point - transform.position;
        way.y = 0f;
        if (way.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(way, run);
        return false;
    }

    // A hit creature stays alerted for ten seconds.
    internal void Alert() => m_alertedUntil = Time.time + 10f;
    public bool IsAlerted() => Time.time < m_alertedUntil;
}

public sealed class AnimalAI : BaseAI
{
}

public sealed class MonsterAI : BaseAI
{
}

public sealed class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingBoostMultiplier = 2f;
    public EffectList m_tamedEffect = new();
    public EffectList m_sootheEffect = new();
    public EffectList m_petEffect = new();
    public bool m_startsTamed;
    public bool m_commandable;
    public float m_unsummonDistance;
    public Sadle? m_saddle;
    public ItemDrop? m_saddleItem;
    public bool m_dropSaddleOnDeath;

    private ZDO? Zdo => GetComponent<ZNetView>() is { } view && view.IsValid() ? view.GetZDO() : null;

    public bool IsTamed() => GetComponent<Character>()?.IsTamed() ?? false;

    public bool IsHungry()
    {
        var fed = new DateTime(Zdo?.GetLong(ZDOVars.s_tameLastFeeding, 0L) ?? 0L);
        return (ZNet.instance!.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        var name = Zdo?.GetString(ZDOVars.s_tamedName, "") is { Length: > 0 } tamedName ? tamedName : Utils.GetPrefabName(gameObject);
        var hunger = IsHungry() ? "Hungry" : "Fed";
        if (IsTamed()) return $"{name} ( {hunger} )";
        var left = Zdo?.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) ?? m_tamingTime;
        return $"{name} ( Tameness {Mathf.FloorToInt(100f * (1f - Mathf.Clamp01(left / m_tamingTime)))}%, {hunger} )";
    }

    /// <summary>
    /// The game's own command: a tamed creature is petted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        m_petEffect.Create(transform.position, transform.rotation);
        (user as Player)?.Message(MessageHud.MessageType.Center, Utils.GetPrefabName(gameObject) + " loves you");
        return true;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData? m_rightItem;

    /// <summary>
    /// Gives the right-hand item whatever it is, or null; the game's returns it only if it is a
    /// weapon, and otherwise a left-hand weapon or the unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;
}

public sealed class Player : Humanoid
{
    public static Player? m_localPlayer;
    private static readonly List<Player> s_players = new();
    public long m_playerID = System.Random.Shared.NextInt64(1L, long.MaxValue);
    public string m_playerName = "Player";
    public GameObject? m_hovering;
    public Vector3 m_lookDir = new(0f, 0f, 1f);

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static Player? GetPlayer(long playerId) => s_players.FirstOrDefault(player => player.m_playerID == playerId);
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject? GetHoverObject() => m_hovering;
    public Vector3 GetLookDir() => m_lookDir;
    public void Message(MessageHud.MessageType type, string text) => System.Console.WriteLine("[Message] " + text);

    // E interacts with the object looked at; alt while LeftShift is held.
    private void Update()
    {
        if (this == m_localPlayer && Input.GetKeyDown(KeyCode.E) && m_hovering != null)
            m_hovering.GetComponent<Interactable>()?.Interact(this, false, Input.GetKey(KeyCode.LeftShift));
    }
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>
/// The text prompt; the host answers it with Answer.
/// </summary>
public sealed class TextInput : MonoBehaviour
{
    public static TextInput? instance;
    private TextReceiver? m_receiver;
    private int m_limit;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_receiver != null;

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_limit = charLimit;
        System.Console.WriteLine($"[Prompt] {topic}: {receiver.GetText()}");
    }

    public void Answer(string text)
    {
        var receiver = m_receiver;
        m_receiver = null;
        receiver?.SetText(text.Length > m_limit ? text[..m_limit] : text);
    }
}

// No menu, console, inventory, store or chat is opened in the stand-in.
public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    public static bool IsVisible() => false;
}

public sealed class Chat
{
    public static Chat? instance;

    public bool HasFocus() => false;
}
