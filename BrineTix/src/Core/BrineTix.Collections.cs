/*
 * Plain data for collection resources: CollectionResourceStack is a serializable, mutable record
 * of an amount held, and CollectionResourceDefinition is an immutable description whose fields can
 * only be set by its constructor.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class CollectionResourceStack
    {
        public string id = "", source = "";
        /// <summary>
        /// Held as a long, so totals are not limited to the int range.
        /// </summary>
        public long quantity;
        public int rewardLevel;
    }

    public sealed class CollectionResourceDefinition
    {
        public readonly string id, name, category, categoryName, art, description, source;
        public readonly int rarity;
        public CollectionResourceDefinition(string id, string name, string category, string categoryName, string art, int rarity, string description, string source)
        {
            this.id = id; this.name = name; this.category = category; this.categoryName = categoryName;
            this.art = art; this.rarity = rarity; this.description = description; this.source = source;
        }
    }
}
