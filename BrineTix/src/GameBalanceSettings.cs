/*
 * Unity asset gathering match-wide balance data: the race assets, a base range, the economy and
 * augment rules, and arrays of classes, pairs, augments and starting relics. The class, pair,
 * augment and relic arrays start as empty arrays and the config objects as new instances. Only
 * races has no initializer. It has no methods, so the fields are read by whatever code loads the
 * asset.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Game balance", fileName = "GameBalance")]
    public sealed class GameBalanceSettings : ScriptableObject
    {
        [Tooltip("Первые четыре: elves, undead, humans, wolves. Новые расы добавляйте в конец.")]
        public RaceDefinition[] races;
        [Tooltip("Технический радиус собственной клетки. Не включается в подпись дальности.")]
        public float baseRangeCells = 1f;
        public EconomyConfig economy = new EconomyConfig();
        [Tooltip("Классы героев (docs/v2/MARKS.md): у каждого героя не больше одного класса.")]
        public ClassConfig[] classes = new ClassConfig[0];
        [Tooltip("Пары героев (docs/v2/MARKS.md): у каждого героя не больше одной пары.")]
        public PairConfig[] pairs = new PairConfig[0];
        [Tooltip("Усиления матча (docs/v2/AUGMENTS.md).")]
        public AugmentConfig[] augments = new AugmentConfig[0];
        public AugmentRulesConfig augmentRules = new AugmentRulesConfig();
        [Tooltip("Стартовые реликвии (docs/v3/ACCOUNT_LEVEL.md § 6): -1 или 0 в рычаге — обычное правило.")]
        public RelicConfig[] relics = new RelicConfig[0];
    }
}
