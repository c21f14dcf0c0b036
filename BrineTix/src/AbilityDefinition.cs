/*
 * Unity asset holding one ability's AbilityConfig, which every hero referencing the asset shares;
 * ToData returns parameters.Copy() rather than the field itself.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    // Переиспользуемый блок механики: атака, пассивка или ульта.
    [CreateAssetMenu(menuName = "BrineTix/Ability", fileName = "NewAbility")]
    public sealed class AbilityDefinition : ScriptableObject
    {
        [Tooltip("Переиспользуемая механика. Параметры общие для всех героев, ссылающихся на эту карточку.")]
        public AbilityConfig parameters = new AbilityConfig();
        public AbilityConfig ToData() => parameters.Copy();
    }
}
