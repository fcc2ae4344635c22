namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>
/// Вид поля настройки проверки: окно настроек строит по нему свой редактор.
/// </summary>
public enum FieldKind { Number, Text, Check, Select, Chips }
