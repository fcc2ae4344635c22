/*
 * Holds every check and fix type known to the host in two lists guarded by one lock. They are
 * filled by direct Register calls or by RegisterFromAssembly, which scans an assembly for public,
 * concrete types that have a public parameterless constructor, the matching attribute and the
 * matching interface. Ids are unique per list: the first registration wins, and a different type
 * under a taken id is logged and dropped. Readers get copied lists, so enumerating them never
 * holds the lock, and a caller later instantiates the stored type through Create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brasanix.Core
{
    /// <summary>Проверка из реестра вместе с метаданными её модуля.</summary>
    public sealed class RegisteredCheck
    {
        /// <summary>
        /// The constructor is internal, so outside this assembly instances come only from the
        /// registry.
        /// </summary>
        internal RegisteredCheck(BrasanixCheckAttribute meta, Type type, string moduleName)
        {
            Meta = meta;
            Type = type;
            ModuleName = moduleName;
        }

        public BrasanixCheckAttribute Meta { get; }

        /// <summary>Класс проверки. Конструктор без аргументов обязателен.</summary>
        public Type Type { get; }

        /// <summary>Имя dll-сборки, в которой объявлена проверка.</summary>
        public string ModuleName { get; }

        /// <summary>Новый экземпляр. Исключение — забота вызывающего.</summary>
        public IBrasanixCheck Create()
        {
            // Activator needs a public parameterless constructor; a type that lacks one or does
            // not implement IBrasanixCheck throws here, and only RegisterFromAssembly filters such
            // types out beforehand.
            return (IBrasanixCheck)Activator.CreateInstance(Type);
        }
    }

    /// <summary>Исправление из реестра вместе с метаданными его модуля.</summary>
    public sealed class RegisteredFix
    {
        internal RegisteredFix(BrasanixFixAttribute meta, Type type, string moduleName)
        {
            Meta = meta;
            Type = type;
            ModuleName = moduleName;
        }

        public BrasanixFixAttribute Meta { get; }

        /// <summary>Класс исправления. Конструктор без аргументов обязателен.</summary>
        public Type Type { get; }

        /// <summary>Имя dll-сборки, в которой объявлено исправление.</summary>
        public string ModuleName { get; }

        /// <summary>Новый экземпляр. Исключение — забота вызывающего.</summary>
        public IBrasanixFix Create()
        {
            return (IBrasanixFix)Activator.CreateInstance(Type);
        }
    }

    /// <summary>
    /// Реестр проверок и исправлений. Сборки модулей регистрируют в нём свои классы,
    /// отмеченные атрибутами <see cref="BrasanixCheckAttribute"/> и <see cref="BrasanixFixAttribute"/>.
    /// </summary>
    public static class BrasanixRegistry
    {
        /// <summary>
        /// One lock covers both lists, so BrokenFixLinks reads checks and fixes together in a
        /// consistent state.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<RegisteredCheck> ChecksList = new List<RegisteredCheck>();
        private static readonly List<RegisteredFix> FixesList = new List<RegisteredFix>();

        public static IReadOnlyList<RegisteredCheck> Checks
        {
            get
            {
                lock (Sync)
                {
                    // Returns a copy: later registrations do not change a list the caller already
                    // holds.
                    return ChecksList.ToList();
                }
            }
        }

        public static IReadOnlyList<RegisteredFix> Fixes
        {
            get
            {
                lock (Sync)
                {
                    return FixesList.ToList();
                }
            }
        }

        /// <summary>Проверки по умолчанию — в окно попадают отмеченными.</summary>
        public static IReadOnlyList<RegisteredCheck> DefaultChecks
        {
            get
            {
                lock (Sync)
                {
                    // Enabled checks are sorted by Order, then by Title in the current culture;
                    // for example Order 0 "C", Order 1 "B" and Order 1 "A" come out as C, A, B.
                    return ChecksList.Where(c => c.Meta.EnabledByDefault)
                        .OrderBy(c => c.Meta.Order)
                        .ThenBy(c => c.Meta.Title, StringComparer.CurrentCulture)
                        .ToList();
                }
            }
        }

        public static void Register(BrasanixCheckAttribute meta, Type type, string moduleName)
        {
            if (meta == null || type == null)
            {
                return;
            }

            lock (Sync)
            {
                // Повтор с тем же типом — нормально: при повторном подключении тот же модуль догрузится заново.
                var existing = ChecksList.FirstOrDefault(c => c.Meta.Id == meta.Id);
                // Ids are compared with ordinal, case-sensitive string equality, and the first
                // registration under an id is kept.
                if (existing != null)
                {
                    // The same type arriving again is dropped silently; only a different type
                    // under a taken id is logged.
                    if (existing.Type != type)
                    {
                        BrasanixLog.Write($"registry: проверка {meta.Id} уже есть " +
                            $"({existing.Type.FullName} из {existing.ModuleName}), {type.FullName} из {moduleName} отброшен");
                    }

                    return;
                }

                ChecksList.Add(new RegisteredCheck(meta, type, moduleName));
            }
        }

        public static void Register(BrasanixFixAttribute meta, Type type, string moduleName)
        {
            if (meta == null || type == null)
            {
                return;
            }

            lock (Sync)
            {
                // Same first-wins rule by Meta.Id as for checks.
                var existing = FixesList.FirstOrDefault(f => f.Meta.Id == meta.Id);
                if (existing != null)
                {
                    if (existing.Type != type)
                    {
                        BrasanixLog.Write($"registry: исправление {meta.Id} уже есть " +
                            $"({existing.Type.FullName} из {existing.ModuleName}), {type.FullName} из {moduleName} отброшено");
                    }

                    return;
                }

                FixesList.Add(new RegisteredFix(meta, type, moduleName));
            }
        }

        /// <summary>Находит в сборке проверки и исправления, объявленные атрибутами.</summary>
        public static (int checks, int fixes) RegisterFromAssembly(Assembly assembly)
        {
            if (assembly == null)
            {
                return (0, 0);
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the ones that did load are still scanned instead
                // of losing the whole assembly.
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e)
            {
                BrasanixLog.Write("registry: типы недоступны в " + assembly.GetName().Name + ": " + e.Message);
                return (0, 0);
            }

            // The module name is the assembly name plus ".dll", not the name of the loaded file.
            var moduleName = assembly.GetName().Name + ".dll";
            int checks = 0, fixes = 0;
            foreach (var type in types)
            {
                try
                {
                    // IsPublic is false for nested types, so even public nested classes are
                    // skipped.
                    if (type.IsAbstract || !type.IsPublic)
                    {
                        continue;
                    }

                    if (type.GetConstructor(Type.EmptyTypes) == null)
                    {
                        continue; // без публичного конструктора класс не проверка и не исправление
                    }

                    // A type carrying both attributes and implementing both interfaces is
                    // registered as a check and also as a fix.
                    var checkMeta = type.GetCustomAttribute<BrasanixCheckAttribute>();
                    if (checkMeta != null && typeof(IBrasanixCheck).IsAssignableFrom(type))
                    {
                        // Counting by list growth reports only new entries: a duplicate id leaves
                        // the list unchanged and is not counted.
                        var before = ChecksList.Count;
                        Register(checkMeta, type, moduleName);
                        if (ChecksList.Count > before)
                        {
                            checks++;
                        }
                    }

                    var fixMeta = type.GetCustomAttribute<BrasanixFixAttribute>();
                    if (fixMeta != null && typeof(IBrasanixFix).IsAssignableFrom(type))
                    {
                        var before = FixesList.Count;
                        Register(fixMeta, type, moduleName);
                        if (FixesList.Count > before)
                        {
                            fixes++;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing type is logged and skipped; the rest of the assembly is still
                    // scanned.
                    BrasanixLog.Write("registry: тип " + type.FullName + " пропущен: " + e.Message);
                }
            }

            // An assembly that adds nothing is not logged, so a repeated load of the same module
            // stays quiet.
            if (checks > 0 || fixes > 0)
            {
                BrasanixLog.Write($"registry: из {moduleName} добавлено проверок {checks}, исправлений {fixes}");
            }

            return (checks, fixes);
        }

        /// <summary>Находит исправление по имени; null — его нет среди загруженного.</summary>
        public static RegisteredFix FindFix(string fixId)
        {
            if (string.IsNullOrEmpty(fixId))
            {
                return null;
            }

            lock (Sync)
            {
                // Exact ordinal match on Meta.Id; ids are unique in the list, so at most one entry
                // can match.
                return FixesList.FirstOrDefault(f => f.Meta.Id == fixId);
            }
        }

        public static RegisteredCheck FindCheck(string checkId)
        {
            if (string.IsNullOrEmpty(checkId))
            {
                return null;
            }

            lock (Sync)
            {
                // Same exact-match lookup as FindFix, over the checks.
                return ChecksList.FirstOrDefault(c => c.Meta.Id == checkId);
            }
        }

        /// <summary>Проверки, ссылающиеся на это исправление, — они нужны, чтобы его запустить.</summary>
        public static IReadOnlyList<RegisteredCheck> ChecksForFix(string fixId)
        {
            if (string.IsNullOrEmpty(fixId))
            {
                // An empty id yields an empty list rather than null, so callers can enumerate the
                // result directly.
                return new List<RegisteredCheck>();
            }

            lock (Sync)
            {
                // Checks whose Meta.Fix names this fix, ordered by Order only.
                return ChecksList.Where(c => c.Meta.Fix == fixId).OrderBy(c => c.Meta.Order).ToList();
            }
        }

        /// <summary>Проверки, заявляющие исправляющий модуль, которого в реестре нет.</summary>
        public static IReadOnlyList<string> BrokenFixLinks()
        {
            lock (Sync)
            {
                // Each entry reads "checkId → fixId"; a check "walls" that names a fix "w-fix"
                // with no registered fix gives "walls → w-fix".
                return ChecksList
                    .Where(c => !string.IsNullOrEmpty(c.Meta.Fix))
                    .Where(c => FixesList.All(f => f.Meta.Id != c.Meta.Fix))
                    .Select(c => c.Meta.Id + " → " + c.Meta.Fix)
                    .ToList();
            }
        }
    }
}
