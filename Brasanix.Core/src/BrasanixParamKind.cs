/*
 * Lists the kinds a parameter value can take, with Other last.
 */
namespace Brasanix.Core;

/// <summary>Тип параметра.</summary>
public enum BrasanixParamKind
{
    Length,
    Angle,
    Area,
    Number,
    Integer,
    YesNo,
    Text,
    Choice,
    Other
}
