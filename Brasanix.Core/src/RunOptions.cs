using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Настройки прогона: какие проверки, где, сколько семейств, куда писать исправленные копии.
    /// </summary>
    public sealed class RunOptions
    {
        /// <summary>Id проверок; пусто или null — проверки по умолчанию.</summary>
        public List<string> CheckIds { get; set; } = new List<string>();

        /// <summary>Активный документ или папка с файлами семейств.</summary>
        public RunTarget Target { get; set; } = RunTarget.ActiveDocument;

        /// <summary>Папка с .rfa для <see cref="RunTarget.FamilyFolder"/>.</summary>
        public string FolderPath { get; set; }

        public bool IncludeSubfolders { get; set; }

        /// <summary>Сколько семейств брать; 0 и меньше — без ограничения.</summary>
        public int MaxFamilies { get; set; }

        /// <summary>Отбор семейств проекта; null — все подходящие.</summary>
        public Func<Family, bool> FamilyFilter { get; set; }

        /// <summary>Папка для исправленных копий семейств из папки; поверх оригиналов не пишется.</summary>
        public string SaveFixedFamiliesTo { get; set; }

        /// <summary>Окно хода и отмена; может не быть.</summary>
        public IRunProgress Progress { get; set; }

        /// <summary>Что проверяется — одной строкой для отчёта и журнала.</summary>
        public string Describe()
        {
            string text = Target == RunTarget.FamilyFolder
                ? "папка " + (string.IsNullOrWhiteSpace(FolderPath) ? "—" : FolderPath) + (IncludeSubfolders ? " с подпапками" : string.Empty)
                : "активный документ";
            if (FamilyFilter != null) text += ", с отбором семейств";
            if (MaxFamilies > 0) text += ", не больше " + MaxFamilies + " семейств";
            return text;
        }
    }
}
