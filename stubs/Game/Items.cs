// Stand-in for the game's items (global namespace): items, equipment and weapons, their visuals,
// item extensions, the weapon's hit, and the prefabs by id. Plain behaviour written from what the
// plug-in calls; equipping, sheathing, dropping and the bag are the few moves the example makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public string VisualPrefabPath;
    public string SpecialVisualPrefabDefaultPath;
    public float CurrentDurability = 100f;

    private string m_uid;

    public string UID => m_uid ?? (m_uid = UIDs.Next("item"));
    public Character OwnerCharacter { get; internal set; }
    public bool IsEquipped { get; internal set; }
    public bool IsInWorld { get; internal set; }
    public bool DisplayedOnBag { get; internal set; }
    public bool IsPendingDestroy { get; internal set; }
    public ItemVisual CurrentVisual { get; internal set; }

    /// <summary>Raised when the item's visual changes.</summary>
    public event Action<Item> OnProcessVisual;

    internal void ProcessVisual() => OnProcessVisual?.Invoke(this);

    public void ReduceDurability(float _durabilityLost)
    {
        CurrentDurability = Mathf.Max(0f, CurrentDurability - _durabilityLost);
        Console.WriteLine(Effect.Now + " " + Name + " durability " + CurrentDurability.ToString(CultureInfo.InvariantCulture));
    }

    private void OnDestroy()
    {
        IsPendingDestroy = true;
        foreach (var extension in GetComponentsInChildren<ItemExtension>(true)) extension.OnItemParentBeingDestroyed();
    }
}

public class Equipment : Item
{
    public ItemVisual EquippedVisuals { get; internal set; }
    public ItemVisual SpecialVisuals { get; internal set; }
}

public class Weapon : Equipment
{
    public enum WeaponType
    {
        Sword_1H,
        Sword_2H,
        Dagger_OH,
        Shield,
    }

    public enum WeaponSlot
    {
        MainHand,
        OffHand,
    }

    public WeaponType Type;
    public float Damage = 20f;

    /// <summary>The blow lands on the character whose enabled hitbox was hit.</summary>
    public void HasHit(RaycastHit _hit, Vector3 _dir)
    {
        var owner = OwnerCharacter;
        if (owner) owner.AnimSound(GlobalAudioManager.Sounds.SFX_Swing);
        var hitbox = _hit.collider && _hit.collider.enabled ? _hit.collider.GetComponent<Hitbox>() : null;
        var victim = hitbox && hitbox.enabled ? hitbox.OwnerChar : null;
        if (!victim)
        {
            Console.WriteLine(Effect.Now + " " + (owner ? owner.Name : Name) + "'s blow finds nothing");
            return;
        }
        var taken = victim.ReceiveHit(this, new DamageList(Damage), _dir, _hit.point, 0f, 0f, owner, 1f, false);
        victim.LoseHealth(taken.TotalDamage, owner);
        ReduceDurability(1f);
    }
}

public class DualMeleeWeapon : Weapon
{
    public Transform LeftHandFollow;
}

public class ItemVisual : MonoBehaviour
{
    internal Item m_linkedItem;

    public bool IsLinkedToItem(Item _item) => m_linkedItem && m_linkedItem == _item;
}

/// <summary>A component that a mod adds to an item prefab.</summary>
public class ItemExtension : MonoBehaviour
{
    protected Item m_item;

    private void Start() => StartInit();

    protected virtual void StartInit()
    {
        m_item = GetComponent<Item>();
    }

    public virtual void OnItemParentBeingDestroyed()
    {
    }
}

public class WeaponTrail : MonoBehaviour
{
}

public class ResourcesPrefabManager
{
    private static ResourcesPrefabManager s_instance;
    private readonly Dictionary<int, Item> m_items = new Dictionary<int, Item>();
    private readonly Dictionary<string, Transform> m_visuals = new Dictionary<string, Transform>();
    private readonly Dictionary<string, StatusEffect> m_statuses = new Dictionary<string, StatusEffect>();

