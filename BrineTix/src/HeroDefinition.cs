/*
 * Unity asset describing one hero: identity, race, 1-star stats, attack, passive and ultimate
 * ability assets, star bonuses, texts and visuals. ToData validates the required references and
 * builds a HeroConfig, turning the race into its id, the model into its name and each ability
 * asset into its own data. Portrait, artwork, preview, quote and wolfDecoration are not passed by
 * ToData, so they serve only the Unity side.
 */
using System;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Hero", fileName = "NewHero")]
    public sealed class HeroDefinition : ScriptableObject
    {
        [Header("Герой")]
        [Tooltip("Постоянный уникальный ID: a-z, 0-9, _. Не меняйте после публикации.")]
        public string id;
        public string displayName;
        public RaceDefinition race;
        [Range(0, 3)] public int rarity;
        [Tooltip("Порядок в каталоге внутри расы; при равенстве используется ID.")]
        public int order;

        [Header("Характеристики 1★")]
        [Min(.01f)] public float damage = 10f;
        [Tooltip("Отдельный базовый урон для 1, 2, 3 и 4★. Пустой массив — совместимость со старым балансом.")]
        public float[] damageByStars = Array.Empty<float>();
        [Min(.01f)] public float attackSpeed = 1f;
        [Tooltip("1 = собственная клетка и соседняя. В интерфейсе: 1 кл.")]
        [Min(.01f)] public float rangeCells = 1f;
        [Min(1f)] public float hp = 100f;

        [Header("Способности")]
        public AbilityDefinition attack;
        public AbilityDefinition passiveSkill;
        public AbilityDefinition ultimateSkill;

        [Header("Бонусы по звёздам")]
        public StarConfig stars = new StarConfig();

        [Header("Описание")]
        public string role;
        [TextArea, Tooltip("[boss] вставляет маску босса в текст. Например: 0,5 с ([boss] 0,125 с). Указывайте только действующие значения способности.")]
        public string description;
        [TextArea, Tooltip("[boss] вставляет ту же маску, что рядом с HP босса.")]
        public string ultimate;

        [Header("Внешний вид")]
        [Tooltip("Обязательная модель. Можно перетащить prefab или импортированную модель.")]
        public GameObject model;
        [Tooltip("Необязательно: если не задан, портрет строится по модели.")]
        public UnityEngine.Object portrait;

        /// <summary>
        /// Hidden from the inspector yet checked by ToData: an empty array passes, but any null or
        /// destroyed entry makes ToData throw.
        /// </summary>
        [HideInInspector] public AbilityDefinition[] skills = Array.Empty<AbilityDefinition>();

        [Tooltip("Отдельная картинка в полный рост для таверны, рекомендуется 2:3. Без картинки используется 3D-модель.")]
        public UnityEngine.Object tavernArtwork;
        [Tooltip("Картинка обычной атаки: Texture2D или Sprite.")]
        public UnityEngine.Object attackArtwork;
        [Tooltip("Картинка пассивки: Texture2D или Sprite.")]
        public UnityEngine.Object passiveArtwork;
        [Tooltip("Картинка ульты: Texture2D или Sprite.")]
        public UnityEngine.Object ultimateArtwork;
        [Tooltip("Добавлять оформление полулюдей-волков к исходной модели.")]
        public bool wolfDecoration;
        [InspectorName("Фраза персонажа"), TextArea(2, 4),
         Tooltip("Необязательная фраза в Кодексе мира. Пустое поле скрывает цитату.")]
        public string quote = "";
        [Tooltip("Необязательно: адрес подробной модели базового облика для 3D-просмотра (HeroPreviews/<имя> = Previews/HeroPreviews/<имя>.prefab). Загружаемый контент: скачивается в фоне, до загрузки просмотр показывает боевую модель.")]
        public string previewModel = "";

        public HeroConfig ToData()
        {
            // Race, attack, model and every skills entry are required, while passive and ultimate
            // may be empty. The checks use Unity's object truth test, so a destroyed asset counts
            // as missing too, and the exception names this asset.
            if (!race || !attack || !model || skills == null ||
                skills.Any(s => !s)) throw new ArgumentException($"{name}: заполните расу, модель и способности");
            // Base damage is damageByStars[0] only when that array has exactly four entries,
            // otherwise damage. For example, {12, 20, 34, 55} gives 12, while an empty array with
            // damage 10 gives 10. The optional passive and ultimate become null when unset, and
            // null description or ultimate text becomes an empty string.
            return new HeroConfig
            {
                stars = stars.Copy(), id = id, name = displayName, raceId = race.id,
                rarity = rarity, damage = damageByStars != null && damageByStars.Length == 4 ? damageByStars[0] : damage,
                attackSpeed = attackSpeed, rangeCells = rangeCells, hp = hp,
                ability = attack.parameters.AttackName, attack = attack.ToData(),
                passive = passiveSkill ? passiveSkill.ToData() : null,
                ultimateSkill = ultimateSkill ? ultimateSkill.ToData() : null,
                damageByStars = (float[])damageByStars.Clone(),
                skills = skills.Select(s => s.ToData()).ToArray(), role = role,
                description = description ?? "", ultimate = ultimate ?? "", model = model.name
            };
        }
    }
}
