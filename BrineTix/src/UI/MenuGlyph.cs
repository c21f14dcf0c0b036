using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // The outline icon put in front of a menu row. The art carries no colour of
    // its own: it is drawn in --menu-icon-tint, which the theme or a row can
    // override.
    [UxmlElement]
    public partial class MenuGlyph : VisualElement
    {
        // One texture per symbol, loaded on first use and shared by every glyph.
        private static readonly Texture2D[] textures = new Texture2D[System.Enum.GetValues(typeof(MenuSymbol)).Length];
        private static readonly CustomStyleProperty<Color> Tint = new CustomStyleProperty<Color>("--menu-icon-tint");

        private readonly Image art;
        private MenuSymbol selected;

        [UxmlAttribute]
        public MenuSymbol symbol
        {
            get => selected;
            set
            {
                selected = value;
                UpdateArt();
            }
        }

        public MenuGlyph()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("menu-glyph");
            art = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            art.AddToClassList("menu-glyph-art");
            Add(art);
            RegisterCallback<CustomStyleResolvedEvent>(evt =>
            {
                // If the theme leaves --menu-icon-tint unset, the art is drawn white, which is its
                // own colour.
                art.tintColor = evt.customStyle.TryGetValue(Tint, out var color) ? color : Color.white;
            });
            UpdateArt();
        }

        private void UpdateArt()
        {
            if (art == null)
            {
                return; // The art is not built yet.
            }
            var index = (int)selected;
            // If an int cast gives a value outside the enum, the previous art stays.
            if (index < 0 || index >= textures.Length)
            {
                return;
            }
            if (textures[index] == null)
            {
                // The path uses the enum member's name, so renaming a member needs the texture
                // renamed too. A failed load stays null and is tried again next time.
                textures[index] = Resources.Load<Texture2D>("UI/Home/MenuIcons/" + selected);
            }
            art.image = textures[index];
        }
    }
}
