/*
 * Hero artwork sizes used by UI screens: fixed constants plus sizes derived from card or content
 * width.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>Hero artwork sizes used by the UI screens.</summary>
    public static class HeroArtworkLayout
    {
        public static float CatalogSize(float cardWidth)=>cardWidth-12;
        /// <summary>
        /// Example: width 600 gives 204; widths above about 706 cap at 240.
        /// </summary>
        public static float DetailSize(float contentWidth)=>Mathf.Min(240,contentWidth*.34f);
        public const float BackpackSize=148;
        public static readonly Vector2 TavernSize=new Vector2(256,384);
        public const float OwnerSize=35;
    }
}
