// Stand-in for the game's content (global namespace): the prefabs by id and the characters of the
// example's world. Missing art is a blank placeholder: box meshes for models, one particle system
// for each effect. Ids of the source items are the ones the plug-in's ItemVFX sets name.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class GameContent
{
    public const int ActiveSkillID = 8100010;
    public const int PassiveSkillID = 8100020;
    public const int SwordID = 2000010;
    public const int ShieldID = 2300010;
    public const int ObsidianSourceID = 2000260;
    public const int HailfrostSourceID = 2000280;

    private static readonly Dictionary<string, VFXSystem> s_vfx = new Dictionary<string, VFXSystem>();

    internal static void Load(ResourcesPrefabManager rpm)
    {
        rpm.AddItemPrefab(NewSkill(ActiveSkillID, "Spark Step", Skill.SkillKind.Active));
        rpm.AddItemPrefab(NewSkill(PassiveSkillID, "Iron Will", Skill.SkillKind.Passive));

        rpm.AddItemVisualPrefab("Visuals/Sword", SwordVisual("SwordVisual", 1.2f, false));
        rpm.AddItemVisualPrefab("Visuals/Shield", ShieldVisual());
        rpm.AddItemVisualPrefab("Visuals/ObsidianSword", SwordVisual("ObsidianSwordVisual", 0.9f, true));
        rpm.AddItemVisualPrefab("Visuals/HailfrostSword", SwordVisual("HailfrostSwordVisual", 1.0f, true));
        rpm.AddItemPrefab(NewWeapon<Weapon>(SwordID, "Placeholder Sword", Weapon.WeaponType.Sword_1H, "Visuals/Sword"));
        rpm.AddItemPrefab(NewWeapon<Weapon>(ShieldID, "Placeholder Shield", Weapon.WeaponType.Shield, "Visuals/Shield"));
        rpm.AddItemPrefab(NewWeapon<Weapon>(ObsidianSourceID, "Obsidian Source Sword", Weapon.WeaponType.Sword_1H, "Visuals/ObsidianSword"));
        rpm.AddItemPrefab(NewWeapon<Weapon>(HailfrostSourceID, "Hailfrost Source Sword", Weapon.WeaponType.Sword_1H, "Visuals/HailfrostSword"));
    }

    /// <summary>A VFX prefab of that name: a VFX system with one particle system child.</summary>
    internal static VFXSystem VfxPrefab(string name)
    {
        if (s_vfx.TryGetValue(name, out var found)) return found;
        var go = Inactive(name);
        var vfx = go.AddComponent<VFXSystem>();
        var child = Child(go.transform, "Particles", Vector3.zero);
        var ps = child.gameObject.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.duration = 1f;
        if (name.Contains("Weapon")) child.gameObject.AddComponent<VFXParticlesOnWeapon>();
        go.hideFlags |= HideFlags.HideInHierarchy;
        return s_vfx[name] = vfx;
    }

    private static Skill NewSkill(int id, string name, Skill.SkillKind kind)
    {
        var skill = Inactive(name).AddComponent<Skill>();
        skill.ItemID = id;
        skill.Name = name;
        skill.Kind = kind;
        return skill;
    }

    private static T NewWeapon<T>(int id, string name, Weapon.WeaponType type, string visual) where T : Weapon
    {
        var weapon = Inactive(name).AddComponent<T>();
        weapon.ItemID = id;
        weapon.Name = name;
        weapon.Type = type;
        weapon.VisualPrefabPath = visual;
        return weapon;
    }

    /// <summary>A grip along +x, a guard at 0 and a blade along -x; a source also gets a glow along its blade.</summary>
    private static Transform SwordVisual(string name, float bladeLength, bool glow)
    {
        var root = Inactive(name);
        root.AddComponent<ItemVisual>();
        Box(root.transform, "Grip", new Vector3(0.075f, 0f, 0f), new Vector3(0.15f, 0.03f, 0.03f));
        Box(root.transform, "Guard", new Vector3(-0.02f, 0f, 0f), new Vector3(0.04f, 0.2f, 0.04f));
        Box(root.transform, "Blade", new Vector3(-0.04f - bladeLength / 2f, 0f, 0f), new Vector3(bladeLength, 0.06f, 0.01f));
        if (glow)
        {
            var ps = Child(root.transform, "Glow", new Vector3(-0.04f - bladeLength / 2f, 0f, 0f)).gameObject.AddComponent<ParticleSystem>();
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(bladeLength, 0.06f, 0.01f);
        }
        return root.transform;
    }

    private static Transform ShieldVisual()
    {
        var root = Inactive("ShieldVisual");
        root.AddComponent<ItemVisual>();
        Box(root.transform, "Board", Vector3.zero, new Vector3(0.6f, 0.8f, 0.08f));
        return root.transform;
    }

    /// <summary>A child holding a readable box mesh of that size.</summary>
    public static MeshRenderer Box(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var t = Child(parent, name, center);
        var h = size * 0.5f;
        var mesh = new Mesh { name = name };
        var v = new List<Vector3>();
        for (var i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        mesh.SetVertices(v);
        mesh.SetTriangles(new List<int>
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        }, 0);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        return t.gameObject.AddComponent<MeshRenderer>();
    }

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>A character with its parts, registered with the character manager and holding a sword.</summary>
    public static Character SpawnCharacter(string name, Vector3 position, bool localPlayer, bool ai)
    {
        if (!CharacterManager.Instance) new GameObject("CharacterManager").AddComponent<CharacterManager>();
        var go = new GameObject(name);
        go.transform.position = position;
        go.SetActive(false);
        var c = go.AddComponent<Character>();
        c.Name = name;
        c.UID = new UID(UIDs.Next("char"));
        c.IsLocalPlayer = localPlayer;
        c.IsAI = ai;
        c.CharacterController = go.AddComponent<CharacterController>();
        c.Animator = go.AddComponent<Animator>();
        c.StatusEffectMngr = go.AddComponent<StatusEffectManager>();
        c.Inventory = go.AddComponent<CharacterInventory>();
        c.Inventory.SkillKnowledge = go.AddComponent<CharacterSkillKnowledge>();
        c.TargetingSystem = new TargetingSystem(c);
        if (localPlayer) go.AddComponent<LocalCharacterControl>();

        c.VisualHolderTrans = Child(go.transform, "Visuals", Vector3.zero);
        Box(c.VisualHolderTrans, "Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.3f));
        Child(c.VisualHolderTrans, "Hand_R", new Vector3(0.35f, 1f, 0.2f));
        Child(c.VisualHolderTrans, "Hand_L", new Vector3(-0.35f, 1f, 0.2f));
        Child(c.VisualHolderTrans, "Back", new Vector3(0f, 1.2f, -0.2f));
        Child(c.VisualHolderTrans, "Bag", new Vector3(0f, 0.9f, -0.3f));
        var hitbox = Child(go.transform, "Hitbox", new Vector3(0f, 0.9f, 0f));
        hitbox.gameObject.AddComponent<Collider>();
        hitbox.gameObject.AddComponent<Hitbox>().OwnerChar = c;
        c.Hitboxes = new[] { hitbox.GetComponent<Hitbox>() };
        c.CharMoveBlockCollider = Child(go.transform, "MoveBlock", Vector3.zero).gameObject.AddComponent<Collider>();
        Child(go.transform, "Footsteps", Vector3.zero).gameObject.AddComponent<SoundPlayer>();
        Child(go.transform, "Pouch", Vector3.zero);
        if (ai) go.AddComponent<CharacterAI>().AIStatesRoot = Child(go.transform, "AIStates", Vector3.zero);

        go.SetActive(true);
        CharacterManager.Instance.Characters[c.UID.Value] = c;
        c.Equip((Weapon)c.GiveItem(SwordID));
        return c;
    }
}
