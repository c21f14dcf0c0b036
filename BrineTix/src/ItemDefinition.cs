/*
 * Unity asset pairing an item's ItemDef parameters with optional artwork, stored as a plain Object
 * so either a Texture2D or a Sprite fits.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Item", fileName = "Item")]
    public sealed class ItemDefinition : ScriptableObject
    {
        [Tooltip("Картинка предмета: Texture2D или Sprite. Без картинки остаётся чёрный круг.")]
        public UnityEngine.Object artwork;
        public ItemDef parameters = new ItemDef();
    }
}
