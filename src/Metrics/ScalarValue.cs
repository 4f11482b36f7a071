/*
 * Holds one double amount as a small mutable value type, copied on assignment.
 */
namespace Metrics
{
    internal struct ScalarValue
    {
        internal double Amount;
        internal ScalarValue(double v) 
        {
            Amount = v;
        }
    }
}
