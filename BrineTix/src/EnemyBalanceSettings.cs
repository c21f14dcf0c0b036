/*
 * Unity asset that wraps one EnemyBalanceConfig so it can be created from the BrineTix menu and
 * edited in the inspector.
 */
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Enemy balance", fileName = "EnemyBalance")]
    public sealed class EnemyBalanceSettings : ScriptableObject
    {
        public EnemyBalanceConfig parameters = new EnemyBalanceConfig();
    }
}