    public static ResourcesPrefabManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new ResourcesPrefabManager();
                GameContent.Load(s_instance);
            }
            return s_instance;
        }
    }

    public Item GetItemPrefab(int _itemID) => m_items.TryGetValue(_itemID, out var item) ? item : null;
    public Transform GetItemVisualPrefab(string _path) => m_visuals.TryGetValue(_path, out var visual) ? visual : null;
    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier) =>
        m_statuses.TryGetValue(_statusIdentifier, out var status) ? status : null;

    /// <summary>Registers a prefab: an inactive object kept out of the scene's hierarchy.</summary>
    public void AddItemPrefab(Item item) => m_items[item.ItemID] = Prefab(item);
    public void AddItemVisualPrefab(string path, Transform visual) => m_visuals[path] = Prefab(visual);
    public void AddStatusEffectPrefab(StatusEffect status) => m_statuses[status.IdentifierName] = Prefab(status);

    private static T Prefab<T>(T component) where T : Component
    {
        component.gameObject.SetActive(false);
        component.gameObject.hideFlags |= HideFlags.HideInHierarchy;
        return component;
    }
}

/// <summary>The item moves the example makes: give, equip, sheathe, drop and put on the bag.</summary>
public partial class Character
{
    /// <summary>A new copy of the item prefab, in the character's pouch.</summary>
    public Item GiveItem(int itemID)
    {
        var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
        if (!prefab) return null;
        var item = Instantiate(prefab, transform.Find("Pouch"));
        item.name = item.Name;
        item.OwnerCharacter = this;
        item.gameObject.SetActive(true);
        return item;
    }

    /// <summary>A shield goes to the off hand, any other weapon to the main hand; the weapon is drawn.</summary>
    public void Equip(Weapon weapon)
    {
        var offHand = weapon.Type == Weapon.WeaponType.Shield;
        var old = offHand ? LeftHandWeapon : CurrentWeapon;
        if (old != weapon)
        {
            if (old) Store(old);
            Store(weapon);
            if (offHand) LeftHandWeapon = weapon;
            else CurrentWeapon = weapon;
            weapon.IsEquipped = true;
            weapon.EquippedVisuals = ShowVisual(weapon, VisualHolderTrans.Find(offHand ? "Hand_L" : "Hand_R"));
        }
        Sheathed = false;
        if (CurrentWeapon && CurrentWeapon.CurrentVisual) CurrentWeapon.CurrentVisual.transform.SetParent(VisualHolderTrans.Find("Hand_R"), false);
        Console.WriteLine(Effect.Now + " " + Name + " equips " + weapon.Name);
        weapon.ProcessVisual();
    }

    /// <summary>The main-hand weapon goes to the back.</summary>
    public void Sheathe()
    {
        Sheathed = true;
        if (CurrentWeapon && CurrentWeapon.CurrentVisual) CurrentWeapon.CurrentVisual.transform.SetParent(VisualHolderTrans.Find("Back"), false);
        Console.WriteLine(Effect.Now + " " + Name + " sheathes " + (CurrentWeapon ? CurrentWeapon.Name : "nothing"));
    }

    /// <summary>The item lies in the world before the character, with its own visual.</summary>
    public void Drop(Item item)
    {
        Store(item);
        item.OwnerCharacter = null;
        item.transform.SetParent(null, false);
        item.transform.position = transform.position + new Vector3(0f, 0f, 1f);
        item.IsInWorld = true;
        ShowVisual(item, item.transform);
        Console.WriteLine(Effect.Now + " " + Name + " drops " + item.Name);
        item.ProcessVisual();
    }

    /// <summary>The item is shown on the character's bag.</summary>
    public void PutOnBag(Item item)
    {
        Store(item);
        item.DisplayedOnBag = true;
        ShowVisual(item, VisualHolderTrans.Find("Bag"));
        Console.WriteLine(Effect.Now + " " + Name + " puts " + item.Name + " on the bag");
        item.ProcessVisual();
    }

    /// <summary>Back in the pouch: not equipped, not on the bag, no visual.</summary>
    private void Store(Item item)
    {
        if (item.CurrentVisual) Destroy(item.CurrentVisual.gameObject);
        item.CurrentVisual = null;
        if (item is Equipment equipment) equipment.EquippedVisuals = null;
        if (CurrentWeapon == item) CurrentWeapon = null;
        if (LeftHandWeapon == item) LeftHandWeapon = null;
        item.IsEquipped = false;
        item.DisplayedOnBag = false;
        item.IsInWorld = false;
        item.OwnerCharacter = this;
        item.transform.SetParent(transform.Find("Pouch"), false);
    }

    private static ItemVisual ShowVisual(Item item, Transform parent)
    {
        var visual = Instantiate(ResourcesPrefabManager.Instance.GetItemVisualPrefab(item.VisualPrefabPath), parent, false).GetComponent<ItemVisual>();
        visual.name = item.Name + "_Visual";
        visual.m_linkedItem = item;
        visual.gameObject.SetActive(true);
        return item.CurrentVisual = visual;
    }
}
