/*
 * Holds COM HRESULT values that the Excel helpers compare with an exception's HResult in catch
 * filters, so a known Excel failure can be handled apart from other errors.
 */
namespace DallaTec.Utils
{
    internal class ExcelException
    {
        public const int VBA_E_IGNORE = -2146777998;
        public const int RPC_E_SERVERCALL_RETRYLATER = -2147417846;  // https://stackoverflow.com/questions/15223859/net-how-to-detect-rpc-e-servercall-retrylater-error
        public const int BAD_REFERENCE = -2146827864;  // https://stackoverflow.com/questions/27236258/the-description-for-err-number-2146827864-is-not-found
        public const int UNSPECIFIED_1 = -2146827284;  // https://www.bing.com/search?q=error%20-2146827284%20%22unable%20to%20get%20the%20SpecialCells%20property%20of%20the%20Range%20class%22
        public const int DISP_E_TYPEMISMATCH = -2147352571;
    }
}
