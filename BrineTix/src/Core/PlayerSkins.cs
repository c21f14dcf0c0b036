/*
 * Defines skin data in two forms: serializable records whose public fields default to empty
 * strings (a chosen hero and skin pair, and a catalog document with its list of entries), and
 * HeroSkin, whose readonly fields are set once by its constructor and cannot change afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix.Core {
/// <summary>
/// Выбранный скин героя.
/// </summary>
[Serializable]
public sealed class HeroSkinChoice {
    public string hero = "", skin = "";
}

/// <summary>
/// Скин героя: его герой, имя, редкость, описание и возможность крафта.
/// </summary>
public sealed class HeroSkin {
    public readonly string id, heroId, name, description;
    public readonly bool craftable;
    public readonly int rarity;

    /// <summary>
    /// craftable defaults to true, the same default that SkinCatalogEntry uses for its craftable
    /// field.
    /// </summary>
    public HeroSkin(string id, string heroId, string name, int rarity, string description,
        bool craftable = true) {
        this.id = id;
        this.heroId = heroId;
        this.name = name;
        this.rarity = rarity;
        this.description = description;
        this.craftable = craftable;
    }
}

[Serializable] public sealed class SkinCatalogDocument {
    public List<SkinCatalogEntry> skins = new List<SkinCatalogEntry>();
}

[Serializable] public sealed class SkinCatalogEntry {
    public string id = "", hero = "", name = "", description = "";
    public bool craftable = true;
    public int rarity;
}
}
