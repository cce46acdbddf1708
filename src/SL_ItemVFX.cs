/*
 * Holds an item's VFX settings as a SideLoader template and copies them to and from the game's
 * ItemVFX component. ApplyToComponent writes each field onto the component and logs what was read,
 * and SerializeComponent reads the fields back. A null VFX list is treated as empty in both
 * directions.
 */
using SideLoader;
using System;
using System.Xml.Serialization;
using UnityEngine;

namespace CustomEffects
{
	[Serializable]
	public class SL_ItemVFX : SL_ItemExtension, ICustomModel
	{
		/// <summary>
		/// Each entry is read from a VFX element nested inside the outer VFX element.
		/// </summary>
		[XmlArrayItem("VFX")]
		public ItemVFXSet[] VFX;

		public ItemVFXFit Fit = ItemVFXFit.Auto;

		public Vector3 Offset = Vector3.zero;

		public Vector3 Rotation = Vector3.zero;

		public float Scale = 1f;

		public float SizeMultiplier = 1f;

		public bool ShowInHand = true;

		public bool ShowSheathed = true;

		public bool ShowOnGround = true;

		/// <summary>
		/// The bag display is the only placement that defaults to off.
		/// </summary>
		public bool ShowOnBag = false;

        public Type SLTemplateModel => typeof(SL_ItemVFX);

		public Type GameModel => typeof(ItemVFX);

        public override void ApplyToComponent<T>(T component)
		{
			ItemVFX iVFX = component as ItemVFX;

			// Cloning gives the component its own array, so replacing a slot in either array later
			// leaves the other unchanged.
			iVFX.VFX = (ItemVFXSet[])(VFX ?? Array.Empty<ItemVFXSet>()).Clone();

			iVFX.Fit = Fit;
			iVFX.Offset = Offset;
			iVFX.Rotation = Rotation;
			iVFX.Scale = Scale;
			iVFX.SizeMultiplier = SizeMultiplier;
			iVFX.ShowInHand = ShowInHand;
			iVFX.ShowSheathed = ShowSheathed;
			iVFX.ShowOnGround = ShowOnGround;
			iVFX.ShowOnBag = ShowOnBag;

			// An empty list only produces a warning, and the other settings are still applied.
			if (iVFX.VFX.Length == 0)
			{
				CustomEffectsPlugin.Log.LogWarning($"{nameof(SL_ItemVFX)} ({component.gameObject.name}): no VFX were read - "
					+ "nothing will show. Each entry must be a <VFX> element "
					+ "inside <VFX>.");
			}
			else
			{
				CustomEffectsPlugin.Log.LogMessage($"{nameof(SL_ItemVFX)} ({component.gameObject.name}): "
					+ string.Join(", ", Array.ConvertAll(iVFX.VFX, s => s.ToString()))
					+ $", Fit={Fit}.");
			}
		}

        public override void SerializeComponent<T>(T extension)
		{
			ItemVFX iVFX = extension as ItemVFX;

			// The clone keeps this template's array apart from the component's, so later changes
			// to one do not affect the other.
			VFX = (ItemVFXSet[])(iVFX.VFX ?? Array.Empty<ItemVFXSet>()).Clone();

			Fit = iVFX.Fit;
			Offset = iVFX.Offset;
			Rotation = iVFX.Rotation;
			Scale = iVFX.Scale;
			SizeMultiplier = iVFX.SizeMultiplier;
			ShowInHand = iVFX.ShowInHand;
			ShowSheathed = iVFX.ShowSheathed;
			ShowOnGround = iVFX.ShowOnGround;
			ShowOnBag = iVFX.ShowOnBag;
		}
	}
}
