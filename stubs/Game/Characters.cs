/*
 * Stand-in for the game's characters (not the game): Character, Humanoid and Player with the steps the plug-in hooks
 * (damage, healing, stagger, pushback, food, eitr and stamina, attacks, death), written from the plug-in's calls.
 * Each hooked method does the game's basic step so a patched change shows in the result; methods that Harmony
 * patches are kept out of inlining. Movement is a plain step: the PlayerController's input moves the player on the
 * ground, and a fall from height lands with fall damage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public float m_walkSpeed = 2f, m_runSpeed = 7f, m_jumpForce = 8f;
    public Transform m_eye;
    protected Transform m_head;
    public int m_level = 1;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected GameObject m_visual;
    protected float m_currentHealth = -1f;
    protected bool m_dead, m_running, m_swimming, m_debugFly, m_teleporting, m_inCutscene, m_pvp, m_groundContact = true;
    protected Vector3 m_moveDir, m_currentVel, m_pushForce;
    protected float m_staggerDamage, m_dodgeTimer, m_fallStart = float.NaN;
    /// <summary>Stand-in only: how often this character was staggered, the last push and the last stagger damage it took.</summary>
    public int m_staggerCount;
    public Vector3 m_lastPush;
    public float m_lastStagger;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_collider = GetComponent<Collider>(); m_zanim = GetComponent<ZSyncAnimation>();
        m_visual = transform.Find("Visual")?.gameObject; m_animator = GetComponentInChildren<Animator>(true);
        m_head = transform.Find("Visual/Head") ?? m_eye;
        m_seman = new SEMan(this, m_nview);
        if (m_currentHealth < 0) m_currentHealth = GetMaxHealth();
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsOwner() => !m_nview || m_nview.IsOwner();
    public bool IsDead() => m_dead;
    public float GetHealth() => m_currentHealth;
    public virtual float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public int GetLevel() => m_level;
    public SEMan GetSEMan() => m_seman;
    public Collider GetCollider() => m_collider;
    [MethodImpl(MethodImplOptions.NoInlining)] public GameObject GetVisual() => m_visual;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetHeadPoint() => m_head ? m_head.position : GetCenterPoint() + Vector3.up * .7f;
    public Vector3 GetVelocity() => m_currentVel;
    public float GetMass() => m_body ? m_body.mass : 50f;
    public bool IsOnGround() => m_groundContact;
    public bool IsRunning() => m_running && m_moveDir.sqrMagnitude > 0;
    public bool IsSwimming() => m_swimming;
    public bool IsBoss() => m_boss;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InInterior() => transform.position.y > 3000f;
    public bool InDodge() => m_dodgeTimer > 0f;
    /// <summary>The first part of a dodge avoids hits.</summary>
    public bool IsDodgeInvincible() => m_dodgeTimer > .25f;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool InAttack() => false;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void Heal(float hp, bool showText = true) => RPC_Heal(0L, hp, showText);
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float v) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float v) { }

    /// <summary>Sets health; at zero or below a living character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { m_dead = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (m_dead) return;
        float health = GetHealth();
        if (health < GetMaxHealth()) SetHealth(Mathf.Min(health + hp, GetMaxHealth()));
    }

    /// <summary>The network call to the owner: here the owner's RPC_Damage runs at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (this) RPC_Damage(0L, hit); }

    /// <summary>The owner's side of a hit: dodges and dead targets ignore it; then damage, stagger, pushback and status.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Only ownership, death, teleporting, cutscenes and dodging can stop a hit here. The game
        // also turns aside hits between players without PvP and handles blocking; neither happens
        // in this code.
        if (!IsOwner() || GetHealth() <= 0f || m_dead || IsTeleporting() || InCutscene() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        ApplyDamage(hit, true, true);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyPushback(hit);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        // The raw total comes off health unchanged. The modifier argument and both display flags
        // are ignored, and no armor or resistance applies, unlike the game.
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
    }

    /// <summary>Stagger damage builds up; past 40 % of the maximum health the character staggers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_lastStagger = damage;
        if (damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * .4f) { m_staggerDamage = 0f; m_staggerCount++; }
    }

    void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);

    /// <summary>A push slides the character at pushForce × 2.5 / mass metres a second (so a force of mass × speed / 2.5 gives that speed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f) return;
        Vector3 push = new Vector3(dir.x, 0f, dir.z).normalized * pushForce * 2.5f / Mathf.Max(.1f, GetMass());
        m_lastPush = push; m_pushForce += push;
    }

    /// <summary>Moves on the ground from the move direction, carries pushes off, runs dodges and lands falls.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        float speed = m_running ? m_runSpeed : m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 move = Vector3.ClampMagnitude(new Vector3(m_moveDir.x, 0f, m_moveDir.z), 1f) * speed;
        m_currentVel = move + m_pushForce;
        // The transform is moved directly and the Rigidbody is bypassed, so walls and other
        // colliders never stop movement here. The game moves the body through physics.
        transform.position += m_currentVel * dt;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 20f * dt);
        bool ground = Physics.Raycast(transform.position + Vector3.up * .2f, Vector3.down, out RaycastHit hit, .5f, LayerMask.GetMask("terrain", "static_solid", "piece"));
        if (!ground && Physics.Raycast(transform.position + Vector3.up * .2f, Vector3.down, out hit, 1000f, LayerMask.GetMask("terrain", "static_solid", "piece")))
        {
            // Airborne: fall at a steady 20 m/s until the ground below is reached.
            if (float.IsNaN(m_fallStart)) m_fallStart = transform.position.y;
            Vector3 p = transform.position; p.y = Mathf.Max(hit.point.y, p.y - 20f * dt); transform.position = p;
            m_currentVel.y = -20f;
            ground = p.y <= hit.point.y + .01f;
        }
        if (ground && !float.IsNaN(m_fallStart))
        {
            float height = m_fallStart - transform.position.y; m_fallStart = float.NaN;
            if (height > 4f)
            {
                float baseDamage = Mathf.Clamp01((height - 4f) / 16f) * 100f, damage = baseDamage;
                m_seman.ModifyFallDamage(baseDamage, ref damage);
                if (damage > 0f) Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall });
            }
        }
        m_groundContact = ground;
    }

    /// <summary>A jump sets off upwards with the jump force changed by status effects.</summary>
    public void Jump()
    {
        if (!m_groundContact) return;
        // Only records the impulse in m_lastJump and nothing lifts the character, so a jump here
        // never leaves the ground. In the game a jump pushes the body upward.
        Vector3 jump = Vector3.up * m_jumpForce;
        m_seman.ApplyStatusEffectJumpMods(ref jump);
        m_lastJump = jump;
    }
    /// <summary>Stand-in only: the last jump impulse.</summary>
    public Vector3 m_lastJump;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem;
    protected Attack m_currentAttack, m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_attackDrawTime;
    protected VisEquipment m_visEquipment;
    protected CharacterAnimEvent m_animEvent;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>(true);
        if (m_faction == Faction.ForestMonsters && this is Player) m_faction = Faction.Players;
    }

    public Inventory GetInventory() => m_inventory;
    /// <summary>The item in the right hand, else a bow or weapon in the left, else bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public override bool InAttack() => m_currentAttack != null;

    /// <summary>Where the character aims: straight ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint) => transform.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData w = GetCurrentWeapon();
        if (w == null || !w.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(.01f, w.m_shared.m_attack.m_drawDurationMin));
    }

    /// <summary>Puts an item in the slot its type takes, replacing what was there, and shows it.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        ItemDrop.ItemData[] before = { m_rightItem, m_leftItem, m_chestItem };
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: m_leftItem = item; m_rightItem = null; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            default: m_rightItem = item; break;
        }
        foreach (ItemDrop.ItemData replaced in before) if (replaced != null && replaced != m_rightItem && replaced != m_leftItem && replaced != m_chestItem) replaced.m_equipped = false;
        item.m_equipped = true;
        if (m_visEquipment) m_visEquipment.SetItems(m_rightItem, m_leftItem);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        item.m_equipped = false;
        if (m_visEquipment) m_visEquipment.SetItems(m_rightItem, m_leftItem);
    }

    /// <summary>Eats a consumable (through the player's food) or equips an equipable item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return ConsumeItem(inventory, item);
        if (item.IsEquipable()) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); return true; }
        return false;
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) { inventory?.RemoveOneItem(item); return true; }

    /// <summary>Starts the weapon's primary or secondary attack if none is running.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_dead) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack definition = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (definition == null || string.IsNullOrEmpty(definition.m_attackAnimation)) return false;
        Attack attack = definition.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, 999f, GetAttackDrawPercentage())) return false;
        m_currentAttack = attack; m_currentAttackIsSecondary = secondaryAttack; m_previousAttack = attack;
        return true;
    }

    /// <summary>Advances the running attack; it clears itself when it stops.</summary>
    protected virtual void Update()
    {
        if (m_currentAttack == null) return;
        Attack attack = m_currentAttack;
        attack.Update(Time.deltaTime);
        if (attack.IsDone()) { attack.Stop(); if (m_currentAttack == attack) m_currentAttack = null; }
    }

    internal void ClearAttack(Attack attack) { if (m_currentAttack == attack) m_currentAttack = null; }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name; public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_eitrRegen = 2f, m_staminaRegenDelay = 1f, m_eitrRegenDelay = 1f;
    readonly List<Food> m_foods = new List<Food>();
    float m_stamina = 50f, m_eitr, m_staminaRegenTimer, m_eitrRegenTimer;
    bool m_crouchToggled, m_attached;
    Transform m_attachPoint;
    readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    protected override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; if (m_nview) m_nview.Register<float>("UseEitr", RPC_UseEitr); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public override float GetMaxHealth() => m_baseHP + m_foods.Sum(f => f.m_health);
    public float GetMaxStamina() => m_baseStamina + m_foods.Sum(f => f.m_stamina);
    public float GetMaxEitr() => m_foods.Sum(f => f.m_eitr);
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public List<Food> GetFoods() => m_foods;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    /// <summary>
    /// Nothing ever adds to m_skills here, so every skill level reads 0 and every skill factor
    /// reads 0. The game returns the level the player has learned.
    /// </summary>
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out float v) ? v : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(.4f, 1f, GetSkillFactor(skill)) * Random.Range(.85f, 1f);
    /// <summary>
    /// Fixed at 0 here. The game adds up the attack stamina modifiers of the equipped items.
    /// </summary>
    public float GetEquipmentAttackStaminaModifier() => 0f;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }

    /// <summary>Eats a food: the same food again only once half of it has burnt; a fourth food only in place of one that may be eaten again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        Food same = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == s.m_name);
        if (same != null)
        {
            if (!same.CanEatAgain()) return false;
            same.m_item = item; same.m_time = s.m_foodBurnTime; same.m_health = s.m_food; same.m_stamina = s.m_foodStamina; same.m_eitr = s.m_foodEitr;
            return true;
        }
        if (m_foods.Count >= 3)
        {
            Food spent = m_foods.FirstOrDefault(f => f.CanEatAgain());
            if (spent == null) return false;
            m_foods.Remove(spent);
        }
        m_foods.Add(new Food { m_name = item.m_dropPrefab ? item.m_dropPrefab.name : s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        return true;
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f || item.m_shared.m_foodBurnTime > 0f)
            if (!EatFood(item)) return false;
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory?.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public override void UseEitr(float v) { if (v != 0f) m_nview.InvokeRPC("UseEitr", v); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_UseEitr(long sender, float v)
    {
        if (v == 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - v); m_eitrRegenTimer = m_eitrRegenDelay;
    }

    /// <summary>Regenerates stamina and eitr after their delays, at rates that status effects change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < GetMaxStamina())
        {
            float staminaMultiplier = 1f; m_seman.ModifyStaminaRegen(ref staminaMultiplier);
            m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt * staminaMultiplier);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < GetMaxEitr())
        {
            float eitrMultiplier = 1f; m_seman.ModifyEitrRegen(ref eitrMultiplier);
            m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eitrRegen * dt * eitrMultiplier);
        }
        m_eitr = Mathf.Min(m_eitr, GetMaxEitr()); m_stamina = Mathf.Min(m_stamina, GetMaxStamina());
    }

    void UpdateFood(float dt)
    {
        foreach (Food f in m_foods.ToList()) { f.m_time -= dt; if (f.m_time <= 0f) m_foods.Remove(f); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { base.OnDeath(); m_foods.Clear(); }

    /// <summary>The input of one physics step: movement, attacks, jump, crouch, run and dodge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_attached && movedir.sqrMagnitude > 0f) AttachStop();
        m_moveDir = movedir; m_running = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump();
        // A dodge here neither needs nor spends stamina. In the game a dodge uses stamina and does
        // not happen without enough of it.
        if (dodge && m_groundContact && m_dodgeTimer <= 0f) m_dodgeTimer = .7f;
        ItemDrop.ItemData w = GetCurrentWeapon();
        if (w != null && w.m_shared.m_attack != null && w.m_shared.m_attack.m_bowDraw)
        {
            if (attackHold) m_attackDrawTime += Time.fixedDeltaTime;
            else if (m_attackDrawTime > 0f) { StartAttack(null, false); m_attackDrawTime = 0f; }
        }
        else if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Chat.instance || !Chat.instance.HasFocus();

    /// <summary>Picks up item drops within two metres into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AutoPickup(float dt)
    {
        // Scans every item drop in the scene each frame and takes any drop within 2 m at once. The
        // game draws drops toward the player and respects the auto-pickup setting; neither happens
        // here.
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (drop.m_itemData != null && Vector3.Distance(drop.transform.position, transform.position) < 2f && m_inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true; m_attachPoint = attachPoint; m_attachAnimation = attachAnimation;
        if (m_zanim) m_zanim.SetBool(attachAnimation, true);
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_zanim && !string.IsNullOrEmpty(m_attachAnimation)) m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false; m_attachPoint = null;
    }
    string m_attachAnimation;

    /// <summary>Uses the item in hotbar slot 1 to 8 (the inventory's first row).</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    /// <summary>Goes through a portal: the player is teleporting for a moment, then stands at the destination.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true; m_teleportTarget = pos; m_teleportRotation = rot; m_teleportTimer = distantTeleport ? 2f : .5f;
        return true;
    }
    Vector3 m_teleportTarget; Quaternion m_teleportRotation; float m_teleportTimer;

    protected override void Update()
    {
        if (m_dead) return;
        if (m_teleporting && (m_teleportTimer -= Time.deltaTime) <= 0f) { transform.SetPositionAndRotation(m_teleportTarget, m_teleportRotation); m_teleporting = false; }
        if (m_attached && m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (this == m_localPlayer)
        {
            float dt = Time.deltaTime;
            UpdateFood(dt);
            UpdateStats(dt);
            if (TakeInput()) AutoPickup(dt);
            m_seman.Update(dt);
        }
        base.Update();
    }
}

/// <summary>Reads the host's input each physics step and hands it to the player, as the game's controller does.</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>Stand-in only: the input the host holds down (move is camera-relative: x right, z forward).</summary>
    public Vector3 m_move; public bool m_attack, m_secondaryAttack, m_run, m_jump, m_crouch, m_dodge;
    Player m_character;
    void Awake() { m_character = GetComponent<Player>(); }
    void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        Vector3 dir = GameCamera.instance && GameCamera.instance.m_camera ? Quaternion.Euler(0f, GameCamera.instance.m_camera.transform.eulerAngles.y, 0f) * m_move : m_move;
        // Block and auto-run are always passed as false, so this controller never blocks or
        // auto-runs, unlike the game's. Each attack flag serves as both the press and the hold.
        m_character.SetControls(dir, m_attack, m_attack, m_secondaryAttack, m_secondaryAttack, false, false, m_jump, m_crouch, m_run, false, m_dodge);
        m_jump = m_crouch = m_dodge = false;
    }
}

public static class BaseAI
{
    /// <summary>Characters of different factions are enemies, except players with the dvergr and with what players spawned.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || !a || !b) return false;
        Character.Faction fa = a.m_faction, fb = b.m_faction;
        if (fa == fb) return false;
        bool players(Character.Faction f) => f == Character.Faction.Players || f == Character.Faction.PlayerSpawned;
        if (players(fa) && players(fb)) return false;
        // Only factions count here, so dvergr are never enemies of players and taming or provoking
        // is never checked. In the game a tamed creature is no enemy of players, and provoked
        // dvergr turn hostile.
        if ((fa == Character.Faction.Dverger && players(fb)) || (fb == Character.Faction.Dverger && players(fa))) return false;
        return true;
    }
}
