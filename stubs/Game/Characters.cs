// Stand-in for the game's characters (global namespace): the parts the plug-in hides and restores,
// targeting, AI, skills, animation sounds, hits and blocks. Plain behaviour written from what the
// plug-in calls; each event the game would show is a console line.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public struct UID
{
    public string Value;

    public UID(string value)
    {
        Value = value;
    }
}

public partial class Character : MonoBehaviour
{
    public string Name;
    public UID UID;
    public bool IsAI;
    public bool IsLocalPlayer;

    public bool InLocomotion = true;
    public bool NextIsLocomotion = true;
    public bool IsCasting;
    public bool IsHandlingBag;
    public bool IsHandlingWeapon;
    public bool Sheathed;
    public bool QuestNonTargetable;
    public float Health = 100f;
    public bool IsStunned;

    public Transform VisualHolderTrans;
    public Hitbox[] Hitboxes;
    public Collider CharMoveBlockCollider;
    public CharacterController CharacterController;
    public Animator Animator;
    public StatusEffectManager StatusEffectMngr;
    public CharacterInventory Inventory;
    public TargetingSystem TargetingSystem;

    /// <summary>The weapons in the main hand and in the off hand.</summary>
    public Weapon CurrentWeapon;
    public Weapon LeftHandWeapon;

    public bool Alive => Health > 0f;

    /// <summary>This client owns the character: its local player, or an AI while it hosts.</summary>
    public bool IsPhotonPlayerLocal => IsAI ? PhotonNetwork.isMasterClient : IsLocalPlayer;

    /// <summary>
    /// The duration is ignored in this stub: the character stays stunned until StopStun is called,
    /// whereas the game's stun ends by itself once the duration has passed.
    /// </summary>
    public void Stun(float _duration)
    {
        IsStunned = true;
        Console.WriteLine(Effect.Now + " " + Name + " is stunned");
    }

    public void StopStun()
    {
        IsStunned = false;
        Console.WriteLine(Effect.Now + " " + Name + " is no longer stunned");
    }

    public void AnimSound(GlobalAudioManager.Sounds _sound) =>
        Console.WriteLine(Effect.Now + " " + Name + "'s animation sound " + _sound);

    public void AnimSoundRandom(GlobalAudioManager.Sounds[] _sounds) =>
        Console.WriteLine(Effect.Now + " " + Name + "'s animation sound " + CharacterSoundManager.FindSound(_sounds));

    /// <summary>A weapon's hit: gives back the damage the character takes.</summary>
    public DamageList ReceiveHit(UnityEngine.Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint,
        float _angle, float _angleDir, Character _dealerChar, float _knockBack, bool _hitInventory) => _damage.Clone();

    /// <summary>A plain hit: the health is lost at once.</summary>
    public void ReceiveHit(Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir,
        Character _dealerChar, float _knockBack) => LoseHealth(_damage, _dealerChar);

    public void ReceiveBlock(Weapon _weapon, DamageList _damage, Vector3 _hitDir, float _angle, float _angleDir,
        Character _dealerChar, float _knockBack) =>
        Console.WriteLine(Effect.Now + " " + Name + " blocks " + _dealerChar.Name + "'s " + _weapon.Name
            + " (" + _damage.TotalDamage.ToString(CultureInfo.InvariantCulture) + " damage)");

    public void ReceiveBlock(MonoBehaviour _weapon, float _damage, Vector3 _hitDir, float _angle, float _angleDir,
        Character _dealerChar, float _knockBack) =>
        Console.WriteLine(Effect.Now + " " + Name + " blocks " + _dealerChar.Name + "'s " + _weapon.name
            + " (" + _damage.ToString(CultureInfo.InvariantCulture) + " damage)");

    internal void LoseHealth(float damage, Character dealer)
    {
        Health -= damage;
        Console.WriteLine(Effect.Now + " " + Name + " took " + damage.ToString(CultureInfo.InvariantCulture) + " damage from "
            + (dealer ? dealer.Name : "nobody") + " (health " + Health.ToString(CultureInfo.InvariantCulture) + ")");
    }
}

public class Hitbox : MonoBehaviour
{
    public Character OwnerChar;
}

public class SoundPlayer : MonoBehaviour
{
    public bool StopOnDisable;
}

public class TargetingSystem
{
    private readonly Character m_owner;

    public TargetingSystem(Character owner)
    {
        m_owner = owner;
    }

