/*
 * Unity asset for one race. ToData copies its id, display name, colour string, bonus type and
 * text, low-HP threshold and bonuses into a RaceConfig.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Race", fileName = "NewRace")]
    public sealed class RaceDefinition : ScriptableObject
    {
        public string id;
        public string displayName;
        public string color = "ffffff";
        public string bonusType = "none";
        [Tooltip("Бонусы за 1 / 2 / 4 разных героя на поле.")]
        public float[] bonuses = new float[3];
        [TextArea] public string bonusDescription;
        [Range(0f, 1f), Tooltip("Порог HP цели для бонуса урона по раненым (0,5 = 50%).")]
        public float lowHealthThreshold = .5f;

        /// <summary>
        /// Cloning gives the RaceConfig its own bonuses array, so later edits to the asset's array
        /// do not reach it.
        /// </summary>
        public RaceConfig ToData() => new RaceConfig
        {
            id = id, name = displayName, color = color, bonusType = bonusType, bonusDescription = bonusDescription,
            lowHealthThreshold = lowHealthThreshold, bonuses = (float[])bonuses.Clone()
        };
    }
}
