namespace Brasanix.Core;

/// <summary>Чем сверка докладывает о ходе и слушает отмену.</summary>
public interface IRunProgress
{
    /// <summary>Стадия и сколько сделано из скольких.</summary>
    void Report(string stage, int done, int total);

    /// <summary>Пользователь нажал «Отмена» — прерывайте при первой возможности.</summary>
    bool IsCanceled { get; }
}
