/*
 * Builds an in-memory index of family files under one library root without opening Revit
 * documents. Scan walks the root for each configured extension, sorts the entries by folder and
 * name, derives the folder tree, then ApplyCache fills metadata for entries whose relative path,
 * size and write ticks match a cached row. StartMeta reads the rest on up to eight background
 * workers that share one queue, and saves the cache when the run ends uncancelled. Files, Folders
 * and the meta counters are swapped or iterated under _gate, while workers advance _done with
 * Interlocked. StartMeta works on the entries left by the last Scan, so Scan has to run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Library.Engine
{
    // Индекс библиотеки семейств, который строится ВНЕ Revit: файлы
    // обходятся на диске, метаданные читаются из потоков .rfa (PartAtom,
    // BasicFileInfo) и из таблицы типов рядом с файлом. Между запусками
    // результат лежит в кэше.
    public sealed class LibraryIndex
    {
        public LibrarySource Source { get; private set; }
        public List<FamilyEntry> Files { get; private set; } = new List<FamilyEntry>();
        public List<string> Folders { get; private set; } = new List<string>();

        // Scanning — идёт фоновое обогащение после скана; работа
        // отменяется через CancellationTokenSource.
        public bool Scanning { get; private set; }
        /// <summary>
        /// Copied from _done after every increment and by ApplyCache, so it can be written from
        /// several worker threads.
        /// </summary>
        public int MetaDone { get; private set; }
        public int MetaTotal { get; private set; }
        public DateTime BuiltAt { get; private set; }

        /// <summary>
        /// False while MetaTotal is zero, so an empty library never reports complete; with 120
        /// files and 120 done it is true.
        /// </summary>
        public bool MetaComplete
        {
            get { return MetaTotal > 0 && MetaDone >= MetaTotal; }
        }

        public string CachePath
        {
            get { return CacheFileFor(Source); }
        }

        // _cancel — источник отмены текущей фоновой работы; воркеры держат
        // свою копию ссылки.
        CancellationTokenSource _cancel;
        /// <summary>
        /// Guards the swap of Files and Folders and every iteration over Files.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Counter the workers increment with Interlocked; MetaDone is its published copy.
        /// </summary>
        int _done;

        // ---------- скан ----------

        public long Scan(LibrarySource source)
        {
            // Set before the walk so that CachePath and SharedCachePath, used by ApplyCache below,
            // point at the new root.
            Source = source;
            DateTime started = DateTime.UtcNow;
            var files = new List<FamilyEntry>();

            try
            {
                // A null or unavailable source leaves the list empty, and that empty list still
                // replaces the previous index.
                if (source != null && source.Available)
                {
                    var root = new DirectoryInfo(source.Path);
                    SearchOption option = source.Recursive
                        ? SearchOption.AllDirectories
                        : SearchOption.TopDirectoryOnly;
                    // An empty extension list falls back to .rfa; each extension becomes a "*" +
                    // extension search pattern.
                    List<string> extensions = source.Extensions.Count > 0
                        ? source.Extensions
                        : new List<string> { ".rfa" };

                    foreach (var extension in extensions)
                    {
                        IEnumerable<FileInfo> found;
                        // EnumerateFiles is lazy, so this catch only sees errors raised when the
                        // walk starts; errors while iterating are handled inside Safe.
                        try { found = root.EnumerateFiles("*" + extension, option); }
                        catch (Exception error)
                        {
                            // Частичный обход всё равно полезен: одна
                            // нечитаемая папка не должна прятать остальную
                            // библиотеку.
                            BrasanixLog.Write("library: обход " + source.Path + " прерван: " + error.Message);
                            continue;
                        }

                        foreach (var file in Safe(found))
                        {
                            FamilyEntry entry = new FamilyEntry
                            {
                                Path = file.FullName,
                                Name = Path.GetFileNameWithoutExtension(file.Name),
                                Folder = RelativeFolder(source.Path, file.DirectoryName),
                                Size = file.Length,
                                Modified = file.LastWriteTimeUtc,
                            };
                            // If the attributes cannot be read, CloudOnly keeps its default.
                            try { entry.CloudOnly = RfaFile.IsCloudOnly(file.Attributes); }
                            catch (Exception) { }
                            files.Add(entry);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                BrasanixLog.Write("library: обход провалился: " + error);
            }

            // Orders by relative folder, then by name, using the current culture's comparison.
            files.Sort((a, b) =>
            {
                int cmp = string.Compare(a.Folder, b.Folder, StringComparison.CurrentCulture);
                return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });

            lock (_gate)
            {
                Files = files;
                // Each non-empty folder expands into all its ancestors, so "Doors/Interior" adds
                // both "Doors" and "Doors/Interior"; duplicates are dropped ignoring case.
                Folders = files.Select(f => f.Folder).Where(f => f.Length > 0)
                    .SelectMany(Ancestors).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(f => f, StringComparer.CurrentCulture).ToList();
                // The counters restart at zero here; ApplyCache then raises MetaDone for every
                // cache hit.
                MetaDone = 0;
                MetaTotal = files.Count;
            }

            ApplyCache();

            // The elapsed milliseconds include both the walk and the cache lookup.
            return (long)(DateTime.UtcNow - started).TotalMilliseconds;
        }

        public int MetaPending
        {
            get { lock (_gate) { return Files.Count(f => !f.MetaReady); } }
        }

        /// Возраст файла кэша; MaxValue, если кэша нет.
        public TimeSpan CacheAge
        {
            get
            {
                try
                {
                    // The shared cache's age is used whenever that file exists; a write time in
                    // the future gives a negative age, which is clamped to zero.
                    string path = File.Exists(SharedCachePath) ? SharedCachePath : CachePath;
                    if (!File.Exists(path)) return TimeSpan.MaxValue;
                    TimeSpan age = DateTime.Now - File.GetLastWriteTime(path);
                    return age < TimeSpan.Zero ? TimeSpan.Zero : age;
                }
                catch (Exception) { return TimeSpan.MaxValue; }
            }
        }

        // ---------- обогащение ----------

        public void StartMeta(int threads, bool wantPreview, Action onFinished)
        {
            // Cancels any earlier run before a new queue is built.
            StopMeta();

            List<FamilyEntry> pending;
            lock (_gate) { pending = Files.Where(f => !f.MetaReady).ToList(); }

            // Entries already filled from the cache count as done: with 1000 files and 300
            // pending, _done starts at 700.
            _done = MetaTotal - pending.Count;
            MetaDone = _done;

            // With nothing pending, onFinished runs at once on the calling thread and no cache is
            // written.
            if (pending.Count == 0)
            {
                Scanning = false;
                if (onFinished != null) onFinished();
                return;
            }

            // Workers and the finishing block capture this local source, so StopMeta clearing
            // _cancel does not change the token they check.
            var cancel = new CancellationTokenSource();
            _cancel = cancel;
            Scanning = true;

            var queue = new ConcurrentQueue<FamilyEntry>(pending);
            // The thread count is clamped to 1..8: 0 gives 1 worker and 16 gives 8.
            int workers = Math.Max(1, Math.Min(threads, 8));

            // The outer task waits for all workers so that the finishing steps run once; if
            // cancellation stops a worker before it starts, WaitAll throws, and that exception is
            // logged here.
            Task.Run(() =>
            {
                try
                {
                    var pool = new Task[workers];
                    for (int i = 0; i < workers; i++)
                        pool[i] = Task.Run(() => Work(queue, wantPreview, cancel.Token), cancel.Token);
                    Task.WaitAll(pool);
                }
                catch (Exception error)
                {
                    BrasanixLog.Write("library: фоновая индексация прервана: " + error.Message);
                }
                finally
                {
                    Scanning = false;
                    // A cancelled run writes no cache, but onFinished is still invoked, on a pool
                    // thread.
                    if (!cancel.IsCancellationRequested)
                    {
                        BuiltAt = DateTime.Now;
                        SaveCache();
                    }
                    if (onFinished != null) onFinished();
                }
            });
        }

        /// <summary>
        /// Only signals cancellation: workers check the token between entries, so an entry already
        /// being read still completes.
        /// </summary>
        public void StopMeta()
        {
            try { if (_cancel != null) _cancel.Cancel(); }
            catch (Exception) { }
            _cancel = null;
            Scanning = false;
        }

        /// Сбрасывает прочитанные метаданные и удаляет локальный кэш.
        public void Invalidate()
        {
            StopMeta();
            lock (_gate)
            {
                foreach (var entry in Files)
                {
                    // Every entry becomes pending, so the next StartMeta reads all of them again.
                    entry.MetaReady = false;
                    entry.Category = string.Empty;
                    entry.Version = string.Empty;
                    entry.Types.Clear();
                }
                MetaDone = 0;
            }
            // Only the local cache is deleted; a shared cache in the library root stays, and
            // ApplyCache reads that one first.
            try { if (File.Exists(CachePath)) File.Delete(CachePath); }
            catch (Exception) { }
        }

        void Work(ConcurrentQueue<FamilyEntry> queue, bool wantPreview, CancellationToken token)
        {
            // The token is checked before each dequeue, so cancellation stops the worker at the
            // next entry.
            while (!token.IsCancellationRequested && queue.TryDequeue(out FamilyEntry entry))
            {
                // An entry whose read throws is still marked ready, so it counts as done, is not
                // queued again and is written to the cache with whatever fields were set.
                try { ReadMeta(entry, wantPreview); }
                catch (Exception) { entry.MetaReady = true; }
                finally
                {
                    // Counting in finally covers both success and failure, which lets MetaDone
                    // reach MetaTotal.
                    Interlocked.Increment(ref _done);
                    MetaDone = _done;
                }
            }
        }

        static void ReadMeta(FamilyEntry entry, bool wantPreview)
        {
            // Таблица типов рядом с .rfa читается без открытия самого файла;
            // для облачных файлов это единственный источник.
            string catalogPath = TypeCatalog.PathFor(entry.Path);
            // CatalogTypes stores only how many names the catalog holds.
            if (catalogPath != null)
                entry.CatalogTypes = TypeCatalog.ReadTypeNames(catalogPath).Count;

            // Cloud-only files are never opened, so they keep only the catalog count.
            if (entry.CloudOnly)
            {
                entry.MetaReady = true;
                return;
            }

            RfaStreams streams = RfaFile.Read(entry.Path, wantPreview);

            FamilyMeta atom = PartAtom.Parse(streams.Atom);
            entry.Category = atom.Category;
            // The version comes from PartAtom when it has one, otherwise from the BasicFileInfo
            // stream.
            entry.Version = atom.RevitVersion.Length > 0
                ? atom.RevitVersion
                : PartAtom.VersionFromBasicInfo(streams.Info);

            // Если есть таблица типов, типы берутся из неё, иначе — из PartAtom.
            if (entry.CatalogTypes > 0)
                entry.Types = TypeCatalog.ReadTypeNames(TypeCatalog.PathFor(entry.Path));
            else
                entry.Types = atom.Types.Select(t => t.Name).Where(n => n.Length > 0).ToList();

            // Types come from the catalog when it lists any names, otherwise from the non-empty
            // PartAtom type names.
            entry.MetaReady = true;
        }

        // ---------- кэш ----------

        // Локальный кэш лежит в папке library под BrasanixPaths.Root, имя —
        // по хешу корня. Сопоставление — по относительному пути, размеру и
        // времени записи.
        const string CacheHeader = "# brasanix-library-index v1";
        /// <summary>
        /// SaveCache writes at most the first 200 type names for each entry.
        /// </summary>
        const int MaxCachedTypes = 200;

        /// <summary>
        /// Metadata read back from one cache row, before it is matched to an entry.
        /// </summary>
        sealed class CacheLine
        {
            public string Category;
            public string Version;
            public int CatalogTypes;
            public List<string> Types;
        }

        /// <summary>
        /// The file name is the first three bytes of a SHA-1 of the lower-cased root path, written
        /// as six hex characters, so differences in letter case map to the same file.
        /// </summary>
        public static string CacheFileFor(LibrarySource source)
        {
            string dir = BrasanixPaths.Ensure(Path.Combine(BrasanixPaths.Root, "library"));
            return Path.Combine(dir, HashOf((source != null ? source.Path : null) ?? string.Empty) + ".idx");
        }

        /// Общий кэш в корне библиотеки; пишется, если источник не только
        /// для чтения.
        string SharedCachePath
        {
            get
            {
                // Needs both the SharedIndex flag and a non-empty root path; otherwise null, which
                // ReadCache treats as absent.
                return Source != null && Source.SharedIndex && Source.Path.Length > 0
                    ? Path.Combine(Source.Path, ".brasanix-library.idx")
                    : null;
            }
        }

        void ApplyCache()
        {
            // The shared cache wins whenever it has a valid header; an existing shared cache with
            // no rows yields an empty map, so the local cache is not consulted.
            Dictionary<string, CacheLine> cached = ReadCache(SharedCachePath) ?? ReadCache(CachePath);
            if (cached == null || cached.Count == 0) return;

            lock (_gate)
            {
                foreach (var entry in Files)
                {
                    // A match needs the same relative path, size and write ticks; any change to
                    // the file leaves the entry pending.
                    if (!cached.TryGetValue(Key(entry), out CacheLine line)) continue;
                    entry.Category = line.Category;
                    entry.Version = line.Version;
                    entry.CatalogTypes = line.CatalogTypes;
                    entry.Types = line.Types;
                    entry.MetaReady = true;
                }
                // Recounts all ready entries rather than adding hits, so the result is right even
                // if some were already ready.
                _done = Files.Count(f => f.MetaReady);
                MetaDone = _done;
            }
        }

        Dictionary<string, CacheLine> ReadCache(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                // Keys compare ignoring case, as Windows paths do.
                var map = new Dictionary<string, CacheLine>(StringComparer.OrdinalIgnoreCase);
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // A file without the expected first line is ignored as a whole.
                if (lines.Length == 0 || !lines[0].StartsWith(CacheHeader, StringComparison.Ordinal))
                    return null;
                foreach (string line in lines.Skip(1))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split('\t');
                    // Row layout: relative path, size, ticks, version, category, catalog count,
                    // types. A row with no types still has seven fields, because SaveCache always
                    // writes the tab before the types.
                    if (parts.Length < 7) continue;
                    var entry = new CacheLine
                    {
                        Category = parts[4],
                        Version = parts[3],
                        CatalogTypes = int.TryParse(parts[5], out int ct) ? ct : 0,
                        Types = parts.Length > 6 && parts[6].Length > 0
                            ? parts[6].Split('|').ToList() : new List<string>(),
                    };
                    // Rebuilds the key in the same three-field form that Key produces.
                    map[parts[0] + "\t" + parts[1] + "\t" + parts[2]] = entry;
                }
                // BuiltAt takes the write time of whichever cache file was read.
                BuiltAt = File.GetLastWriteTime(path);
                return map;
            }
            catch (Exception error)
            {
                BrasanixLog.Write("library: кэш не прочитан (" + path + "): " + error.Message);
                return null;
            }
        }

        void SaveCache()
        {
            var sb = new StringBuilder();
            sb.AppendLine(CacheHeader);
            sb.AppendLine("# root\t" + (Source != null ? Source.Path : string.Empty));
            // The "s" format with the invariant culture gives a culture-independent timestamp.
            sb.AppendLine("# built\t" + DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            lock (_gate)
            {
                foreach (var entry in Files.Where(f => f.MetaReady))
                {
                    var types = entry.Types.Count <= MaxCachedTypes
                        ? entry.Types : entry.Types.Take(MaxCachedTypes);
                    // The field order must match the ReadCache parser; '|' in type names becomes
                    // '/' and tabs become spaces so a name cannot split the row.
                    sb.Append(Key(entry)).Append('\t')
                      .Append(entry.Version).Append('\t')
                      .Append(entry.Category).Append('\t')
                      .Append(entry.CatalogTypes.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(string.Join("|",
                          types.Select(t => t.Replace('|', '/').Replace('\t', ' '))))
                      .AppendLine();
                }
            }
            // The local cache is always written; the shared copy only when SharedIndex is on and
            // the source is not ReadOnly.
            Write(CachePath, sb.ToString());

            string shared = SharedCachePath;
            if (shared != null && !IsReadOnlySource())
                Write(shared, sb.ToString());
        }

        bool IsReadOnlySource()
        {
            return Source != null && Source.ReadOnly;
        }

        static void Write(string path, string text)
        {
            // Writes UTF-8 without a byte-order mark; a failed write is logged and not rethrown.
            try { File.WriteAllText(path, text, new UTF8Encoding(false)); }
            catch (Exception error)
            {
                BrasanixLog.Write("library: кэш не записан (" + path + "): " + error.Message);
            }
        }

        /// <summary>
        /// Example: Folder "Doors/Interior", Name "D1" and size 4096 give "Doors\Interior\D1.rfa",
        /// a tab, "4096", a tab and the ticks. ".rfa" is appended whatever the file's real
        /// extension.
        /// </summary>
        string Key(FamilyEntry entry)
        {
            string rel = entry.Folder.Length > 0
                ? entry.Folder.Replace('/', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + entry.Name + ".rfa"
                : entry.Name + ".rfa";
            return rel + "\t" + entry.Size.ToString(CultureInfo.InvariantCulture)
                 + "\t" + entry.Modified.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        // ---------- обход ----------

        // Один файл с длинным путём или недоступной ACL не должен срывать весь
        // обход: исключение из итератора иначе прервало бы его целиком.
        static IEnumerable<FileInfo> Safe(IEnumerable<FileInfo> files)
        {
            // MoveNext is called by hand because C# does not allow yield return inside a try that
            // has a catch.
            using (IEnumerator<FileInfo> walker = files.GetEnumerator())
            {
                while (true)
                {
                    FileInfo file;
                    try
                    {
                        if (!walker.MoveNext()) break;
                        file = walker.Current;
                    }
                    catch (PathTooLongException error)
                    {
                        // This file is skipped and the walk goes on.
                        BrasanixLog.Write("library: путь длиннее 260 символов пропущен: " + error.Message);
                        continue;
                    }
                    catch (UnauthorizedAccessException) { continue; }
                    catch (IOException error)
                    {
                        // Any other IO error ends this walk but keeps the files already yielded.
                        BrasanixLog.Write("library: обход прерван: " + error.Message);
                        break;
                    }
                    if (file != null) yield return file;
                }
            }
        }

        /// <summary>
        /// Example: root "C:\Lib\" and folder "C:\Lib\Doors\Interior" trim to "C:\Lib", and the
        /// remainder becomes "Doors/Interior". A folder no longer than the root gives the empty
        /// string.
        /// </summary>
        static string RelativeFolder(string root, string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return string.Empty;
                string trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar);
                if (folder.Length <= trimmedRoot.Length) return string.Empty;
                return folder.Substring(trimmedRoot.Length).Trim(Path.DirectorySeparatorChar)
                    .Replace(Path.DirectorySeparatorChar, '/');
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// "a/b/c" yields "a", "a/b" and "a/b/c".
        /// </summary>
        static IEnumerable<string> Ancestors(string folder)
        {
            string[] parts = folder.Split('/');
            for (int i = 1; i <= parts.Length; i++)
                yield return string.Join("/", parts.Take(i));
        }

        /// <summary>
        /// If hashing throws, every root falls back to the same "library" name.
        /// </summary>
        static string HashOf(string text)
        {
            try
            {
                using (var sha = System.Security.Cryptography.SHA1.Create())
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToLowerInvariant()))
                        .Take(3).Select(b => b.ToString("x2")));
            }
            catch (Exception) { return "library"; }
        }
    }
}
