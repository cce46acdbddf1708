/*
 * Runs script lines against a small world of three characters. Start attaches the plug-in
 * component to a new object and has SideLoader load the template folder. BuildWorld replaces the
 * characters and advances the engine one frame. Run turns each line into a call on those
 * characters or on the item and status prefabs. A name that matches nothing, or an argument that
 * cannot be read, is printed as a one-line message, so one bad line does not end the script.
 * Program calls Start, then BuildWorld, then Run once per script line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using CustomEffects;
using SideLoader;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: starts the plug-in as BepInEx does, has SideLoader read the templates,
    /// builds the world and runs script commands as game events.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Fixed step of one thirtieth of a second, used for the single step after building the
        /// world and as the step size of every wait command.
        /// </summary>
        public const float FrameTime = 1f / 30f;

        public static CustomEffectsPlugin Plugin { get; private set; }
        /// <summary>
        /// The only characters a command can name: Who searches just these three, and BuildWorld
        /// replaces all of them.
        /// </summary>
        public static Character Player { get; private set; }
        public static Character Ally { get; private set; }
        public static Character Bandit { get; private set; }

        /// <summary>The plug-in lives on an object kept for the whole run; the templates are read once.</summary>
        public static void Start(string templatesFolder)
        {
            // Uses the Unity bool conversion, so a second call while the plug-in component still
            // exists returns at once and the templates are not read twice.
            if (Plugin) return;
            // The plug-in is attached before SL.LoadFolder, so it is already in place when
            // SideLoader reads the templates.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<CustomEffectsPlugin>();
            SL.LoadFolder(templatesFolder);
        }

        /// <summary>
        /// Player: this client's local player. Ally: another client's player. Bandit: an AI, controlled
        /// here since this client hosts the session.
        /// </summary>
        public static void BuildWorld()
        {
            // Destroys the characters of an earlier build; on the first call all three are still
            // null, and the bool check skips them.
            foreach (var c in new[] { Player, Ally, Bandit }) if (c) UnityEngine.Object.Destroy(c.gameObject);
            // The manager's UID map is cleared as well, so it keeps no entries for destroyed
            // characters; SpawnCharacter creates the manager when there is none.
            if (CharacterManager.Instance) CharacterManager.Instance.Characters.Clear();
            // The two flags are local player and AI: only Player is local and only Bandit is an
            // AI.
            Player = GameContent.SpawnCharacter("Player", new Vector3(0f, 0f, 0f), true, false);
            Ally = GameContent.SpawnCharacter("Ally", new Vector3(3f, 0f, 0f), false, false);
            Bandit = GameContent.SpawnCharacter("Bandit", new Vector3(0f, 0f, 4f), false, true);
            // TryUnlockSkill gives the Bandit its own copy of the active skill prefab rather than
            // the prefab itself.
            Bandit.Inventory.TryUnlockSkill((Skill)ResourcesPrefabManager.Instance.GetItemPrefab(GameContent.ActiveSkillID));
            // Advances the world by one frame before any script line runs.
            Engine.Step(FrameTime);
        }

        /// <summary>
        /// Tokens are split on spaces and tabs with empty entries dropped, so "hit  Player\tBandit"
        /// gives three tokens: the command "hit", then "Player" and "Bandit".
        /// </summary>
        public static void Run(string line)
        {
            var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a[0])
                {
                    // The seconds are parsed with the invariant culture, so "0.5" reads the same
                    // under any system locale.
                    case "wait": Engine.Run(float.Parse(a[1], CultureInfo.InvariantCulture), FrameTime); break;
                    case "scene": Console.Write(Scene()); break;
                    // status <target> <id> [<source>]: a fourth token names the source, otherwise
                    // the source is null. The ?. never skips the call, because Who throws instead
                    // of returning null.
                    case "status": Who(a[1])?.StatusEffectMngr.AddStatusEffect(Status(a[2]), a.Length > 3 ? Who(a[3]) : null, null); break;
                    case "template": Console.WriteLine(Template(a[1])); break;
                    case "hit": Hit(Who(a[1]), Who(a[2])); break;
                    case "block": Block(Who(a[1]), Who(a[2])); break;
                    // A character that is not targetable is refused; the refusal is printed, not
                    // thrown.
                    case "lock": if (!Who(a[1]).TargetingSystem.LockOn(Who(a[2]))) Console.WriteLine(a[2] + " cannot be targeted"); break;
                    case "buildup":
                        // buildup <target> <id> <source> <amount>: the arguments are evaluated
                        // left to right, so an unknown target or status is reported before a
                        // missing or malformed amount.
                        Who(a[1]).StatusEffectMngr.AddStatusEffectBuildUp(Status(a[2]), float.Parse(a[4], CultureInfo.InvariantCulture), Who(a[3]));
                        break;
                    // ItemOf finds the item or gives a new one; an item that is not a weapon fails
                    // the cast and is reported as an unreadable line.
                    case "equip": Who(a[1]).Equip((Weapon)ItemOf(Who(a[1]), a[2])); break;
                    case "sheathe": Who(a[1]).Sheathe(); break;
                    case "drop": Who(a[1]).Drop(ItemOf(Who(a[1]), a[2])); break;
                    case "bag": Who(a[1]).PutOnBag(ItemOf(Who(a[1]), a[2])); break;
                    default: Console.WriteLine("unknown command: " + a[0]); break;
                }
            }
            catch (UnknownNameException e)
            {
                // The exception's message is the whole response, for example "no character named
                // Bob".
                Console.WriteLine(e.Message);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is InvalidCastException)
            {
                // Only these three kinds become a message: a missing token, a number that does not
                // parse, or a failed cast. Any other exception leaves Run.
                Console.WriteLine("cannot read: " + line);
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive, and destroyed or unset characters are skipped. If
        /// two characters share a name, the first in the order Player, Ally, Bandit wins.
        /// </summary>
        private static Character Who(string name) =>
            new[] { Player, Ally, Bandit }.FirstOrDefault(c => c && c.Name == name) ?? throw new UnknownNameException("no character named " + name);

        /// <summary>
        /// Gives back the registered prefab itself, and the status calls receive it as it is.
        /// </summary>
        private static StatusEffect Status(string id) =>
            ResourcesPrefabManager.Instance.GetStatusEffectPrefab(id) ?? throw new UnknownNameException("no status named " + id);

        /// <summary>The character's item of that id, or a new one given to it.</summary>
        private static Item ItemOf(Character c, string id)
        {
            // The id must be an integer token: "abc" throws FormatException and is reported as
            // unreadable.
            var itemID = int.Parse(id, CultureInfo.InvariantCulture);
            // Searches all children, inactive ones included, and skips skills, so a learned skill
            // with the same id is never taken. "equip Player 2000010" finds the sword that
            // SpawnCharacter already gave; only when nothing is found is a copy given. A null from
            // GiveItem, meaning no prefab, becomes an unknown-name error.
            return c.GetComponentsInChildren<Item>(true).FirstOrDefault(i => i.ItemID == itemID && !(i is Skill))
                ?? c.GiveItem(itemID) ?? throw new UnknownNameException("no item with id " + id);
        }

        /// <summary>The dealer's weapon strikes the victim's hitbox.</summary>
        public static void Hit(Character dealer, Character victim)
        {
            // A hit built by hand, as if a raycast had struck the victim's first hitbox at the
            // victim's position.
            var hit = new RaycastHit { collider = victim.Hitboxes[0].GetComponent<Collider>(), point = victim.transform.position };
            // The direction points from the dealer to the victim, and HasHit on the dealer's
            // main-hand weapon decides what is struck.
            dealer.CurrentWeapon.HasHit(hit, victim.transform.position - dealer.transform.position);
        }

        public static void Block(Character dealer, Character victim)
        {
            var weapon = dealer.CurrentWeapon;
            // The block carries the weapon's base damage as a single entry, both angles at zero
            // and knock-back 1.
            victim.ReceiveBlock(weapon, new DamageList(weapon.Damage), victim.transform.position - dealer.transform.position, 0f, 0f, dealer, 1f);
        }

        public static string Template(string id)
        {
            // The id is tried as a status identifier first and as a numeric item id only after
            // that, so an identifier that is also a number gives the status. The prefab found is
            // written back out as SideLoader template text.
            var status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(id);
            if (status) return SL.Write(SL_StatusEffect.FromPrefab(status));
            var item = int.TryParse(id, out var itemID) ? ResourcesPrefabManager.Instance.GetItemPrefab(itemID) : null;
            if (item) return SL.Write(SL_Item.FromPrefab(item));
            throw new UnknownNameException("no status or item named " + id);
        }

        /// <summary>Each root object's tree, with its world position and state.</summary>
        public static string Scene()
        {
            var text = new StringBuilder();
            foreach (var root in Engine.Roots)
                if ((root.hideFlags & HideFlags.HideInHierarchy) == 0) Tree(root.transform, 0, text);
            return text.ToString();
        }

        private static void Tree(Transform t, int depth, StringBuilder text)
        {
            // Depth-first with two spaces of indent per level: a root gets none, its child two and
            // a grandchild four.
            text.Append(' ', depth * 2).Append(t.name).Append(' ').Append(t.position);
            // This is the object's own flag, so a child under an inactive parent is not marked
            // itself.
            if (!t.gameObject.activeSelf) text.Append(" [inactive]");
            var renderer = t.GetComponent<Renderer>();
            if (renderer && !renderer.enabled) text.Append(" [renderer off]");
            var particles = t.GetComponent<ParticleSystem>();
            // Requiring activeInHierarchy keeps a system that is still flagged as playing under an
            // inactive parent from showing [playing].
            if (particles && particles.isPlaying && t.gameObject.activeInHierarchy) text.Append(" [playing]");
            text.AppendLine();
            foreach (Transform child in t) Tree(child, depth + 1, text);
        }

        /// <summary>
        /// Private, so only Run's handler catches it, and its message is printed as it is.
        /// </summary>
        private sealed class UnknownNameException : Exception
        {
            public UnknownNameException(string message) : base(message)
            {
            }
        }
    }
}
