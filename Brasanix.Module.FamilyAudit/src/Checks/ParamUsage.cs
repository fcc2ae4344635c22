using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>
    /// Насколько параметр держится в семействе — отсюда решают fam.params.unused.
    /// <para>«Не окрашен у единственного типа» ничего не говорит о параметре: тут окрашены у трёх из пяти
    /// и формулами завязаны остальные, тут не окрашен никогда. У семейства с одним типом это разница
    /// между профилем и обломком, и становиться на неё нельзя — нужно знать, держит ли параметр что-то.
    /// Здесь и знают: и так уже нашедшие, и ещё только могущие быть найденными.</para>
    /// </summary>
    internal static class ParamUsage
    {
        public static List<ParamUse> Analyze(Document doc, AuditSettings settings)
        {
            FamilyManager fm = doc.FamilyManager;
            // Parameters without a definition name are dropped here, so every later lookup by
            // p.Definition.Name is non-null.
            List<FamilyParameter> parameters = fm.GetParameters().Where(
                p => !string.IsNullOrEmpty(p.Definition?.Name)).ToList();
            // Keyed by exact parameter name; a later parameter with the same name replaces the
            // earlier entry, and the final Select then returns that one entry for both.
            var uses = new Dictionary<string, ParamUse>(StringComparer.Ordinal);
            var formulas = new Dictionary<string, string>(StringComparer.Ordinal);

            List<FamilyType> types = BrasanixFamilyRead.Types(fm);
            foreach (FamilyParameter p in parameters)
            {
                string name = p.Definition.Name;
                var use = new ParamUse
                {
                    Name = name,
                    Group = GroupOf(p),
                    Kind = KindOf(p),
                    IsInstance = p.IsInstance,
                    Types = types.Count,
                    FilledIn = FilledIn(types, p),
                };
                // Holds collects every reason a parameter is kept; an empty Holds after Closure
                // means nothing in this analysis keeps it.
                uses[name] = use;
                // текст формулы не иммунитет и не факт о параметре — это всего лишь что-то, что сшаги
                // могут стоять внутри параметров, и его надо уметь читать отдельно у каждого.
                try { formulas[name] = p.Formula ?? string.Empty; }
                catch (Exception) { formulas[name] = string.Empty; }

                if (Params.IsBuiltIn(p)) use.Holds.Add("встроенный параметр Revit");
                if (p.IsShared) use.Holds.Add("общий параметр — заполняется в проекте");
                if (p.IsReporting) use.Holds.Add("отчётный: значение приходит из геометрии");
                if (settings != null && settings.HasImmunePrefix(name)) use.Holds.Add("префикс стандарта из настроек");
                if (Params.HasAssociations(p)) use.Holds.Add("привязан в семействе");
            }

            // Labels and Catalog must run before Closure, because only parameters already held
            // seed its queue.
            Labels(doc, uses);
            Catalog(doc, uses);
            Closure(uses, formulas);

            // Output keeps the FamilyManager order of the parameters, not the dictionary order.
            return parameters.Select(p => uses[p.Definition.Name]).ToList();
        }

        /// <summary>
        /// Размеры и массивы не привязываются к геометрии — к ним привязывается <i>метка</i>, и величина,
        /// к которой её привязали. Значит, параметр держат сами метки. Другого способа узнать, что параметр
        /// нужен размеру или массиву, API не даёт.
        /// </summary>
        private static void Labels(Document doc, Dictionary<string, ParamUse> uses)
        {
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Dimension)))
                {
                    var dim = (Dimension)e;
                    string label;
                    // One unreadable label skips that element only; a failure of the collector
                    // itself is logged and the remaining kind is still read.
                    try { label = dim.FamilyLabel?.Definition?.Name; }
                    catch (Exception) { continue; }
                    Hold(uses, label, "метка размера");
                }
            }
            catch (Exception ex) { BrasanixLog.Write("params: метки размеров не прочитались — " + ex.Message); }

            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(BaseArray)))
                {
                    var array = (BaseArray)e;
                    string label;
                    try { label = array.Label?.Definition?.Name; }
                    catch (Exception) { continue; }
                    Hold(uses, label, "метка массива");
                }
            }
            catch (Exception ex) { BrasanixLog.Write("params: метки массивов не прочитались — " + ex.Message); }
        }

        /// <summary>
        /// Колонки каталога типоразмеров (.txt рядом с файлом семейства) держат параметры, которые в нём
        /// названы. Имя колонки берётся до «##».
        /// </summary>
        private static void Catalog(Document doc, Dictionary<string, ParamUse> uses)
        {
            try
            {
                string path = doc.PathName;
                // An unsaved document has no path, so there is no catalog file to look for.
                if (string.IsNullOrEmpty(path)) return;
                string txt = Path.ChangeExtension(path, ".txt");
                if (!File.Exists(txt)) return;
                // Only the header row is read; its columns name the parameters, e.g.
                // "Width##LENGTH##MILLIMETERS" gives "Width".
                string header = File.ReadLines(txt).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(header)) return;
                foreach (string raw in header.Split(','))
                {
                    string name = raw.Trim();
                    int separator = name.IndexOf("##", StringComparison.Ordinal);
                    // The check is > 0 rather than >= 0: a column starting with "##" keeps its
                    // full text, which then matches no parameter.
                    if (separator > 0) name = name.Substring(0, separator);
                    if (name.Length == 0) continue;
                    Hold(uses, name, "колонка каталога типоразмеров");
                }
            }
            catch (Exception ex) { BrasanixLog.Write("params: каталог типоразмеров не прочитался — " + ex.Message); }
        }

        /// <summary>
        /// Замыкание «держится им что-то, что держится мной»: параметр, названный в формуле
        /// удерживаемого параметра, тоже удерживается.
        /// </summary>
        private static void Closure(Dictionary<string, ParamUse> uses, Dictionary<string, string> formulas)
        {
            List<string> names = uses.Keys.ToList();
            // Breadth-first walk seeded by every parameter that already has a reason; held stops a
            // parameter entering the queue twice, so formula cycles end.
            var queue = new Queue<string>(uses.Values.Where(u => u.Holds.Count > 0).Select(u => u.Name));
            var held = new HashSet<string>(queue, StringComparer.Ordinal);
            while (queue.Count > 0)
            {
                string keeper = queue.Dequeue();
                if (!formulas.TryGetValue(keeper, out string formula) || string.IsNullOrEmpty(formula)) continue;
                // Formula text is stripped before matching, so a name that appears only inside a
                // quoted string does not count as a mention.
                string code = Params.StripText(formula);
                foreach (string others in names)
                {
                    if (others == keeper) continue;
                    // The full name list is passed so a name can be told apart from a longer name
                    // that contains it.
                    if (!Params.MentionedIn(code, others, names)) continue;
                    // The reason is added even when others is already held, so each formula that
                    // uses it is listed; only the queueing is deduplicated.
                    uses[others].Holds.Add("в формуле «" + keeper + "»");
                    if (held.Add(others)) queue.Enqueue(others);
                }
            }
        }

        private static void Hold(Dictionary<string, ParamUse> uses, string name, string why)
        {
            if (string.IsNullOrEmpty(name) || !uses.TryGetValue(name, out ParamUse use)) return;
            // The same reason is recorded once, e.g. two dimensions with one label add "метка
            // размера" once.
            if (!use.Holds.Contains(why)) use.Holds.Add(why);
        }

        /// <summary>
        /// Сколько типов задают параметру непустое значение. Тип, значение которого не прочиталось,
        /// считается заполненным.
        /// </summary>
        private static int FilledIn(List<FamilyType> types, FamilyParameter p)
        {
            int count = 0;
            foreach (FamilyType type in types)
            {
                try
                {
                    if (!type.HasValue(p)) continue;
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            double? d = type.AsDouble(p);
                            // Values within 1e-9 of zero count as empty, matching the rounding
                            // tolerance used for type signatures.
                            if (d.HasValue && Math.Abs(d.Value) > 1e-9) count++;
                            break;
                        case StorageType.Integer:
                            int? i = type.AsInteger(p);
                            if (i.HasValue && i.Value != 0) count++;
                            break;
                        case StorageType.String:
                            if (!string.IsNullOrWhiteSpace(type.AsString(p))) count++;
                            break;
                        case StorageType.ElementId:
                            ElementId id = type.AsElementId(p);
                            // Ids of zero or less, such as an unset material, count as empty.
                            if (id != null && RevitHelpers.IdValue(id) > 0L) count++;
                            break;
                    }
                }
                catch (Exception)
                {
                    // An unreadable value counts as filled, so a read failure never makes a
                    // parameter look unused.
                    count++;
                }
            }
            return count;
        }

        private static string GroupOf(FamilyParameter p)
        {
            try { return BrasanixParamGroups.LabelOf(p.Definition) ?? "Прочее"; } catch (Exception) { return "Прочее"; }
        }

        private static string KindOf(FamilyParameter p)
        {
            switch (BrasanixFamilyRead.KindOf(p))
            {
                case BrasanixParamKind.Length: return "длина";
                case BrasanixParamKind.Angle: return "угол";
                case BrasanixParamKind.Area: return "площадь";
                case BrasanixParamKind.Number: return "число";
                case BrasanixParamKind.Integer: return "целое";
                case BrasanixParamKind.YesNo: return "да/нет";
                case BrasanixParamKind.Text: return "текст";
                case BrasanixParamKind.Choice: return "материал/тип";
                default: return "прочее";
            }
        }
    }
}
