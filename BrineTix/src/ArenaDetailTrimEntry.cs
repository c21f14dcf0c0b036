/*
 * Serializable rule naming a renderer-path fragment and the quality level from which that renderer
 * draws. Flags can limit the rule to the depth pass or hide the renderer in one camera view.
 * ArenaBoardStyle.detailTrims holds a list of these rules.
 */
using UnityEngine;

namespace BrineTix
{
    [System.Serializable]
    public sealed class ArenaDetailTrimEntry
    {
        [Tooltip("Часть пути рендерера под корнем арены (например «Painted pile inclined ground»).")]
        public string match = "";
        [Tooltip("С какого уровня рисуется: 0 «Низкое» … 3 «Ультра»; 4 — никогда.")]
        [Range(0, 4)] public int minimumLevel = 2;
        [Tooltip("Не прятать рендерер, а только выключить проход глубины нарисованной картинки (PileDepth) ниже уровня.")]
        public bool depthPassOnly;
        [Tooltip("Не рисовать в наклонном виде камеры (арена 2: закрыто другими предметами или панелями только в этом виде).")]
        public bool hideInclined;
        [Tooltip("Не рисовать в виде сверху.")]
        public bool hideTop;
        [Tooltip("Зачем (для документации).")]
        public string note = "";
    }
}
