/*
 * Carries the outcome of a boundary search for one parameter as plain public fields with no logic
 * of their own; Name and Reason start empty rather than null.
 */
namespace Brasanix.Module.Flex.Engine {

    /// <summary>Итог поиска границ одного параметра.</summary>
    public sealed class BoundaryResult {
        public bool AllGood;
        public double Lo;
        public double Hi;
        public double WorksLo;
        public double WorksHi;
        public bool BrokeLo;
        public bool BrokeHi;
        public double BreaksLo;
        public double BreaksHi;
        public int Steps;
        public bool Canceled;
        public bool NoStart;
        public string Name = string.Empty;
        public string Reason = string.Empty;
    }
}
