using System;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core
{
    /// <summary>
    /// Каталог карт.
    /// </summary>
    [Serializable]
    public sealed class MapCatalogDocument
    {
        public int schema = 2;
        public GridMapData[] maps = Array.Empty<GridMapData>();

        /// <summary>
        /// Проверяет схему и записи и конвертирует их в определения.
        /// Пустые записи и дубликаты ID отклоняются.
        /// Порядок определений — по ID (ordinal).
        /// </summary>
        public MapDef[] Definitions()
        {
            // Only schema 2 is accepted. Any other value is rejected, not converted.
            if (schema != 2)
                throw new ArgumentException(
                    "Неизвестный формат каталога карт: экспортируйте актуальный каталог из Unity");
            if (maps == null || maps.Length == 0)
                throw new ArgumentException("Каталог карт пуст");
            // Null entries are rejected before the grouping reads m.id.
            if (maps.Any(m => m == null))
                throw new ArgumentException("Каталог содержит пустую запись");
            // IDs are compared ordinally, so IDs that differ only in case are distinct.
            if (maps.GroupBy(m => m.id, StringComparer.Ordinal).Any(g => g.Count() > 1))
                throw new ArgumentException("ID карт должны быть уникальны");
            // Ordinal ordering does not depend on the current culture.
            return maps.OrderBy(m => m.id, StringComparer.Ordinal)
                .Select(m => m.ToMapDef())
                .ToArray();
        }
    }
}
