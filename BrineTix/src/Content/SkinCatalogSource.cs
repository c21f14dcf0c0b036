using System;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix.Content
{
    /// <summary>Registers where the packaged skin list lives (Resources/SkinCatalog.json).</summary>
    public static class SkinCatalogSource
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // The packaged list is loaded lazily through AutoLoad. Unload drops a list kept from
            // an earlier play session.
            SkinCatalog.AutoLoad = BuiltIn;
            SkinCatalog.Unload();
        }

        /// <summary>The skin list delivered with the client.</summary>
        public static SkinCatalogDocument BuiltIn()
        {
            var asset = Resources.Load<TextAsset>("SkinCatalog");
            if (asset == null) throw new InvalidOperationException("Нет Resources/SkinCatalog.json (каталог скинов)");
            return Parse(asset.text);
        }

        /// <summary>Parses a skin list document — the packaged one or a downloaded one.</summary>
        public static SkinCatalogDocument Parse(string json)
            => JsonUtility.FromJson<SkinCatalogDocument>(json) ?? new SkinCatalogDocument();
    }
}
