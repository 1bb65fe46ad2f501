/*
 * Shared helpers for the worksheet functions. They build error-message strings by putting the
 * function name into fixed templates, and can store a data error in the cache under the caller's
 * key so later calls get the same text until it expires. They also turn Excel parameters into
 * lists and keep one process-wide MemoryCache. TryGetCachedItem creates that cache on first use.
 * Before each lookup it checks refreshList against the calling cell's address, which
 * CallingCellReference builds, and drops that cell's entry so the next result is computed again.
 * ClearMemoryCache disposes the cache or removes one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;
using System.Runtime.Caching;
using DallaTec.Utils;
using System.Net.Http;
using DallaTec.UI;
using Button = System.Windows.Forms.Button;
using Image = System.Drawing.Image;
using Control = System.Windows.Forms.Control;
using Newtonsoft.Json.Linq;

namespace DallaTec.Functions
{
    public class FunctionsCommon
    {
        /// <summary>
        /// Six function names held as a shared array; nothing in this class reads it.
        /// </summary>
        public static readonly string[] UserDefinedFunctions = new string[] { "ART", "ARTRANGE", "ARTDUNE", "ARTINFO", "ARTBREAKDOWN", "ARTFINANCIALS" };
        /// <summary>
        /// Name handed to ExcelUtils.InitMemoryCache when TryGetCachedItem first finds the cache
        /// null.
        /// </summary>
        public const string MEMORYCACHENAME = "ARTEMISCACHE";
        /// <summary>
        /// Template for ThrowGenericError, which swaps placeholder_function_name for the caller's
        /// function name.
        /// </summary>
        public const string GENERICERROR = "Error in placeholder_function_name function. Please contact support@sheets-support.example.";
        /// <summary>
        /// Template for ThrowDataError, with the same placeholder; the response text is added after
        /// a line break.
        /// </summary>
        public const string DATAERROR = "Invalid data in placeholder_function_name function.";

        public const string AMPLITUDE_EVENT_TYPE_ART_ARTRANGE = "ART/ARTRANGE calls";

        /// <summary>
        /// Lowercased "sheet!address" strings as CallingCellReference builds them. A matching entry
        /// makes the next lookup from that cell skip the cache, and the entry is then removed.
        /// </summary>
        public static List<string> refreshList = new List<string>();
        /// <summary>
        /// Null until TryGetCachedItem creates it, and set back to null when ClearMemoryCache is
        /// called with no key.
        /// </summary>
        public static MemoryCache cache = null;

        /// <summary>
        /// Returns the message; it does not throw. If the cache exists, the key is non-empty and an
        /// expiry is given, the message is also cached, so TryGetCachedItem on that key returns
        /// this error text until that time. With functionName "ART" the text is "Invalid data in
        /// ART function.", a newline, then "Response: " and result.Value, or nothing after
        /// "Response: " when result is null.
        /// </summary>
        public static string ThrowDataError(string functionName,
                                            ValidationResponse result,
                                            string cacheKey,
                                            DateTime? cacheTimeError)
        {
            var dataErrorMessage = DATAERROR.Replace("placeholder_function_name", functionName);
            var dataErrorFinal = $"{dataErrorMessage}{Environment.NewLine}Response: {result?.Value}";
            if (FunctionsCommon.cache != null && !string.IsNullOrEmpty(cacheKey) && cacheTimeError != null)
            {
                FunctionsCommon.cache.Set(
                    key: cacheKey,
                    value: dataErrorFinal,
                    absoluteExpiration: (DateTime)cacheTimeError);
            }
            return dataErrorFinal;
        }

        public static string ThrowGenericError(string functionName)
        {
            return GENERICERROR.Replace("placeholder_function_name", functionName) ?? "";
        }

        /// <summary>
        /// Must run inside a worksheet function called from a cell, because the xlfCaller result is
        /// cast straight to ExcelReference. RowFirst and ColumnFirst count from zero, so the +1
        /// gives ADDRESS its 1-based row and column. For example, RowFirst 2 and ColumnFirst 1 give
        /// "$B$3". The sheet name from xlSheetNm is put in front and the whole string is
        /// lowercased, so it matches the refreshList entries.
        /// </summary>
        public static string CallingCellReference()
        {
            ExcelReference cr = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
            string cellAddress = (string)XlCall.Excel(XlCall.xlfAddress,
                                          1 + cr.RowFirst,
                                          1 + cr.ColumnFirst);
            string sheetName = (string)XlCall.Excel(XlCall.xlSheetNm, cr);

            cellAddress = $"{sheetName}!{cellAddress}";

            return cellAddress.ToLower();
        }

        /// <summary>
        /// With no key the whole cache is disposed, and the next use creates a new one. With a key
        /// only that entry is removed, and a key that isn't present is ignored.
        /// </summary>
        public static void ClearMemoryCache(string cachedKey = null)
        {
            // An empty string counts as no key, so it also disposes the whole cache.
            if (string.IsNullOrEmpty(cachedKey))
            {
                FunctionsCommon.cache?.Dispose();
                FunctionsCommon.cache = null;
            }
            else if (FunctionsCommon.cache != null && FunctionsCommon.cache.Contains(cachedKey))
                FunctionsCommon.cache.Remove(cachedKey);
        }

        /// <summary>
        /// True only when at least one element is itself an Array. A rectangular object[,] whose
        /// cells are plain values returns false.
        /// </summary>
        public static bool Is2Darray(object obj)
        {
            return obj is Array && ((Array)obj).Cast<object>().Any(o => o is Array);
        }

        public static bool IsMultiple(object parameter)
        {
            // Checks only the first dimension. An object[2,1] returns true, while an object[1,3]
            // (one row, three columns) returns false, and so does any non-array value.
            return parameter is Array && ((Array)parameter).GetLength(0) > 1;
        }

        /// <summary>
        /// Null gives null, not an empty list. An array of any rank is read in row-major order, so
        /// object[2,2] {{a,b},{c,d}} gives a, b, c, d. Null cells stay null in the list. Any other
        /// value becomes a one-item list of its ToString().
        /// </summary>
        public static List<string> GetItemsFromParameter(object obj)
        {
            if (obj == null)
                return null;
            else if (obj is Array)
                return ((Array)obj).Cast<object>()
                                   .Select(o => o == null ? null : o.ToString())
                                   .ToList();
            else
                return new List<string>() { obj.ToString() };
        }

        /// <summary>
        /// The refresh check runs before the read, so a cell in refreshList misses once even when
        /// its key is cached. The result is true exactly when the indexer returns non-null for the
        /// key.
        /// </summary>
        public static bool TryGetCachedItem(string cacheKey, out Object cachedItem)
        {
            if (FunctionsCommon.cache == null)
                FunctionsCommon.cache = Utils.ExcelUtils.InitMemoryCache(MEMORYCACHENAME);

            RefreshCacheIfNeeded(cacheKey);

            cachedItem = FunctionsCommon.cache[cacheKey];

            return cachedItem != null;
        }

        /// <summary>
        /// The calling cell is looked up only when refreshList has entries, so no XlCall is made in
        /// the usual case. List.Remove drops only the first match, so if a cell was listed twice
        /// its cache entry is cleared again on a later call.
        /// </summary>
        private static void RefreshCacheIfNeeded(string cacheKey)
        {
            if (refreshList.Count > 0)
            {
                var currentCell = CallingCellReference();
                var foundCell = refreshList.FirstOrDefault(r => r == currentCell);
                if (!string.IsNullOrEmpty(foundCell))
                {
                    FunctionsCommon.cache.Remove(cacheKey);
                    refreshList.Remove(foundCell);
                }
            }
        }
    }
}
