namespace Brasanix.Core;

/// <summary>Одна проверка: ничего не меняет, только описывает, что нашлось.</summary>
public interface IBrasanixCheck
{
    /// <summary>
    /// The check only reports what it finds through the context and changes nothing in the model.
    /// </summary>
    void Run(CheckContext ctx);
}
