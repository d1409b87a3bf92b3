/*
 * Stand-in for the game's combat (not the game): hit data and damage types, the status-effect manager whose
 * modifier methods the plug-in hooks, and the attack that runs from Start through Update to its trigger, where a
 * melee swing hits the characters in reach, an area attack those around it, and a projectile attack fires its
 * projectiles through Setup. Also the animation event relay, the synced animator, the equipment visuals, effect
 * lists and sound effect holders the plug-in reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; m_nonPlayer += other.m_nonPlayer * multiplier;
        }
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + GetTotalBlockableDamage();
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ignorePVP;
    public short m_toolTier, m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillLevel, m_skillRaiseAmount = 1f, m_healthReturn, m_eitrAdd;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    Character m_attacker;
    public HitData Clone() => (HitData)MemberwiseClone();
    public Character GetAttacker() => m_attacker ? m_attacker : null;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>A character's status effects; the modifier methods are where the game's effects change a value.</summary>
public class SEMan
{
    protected Character m_character;
    protected ZNetView m_nview;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = m_statusEffects.FirstOrDefault(se => se.NameHash() == statusEffect.NameHash());
        if (have) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect copy = statusEffect.CreateCopy(); copy.name = statusEffect.name;
        m_statusEffects.Add(copy); return copy;
    }
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList()) { se.UpdateStatusEffect(dt); if (se.IsDone()) m_statusEffects.Remove(se); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyStaminaRegen(ref float staminaMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyEitrRegen(ref float eitrMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyFallDamage(float baseDamage, ref float damage) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

/// <summary>
/// One use of a weapon. Start checks stamina and eitr and triggers the animation; the first Update in the attack
/// pays them, then Update advances the swing at the animation's speed; at the hit moment OnAttackTrigger lands it;
/// the attack is done a little after.
/// </summary>
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "", m_drawAnimationState = "";
    public int m_attackChainLevels, m_attackRandomAnimations, m_projectileBursts = 1, m_projectiles = 1;
    public float m_attackStamina = 10f, m_attackEitr, m_attackRange = 1.5f, m_attackOffset, m_attackRayWidth, m_attackHeight = 1f;
    public float m_damageMultiplier = 1f, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing, m_staggerMultiplier = 1f, m_forceMultiplier = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileAccuracy = 10f, m_projectileAccuracyMin, m_burstInterval;
    public bool m_perBurstResourceUsage, m_bowDraw;
    public float m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain;
    /// <summary>Stand-in only: the animation moment of the hit and the swing's length, in seconds.</summary>
    public float m_hitTime = .35f, m_duration = .8f;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();

    Humanoid m_character; ItemDrop.ItemData m_weapon; Rigidbody m_body; ZSyncAnimation m_zanim; CharacterAnimEvent m_animEvent; VisEquipment m_visEquipment;
    bool m_wasInAttack, m_abort, m_animated; float m_time, m_attackDrawPercentage; int m_burstsFired;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    float GetAttackStamina() => m_attackStamina;
    float GetAttackEitr() => m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_body = body; m_zanim = zanim; m_animEvent = animEvent; m_visEquipment = visEquipment; m_weapon = weapon; m_attackDrawPercentage = attackDrawPercentage;
        float stamina = GetAttackStamina(), eitr = GetAttackEitr();
        if (stamina > 0f && !character.HaveStamina(stamina)) return false;
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;
        // The hit moment comes from the swing the trigger starts; a trigger that never reached the animator
        // leaves the hit to whoever calls OnAttackTrigger.
        int sent = m_zanim ? m_zanim.m_triggers.Count : 0;
        if (m_zanim) m_zanim.SetTrigger(m_attackAnimation);
        m_animated = !m_zanim || m_zanim.m_triggers.Count > sent;
        m_time = 0f; m_wasInAttack = false; m_abort = false; m_burstsFired = 0;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_abort || m_character == null) return;
        if (m_animEvent) m_animEvent.Speed(1f);
        float speed = m_animEvent ? m_animEvent.m_speed : 1f;
        float before = m_time; m_time += dt * speed;
        if (m_character.InAttack() && !m_wasInAttack)
        {
            // The first frame in the attack pays for it, except projectile attacks that pay per burst.
            m_wasInAttack = true;
            if (!(m_attackType == AttackType.Projectile && m_perBurstResourceUsage)) { m_character.UseStamina(GetAttackStamina()); m_character.UseEitr(GetAttackEitr()); }
        }
        if (m_animated && before < m_hitTime && m_time >= m_hitTime) OnAttackTrigger();
        while (m_attackType == AttackType.Projectile && m_burstsFired > 0 && m_burstsFired < m_projectileBursts && m_time >= m_hitTime + m_burstsFired * m_burstInterval) FireProjectileBurst();
    }

    public bool IsDone() => m_abort || m_time >= Mathf.Max(m_duration, m_hitTime + Mathf.Max(0, m_projectileBursts - 1) * m_burstInterval + .05f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation);
        switch (m_attackType)
        {
            case AttackType.Horizontal: case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: if (m_burstsFired == 0) FireProjectileBurst(); break;
        }
    }

    public void Stop() { if (m_zanim) m_zanim.SetTrigger("attack_abort"); m_abort = true; }
    public void Abort() { Stop(); m_character?.ClearAttack(this); }
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) => character.HaveStamina(GetAttackStamina());

    HitData NewHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier, m_dodgeable = m_weapon.m_shared.m_dodgeable, m_blockable = m_weapon.m_shared.m_blockable, m_skill = m_weapon.m_shared.m_skillType,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier, m_point = point, m_dir = dir, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_character is Player p) hit.m_skillLevel = p.GetSkillLevel(hit.m_skill);
        hit.SetAttacker(m_character);
        hit.m_damage.Modify(m_damageMultiplier);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    void Hit(IEnumerable<Character> targets)
    {
        foreach (Character target in targets.ToList())
        {
            Vector3 dir = (target.transform.position - m_character.transform.position); dir.y = 0f;
            target.Damage(NewHit(target.GetCenterPoint(), dir.sqrMagnitude > 0 ? dir.normalized : m_character.transform.forward));
            m_hitEffect?.Create(target.GetCenterPoint(), Quaternion.identity);
        }
    }

    /// <summary>Hits the living characters in front of the attacker within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position, forward = m_character.transform.forward;
        float reach = m_attackRange + m_attackOffset + .5f;
        // Reach is measured to the target's body (its collider), not to its centre.
        float Distance(Character c) => c.GetCollider() ? Mathf.Sqrt(c.GetCollider().bounds.SqrDistance(new Vector3(from.x, c.GetCollider().bounds.center.y, from.z))) : (c.transform.position - from).magnitude;
        Hit(Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead() && Distance(c) <= reach && Vector3.Dot((c.transform.position - from).normalized, forward) > 0f));
    }

    /// <summary>Hits the living characters within the attack's reach around the point ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackOffset;
        float radius = m_attackRange + m_attackRayWidth;
        Hit(Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead() && (c.transform.position - center).magnitude <= radius));
    }

    /// <summary>Fires one burst: each projectile leaves along the aim, spread by the accuracy, and is set up with its hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FireProjectileBurst()
    {
        m_burstsFired++;
        if (!m_attackProjectile) return;
        if (m_perBurstResourceUsage)
        {
            // Each burst pays for itself; a burst that cannot be paid ends the attack.
            if (!m_character.HaveStamina(GetAttackStamina()) || !m_character.HaveEitr(GetAttackEitr())) { Stop(); return; }
            m_character.UseStamina(GetAttackStamina()); m_character.UseEitr(GetAttackEitr());
        }
        Vector3 origin = m_character.GetCenterPoint() + m_character.transform.forward * .5f, aim = m_character.GetAimDir(origin);
        float accuracy = Mathf.Lerp(m_projectileAccuracy, m_projectileAccuracyMin, m_attackDrawPercentage);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = Quaternion.AngleAxis(Random.Range(-accuracy, accuracy), Vector3.up) * Quaternion.AngleAxis(Random.Range(-accuracy, accuracy), m_character.transform.right) * aim;
            GameObject go = Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            HitData hit = NewHit(origin, dir);
            IProjectile projectile = go.GetComponent<IProjectile>();
            projectile?.Setup(m_character, dir * m_projectileVel, 10f, hit, m_weapon, null);
        }
    }
}

public interface IProjectile { void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo); }

/// <summary>Flies along its velocity; the first other character it reaches takes its hit, then it is gone.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f, m_gravity;
    Character m_owner; ItemDrop.ItemData m_weapon, m_ammo; Vector3 m_vel; HitData m_damage; bool m_didHit;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    { m_owner = owner; m_vel = velocity; m_damage = hitData; m_weapon = item; m_ammo = ammo; if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity); }
    /// <summary>Stand-in only: the hit this projectile carries.</summary>
    public HitData GetHitData() => m_damage;
    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt; transform.position += m_vel * dt;
        m_ttl -= dt; if (m_ttl <= 0f) { Destroy(gameObject); return; }
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != m_owner && !c.IsDead() && c.GetCollider() && c.GetCollider().bounds.SqrDistance(transform.position) < .25f) { OnHit(c.GetCollider(), transform.position, false, -m_vel.normalized); break; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        Character target = collider ? collider.GetComponentInParent<Character>() : null;
        if (target && m_damage != null) { HitData hit = m_damage.Clone(); hit.m_point = hitPoint; hit.m_dir = m_vel.normalized; target.Damage(hit); }
        Destroy(gameObject);
    }
}

/// <summary>An area effect: its hit lands once on every other character within its radius.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public float m_radius = 4f;
    Character m_owner; HitData m_hitData;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_hitData = hitData;
        if (hitData == null) return;
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != owner && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) <= m_radius) { HitData hit = hitData.Clone(); hit.m_point = c.GetCenterPoint(); c.Damage(hit); }
    }
}

/// <summary>Spawns its prefabs where it stands.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        foreach (GameObject prefab in m_spawnPrefab) if (prefab) Instantiate(prefab, transform.position, transform.rotation);
    }
}

/// <summary>Relays animation events to its character and sets the animation speed the character asks for.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    Animator m_animator;
    /// <summary>Stand-in only: the speed last set.</summary>
    public float m_speed = 1f;
    void Awake() { if (!m_character) m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) { m_speed = speedScale; if (m_animator) m_animator.speed = speedScale; }
}

/// <summary>Passes animation parameters to the character's animator (and, in the game, to other players).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;
    /// <summary>Stand-in only: the triggers set, newest last.</summary>
    public List<string> m_triggers = new List<string>();
    void Awake() { m_animator = GetComponentInChildren<Animator>(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name) { m_triggers.Add(name); if (m_animator) m_animator.SetTrigger(name); }
    public void SetBool(string name, bool value) { if (m_animator) m_animator.SetBool(name, value); }
    public void SetFloat(string name, float value) { if (m_animator) m_animator.SetFloat(name, value); }
}

/// <summary>Shows the equipped items: a copy of each item's "attach" object in the hand bone.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    public GameObject m_bodyModel;
    GameObject m_rightItemInstance, m_leftItemInstance;
    internal void SetItems(ItemDrop.ItemData right, ItemDrop.ItemData left)
    {
        m_rightItemInstance = Swap(m_rightItemInstance, right, m_rightHand);
        m_leftItemInstance = Swap(m_leftItemInstance, left, m_leftHand);
    }
    static GameObject Swap(GameObject current, ItemDrop.ItemData item, Transform hand)
    {
        GameObject prefab = item?.m_dropPrefab;
        if (current && prefab && current.name == prefab.name) return current;
        if (current) Destroy(current);
        if (!prefab || !hand) return null;
        Transform attach = prefab.transform.Find("attach");
        GameObject copy = Instantiate(attach ? attach.gameObject : prefab, hand, false);
        copy.name = prefab.name; copy.SetActive(true);
        return copy;
    }
}

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>Spawns each enabled effect at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>A sound effect: the clips the game picks from.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
}

/// <summary>The obliterator: its lightning effect is a child object the plug-in copies.</summary>
public class Incinerator : MonoBehaviour { public GameObject m_lightingAOEs; }
