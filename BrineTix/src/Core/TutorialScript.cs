/*
 * Holds the settings of a scripted battle: hero offers, a boss item, a crystal floor, the
 * opponent's heroes, and health and speed multipliers for bot copies and the boss. FirstBattle
 * returns one fixed instance with three offers, while Map and Waves are shared constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrineTix.Core {
    public sealed class TutorialScript {
        public int crystalFloor;
        public List<string[]> offers = new List<string[]>();
        public string bossItem = "";
        public bool holdPreparation = true;
        public bool allowEasyOpponent;
        public string[] opponentHeroes = Array.Empty<string>();
        public float botCopyHealthMultiplier = 1f;
        public float botCopySpeedMultiplier = 1f;
        public int bossWave;
        public float bossHealthMultiplier = 1f;
        public float bossSpeedMultiplier = 1f;
        public const int Map = 0;
        public const int Waves = 3;

        /// <summary>
        /// Orders slot indices by how many path samples lie closer than 2.5 to the slot, most
        /// first, with ties broken by lower index. The path is sampled at map.At(0), At(0.2), and
        /// so on, for length × 5 samples, at least one: length 4 gives 20 samples up to At(3.8).
        /// </summary>
        public static int[] Cells(MapDef map) {
            return Enumerable.Range(0, map.slots.Length).OrderByDescending(i => Enumerable.Count(
                Enumerable.Range(0, Math.Max(1, (int)(map.length * 5))), j => Vec.Distance(map.slots[i], map.At(j * .2f)) < 2.5f
            )).ThenBy(i => i).ToArray();
        }

        public static TutorialScript FirstBattle() {
            return new TutorialScript {
                offers = new List<string[]> {
                    new[] { "bran", "lira", "morr" },
                    new[] { "bran", "mira", "fang" },
                    new[] { "taire", "vespa", "runa" }
                },
                bossItem = "damage",
                crystalFloor = 10,
                allowEasyOpponent = true,
                opponentHeroes = new[] { "bran", "lira" },
                botCopyHealthMultiplier = .35f,
                botCopySpeedMultiplier = .65f,
                bossWave = 3,
                bossHealthMultiplier = .65f,
                bossSpeedMultiplier = .75f
            };
        }
    }
}
