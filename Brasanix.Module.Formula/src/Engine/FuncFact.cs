namespace Brasanix.Module.Formula.Engine
{
    /// <summary>Справка по одной функции формул.</summary>
    public class FuncFact
    {
        public string Name;
        /// <summary>
        /// Arity is checked only when it is 0 or more. A negative value leaves the argument count
        /// to the function itself.
        /// </summary>
        public int Arity;        // -1 = произвольно, 0 = без аргументов
        public string Signature;
        public string Insert;
        public string Hint;
        public string Group;
    }
}
