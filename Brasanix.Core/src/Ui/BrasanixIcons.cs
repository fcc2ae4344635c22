using System.Windows.Media;

namespace Brasanix.Core.Ui;

/// <summary>
/// Значки по имени («sun», «chevron-down», «family-check»…), рисуются обводкой в Path со стилем Ico.
/// Рисунков значков в исходниках нет: любое имя, и null тоже, даёт пустую заглушку.
/// </summary>
public static class BrasanixIcons
{
    public static Geometry Of(string name) => Geometry.Empty;
}
