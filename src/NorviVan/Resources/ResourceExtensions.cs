/*
 * Portrait lookups on ResourceManager that try the unit's configured sprite path first and then
 * fall back to fixed sprites. The big-portrait lookup chains through the small-portrait lookup, so
 * a unit with only a small portrait gets that portrait before the generic default does.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace NorviVan
{
	public static class ResourceExtensions
	{
		static Sprite FallbackSmallPortrait(this ResourceManager resources, int fallbackSide = 0)
		{
			string path;

			// Side 0 selects one fixed portrait and any other value selects the second.
			if (fallbackSide == 0)
				path = "Assets/Sprites/Characters/portraits/portrait_small_ginger";
			else
				path = "Assets/Sprites/Characters/portraits/portrait_small_zombie1";

			return resources.GetSprite(path);
		}

		public static Sprite GetSmallPortrait(this ResourceManager resources, CombatUnitConfig unit, int fallbackSide = 0, bool useFallback = true)
		{
			// A null unit or null visuals give a null path, which goes straight to the fallback.
			string path = unit?.visuals?.portrait;

			if (!string.IsNullOrEmpty(path))
			{
				var result = resources.GetSprite(path);

				if (result != null)
					return result;
			}

			if (!useFallback)
				return null;

			return FallbackSmallPortrait(resources, fallbackSide);
		}

		public static Sprite GetBigPortrait(this ResourceManager resources, CombatUnitConfig unit, bool fallback = true)
		{
			string path = unit?.visuals?.bigPortrait;

			if (!string.IsNullOrEmpty(path))
			{
				var result = resources.GetSprite(path);

				if (result != null)
					return result;
			}

			{
				// Fallback is off here, so a missing small portrait falls through to the
				// big-portrait default instead of the small one.
				var result = GetSmallPortrait(resources, unit, fallbackSide: 0, false);

				if (result != null)
					return result;
			}

			if (!fallback)
				return null;

			return resources.GetSprite("Assets/Sprites/Characters/portraits/portrait_blondpal");
		}
	}
}
