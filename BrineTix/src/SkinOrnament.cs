using UnityEngine;

namespace BrineTix
{
    /// <summary>A skin's accessory: a floating 3D model hung by a flat stand, exactly where a headband always sits. Skinned
    /// bound meshes of a model can never reach its head bone — and a new weapon model is not something the repository may
    /// commit — so the ornament is authored on the character's skeleton, where the live pose carries it for free.</summary>
    public sealed class SkinOrnament : MonoBehaviour { }
}
