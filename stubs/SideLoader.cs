// Stand-in for the SideLoader library: the template types the plug-in derives from, the VFX
// lookup, and the loading that calls the plug-in: every *.xml of a folder is read (SL_StatusEffect
// and SL_Item roots, the derived types found through ICustomModel), the prefab is built and each
// template's GameModel component is added and filled by ApplyToComponent. The way back writes a
// template from a prefab's components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    /// <summary>A template type that SideLoader maps to a component type of the game.</summary>
    public interface ICustomModel
    {
        Type SLTemplateModel { get; }
        Type GameModel { get; }
    }

    public abstract class SL_Effect
    {
        public float Delay;

        public abstract void ApplyToComponent<T>(T component) where T : Component;
        public abstract void SerializeEffect<T>(T effect) where T : Effect;
    }

    public class SL_RemoveStatusEffect : SL_Effect
    {
        /// <summary>The identifier of the status to remove.</summary>
        public string StatusIdentifier;

        public override void ApplyToComponent<T>(T component) =>
            (component as RemoveStatusEffect).StatusIdentifier = StatusIdentifier;

        public override void SerializeEffect<T>(T effect) =>
            StatusIdentifier = (effect as RemoveStatusEffect).StatusIdentifier;
    }

    public abstract class SL_ItemExtension
    {
        public abstract void ApplyToComponent<T>(T component) where T : Component;
        public abstract void SerializeComponent<T>(T extension) where T : ItemExtension;
    }

    public class SL_EffectTransform
    {
        public string TransformName;
        public List<SL_Effect> Effects = new List<SL_Effect>();
    }

    public class SL_StatusEffect
    {
        public string NewStatusID;

        /// <summary>Seconds; 0 = until removed.</summary>
        public float Lifespan;

        public List<SL_EffectTransform> Effects = new List<SL_EffectTransform>();

        /// <summary>Builds the status prefab and registers it by its identifier.</summary>
        public StatusEffect Apply()
        {
            var go = new GameObject(NewStatusID);
            go.SetActive(false);
            var status = go.AddComponent<StatusEffect>();
            status.IdentifierName = NewStatusID;
            status.Lifespan = Lifespan;
            foreach (var holder in Effects)
            {
                var child = new GameObject(holder.TransformName);
                child.transform.SetParent(go.transform, false);
                foreach (var template in holder.Effects)
                {
                    var effect = (Effect)child.AddComponent(SL.GameModelOf(template));
                    effect.Delay = template.Delay;
                    template.ApplyToComponent<Component>(effect);
                }
            }
            ResourcesPrefabManager.Instance.AddStatusEffectPrefab(status);
            return status;
        }

        /// <summary>The template of a status prefab, written from its effects.</summary>
        public static SL_StatusEffect FromPrefab(StatusEffect status)
        {
            var template = new SL_StatusEffect { NewStatusID = status.IdentifierName, Lifespan = status.Lifespan };
            foreach (Transform child in status.transform)
            {
                var holder = new SL_EffectTransform { TransformName = child.name };
                foreach (var effect in child.GetComponentsInChildren<Effect>(true))
                {
                    var effectTemplate = (SL_Effect)SL.TemplateOf(effect);
                    if (effectTemplate == null) continue;
                    effectTemplate.Delay = effect.Delay;
                    effectTemplate.SerializeEffect<Effect>(effect);
                    holder.Effects.Add(effectTemplate);
                }
                template.Effects.Add(holder);
            }
            return template;
        }
    }

    public class SL_Item
    {
        public int Target_ItemID;
        public int New_ItemID;
        public string Name;
        public List<SL_ItemExtension> ItemExtensions = new List<SL_ItemExtension>();

        /// <summary>Registers a copy of the target's prefab under the new id, with the extensions.</summary>
        public Item Apply()
        {
            var target = ResourcesPrefabManager.Instance.GetItemPrefab(Target_ItemID);
            if (!target) throw new InvalidDataException("SL_Item " + New_ItemID + ": no item " + Target_ItemID + " to copy.");
            var item = UnityEngine.Object.Instantiate(target);
            item.ItemID = New_ItemID;
            item.Name = string.IsNullOrEmpty(Name) ? target.Name : Name;
            item.name = item.Name;
            foreach (var template in ItemExtensions)
            {
                var extension = item.gameObject.AddComponent(SL.GameModelOf(template));
                template.ApplyToComponent(extension);
            }
            ResourcesPrefabManager.Instance.AddItemPrefab(item);
            return item;
        }

        /// <summary>The template of an item prefab, written from its extensions.</summary>
        public static SL_Item FromPrefab(Item item)
        {
            var template = new SL_Item { Target_ItemID = item.ItemID, New_ItemID = item.ItemID, Name = item.Name };
            foreach (var extension in item.GetComponentsInChildren<ItemExtension>(true))
            {
                var extensionTemplate = (SL_ItemExtension)SL.TemplateOf(extension);
                if (extensionTemplate == null) continue;
                extensionTemplate.SerializeComponent<ItemExtension>(extension);
                template.ItemExtensions.Add(extensionTemplate);
            }
            return template;
        }
    }

    public static class SL_PlayVFX
    {
        public enum VFXPrefabs
        {
            NONE,
            VFX_Sparks,
            VFX_Smoke,
            VFX_Flash,
            VFX_WeaponGlow,
        }

        /// <summary>The game's VFX prefab of that name; null for NONE.</summary>
        public static GameObject GetVfxSystem(VFXPrefabs name) =>
            name == VFXPrefabs.NONE ? null : GameContent.VfxPrefab(name.ToString())?.gameObject;

        /// <summary>The name of a VFX system or of a copy of one; NONE when none fits.</summary>
        public static VFXPrefabs GetVFXSystemEnum(VFXSystem system) =>
            Enum.TryParse(system.name.Replace("(Clone)", ""), out VFXPrefabs found) ? found : VFXPrefabs.NONE;
    }

    /// <summary>The loading of templates, as SideLoader does it at start.</summary>
    public static class SL
    {
        private static Type[] s_models;

        /// <summary>Every template type that implements ICustomModel, in the loaded assemblies.</summary>
        private static Type[] Models => s_models ?? (s_models = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(ICustomModel).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .ToArray());

        private static XmlSerializer Serializer(Type root) =>
            new XmlSerializer(root, Models.Append(typeof(SL_RemoveStatusEffect)).ToArray());

        internal static Type GameModelOf(object template) => template is ICustomModel model
            ? model.GameModel
            : template is SL_RemoveStatusEffect ? typeof(RemoveStatusEffect)
            : throw new InvalidDataException(template.GetType().Name + " has no game model.");

        internal static object TemplateOf(Component component)
        {
            foreach (var type in Models)
            {
                var template = (ICustomModel)Activator.CreateInstance(type);
                if (template.GameModel == component.GetType()) return template;
            }
            return component is RemoveStatusEffect ? new SL_RemoveStatusEffect() : null;
        }

        /// <summary>Reads and applies every *.xml template of the folder, in name order.</summary>
        public static void LoadFolder(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    LoadTemplate(File.ReadAllText(file));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Error  :SideLoader] " + Path.GetFileName(file) + ": " + (e.InnerException ?? e).Message);
                }
            }
        }

        /// <summary>Reads one template and applies it.</summary>
        public static void LoadTemplate(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var root = doc.DocumentElement.Name;
            if (root == nameof(SL_StatusEffect)) Read<SL_StatusEffect>(xml).Apply();
            else if (root == nameof(SL_Item)) Read<SL_Item>(xml).Apply();
            else throw new InvalidDataException("unknown template root " + root);
        }

        private static T Read<T>(string xml)
        {
            using (var reader = new StringReader(xml)) return (T)Serializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>The template as XML.</summary>
        public static string Write(object template)
        {
            using (var writer = new StringWriter())
            {
                Serializer(template.GetType()).Serialize(writer, template);
                return writer.ToString();
            }
        }
    }
}
