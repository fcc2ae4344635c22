/*
 * Keeps hand-set slider bounds per family in a text file under the config folder, one line per
 * parameter. For loads the file into a dictionary, TryGet and Set work on that dictionary only,
 * and Save writes the whole dictionary back. ForgetAll deletes every family's file. File errors
 * are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// Рамки ползунков, поставленные руками, — по файлу на семейство, в единицах панели.
    /// </summary>
    public sealed class BoundsStore
    {
        private readonly string _file;
        /// <summary>
        /// Maps the parameter name to a pair {lo, hi}; names compare ordinally, case included.
        /// </summary>
        private readonly Dictionary<string, double[]> _bounds = new Dictionary<string, double[]>(StringComparer.Ordinal);

        /// <summary>
        /// Only For creates stores, so each store is tied to one family's file.
        /// </summary>
        private BoundsStore(string file)
        {
            _file = file;
        }

        public static string Folder
        {
            get { return Path.Combine(BrasanixPaths.Config, "flex-bounds"); }
        }

        /// <summary>The remembered bounds of one family; none when nothing was kept or the file does not read.</summary>
        public static BoundsStore For(string familyName)
        {
            BoundsStore store = new BoundsStore(Path.Combine(Folder, BrasanixPaths.SafeFileName(familyName) + ".txt"));
            try
            {
                if (File.Exists(store._file))
                {
                    // A line is "lo<TAB>hi<TAB>name": the numbers first, so a name may hold anything.
                    foreach (string line in File.ReadAllLines(store._file, Encoding.UTF8))
                    {
                        // A limit of three parts keeps any further tabs inside the name. Lines
                        // that do not parse are skipped, and a repeated name keeps its last line.
                        string[] parts = line.Split(new[] { '\t' }, 3);
                        double lo;
                        double hi;
                        if (parts.Length == 3
                            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lo)
                            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out hi))
                        {
                            store._bounds[parts[2]] = new[] { lo, hi };
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Bounds parsed before the error stay in the returned store.
                BrasanixLog.Write("flex: рамки семейства не прочитались — " + error.Message);
            }

            return store;
        }

        public bool TryGet(string paramName, out double lo, out double hi)
        {
            double[] pair = null;
            // A null name counts as not found, and both outputs are then 0.
            bool found = paramName != null && _bounds.TryGetValue(paramName, out pair);
            lo = found ? pair[0] : 0;
            hi = found ? pair[1] : 0;
            return found;
        }

        public void Set(string paramName, double lo, double hi)
        {
            // Null or empty names are ignored, so they never reach the file.
            if (string.IsNullOrEmpty(paramName))
            {
                return;
            }

            _bounds[paramName] = new[] { lo, hi };
        }

        public void Save()
        {
            try
            {
                BrasanixPaths.Ensure(Folder);
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, double[]> pair in _bounds)
                {
                    // The round-trip format with the invariant culture writes 0.1 as "0.1" under
                    // any locale, so For reads back the same double.
                    lines.Add(pair.Value[0].ToString("R", CultureInfo.InvariantCulture) + "\t"
                              + pair.Value[1].ToString("R", CultureInfo.InvariantCulture) + "\t" + pair.Key);
                }

                // The file is rewritten whole: names no longer in the dictionary drop out, and an
                // empty store writes an empty file.
                File.WriteAllLines(_file, lines, Encoding.UTF8);
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: рамки семейства не сохранились — " + error.Message);
            }
        }

        /// <summary>Забыть рамки всех семейств. Возвращает, сколько семейств забыто.</summary>
        public static int ForgetAll()
        {
            int forgot = 0;
            try
            {
                if (!Directory.Exists(Folder))
                {
                    return 0;
                }

                // Only .txt files are counted; if a delete fails, the count so far is returned.
                foreach (string file in Directory.GetFiles(Folder, "*.txt"))
                {
                    File.Delete(file);
                    forgot++;
                }
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: рамки не забылись — " + error.Message);
            }

            return forgot;
        }
    }
}
