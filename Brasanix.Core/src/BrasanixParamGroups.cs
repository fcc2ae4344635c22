/*
 * Gives each parameter section its place in the order Revit lays them out. The Sequence table is
 * the single source: a row's index is its rank, and Build turns every key and every label into a
 * case-insensitive lookup to that index. RankOf first turns the group's ForgeTypeId into a "PG_…"
 * key through KeyOf and looks that up. If the key is missing or unknown, it falls back to the
 * section caption. Anything still unmatched gets int.MaxValue, so an ascending sort puts it after
 * all listed rows.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Разделы списка параметров, в том порядке, в каком раскрывает их <b>сам</b>
    /// Revit — а не по алфавиту.
    ///
    /// <para>Раздел ищется по ключу, собранному из id группы Revit, а если ключ
    /// не найден — по подписи раздела. Неизвестный раздел уходит в конец.</para>
    /// </summary>
    public static class BrasanixParamGroups
    {
        /// <summary>Ключ раздела и его подпись.</summary>
        private static readonly string[][] Sequence =
        {
            new[] {"PG_CONSTRAINTS", "Зависимости"},
            new[] {"PG_CONSTRUCTION", "Строительство"},
            new[] {"PG_REBAR_SET", "Набор арматурных стержней"},
            new[] {"PG_SET", "Набор"},
            new[] {"PG_GRAPHICS", "Графика"},
            new[] {"PG_TEXT", "Текст"},
            new[] {"PG_MATERIALS", "Материалы и отделка"},
            new[] {"PG_DIVISION_GEOMETRY", "Геометрия разделения"},
            new[] {"PG_ELECTRICAL", "Электросети"},
            new[] {"PG_ELECTRICAL_LIGHTING", "Электросети - Освещение"},
            new[] {"PG_ELECTRICAL_LOADS", "Электросети - Нагрузки"},
            new[] {"PG_SEGMENTS_FITTINGS", "Сегменты и соединительные детали"},
            new[] {"PG_PLUMBING", "Сантехника"},
            new[] {"PG_PRIMARY_END", "Основной конец"},
            new[] {"PG_SECONDARY_END", "Второстепенный конец"},
            new[] {"PG_STRUCTURAL", "Несущие конструкции"},
            new[] {"PG_LAYERS", "Слои"},
            new[] {"PG_SLAB_SHAPE_EDIT", "Редактирование формы перекрытия"},
            new[] {"PG_GEOMETRY", "Размеры"},
            new[] {"PG_MECHANICAL", "Механизмы"},
            new[] {"PG_MECHANICAL_AIRFLOW", "Механизмы - Расход"},
            new[] {"PG_MECHANICAL_LOADS", "Механизмы - Нагрузки"},
            new[] {"PG_ANALYTICAL_MODEL", "Аналитическая модель"},
            new[] {"PG_ANALYTICAL_ALIGNMENT", "Выравнивание аналитической модели"},
            new[] {"PG_RELEASES_MEMBER_FORCES", "Снятие связей/усилия для элемента"},
            new[] {"PG_STRUCTURAL_ANALYSIS", "Расчет несущих конструкций"},
            new[] {"PG_FORCES", "Силы"},
            new[] {"PG_MOMENTS", "Моменты"},
            new[] {"PG_IDENTITY_DATA", "Идентификация"},
            new[] {"PG_PHASING", "Стадии"},
            new[] {"PG_ENERGY_ANALYSIS", "Расчет энергопотребления"},
            new[] {"PG_IFC", "Параметры IFC"},
            new[] {"PG_FIRE_PROTECTION", "Система пожаротушения"},
            new[] {"PG_TITLE", "Шрифт заголовков"},
            new[] {"PG_GREEN_BUILDING", "Свойства экологически чистого здания"},
            new[] {"PG_LIGHT_PHOTOMETRICS", "Фотометрические"},
            new[] {"PG_ANALYSIS_RESULTS", "Результаты анализа"},
            new[] {"PG_MODEL_PROPERTIES", "Свойства модели"},
            new[] {"PG_GENERAL", "Общие"},
            new[] {"PG_ELECTRICAL_CIRCUITING", "Электросети - Создание цепей"},
            new[] {"PG_DATA", "Данные"},
            new[] {"PG_VISIBILITY", "Видимость"},
            new[] {"PG_OVERALL_LEGEND", "Общая легенда"},
            new[] {"INVALID", "Прочее"},
        };

        /// <summary>
        /// Sequence is declared above this field, and static initialisers run in textual order, so
        /// Build sees a filled table. Placed above Sequence, Build would meet null and type
        /// initialisation would fail.
        /// </summary>
        private static readonly Dictionary<string, int> Rank = Build();

        private static Dictionary<string, int> Build()
        {
            // Ключи и подписи сравниваются без учёта регистра.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The row index i is the rank: Зависимости gets 0 and the INVALID/Прочее row gets 43.
            for (int i = 0; i < Sequence.Length; i++)
            {
                // Both the key and the label of a row point to the same rank, so either one can be
                // looked up.
                foreach (string key in Sequence[i])
                {
                    // The first row to claim a string keeps it; a later duplicate does not move
                    // its rank.
                    if (!string.IsNullOrEmpty(key) && !map.ContainsKey(key))
                        map[key] = i;
                }
            }
            return map;
        }

        /// <summary>Подпись раздела на языке проекта.</summary>
        public static string LabelOf(Definition def)
        {
            // Any failure, including a null definition, yields Прочее. That matches the INVALID
            // row's label, so such a section ranks 43 rather than last.
            try { return LabelUtils.GetLabelForGroup(def.GetGroupTypeId()); }
            catch (Exception) { return "Прочее"; }
        }

        /// <summary>Ключ раздела — или <c>null</c>, если его не удалось получить.</summary>
        private static string KeyOf(Definition def)
        {
            try
            {
                ForgeTypeId gt = def.GetGroupTypeId();
                // A definition with no group is filed under INVALID, which has rank 43.
                if (gt == null || gt.Empty()) return "INVALID";

                string typeId = gt.TypeId ?? string.Empty;

                // "autodesk.parameter.group:constraints-1.0.0" → "constraints"
                int colon = typeId.LastIndexOf(':');
                // Only the part after the last colon is kept; an id with no colon passes through
                // whole.
                if (colon >= 0) typeId = typeId.Substring(colon + 1);

                int dash = typeId.LastIndexOf('-');
                // The version tail after the last dash is cut off, e.g. "constraints-1.0.0"
                // becomes "constraints"; an id with no dash is kept as is.
                if (dash >= 0) typeId = typeId.Substring(0, dash);

                // constraints → PG_CONSTRAINTS
                return "PG_" + typeId.Replace('.', '_').ToUpperInvariant();
            }
            catch (Exception) { return null; }
        }

        /// <summary>Место раздела: по ключу, иначе по подписи.</summary>
        public static int RankOf(Definition def, string label = null)
        {
            string key = KeyOf(def);
            // A known key wins outright, and the label is never fetched.
            if (key != null && Rank.TryGetValue(key, out int a)) return a;

            // A caller that already has the caption can pass it here and skip another LabelUtils
            // call.
            string caption = label ?? LabelOf(def);
            // A null or unknown caption gets int.MaxValue, so the section sorts after every row in
            // Sequence.
            return caption != null && Rank.TryGetValue(caption, out int b) ? b : int.MaxValue;
        }
    }
}
