using System;
using UnityEngine;

namespace BrineTix {
/// <summary>
/// Поправка к нарисованной куче на карте: добавка к сдвигу наклонной картинки
/// (paintedInclined.offset) для одной записи палитры.
/// </summary>
[Serializable]
public sealed class PaintedPileTweak {
    [Tooltip("id записи палитры карты (например debris_PaintedF).")]
    public string propId = "";
    /// <summary>
    /// Added on top of the entry's own paintedInclined.offset. One metre of y rises about 0.71 m on
    /// screen.
    /// </summary>
    [Tooltip("Добавка к paintedInclined.offset, м: x вправо, y вглубь по доске (на экране наклонного вида картинка поднимается на y·sin 45°).")]
    public Vector2 inclinedOffset;
}
}
