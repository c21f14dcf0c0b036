using System;
using UnityEngine;

namespace BrineTix {
/// <summary>
/// Маски перекраски в фиолетовый на волне босса для наклонной картинки и картинки
/// «Сверху» одной записи палитры карты.
/// </summary>
[Serializable]
public sealed class PaintedPileBossMask {
    [Tooltip("id записи палитры карты (например grove_H1_rune_crystal).")]
    public string propId = "";
    [Tooltip("Маска перекраски в фиолетовый на волне босса (одноканальная, совпадает с наклонной картинкой). scripts/prepare-arena03-obstacles.py.")]
    public Texture2D inclinedMask;
    /// <summary>
    /// The top picture gets its own mask rather than reusing inclinedMask, since the two pictures
    /// are laid out separately.
    /// </summary>
    [Tooltip("То же для картинки «Сверху».")]
    public Texture2D topMask;
}
}
