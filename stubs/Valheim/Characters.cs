// Stand-in for the game's characters, their status effects and the creatures' minds: as much as lets the
// plug-in's jobs run and show their result.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    private ZNetView m_nview;
    private GameObject m_visual;
    private LODGroup m_lodGroup;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : null;
        m_lodGroup = GetComponent<LODGroup>();
        m_seman = new SEMan();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;
    internal static void ResetAll() => s_characters.Clear();
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public virtual bool InGhostMode() => false;
    public SEMan GetSEMan() => m_seman;

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // Valheim routes damage through the network view and its damage types; here a single
        // number comes straight off m_health.
        m_health -= hit.m_damage;
        GetComponent<BaseAI>()?.OnDamaged(hit);
    }
}

public class Humanoid : Character
{
    public float m_attackRange = 2.5f;
    protected Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_utilityItem;

    public Inventory GetInventory() => m_inventory;

    // Hits the nearest other character within reach.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Unlike Valheim's weapon-driven attack, this ignores target and secondaryAttack and at
        // once deals a fixed 10 to the nearest living character within m_attackRange.
        if (IsDead()) return false;
        Character nearest = null;
        float reach = m_attackRange;
        foreach (Character other in GetAllCharacters())
        {
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (other != this && !other.IsDead() && distance <= reach) { nearest = other; reach = distance; }
        }
        if (nearest) nearest.Damage(new HitData { m_damage = 10f, m_attacker = this });
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            UnequipItem(m_utilityItem);
            m_utilityItem = item;
            GetComponent<VisEquipment>().SetUtilityItem(item.m_dropPrefab);
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        if (item != m_utilityItem) return;
        m_utilityItem = null;
        GetComponent<VisEquipment>().SetUtilityItem(null);
    }

    public void DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        UnequipItem(item);
        inventory.RemoveItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.rotation * Vector3.forward, Quaternion.identity);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Stranger";

    protected override void Awake() => base.Awake();
    protected override void Update() => base.Update();
    /// <summary>
    /// Valheim also refuses input while chat, the console or other windows are open; here only the
    /// menu counts.
    /// </summary>
    private bool TakeInput() => !Menu.IsVisible();

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.Show(type, msg);
    public string GetPlayerName() => m_playerName;
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    // A copy of the effect is added; one already there has its time reset when asked.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect had = m_statusEffects.FirstOrDefault(e => e.NameHash() == statusEffect.NameHash());
        if (had)
        {
            if (resetTime) had.m_time = 0f;
            return had;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // An effect with a time to live ends by itself.
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.m_time += dt;
        m_statusEffects.RemoveAll(e => e.m_ttl > 0f && e.m_time >= e.m_ttl);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_viewAngle = 90f, m_hearRange = 15f;
    protected Character m_character;
    private float m_timeSinceHurt = 99f;

    protected virtual void Awake() => m_character = GetComponent<Character>();
    protected virtual void Update() => m_timeSinceHurt += Time.deltaTime;

    internal virtual void OnDamaged(HitData hit) => m_timeSinceHurt = 0f;

    /// <summary>
    /// Only distance counts here: the view angle, line of sight and the alert flags that Valheim
    /// weighs are ignored.
    /// </summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool passiveAggresive, Character target)
        => Vector3.Distance(eyePoint, target.transform.position) <= viewRange;

    /// <summary>
    /// Plain distance, without the target's noise that Valheim takes into account.
    /// </summary>
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
        => Vector3.Distance(me.position, target.transform.position) <= hearRange;

    // The nearest living player it can see or hear.
    protected Character FindEnemy()
    {
        Character enemy = null;
        float nearest = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character is not Player || character.IsDead()) continue;
            float distance = Vector3.Distance(transform.position, character.transform.position);
            if (distance < nearest && (CanSeeTarget(transform, transform.position, m_viewRange, m_viewAngle, false, false, character)
                || CanHearTarget(transform, m_hearRange, character)))
            {
                enemy = character;
                nearest = distance;
            }
        }
        return enemy;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    private Character m_targetCreature;
    private Character m_attacker;

    public Character GetTargetCreature() => m_targetCreature;

    protected override void Update()
    {
        base.Update();
        if (!m_character || m_character.IsDead()) return;
        if (m_sleeping) UpdateSleep(Time.deltaTime);
        else UpdateTarget(m_character as Humanoid, Time.deltaTime, out _, out _);
    }

    internal override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        m_sleeping = false;
        m_attacker = hit.GetAttacker();
    }

    // Wakes for a living player close by, unless that player is a ghost.
    private void UpdateSleep(float dt)
    {
        foreach (Character character in Character.GetAllCharacters())
            if (character is Player player && !player.IsDead() && !player.InGhostMode()
                && Vector3.Distance(transform.position, player.transform.position) <= m_wakeupRange)
            {
                m_sleeping = false;
                return;
            }
    }

    // Turns on its attacker when hurt, and looks for an enemy when it has none.
    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_attacker) m_targetCreature = m_attacker;
        m_attacker = null;
        if (!m_targetCreature || m_targetCreature.IsDead()) m_targetCreature = FindEnemy();
        canSeeTarget = m_targetCreature && CanSeeTarget(transform, transform.position, m_viewRange, m_viewAngle, true, false, m_targetCreature);
        canHearTarget = m_targetCreature && CanHearTarget(transform, m_hearRange, m_targetCreature);
        return m_targetCreature;
    }
}
