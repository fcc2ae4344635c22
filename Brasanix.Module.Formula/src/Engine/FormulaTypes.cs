namespace Brasanix.Module.Formula.Engine;

/// <summary>Вид сообщения о формуле.</summary>
public enum DiagKind
{
    /// <summary>
    /// Numeric values are fixed explicitly, so existing members must keep them when new ones are
    /// added.
    /// </summary>
    Plain = 0,
    Ok = 1,
    Error = 2,
}

/// <summary>Размерность значения.</summary>
public enum Dim
{
    /// <summary>
    /// None is the default, so a Tok whose unit was never set reports no dimension.
    /// </summary>
    None = 0,
    Length = 1,
    Angle = 2,
}

/// <summary>Вид токена формулы.</summary>
public enum TokKind
{
    /// <summary>
    /// Space tokens are kept so that token starts and lengths cover the text without gaps.
    /// </summary>
    Space = 0,
    Param = 1,
    Func = 2,
    Number = 3,
    Unit = 4,
    Text = 5,
    Op = 6,
    Open = 7,
    Close = 8,
    Comma = 9,
    Unknown = 10,
}

/// <summary>Токен формулы: вид, текст как набран и его начало в строке.</summary>
public class Tok
{
    public TokKind Kind;
    public int Start;
    public ParamInfo? Param;
    public double Num;
    public Dim UnitDim;
    public string Text = "";
    /// <summary>
    /// Defaults to 1 so that a token without a unit leaves a number unscaled.
    /// </summary>
    public double UnitFactor = 1d;

    /// <summary>
    /// Length is that of the text as typed, so Start + Length is where the next token begins.
    /// </summary>
    public int Length => Text.Length;
}
