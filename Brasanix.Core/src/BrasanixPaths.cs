using System;
using System.IO;

namespace Brasanix.Core
{
    /// <summary>
    /// Пути за пределами папки сборки: журнал, отчёты, настройки, правка.
    /// Пользователь без прав на папку установки иначе вообще не получит диагностику.
    /// </summary>
    public static class BrasanixPaths
    {
        /// <summary>
        /// Worked out again on every access rather than cached; the folder is not created here, so
        /// callers use Ensure.
        /// </summary>
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brasanix"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(Root, "brasanix.log"); }
        }

        public static string Reports
        {
            get { return Path.Combine(Root, "reports"); }
        }

        public static string Config
        {
            get { return Path.Combine(Root, "config"); }
        }

        public static string Editing
        {
            get { return Path.Combine(Root, "edit"); }
        }

        /// <summary>
        /// Errors are swallowed and the path is returned either way; callers must cope with a
        /// folder that does not exist.
        /// </summary>
        public static string Ensure(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch
            {
            }

            return directory;
        }

        /// <summary>Имя без символов, которых не принимает файловая система.</summary>
        public static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // A null or empty name gets the fallback "brasanix"; a name that becomes empty after
                // Trim comes back empty.
                return "brasanix";
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return name.Trim();
        }
    }
}