    public Character LockedCharacter { get; private set; }
    public bool Locked => LockedCharacter;

    public bool IsTargetable(Character _character) => _character && _character.Alive && !_character.QuestNonTargetable;

    /// <summary>Locks on a targetable character.</summary>
    public bool LockOn(Character target)
    {
        if (!IsTargetable(target)) return false;
        LockedCharacter = target;
        Console.WriteLine(Effect.Now + " " + m_owner.Name + " locks on " + target.Name);
        return true;
    }

    public void ReleaseTarget()
    {
        if (LockedCharacter) Console.WriteLine(Effect.Now + " " + m_owner.Name + " releases the lock on " + LockedCharacter.Name);
        LockedCharacter = null;
    }
}

/// <summary>The local player's input.</summary>
public class LocalCharacterControl : MonoBehaviour
{
    private void ReleaseTarget() => GetComponent<Character>().TargetingSystem.ReleaseTarget();
}

public class CharacterAI : MonoBehaviour
{
    public Transform AIStatesRoot;

    public void SetNPCActive(bool _active)
    {
        AIStatesRoot.gameObject.SetActive(_active);
        Console.WriteLine(Effect.Now + " " + GetComponent<Character>().Name + "'s AI " + (_active ? "on" : "off"));
    }
}

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }

    /// <summary>The world's characters by UID.</summary>
    public Dictionary<string, Character> Characters { get; } = new Dictionary<string, Character>();

    private void Awake()
    {
        Instance = this;
    }
}

public class CharacterInventory : MonoBehaviour
{
    public CharacterSkillKnowledge SkillKnowledge;

    /// <summary>Gives the character its own copy of the skill.</summary>
    public bool TryUnlockSkill(Skill _skill)
    {
        if (!_skill || SkillKnowledge.IsItemLearned(_skill)) return false;
        var copy = Instantiate(_skill, transform);
        copy.name = _skill.Name;
        copy.OwnerCharacter = GetComponent<Character>();
        copy.gameObject.SetActive(true);
        SkillKnowledge.AddItem(copy);
        return true;
    }
}

public class CharacterSkillKnowledge : MonoBehaviour
{
    private readonly List<Item> m_learned = new List<Item>();
    private List<string> m_activeSkillUIDs = new List<string>();
    private List<string> m_passiveSkillUIDs = new List<string>();
    private List<string> m_cosmeticSkillUIDs = new List<string>();

    public void AddItem(Item _item)
    {
        m_learned.Add(_item);
        var skill = _item as Skill;
        var list = skill && skill.Kind == Skill.SkillKind.Passive ? m_passiveSkillUIDs
            : skill && skill.Kind == Skill.SkillKind.Cosmetic ? m_cosmeticSkillUIDs : m_activeSkillUIDs;
        list.Add(_item.UID);
        if (!(skill && skill.IgnoreLearnNotification))
            Console.WriteLine(Effect.Now + " " + GetComponent<Character>().Name + " learned " + _item.Name + "!");
    }

    public bool IsItemLearned(Item _item) => _item && m_learned.Exists(i => i && i.ItemID == _item.ItemID);

    public Item GetItemFromItemID(int _itemID) => m_learned.Find(i => i && i.ItemID == _itemID);
}

public class Skill : Item
{
    public enum SkillKind
    {
        Active,
        Passive,
        Cosmetic,
    }

    public SkillKind Kind;
    public bool IgnoreLearnNotification;

    public bool TryQuickSlotUse()
    {
        Console.WriteLine(Effect.Now + " " + (OwnerCharacter ? OwnerCharacter.Name : "nobody") + " casts " + Name);
        return true;
    }
}

public class DamageType
{
    public float Damage;

    public DamageType(float damage)
    {
        Damage = damage;
    }
}

public class DamageList
{
    private readonly List<DamageType> m_list = new List<DamageType>();

    public DamageList(params float[] damages)
    {
        foreach (var d in damages) m_list.Add(new DamageType(d));
    }

    public int Count => m_list.Count;
    public DamageType this[int index] => m_list[index];

    public float TotalDamage
    {
        get
        {
            var total = 0f;
            foreach (var d in m_list) total += d.Damage;
            return total;
        }
    }

    /// <summary>Copies the entries.</summary>
    public DamageList Clone()
    {
        var copy = new DamageList();
        foreach (var d in m_list) copy.m_list.Add(new DamageType(d.Damage));
        return copy;
    }
}
