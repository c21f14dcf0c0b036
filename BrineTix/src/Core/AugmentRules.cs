/*
 * Serializable data holders for augments: one augment's definition, rule settings with default
 * wave, card, reroll and choice-time values, and a picked augment id with a string parameter, both
 * empty by default.
 */
using System;
using Random = System.Random;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class AugmentConfig
    {
        public string id, name, description, kind;
        public int tier;
        public float power, extra;
    }

    [Serializable]
    public sealed class AugmentRulesConfig
    {
        public int[] waves = { 5, 10, 15, 20 };
        public int[] waveTier = { 0, 0, 0, 1 };
        public int[] cards = { 3, 2 };
        public int[] rerolls = { 1, 0 };
        public int choiceSeconds = 20;
    }

    [Serializable]
    public sealed class AugmentPick
    {
        public string id = "";
        public string param = "";
    }
}
