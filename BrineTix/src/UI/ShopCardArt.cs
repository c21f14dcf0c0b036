using BrineTix.Content;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// A skin's picture on a shop card: its authored card art, else its portrait. Art not on the
    /// device yet is asked for, and the card stays plain until it comes.
    /// </summary>
    public sealed class SkinPreview : VisualElement
    {
        public SkinPreview(HeroSkin skin)
        {
            AddToClassList("skin-preview");
            var asset = BalanceAssetLibrary.FindSkin(skin.id);
            if (!asset) SkinContent.Request(skin.id);
            var art = CardArt.Resolve(asset?.card);
            if (!(art is Sprite || art is Texture2D) || !art) art = CardArt.Resolve(asset?.portrait);
            if (art is Sprite sprite && sprite) style.backgroundImage = new StyleBackground(sprite);
            else if (art is Texture2D texture && texture) style.backgroundImage = new StyleBackground(texture);
        }
    }

    /// <summary>
    /// Marks an element with its rarity's class, rarity-0 to rarity-4. A negative rarity sets none,
    /// and a higher one takes the last.
    /// </summary>
    public static class RarityStyle
    {
        public static void Apply(VisualElement element, int rarity)
        {
            for (var i = 0; i < 5; i++) element.EnableInClassList("rarity-" + i, rarity >= 0 && Mathf.Min(rarity, 4) == i);
        }
    }
}
