/*
 * Checks SL_ItemVFX, which puts copies of other items' particle emitters on an item's visuals, by
 * equipping items and reading the ItemVFXCopy children and the logged fit choice. The Equip helper
 * registers a new item through SL_Item with one SL_ItemVFX, gives and equips it, then runs a frame
 * so the copies are built. The remaining tests cover three fallbacks: Blade on a shield turns to
 * Mesh, a model that is not blade-shaped turns to Bounds, and a model-less visual is logged as
 * having no model.
 */
using System.Linq;
using SideLoader;
using UnityEngine;
using Xunit;
using static CustomEffects.Tests.World;
using Host = Example.Host;

namespace CustomEffects.Tests
{
    /// <summary>SL_ItemVFX: another item's particle effects on an item.</summary>
    public class ItemVFXTests
    {
        public ItemVFXTests() => World.New();

        /// <summary>
        /// Includes inactive children, so copies hidden while sheathed are still found.
        /// </summary>
        private static ItemVFXCopy[] Copies(Component visual) => visual.GetComponentsInChildren<ItemVFXCopy>(true);

        /// <summary>Equips a new item made from the template and runs a frame; gives back what was logged.</summary>
        private static string Equip(int target, int id, ItemVFXFit fit, params ItemVFXSet[] sets)
        {
            // Registration output is discarded, so only the equip frame's log is returned.
            Capture(() => new SL_Item { Target_ItemID = target, New_ItemID = id, ItemExtensions = { new SL_ItemVFX { VFX = sets, Fit = fit } } }.Apply());
            return Capture(() =>
            {
                Host.Player.Equip((Weapon)Host.Player.GiveItem(id));
                Run(0.1f);
            });
        }

        [Fact]
        public void CopiesSitUnderTheVisualFittedAndFollowTheItemsState()
        {
            var player = Host.Player;
            var sword = (Weapon)player.GiveItem(2000011);
            var output = Capture(() =>
            {
                player.Equip(sword);
                Run(0.1f);
            });

            Assert.Contains("Obsidian from 2000260, 1 emitters, Fit=Auto (Stretch) ratio=1.32", output);
            Assert.Contains("Hailfrost from 2000280, 1 emitters, Fit=Auto (Blade for this entry) blade x -1.24 to -0.04, 10 triangles", output);

            var inHand = Copies(sword.EquippedVisuals);
            Assert.Equal(new[] { "ItemVFX_Obsidian_Glow", "ItemVFX_Hailfrost_Glow" }, inHand.Select(c => c.name));
            Assert.All(inHand, c => Assert.True(c.gameObject.activeSelf));
            var glow = inHand[0].GetComponent<ParticleSystem>();
            // The source blade reaches -0.94 and the host blade -1.24: the glow at -0.49 is stretched about the grip.
            Assert.Equal(-0.49f * 1.24f / 0.94f, sword.EquippedVisuals.transform.InverseTransformPoint(glow.transform.position).x, 3);
            // The shape's x scale divided by 0.9 must equal the same blade ratio, 1.24 / 0.94 ≈
            // 1.32, which matches the logged ratio.
            Assert.Equal(1.24f / 0.94f, glow.shape.scale.x / 0.9f, 3);

            // Sheathing turns the copies off (this template reads back with ShowSheathed false),
            // and equipping again turns them back on.
            Capture(() => { player.Sheathe(); Run(0.1f); });
            Assert.All(inHand, c => Assert.False(c.gameObject.activeSelf));
            Capture(() => { player.Equip(sword); Run(0.1f); });
            Assert.All(inHand, c => Assert.True(c.gameObject.activeSelf));

            // After a drop the in-hand copies are destroyed, so Unity's bool check fails on each.
            // Two fresh copies sit active under the ground visual instead.
            Capture(() => { player.Drop(sword); Run(0.1f); });
            Assert.All(inHand, c => Assert.False(c));
            var onGround = Copies(sword.CurrentVisual);
            Assert.Equal(2, onGround.Length);
            Assert.All(onGround, c => Assert.True(c.gameObject.activeInHierarchy));
        }

        [Fact]
        public void BladeOnAShieldBecomesMesh()
        {
            var output = Equip(2300010, 2300901, ItemVFXFit.Blade, ItemVFXSet.Hailfrost);

            Assert.Contains("(the set has no weapon of this type), 1 emitters, Fit=Blade (shield: Mesh) mesh=Board", output);
            var shape = Copies(Host.Player.LeftHandWeapon.EquippedVisuals)[0].GetComponent<ParticleSystem>().shape;
            Assert.Equal(ParticleSystemShapeType.MeshRenderer, shape.shapeType);
        }

        [Fact]
        public void AModelThatIsNotBladeShapedFallsBackToBounds()
        {
            var output = Equip(2300010, 2300902, ItemVFXFit.Stretch, ItemVFXSet.Obsidian);

            Assert.Contains("Fit=Stretch (not blade-shaped: Bounds) box=(0.60, 0.80, 0.08)", output);
        }

        [Fact]
        public void NoModelGivesOriginal()
        {
            // Registers an inactive visual prefab holding only an ItemVisual, plus a cloned sword
            // that points at it, so the equipped item has no model to fit to.
            var rpm = ResourcesPrefabManager.Instance;
            var visual = new GameObject("EmptyVisual");
            visual.SetActive(false);
            visual.AddComponent<ItemVisual>();
            rpm.AddItemVisualPrefab("Visuals/Empty", visual.transform);
            var item = Object.Instantiate(rpm.GetItemPrefab(GameContent.SwordID));
            item.ItemID = 2000902;
            item.VisualPrefabPath = "Visuals/Empty";
            rpm.AddItemPrefab(item);

            var output = Equip(2000902, 2000903, ItemVFXFit.Bounds, ItemVFXSet.Obsidian);

            Assert.Contains("Fit=Bounds (no model found: Original)", output);
        }

        [Fact]
        public void AMissingSourceItemWarnsOnce()
        {
            var output = Equip(2000010, 2000904, ItemVFXFit.Auto, ItemVFXSet.Meteoric);
            // Dropping builds the ground visual as well. A count of 1 across both logs shows the
            // missing source is warned about only once.
            output += Capture(() =>
            {
                Host.Player.Drop(Host.Player.CurrentWeapon);
                Run(0.1f);
            });

            Assert.Equal(1, Count(output, "SL_ItemVFX: source item 2000265 not found."));
        }

        [Fact]
        public void TheTemplateReadsBack()
        {
            // Single also asserts that the item carries exactly one extension.
            var template = (SL_ItemVFX)SL_Item.FromPrefab(ResourcesPrefabManager.Instance.GetItemPrefab(2000011)).ItemExtensions.Single();

            Assert.Equal(new[] { ItemVFXSet.Obsidian, ItemVFXSet.Hailfrost, ItemVFXSet.Obsidian }, template.VFX);
            Assert.Equal((ItemVFXFit.Auto, false), (template.Fit, template.ShowSheathed));
        }
    }
}
