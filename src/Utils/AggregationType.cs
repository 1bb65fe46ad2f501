/*
 * Declares four aggregation choices, AVERAGE, SUM, FIRST and UNDEFINED, numbered 0 to 3 in
 * declaration order.
 */
namespace DallaTec.Utils
{
    public enum AggregationType
    {
        AVERAGE,
        SUM,
        FIRST,
        UNDEFINED
    }
}
