/*
 * Unity asset for one hero skin. It holds a catalogue id and either a replacement model or
 * material overrides for the base prefab. It also holds collection, portrait and tavern images, an
 * optional preview address and effect colours. It has no methods, so the fallbacks named in the
 * tooltips are not applied here.
 */
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Hero skin", fileName = "hero_skin")]
    public sealed class HeroSkinDefinition : ScriptableObject
    {
        [Tooltip("ID из SkinCatalog. Не меняйте после публикации.")]
        public string id;

        [Tooltip("Префаб скина с новой сеткой. Скелет и клипы — от базового героя.")]
        public GameObject model;

        [Tooltip("Картинка в коллекции (карточка и крупный просмотр), рекомендуется 2:3 с фоном: Texture2D или Sprite. Пусто — портрет скина, затем снимок модели.")]
        public Object card;

        [Tooltip("Квадратный портрет скина, как HeroDefinition.portrait (скамейка, рюкзак, карточка героя в бою): Texture2D или Sprite. Пусто — снимок модели скина.")]
        public Object portrait;

        [Tooltip("Картинка в полный рост для таверны, как HeroDefinition.tavernArtwork, рекомендуется 2:3 на прозрачном фоне: Texture2D или Sprite. Пусто — снимок модели скина.")]
        public Object tavernArtwork;

        [Tooltip("Перекраска: материалы поверх базового префаба, по порядку рендереров и слотов. Используется, когда модель не задана.")]
        public Material[] materials = new Material[0];

        [Tooltip("Адрес подробной модели для 3D-просмотра в коллекции (например SkinPreviews/Mira_BlackGold_Preview = Previews/SkinPreviews/Mira_BlackGold_Preview.prefab). Загружаемый контент: скачивается в фоне, до загрузки просмотр показывает боевую модель. Пусто — просмотр показывает model.")]
        public string previewModel = "";

        /// <summary>
        /// All three colour fields default to Color.clear, the transparent value the tooltips treat
        /// as unset.
        /// </summary>
        [Tooltip("Цвет боевых эффектов героя в этом скине (молния, кольца попаданий). Прозрачный — цвет расы, как у базового героя. На бой не влияет.")]
        public Color effectColor = Color.clear;

        [Tooltip("Второй цвет эффектов: тонкая сердцевина молнии и внутреннее кольцо попадания. Прозрачный — без сердцевины.")]
        public Color effectAccent = Color.clear;

        [Tooltip("Цвет эффектов ульты (Бран, Клык, Лира, Морр). Прозрачный — осветлённый effectColor, а если и он пуст — цвет ульты базового героя. На бой не влияет.")]
        public Color ultimateColor = Color.clear;
    }
}
