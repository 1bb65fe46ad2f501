/*
 * Declares six progress-bar display modes, numbered 0 (NoText) to 5 (TextAndCurrProgress) in
 * declaration order.
 */
using ExcelDna.Integration;

namespace DallaTec.UI
{
    public enum ProgressBarDisplayMode
    {
        NoText,
        Percentage,
        CurrProgress,
        CustomText,
        TextAndPercentage,
        TextAndCurrProgress,
    }
}
