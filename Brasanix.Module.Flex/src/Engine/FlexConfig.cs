using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// Настройки панели флекса: рамки ползунков и их шаги.
    ///
    /// Файл <c>flex.cfg</c> в папке настроек, ключи по-русски, правится в Блокноте.
    /// </summary>
    public sealed class FlexConfig
    {
        /// <summary>The slider runs from the value times LoFactor to the value times HiFactor.</summary>
        public double LoFactor { get; set; } = 0.5;
        public double HiFactor { get; set; } = 1.5;

        /// <summary>The slider range of a value that is zero or below: it has no size to scale.</summary>
        public double ZeroLo { get; set; } = 0;
        public double ZeroHi { get; set; } = 1000;

        /// <summary>Steps are divided by, so the file can only replace them with values above zero.</summary>
        public double AngleStep { get; set; } = 1;
        public double CoarseFrom { get; set; } = 1000;
        public double CoarseStep { get; set; } = 10;
        public double FineStep { get; set; } = 1;

        /// <summary>Рамки, поставленные руками, помнятся по семейству.</summary>
        public bool Remember { get; set; } = true;

        /// <summary>
        /// Loaded on first use; the settings window replaces it after a save.
        /// </summary>
        public static FlexConfig Current
        {
            get { return _current ?? (_current = Load()); }
            set { _current = value; }
        }

        private static FlexConfig _current;

        public static string FilePath
        {
            get { return Path.Combine(BrasanixPaths.Config, "flex.cfg"); }
        }

        public FlexConfig Clone()
        {
            return (FlexConfig)MemberwiseClone();
        }

        /// <summary>
        /// Never throws: a missing file or a read error gives the defaults, a bad line keeps its
        /// default.
        /// </summary>
        public static FlexConfig Load()
        {
            FlexConfig config = new FlexConfig();
            try
            {
                if (!File.Exists(FilePath))
                {
                    return config;
                }

                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    int at = line.IndexOf('=');
                    if (line.StartsWith("#") || at <= 0)
                    {
                        continue;
                    }

                    config.Apply(line.Substring(0, at).Trim().ToLowerInvariant(), line.Substring(at + 1).Trim());
                }
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: настройки не прочитались, беру значения по умолчанию", error);
            }

            return config;
        }

        public bool Save()
        {
            try
            {
                BrasanixPaths.Ensure(BrasanixPaths.Config);
                List<string> lines = new List<string>
                {
                    "# Brasanix · Флекс",
                    "нижний-множитель = " + Text(LoFactor),
                    "верхний-множитель = " + Text(HiFactor),
                    "ноль-от = " + Text(ZeroLo),
                    "ноль-до = " + Text(ZeroHi),
                    "шаг-угла = " + Text(AngleStep),
                    "крупный-шаг-от = " + Text(CoarseFrom),
                    "крупный-шаг = " + Text(CoarseStep),
                    "мелкий-шаг = " + Text(FineStep),
                    "помнить-рамки = " + (Remember ? "да" : "нет"),
                };
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
                return true;
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: настройки не сохранились", error);
                return false;
            }
        }

        private void Apply(string key, string value)
        {
            double number;
            bool read = double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            switch (key)
            {
                case "нижний-множитель": if (read) LoFactor = number; break;
                case "верхний-множитель": if (read) HiFactor = number; break;
                case "ноль-от": if (read) ZeroLo = number; break;
                case "ноль-до": if (read) ZeroHi = number; break;
                case "шаг-угла": if (read && number > 0) AngleStep = number; break;
                case "крупный-шаг-от": if (read) CoarseFrom = number; break;
                case "крупный-шаг": if (read && number > 0) CoarseStep = number; break;
                case "мелкий-шаг": if (read && number > 0) FineStep = number; break;
                case "помнить-рамки": Remember = value == "да" || value == "true" || value == "1"; break;
            }
        }

        private static string Text(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
