using System.Windows.Controls;

namespace Brasanix.Core.Ui;

/// <summary>Лист-таблица: как прочитать и записать значение ячейки.</summary>
public interface IBrasanixSheet
{
    /// <summary>Номер колонки модели для колонки таблицы.</summary>
    int ColumnOf(DataGridColumn column);

    /// <summary>Текст ячейки.</summary>
    string Read(object? row, int column);

    /// <summary>Записать новое значение.</summary>
    bool Write(object? row, int column, string text);
}
