namespace Brasanix.Module.Formula.Engine
{
    /// <summary>
    /// Замечание к тексту формулы: место, вид, пояснения и возможная замена.
    /// </summary>
    public class Diag
    {
        /// <summary>
        /// Pos and Len give the span of the flagged text within the formula string.
        /// </summary>
        public int    Pos, Len;
        public string Title = "", Text = "", Revit = "", FixLabel = "", Units = "";
        public DiagKind    Kind;
        public string FixText;                   // заменить ровно этим
    }
}
