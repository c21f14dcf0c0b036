// Stand-in for Unity's UI Toolkit text assets (UnityEngine.TextCore.Text) and the
// UnityEngine.UIElements.Experimental namespace, not Unity: there is no font engine, so a font
// asset is a named placeholder that style definitions can refer to.
namespace UnityEngine.TextCore.Text
{
    public partial class FontAsset : ScriptableObject { }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Unity's easing curves for experimental animations (the game only imports the namespace).</summary>
    public static partial class Easing
    {
        public static float Linear(float t) => t;
    }
}
