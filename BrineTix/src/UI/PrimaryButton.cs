using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// Adds the shared controls style sheet to an element, when it is present.
    /// </summary>
    internal static class ControlStyles
    {
        public static void Apply(VisualElement element)
        {
            var sheet = Resources.Load<StyleSheet>("UI/Toolkit/Components/Controls");
            // Each element loads the sheet itself. When it is missing, only the classes remain.
            if (sheet != null) element.styleSheets.Add(sheet);
        }
    }

    /// <summary>
    /// The primary action: a button carrying the shared controls style and the primary button
    /// classes.
    /// </summary>
    [UxmlElement]
    public partial class PrimaryButton : Button
    {
        public PrimaryButton()
        {
            ControlStyles.Apply(this);
            AddToClassList("rg-button");
            AddToClassList("rg-button--primary");
        }
    }
}
