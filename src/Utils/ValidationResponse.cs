/*
 * Pairs a value with a flag telling whether it passed validation.
 */
namespace DallaTec.Utils
{
    public class ValidationResponse
    {
        public object Value { get; set; }
        public bool Valid { get; set; }
    }
}
