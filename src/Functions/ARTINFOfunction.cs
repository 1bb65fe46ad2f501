/*
 * Implements the ARTINFO worksheet function, which answers lookup queries about assets, equities,
 * metrics and categories by calling an API and shaping its JSON reply into worksheet arrays or
 * text. A call passes an API-key check, argument checks and a cache lookup. FetchWebResult then
 * picks the API request from param2, and ProcessWebResult with ProcessValidResponse picks the
 * matching shaper by testing the same param2 values a second time. The static parameterList table
 * drives both dispatch steps and the help table. Every shaper except the breakdown lookup stores
 * its output in the shared FunctionsCommon cache under a lowercased key, and any exception below
 * ARTINFO ends in its logged generic error.
 */
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DallaTec.Helpers;
using DallaTec.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using DallaTec.Functions;
using System.Security.Cryptography.X509Certificates;

namespace DallaTec.Functions
{
    /// <summary>
    /// Static-only class with no instance state. Apart from parameterList, it reads AddIn settings
    /// and reads and writes the FunctionsCommon cache.
    /// </summary>
    internal class ARTINFOfunction
    {
        /// <summary>
        /// Query table keyed by enum name. The uppercased param2 of each entry is what the caller's
        /// param2 is compared against in FetchWebResult and ProcessValidResponse, and all fields
        /// feed the help table and the invalid-parameter message. ALL_CATEGORIES and CATEGORIES
        /// share the param2 CATEGORIES: dispatch goes through the CATEGORIES entry and tells the
        /// two apart by param1 being ALL. The TOPn_SYMBOLS text is never matched directly, because
        /// TOPn-SYMBOLS requests are recognised by pattern.
        /// </summary>
        private static Dictionary<string, ArtInfoParameters> parameterList = new Dictionary<string, ArtInfoParameters>
        {

            {
                ARTINFO_parameter_list.ALL_SYMBOLS.ToString(), new ArtInfoParameters
                {
                    param1 = "ALL",
                    param2 = "SYMBOLS",
                    param3 = "",
                    param4 = "",
                    description = "Returns every asset symbol and asset name",
                }
            },
            {
                ARTINFO_parameter_list.TOPn_SYMBOLS.ToString(), new ArtInfoParameters
                {
                    param1 = "ALL or category name (defi, stablecoin, etc.)",
                    param2 = "TOPn_SYMBOLS",
                    param3 = "If true and param1 is set to ALL, applies the default filter for topN-symbols",
                    param4 = "Comma-separated list of symbols to exclude",
                    description = "Returns the top N symbols by marketcap and asset names",
                }
            },
            {
                ARTINFO_parameter_list.ALL_METRICS.ToString(), new ArtInfoParameters
                {
                    param1 = "ALL",
                    param2 = "METRICS",
                    param3 = "",
                    param4 = "",
                    description = "Returns every metric symbol and metric description",
                }
            },
            {
                ARTINFO_parameter_list.ALL_CATEGORIES.ToString(), new ArtInfoParameters
                {
                    param1 = "ALL",
                    param2 = "CATEGORIES",
                    param3 = "",
                    param4 = "",
                    description = "Returns all available symbol categories",
                }
            },
            {
                ARTINFO_parameter_list.ALL_EQUITIES.ToString(), new ArtInfoParameters
                {
                    param1 = "ALL",
                    param2 = "EQUITIES",
                    param3 = "",
                    param4 = "",
                    description = "Returns every equity symbol and equity name",
                }
            },
            {
                ARTINFO_parameter_list.ASSET_NAME.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.)",
                    param2 = "ASSET-NAME",
                    param3 = "",
                    param4 = "",
                    description = "Returns the asset name of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.COINGECKO_ID.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.)",
                    param2 ="COINGECKO-ID",
                    param3 = "",
                    param4 = "",
                    description = "Returns the Coingecko Id of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.CATEGORIES.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.) or range",
                    param2 = "CATEGORIES",
                    param3 = "",
                    param4 = "",
                    description = "Returns the category of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.SUB_CATEGORIES.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.) or range",
                    param2 = "SUB-CATEGORIES",
                    param3 = "",
                    param4 = "",
                    description = "Returns the sub-category of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.MC_RANK.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.) or range",
                    param2 = "MC-RANK",
                    param3 = "",
                    param4 = "",
                    description = "Returns the current market cap rank of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.SUPPORTED_METRICS.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.)",
                    param2 = "SUPPORTED-METRICS",
                    param3 = "",
                    param4 = "",
                    description = "Returns the supported metrics of the given symbol",
                }
            },
            {
                ARTINFO_parameter_list.SUPPORTED_BREAKDOWNS.ToString(), new ArtInfoParameters
                {
                    param1 = "symbol (BTC, UNI, etc.)",
                    param2 = "SUPPORTED-BREAKDOWNS",
                    param3 = "metric name",
                    param4 = "",
                    description = "Returns the supported breakdowns for the given symbol and metric",
                }
            }
        };

        /// <summary>
        /// Worksheet entry point. The steps run in a fixed order: API key, shape of param1, help
        /// request, cache, fetch, then shaping. The result is a 2D object array, a single value or
        /// a text message. Failures return text or a worksheet error instead of throwing into the
        /// sheet.
        /// </summary>
        public static object ARTINFO(
            [ExcelArgument(Name = "param?", Description = "Query: FLOWS, PRICE etc.")] object param1,
            [ExcelArgument(Name = "param2?", Description = "Data group: ASSET")] string param2,
            [ExcelArgument(Name = "param3?", Description = "Depends on param2")] object param3,
            [ExcelArgument(Name = "param4?", Description = "Depends on param2")] string param4)
        {
            // Declared outside the try so the catch block can log whatever the API returned before
            // the failure.
            object webResult = null;
            try
            {
                object response;

                // Checked before anything else, so an invalid key yields the checker's own value
                // even for a help request.
                if (!(IsValidApiKey(out response))) {
                    return response;
                }

                // param1 may be a scalar, a single row or a single column. A block spanning
                // several rows and columns gets this message before any API call.
                if (param1 is Array && FunctionsCommon.Is2Darray(param1))
                {
                    return "param1 parameter must be in one row or column or a string";
                }


                // A missing, empty or "help" param1 (in any case) returns the parameter table
                // without touching the cache or the API.
                if (param1 == null || param1 is ExcelMissing || string.IsNullOrEmpty(param1.ToString()) || param1.ToString().Equals("help", StringComparison.OrdinalIgnoreCase))
                {
                    return BuildHelpResponse();
                }

                // Define a cache key (this key would depend on the method's parameters)
                var cacheKey = GetCacheKey(JsonConvert.SerializeObject(param1), param2, param3, param4);

                // Attempt to get the value from the cache

                if (FunctionsCommon.TryGetCachedItem(cacheKey, out var cachedValue))
                {
                    // A hit returns the stored array or value as it was cached. Because keys are
                    // lowercased, BTC and btc share one entry.
                    return cachedValue;
                }
                else
                {
                    // Only reached on a cache miss. An unknown param2 comes back here as a plain
                    // text message rather than a ValidationResponse, and ProcessWebResult then
                    // passes it through unchanged and uncached.
                    webResult = FetchWebResult(param1, param2);

                    // An #N/A error value from the fetch is turned into the text #BUSY and
                    // returned without processing or caching, so a later recalculation calls the
                    // API again.
                    if (webResult.Equals(ExcelError.ExcelErrorNA))
                    {
                        return "#BUSY";
                    }
                    LogDebugInfo(webResult);

                    // The cache key is passed down because each shaper stores its own shaped
                    // result; the raw response itself is never cached.
                    return ProcessWebResult(param1, param2, param3, param4, webResult, cacheKey);
                }

            }
            catch (Exception)
            {
                // Logs the arguments and any raw web result, then returns the shared generic error
                // for ARTINFO.
                LogError("Generic - ARTINFO", JsonConvert.SerializeObject(param1), param2, param3?.ToString(), param4, webResult);
                return FunctionsCommon.ThrowGenericError("ARTINFO");

            }
        }

        /// <summary>
        /// Delegates to the add-in's key check. On failure, response carries the checker's Value
        /// for ARTINFO to return; on success it is null.
        /// </summary>
        private static bool IsValidApiKey(out object response) {
            var trimmedKeyResult = AddIn.userData.CheckArtemisAPIkey();

            response = trimmedKeyResult.Valid ? null : trimmedKeyResult.Value;
            return trimmedKeyResult.Valid;
        }

        /// <summary>
        /// Formats all four arguments into one string and lowercases all of it, so lookups ignore
        /// case. param1 arrives JSON-serialized, so the text BTC with param2 ASSET-NAME gives a key
        /// starting param1="btc";param2=asset-name; with param3 written through its ToString.
        /// </summary>
        private static string GetCacheKey(string param1, string param2, object param3, string param4) {

            return string.Format("param1={0};param2={1};param3={2};param4={3}", param1, param2, param3, param4).ToLower();
        }

        /// <summary>
        /// Chooses the API call from param2, compared in upper case. Queries that list everything
        /// send an empty search text. Name and id lookups search by param1's text. Category,
        /// sub-category and rank lookups send param1 flattened into one string. Both metric-support
        /// queries use the same call with param1. A param2 that matches nothing returns a message
        /// instead of a request.
        /// </summary>
        private static object FetchWebResult(object param1, string param2)
        {
            string param1upper = param1?.ToString().ToUpper();
            string param2upper = param2?.ToUpper();

            // param2 is split on hyphens to spot the TOPn-SYMBOLS form; TOP25-SYMBOLS splits into
            // TOP25 and SYMBOLS. Only the prefix is checked here, so TOPX-SYMBOLS still fetches,
            // but ProcessValidResponse then fails to parse X and answers with the
            // invalid-parameter message. A bare TOP-SYMBOLS fails the length test.
            string[] param2Arr = param2upper.Split('-');

            if (param2Arr.Length > 1 && param2Arr[0].Length > 3 && param2Arr[0].IndexOf("TOP") == 0 && param2Arr[1] == "SYMBOLS") {

                return API.GetParamSearchResult("");
            }

            if (param2upper == parameterList[ARTINFO_parameter_list.ASSET_NAME.ToString()].param2.ToUpper()) {
                return API.GetParamSearchResult(param1.ToString());
            }

            if (param2upper == parameterList[ARTINFO_parameter_list.CATEGORIES.ToString()].param2.ToUpper()) {
                // CATEGORIES with param1 ALL needs the full symbol list to collect categories
                // from; any other param1 asks for symbol info instead.
                if (param1upper == "ALL")
                    return API.GetParamSearchResult("");
                return API.GetSymbolInfo(ExcelUtils.ObjectArrayToString(param1));
            }

            if (param2upper == parameterList[ARTINFO_parameter_list.SUB_CATEGORIES.ToString()].param2.ToUpper())
                return API.GetSymbolInfo(ExcelUtils.ObjectArrayToString(param1));

            if (param2upper == parameterList[ARTINFO_parameter_list.MC_RANK.ToString()].param2.ToUpper())
                return API.GetSymbolInfo(ExcelUtils.ObjectArrayToString(param1));

            if (param2upper == parameterList[ARTINFO_parameter_list.COINGECKO_ID.ToString()].param2.ToUpper())
                return API.GetParamSearchResult(param1.ToString());

            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_METRICS.ToString()].param2.ToUpper())
                return API.GetAllMetricsResult();

            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_SYMBOLS.ToString()].param2.ToUpper())
                return API.GetParamSearchResult("");

            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_EQUITIES.ToString()].param2.ToUpper())
                return API.GetParamSearchResult("");

            // SUPPORTED-METRICS and SUPPORTED-BREAKDOWNS send the same request; they differ only
            // in how ProcessValidResponse reads the reply.
            if (param2upper == parameterList[ARTINFO_parameter_list.SUPPORTED_METRICS.ToString()].param2.ToUpper())
                return API.GetSupportedMetricsResult(param1.ToString());

            if (param2upper == parameterList[ARTINFO_parameter_list.SUPPORTED_BREAKDOWNS.ToString()].param2.ToUpper())
                return API.GetSupportedMetricsResult(param1.ToString());

            // This text is not a ValidationResponse, so ProcessWebResult returns it to the cell
            // unchanged.
            return "Invalid second parameter (must be one of " + GetParameterList() + ")";
        }

        /// <summary>
        /// Joins the param2 text of every table entry with commas. TOPn_SYMBOLS appears as written,
        /// and CATEGORIES appears twice because two entries share it.
        /// </summary>
        private static string GetParameterList() {
            return string.Join(",", parameterList.Select(item => item.Value.param2));
        }

        /// <summary>
        /// Writes the raw response to the log only when the add-in is in debug mode.
        /// </summary>
        private static void LogDebugInfo(object webResult)
        {
            if (AddIn.debugMode)
                Log.Debug("ARTDUNE. webResult: {webResult}", webResult);
        }

        /// <summary>
        /// Serializes the web result to JSON so that a ValidationResponse or an array is logged
        /// with its contents. Null arguments concatenate as empty text.
        /// </summary>
        private static void LogError(string message, string param1, string param2, string param3, string param4, object webResult) {
            Log.Error(message + "; param1: " + param1 + "; param2: " + param2 + "; param3: " + param3 + "; param4: " + param4 + "; result: " + JsonConvert.SerializeObject(webResult));
        }

        /// <summary>
        /// Unwraps the fetch result. A valid ValidationResponse goes on to shaping, an invalid one
        /// yields its Value, and anything else (such as the invalid-parameter message) is returned
        /// unchanged.
        /// </summary>
        private static object ProcessWebResult(object param1, string param2, object param3, string param4, object webResult, string cacheKey) {
            // Shaped results stay cached until one year from the current local time.
            DateTime cacheTime = DateTime.Now.AddYears(1);


            if (webResult is ValidationResponse result)
            {
                if (result.Valid)
                {
                    return ProcessValidResponse(param1, param2, param3, param4, result, cacheKey, cacheTime);
                }

                return result.Value;

            }
            return webResult;

        }

        private static object ProcessValidResponse(
            object param1,
            string param2,
            object param3,
            string param4,
            ValidationResponse result,
            string cacheKey,
            DateTime cacheTime)
        {
            // Both cases of param1 are prepared: the uppercased form is compared against ALL, and
            // the lowercased form serves as a category filter.
            string param1upper = param1?.ToString().ToUpper();
            string param1lower = param1?.ToString().ToLower();
            string param2upper = param2?.ToUpper();

            string[] param2Arr = param2upper.Split('-');


            // TOPn-SYMBOLS requires n to parse as an integer. An n of 100000 or more is passed as
            // 0, which GetAllSymbols reads as no limit; TOP0 likewise returns every matching
            // symbol.
            if (param2Arr != null 
                && param2Arr.Length > 1 
                && param2Arr[0].Length > 3 
                && param2Arr[0].StartsWith("TOP") 
                && param2Arr[1] == "SYMBOLS" 
                && int.TryParse(param2Arr[0].Substring(3), out int topN)) {
                // With param1 other than ALL, param1 is a category and only symbols of exactly
                // that lowercased category are kept. For example, TOP10-SYMBOLS with param1 DeFi
                // keeps category defi, drops the codes listed in param4, then takes the first 10.
                // With ALL, param3 decides whether the default categories are dropped.
                return param1upper != "ALL"
                    ? GetAllSymbols(result, cacheKey, cacheTime, topN < 100000 ? topN : 0, true, param4, new string[] { param1lower }, true) 
                    : GetAllSymbols(result, cacheKey, cacheTime, topN < 100000 ? topN : 0, Param3ToBoolean(param3), param4);
            }
            
            
            // Name and id lookups pick one field of the matching symbol by property name. These
            // names must equal the Symbol property names exactly, since GetPropertyValue looks
            // them up by reflection with case-sensitive matching.
            if (param2upper == parameterList[ARTINFO_parameter_list.ASSET_NAME.ToString()].param2.ToUpper()) {
                return GetSymbolPropertyValue(param1.ToString(), "name", result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.COINGECKO_ID.ToString()].param2.ToUpper()) {
                return GetSymbolPropertyValue(param1.ToString(), "coingeckoId", result, cacheKey, cacheTime);
            }
            // CATEGORIES serves two queries: param1 ALL lists the distinct categories, and
            // anything else looks up the category of each given symbol.
            if (param2upper == parameterList[ARTINFO_parameter_list.CATEGORIES.ToString()].param2.ToUpper()) {
                return param1upper == "ALL"
                    ? GetAllCategories(result, cacheKey, cacheTime)
                    : GetCategorySubCategory(param1, "category_name", result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.SUB_CATEGORIES.ToString()].param2.ToUpper()) {
                return GetCategorySubCategory(param1, "sub_category", result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.MC_RANK.ToString()].param2.ToUpper()) {
                return GetCategorySubCategory(param1, "token_market_cap_rank", result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_METRICS.ToString()].param2.ToUpper()) {
                return GetMetricCategories(result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_SYMBOLS.ToString()].param2.ToUpper()) {
                return GetAllSymbols(result, cacheKey, cacheTime);
            }
            if (param2upper == parameterList[ARTINFO_parameter_list.ALL_EQUITIES.ToString()].param2.ToUpper()) {
                return GetAllTickers(result, cacheKey, cacheTime);
            }
            // Builds the same table as METRICS, but from the response fetched for param1.
            if (param2upper == parameterList[ARTINFO_parameter_list.SUPPORTED_METRICS.ToString()].param2.ToUpper()) {
                return GetMetricCategories(result, cacheKey, cacheTime);
            }
            // Only this query reads param3, and only when it is text. Its result is not cached.
            if (param2upper == parameterList[ARTINFO_parameter_list.SUPPORTED_BREAKDOWNS.ToString()].param2.ToUpper()) {
                return GetSupportedBreakdowns(param1.ToString(), Param3ToString(param3), result);
            }

            // Reached for param2 values that passed the fetch step but match no shaper here, such
            // as a TOPn-SYMBOLS whose n is not a number.
            return "Invalid second parameter (must be one of " + GetParameterList() + ")";
        }

        /// <summary>
        /// Any param3 that is not text (a number, a boolean or a missing argument) becomes null,
        /// which GetSupportedBreakdowns reports as a missing metric name.
        /// </summary>
        private static string Param3ToString(object param3) {
            if (param3 is string s)
                return s;
            
            return null;
        }

        /// <summary>
        /// Accepts a real boolean or the text true in any case. Every other value, including a
        /// missing argument or the number 1, is false.
        /// </summary>
        private static bool Param3ToBoolean(object param3) {
            
            if (param3 is bool b)
                return b;
            else if (param3 is string s)
                return
                s.Equals("true", StringComparison.OrdinalIgnoreCase);
            else
                return false;
        }

        /// <summary>
        /// Builds the help table: one header row plus one row per parameterList entry, 13 rows for
        /// the current table. Columns follow the property order that reflection returns for
        /// ArtInfoParameters, while the header labels are fixed. The type therefore needs at least
        /// five properties, and each must be non-null in every entry or ToString throws.
        /// </summary>
        private static object[,] BuildHelpResponse() {
            PropertyInfo[] properties = typeof(ArtInfoParameters).GetProperties();
            int cols = properties.Count();
            object[,] result = new object[parameterList.Count+1, cols];
            result[0, 0] = "PARAM1";
            result[0, 1] = "PARAM2";
            result[0, 2] = "PARAM3";
            result[0, 3] = "PARAM4";
            result[0, 4] = "DESCRIPTION";

            for (int i = 0; i < parameterList.Count; i++)
            {
                int j = 0;
                foreach (PropertyInfo prop in properties)
                {
                    // Entry text is lowercased, so the help rows read in lower case under the
                    // uppercase header.
                    result[i + 1, j] = prop.GetValue(parameterList.ElementAt(i).Value).ToString().ToLower();
                    j++;
                }
            }
            return result;
        }

        /// <summary>
        /// Shapes the symbol list, filtering in this order: category filter (only when param3 is
        /// true), then the param4 exclusion list, then the first topN in response order, where topN
        /// 0 means no limit. By default the category filter drops the listed categories; with
        /// reverseFilter it keeps only them. Category matching is exact and case-sensitive against
        /// the filter strings.
        /// </summary>
        private static object GetAllSymbols(ValidationResponse result, string cacheKey, DateTime cacheTime, int topN =0, bool param3 = false, string param4 = "", string[] categoryFilters = null, bool reverseFilter = false) {
            // A null filter means the default exclusions; the category query passes its own
            // one-item array instead.
            categoryFilters = categoryFilters ?? new string[] { "staked, bridged, or wrapped asset", "stablecoin" };

            if (!(TryOutParseJson(result, out var parsedJson))) {
                Log.Error("Data - ARTINFO; result: " + JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            var data = parsedJson?.data?.symbols;
            // A missing data.symbols path yields null through dynamic JObject access and is
            // reported as no results.
            if (data == null) {
                return "No results.";
            }

            if (data is JArray array && TryOutConvertToSymbols(array, out var symbols)) {
                if (symbols.Count == 0) {
                    return "No results.";
                }

                IList<Symbol> filteredSymbols = symbols;
                // param4 is split on commas, and each part is trimmed and uppercased, so "btc,
                // eth" excludes BTC and ETH in any case. An empty param4 splits into one empty
                // entry, which removes only symbols whose code is empty. A null param4 excludes
                // nothing.
                IList<string> excludedSymbolsList = param4 != null
                    ? param4.Split(',').Select(s => s.Trim().ToUpper()).ToList()
                    : null;

                if (param3) {
                    filteredSymbols = (reverseFilter ? filteredSymbols.Where(symbol => categoryFilters.Contains(symbol.category)) : filteredSymbols.Where(symbol => !categoryFilters.Contains(symbol.category))).ToList();
                }

                filteredSymbols = filteredSymbols.Where(symbol => excludedSymbolsList == null || excludedSymbolsList?.Contains(symbol.symbol.ToUpper()) == false).ToList();

                if (topN > 0) {
                    // Take keeps the first topN after filtering, so the ranking is whatever order
                    // the response lists symbols in.
                    filteredSymbols = filteredSymbols.Take(topN).ToList();
                }


                var symbolsResponseArr = CreateResponseArraySymbols(filteredSymbols);
                // Only the shaped array is cached; the raw-token fallback below is returned
                // uncached.
                FunctionsCommon.cache.Set(cacheKey, symbolsResponseArr, cacheTime);
                return symbolsResponseArr;
            }
            else {
                // When symbols is not an array or conversion reports failure, the raw JSON token
                // becomes the cell result.
                return parsedJson.data.symbols;
            }
        }

        /// <summary>
        /// Collects the distinct non-empty category names across all symbols into a single column
        /// with no header row. If no symbol has a category, a zero-row array is cached and
        /// returned.
        /// </summary>
        private static object GetAllCategories(ValidationResponse result, string cacheKey, DateTime cacheTime) {
            if (!(TryOutParseJson(result, out var parsedJson))) {
                Log.Error("Data - ARTINFO; result: " + JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            var data = parsedJson?.data?.symbols;
            if (data == null) {
                return "No results.";
            }

            if (data is JArray array && TryOutConvertToSymbols(array, out var symbols)) {
                if (symbols.Count == 0) {
                    return "No results.";
                }

                // The HashSet drops repeated names. Output follows the set's enumeration order and
                // is not sorted.
                var categories = new HashSet<string>();
                foreach (var symbol in symbols) {
                    if (!string.IsNullOrEmpty(symbol.category)) {
                        categories.Add(symbol.category);
                    }
                }

                var resultArray = new object[categories.Count, 1];
                var index = 0;
                foreach (var category in categories) {
                    resultArray[index, 0] = category;
                    index++;
                }
                FunctionsCommon.cache.Set(cacheKey, resultArray, cacheTime);
                return resultArray;
            }
            else {
                return parsedJson.data.symbols;
            }
        }

        /// <summary>
        /// Same flow as GetAllSymbols, but it reads data.tickers, reuses the Symbol type for each
        /// ticker, applies no filtering and outputs only symbol and name.
        /// </summary>
        private static object GetAllTickers(ValidationResponse result, string cacheKey, DateTime cacheTime) {
            if (!(TryOutParseJson(result, out var parsedJson))) {
                Log.Error("Data - ARTINFO; result: " + JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            var data = parsedJson?.data?.tickers;
            if (data == null) {
                return "No results.";
            }

            if (data is JArray array && TryOutConvertToSymbols(array, out var tickers)) {
                if (tickers.Count == 0) {
                    return "No results.";
                }

                var arrResponse = CreateResponseArrayTickers(tickers);
                FunctionsCommon.cache.Set(cacheKey, arrResponse, cacheTime);
                return arrResponse;
            }
            else {
                return parsedJson.data.tickers;
            }
        }

        /// <summary>
        /// Parses the response Value as a JSON object and exposes it as dynamic, so callers can
        /// walk data.symbols or metrics with null-conditional access. Invalid JSON text, or a
        /// top-level array, raises JsonReaderException and gives false.
        /// </summary>
        private static bool TryOutParseJson(ValidationResponse result, out dynamic parsedJson) {
            try {
                parsedJson = JObject.Parse(result.Value.ToString());
                return true;
            }
            catch (JsonReaderException) {
                parsedJson = null;
                return false;
            }
        }

        /// <summary>
        /// Converts the array to Symbol objects. Only JsonReaderException is turned into false;
        /// other conversion errors propagate to ARTINFO's catch.
        /// </summary>
        private static bool TryOutConvertToSymbols(JArray jsonArray, out IList<Symbol> symbols) {
            try {
                symbols = jsonArray.ToObject<IList<Symbol>>();
                return true;
            }
            catch (JsonReaderException) {
                symbols = null;
                return false;
            }
        }

        /// <summary>
        /// Header row plus one row per symbol, in four columns. A null category becomes an empty
        /// cell; other null fields are stored as null.
        /// </summary>
        private static object[,] CreateResponseArraySymbols(IList<Symbol> symbols) {
            object[,] symbolsBatch = new object[symbols.Count + 1, 4];
            symbolsBatch[0, 0] = "Symbol Token";
            symbolsBatch[0, 1] = "Symbol Name";
            symbolsBatch[0, 2] = "Symbol Coingecko Id";
            symbolsBatch[0, 3] = "Category";

            for (int i = 0; i < symbols.Count; i++) {
                symbolsBatch[i + 1, 0] = symbols[i].symbol;
                symbolsBatch[i + 1, 1] = symbols[i].name;
                symbolsBatch[i + 1, 2] = symbols[i].coingeckoId;
                symbolsBatch[i + 1, 3] = symbols[i].category ?? "";
            }

            return symbolsBatch;
        }

        /// <summary>
        /// Header row plus one row per ticker, holding symbol and name.
        /// </summary>
        private static object[,] CreateResponseArrayTickers(IList<Symbol> tickers) {
            object[,] tickerBatch = new object[tickers.Count + 1, 2];
            tickerBatch[0, 0] = "Equity symbol";
            tickerBatch[0, 1] = "Equity Name";

            for (int i = 0; i < tickers.Count; i++) {
                tickerBatch[i + 1, 0] = tickers[i].symbol;
                tickerBatch[i + 1, 1] = tickers[i].name;
            }

            return tickerBatch;
        }

        /// <summary>
        /// Reads the top-level metrics array (not under data), turns it into MetricItem objects and
        /// hands them to MetricTransformer for conversion and grouping. An empty grouping is
        /// reported as no results; a non-array metrics token is returned raw and uncached.
        /// </summary>
        private static object GetMetricCategories(ValidationResponse result, string cacheKey, DateTime cacheTime) {
            if (!(TryOutParseJson(result, out var parsedJson))) {
                Log.Error("Data - ARTINFO; result: " + JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            var data = parsedJson?.metrics;
            if (data == null) {
                return "No results.";
            }

            if (data is JArray array) {
                // Round-trips the array through JSON text to get a typed list of MetricItem.
                var metrics = JsonConvert.DeserializeObject<List<MetricItem>>(JsonConvert.SerializeObject(array));
                if (metrics == null) {
                    return "No results.";
                }

                var metricCategories = MetricTransformer.CreateMetricCategories(
                    MetricTransformer.TransformBackendMetricsToFrontendMetrics(metrics)
                );

                if (metricCategories.Count == 0) {
                    return "No results.";
                }

                var categoriesResponseArr = CreateResponseArrayMetrics(metricCategories);
                FunctionsCommon.cache.Set(cacheKey, categoriesResponseArr, cacheTime);
                return categoriesResponseArr;
            }
            else {
                return parsedJson.metrics;
            }
        }

        /// <summary>
        /// Finds the named metric in the metrics list and lists its breakdown dimension types. The
        /// reply is read as a list of objects whose property names are metric names, e.g.
        /// [{"price":{"cuts":[...]}}]. The name match ignores case, and the first match wins.
        /// assetSymbol appears only in the not-found message.
        /// </summary>
        private static object GetSupportedBreakdowns(string assetSymbol, string metricName, ValidationResponse result) {
            if (string.IsNullOrWhiteSpace(metricName)) {
                return "Error: Metric name is required as the third parameter for SUPPORTED-BREAKDOWNS";
            }

            if (!(TryOutParseJson(result, out var parsedJson))) {
                Log.Error("Data - ARTINFO; result: " + JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            var data = parsedJson?.metrics;
            if (data == null) {
                return "No results.";
            }

            JObject matchingMetric = null;

            foreach (object item in data) {

                var itemJObj = item as JObject;
                if (itemJObj == null)
                    continue;
                
                foreach (var prop in itemJObj.Properties()) {
                    if (string.Equals(prop.Name, metricName, StringComparison.OrdinalIgnoreCase)) {
                        // The matched value must be a JSON object; any other token type makes this
                        // cast throw, which ends in ARTINFO's generic error.
                        matchingMetric = (JObject)prop.Value;
                        break;
                    }
                }
                if (matchingMetric != null) {
                    break;
                }
            }

            if (matchingMetric == null) {
                return "Metric '" + metricName + "' not found for symbol '" + assetSymbol + "'";
            }

            var cuts = matchingMetric["cuts"];
            if (cuts == null || cuts.Type != JTokenType.Array || !cuts.HasValues) {
                return "No breakdowns available for metric '" + metricName + "'";
            }

            // Cuts whose dimension_type is TOTAL, missing or empty are left out, and duplicates
            // collapse. For example, cuts TOTAL, CHAIN, CHAIN, SECTOR give "CHAIN, SECTOR".
            var breakdowns = cuts
                .Where(c => (string)c["dimension_type"] != "TOTAL")
                .Select(c => (string)c["dimension_type"])
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .ToList();


            if (breakdowns.Count == 0) {
                return "No breakdowns available for metric '" + metricName + "'";
            }

            return string.Join(", ", breakdowns);
        }

        /// <summary>
        /// Produces a nine-column table. With two categories holding three metrics and one metric,
        /// the result has 1 + 2 + 4 = 7 rows. The Breakdowns column lists every non-TOTAL dimension
        /// type of a metric's cuts in order, without removing duplicates.
        /// </summary>
        private static object[,] CreateResponseArrayMetrics(List<MetricCategory> metrics) {
            // Build a jagged list: first row is headers; each category row has only the category label filled
            var rows = new List<object[]>();
            rows.Add(new object[] { "Category", "Metric", "Label", "Description", "Supports Date", "Unit", "Source", "Methodology", "Breakdowns" });

            foreach (var cat in metrics)
            {
                rows.Add(new object[] { cat.Label, "", "", "", "", "", "", "", "" });
                foreach (var m in cat.Metrics)
                {
                    rows.Add(new object[]
                    {
                        "",
                        m.Value,
                        m.Label,
                        m.Description,
                        m.AcceptsDate ? "Yes" : "No",
                        m.Unit,
                        m.Source,
                        m.Methodology ?? "",
                        m.Cuts != null ? string.Join(", ", m.Cuts.Where(cut => cut.dimension_type != "TOTAL").Select(cut => cut.dimension_type)) : ""
                    });
                }
            }

            // Every row carries the header's nine entries, so copying by the header width fills
            // each cell of the rectangular result.
            int rowsCount = rows.Count;
            int colsCount = rows[0].Length;
            var result = new object[rowsCount, colsCount];
            for (int r = 0; r < rowsCount; r++)
            {
                for (int c = 0; c < colsCount; c++)
                {
                    result[r, c] = rows[r][c];
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up one symbol in data.symbols by case-insensitive code, returns the named property
        /// and caches it. A parse or conversion failure logs and returns the generic error. An
        /// empty list, no match or a missing symbols array gives a no-match message that is not
        /// cached.
        /// </summary>
        private static object GetSymbolPropertyValue(string symbol, string propertyName, ValidationResponse result, string cacheKey, DateTime cacheTime) {
            if (!(TryOutParseJson(result, out var parsedJson))) {
                LogError("Data - ARTINFO", symbol, result);
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            if (parsedJson?.data?.symbols is JArray symbolArr) {
                if ((!TryOutConvertToSymbols(symbolArr, out var arrSymbol))) {
                    LogError("Data - ARTINFO", symbol, result);
                    return FunctionsCommon.ThrowGenericError("ARTINFO");
                }

                if (arrSymbol.Count == 0) {
                    return "No match found for symbol: " + symbol;
                }

                var symbolToFind = FindSymbol(arrSymbol, symbol);
                if (symbolToFind == null) {
                    return "No match found for symbol: " + symbol;
                }

                var propertyValue = GetPropertyValue(symbolToFind, propertyName);

                FunctionsCommon.cache.Set(cacheKey, propertyValue, cacheTime);

                return propertyValue;
            }

            return "No match found for symbol: " + symbol;
        }

        /// <summary>
        /// Returns the first symbol whose code equals the request ignoring case, or null when there
        /// is none.
        /// </summary>
        private static Symbol FindSymbol(IList<Symbol> symbols, string symbolToFind) {
            return symbols.FirstOrDefault(x => x.symbol.Equals(symbolToFind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns the symbol-info array into a cell, row or column of the requested property. A
        /// parse failure logs and returns the generic error, and an empty array gives an uncached
        /// no-match message; otherwise the shaped array is cached.
        /// </summary>
        private static object GetCategorySubCategory(object symbol, string propertyName, ValidationResponse result, string cacheKey, DateTime cacheTime) {
            if (!(TryOutDeserializeSymbolInfo(result, out var arrSymbolInfo))) {
                LogError("Data - ARTINFO", JsonConvert.SerializeObject(symbol), result);
                return FunctionsCommon.ThrowGenericError("ARTINFO");
            }

            if (arrSymbolInfo.Count == 0) {
                return $"No match found for symbol: {symbol}";
            }

            var responseArr = BuildExcelArray(symbol, arrSymbolInfo, propertyName);

            FunctionsCommon.cache.Set(cacheKey, responseArr, cacheTime);

            return responseArr;
        }

        /// <summary>
        /// Picks the output shape from param1. When FunctionsCommon.IsMultiple holds, the result is
        /// a column; otherwise several items give a row. A single item reads the first info entry
        /// directly, without checking its symbol, and shows No data when that entry or its property
        /// is null.
        /// </summary>
        private static object[,] BuildExcelArray(object symbol, List<SymbolInfo> arrSymbolInfo, string propertyName) {
            var symbols = FunctionsCommon.GetItemsFromParameter(symbol);

            if (FunctionsCommon.IsMultiple(symbol)) {
                return BuildResponseArrayVerticalNoDates(symbols, arrSymbolInfo, propertyName);
            }
            else if (symbols.Count > 1) {
                return BuildResponseArrayHorizontalNoDates(symbols, arrSymbolInfo, propertyName);
            }
            else {
                var propertyValue = GetPropertyValue(arrSymbolInfo[0], propertyName);
                return new object[,] { { propertyValue != null ? propertyValue : "No data" } };
            }
        }

        private static object[,] BuildResponseArrayVerticalNoDates(List<string> symbols, List<SymbolInfo> arrSymbolInfo, string propertyName) {
            var responseArr = new object[symbols.Count, 1];
            // Info entries are indexed by lowercased token_symbol, skipping null entries, and each
            // output cell follows the order of the requested symbols. For requests BTC and XYZ
            // with info only for btc, the result is the value followed by an empty cell. Token
            // symbols must be unique ignoring case, since ToDictionary throws on a repeated key.
            var infoMap = arrSymbolInfo.Where(info => info?.token_symbol != null)
                                      .ToDictionary(info => info.token_symbol.ToLower(), info => info);

            for (int b = 0; b < symbols.Count; b++) {
                var symbol = symbols[b].ToLower();
                if (infoMap.TryGetValue(symbol, out var symbolInfo)) {
                    var propertyValue = GetPropertyValue(symbolInfo, propertyName);
                    responseArr[b, 0] = propertyValue ?? "";
                }
                else {
                    responseArr[b, 0] = "";
                }
            }

            return responseArr;
        }

        private static object[,] BuildResponseArrayHorizontalNoDates(List<string> symbols, List<SymbolInfo> arrSymbolInfo, string propertyName) {
            // Same lookup as the vertical builder, written across one row instead of down one
            // column.
            var responseArr = new object[1, symbols.Count];
            var infoMap = arrSymbolInfo.Where(info => info?.token_symbol != null)
                                      .ToDictionary(info => info.token_symbol.ToLower(), info => info);

            for (int b = 0; b < symbols.Count; b++) {
                var symbol = symbols[b].ToLower();
                if (infoMap.TryGetValue(symbol, out var symbolInfo)) {
                    var propertyValue = GetPropertyValue(symbolInfo, propertyName);
                    responseArr[0, b] = propertyValue ?? "";
                }
                else {
                    responseArr[0, b] = "";
                }
            }

            return responseArr;
        }

        /// <summary>
        /// Parses the response as a JSON array of symbol infos, reading an item wrapped in its own
        /// array from that array's first element. An item that fails to bind with
        /// JsonSerializationException becomes a null entry, so the list keeps one entry per
        /// response item. The map builders skip those nulls, and the single-cell case shows No data
        /// for them. Any other exception, including text that is not an array, returns false.
        /// </summary>
        private static bool TryOutDeserializeSymbolInfo(ValidationResponse result, out List<SymbolInfo> arrSymbolInfo) {
            try {
                var results = JArray.Parse(result.Value.ToString());

                arrSymbolInfo = new List<SymbolInfo>();

                foreach (var item in results) {
                    try {
                        var innerToken = item;

                        // Handle case where item is an array wrapping a single object
                        if (item is JArray innerArray) {
                            innerToken = innerArray[0];
                        }

                        var symbolInfo = innerToken.ToObject<SymbolInfo>();
                        arrSymbolInfo.Add(symbolInfo);
                    }
                    catch (JsonSerializationException) {
                        arrSymbolInfo.Add(null);
                    }
                }

                return arrSymbolInfo != null;
            }
            catch (Exception) {
                arrSymbolInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Reads a public property by exact, case-sensitive name through reflection. A null object
        /// or an unknown property name gives null rather than an exception.
        /// </summary>
        private static object GetPropertyValue(object obj, string propertyName) {
            return obj?.GetType().GetProperty(propertyName)?.GetValue(obj);
        }

        /// <summary>
        /// Overload used by the symbol lookups: logs the symbol and the whole serialized
        /// ValidationResponse.
        /// </summary>
        private static void LogError(string message, string symbol, ValidationResponse result) {
            Log.Error(message + "; symbol: " + symbol + "; response: " + JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Members serve as parameterList keys through ToString. Renaming one changes its key, but
        /// every lookup also goes through ToString, so the table and dispatch stay in step. The
        /// help table follows the dictionary, not this declaration order.
        /// </summary>
        private enum ARTINFO_parameter_list
        {
            ALL_SYMBOLS,
            TOPn_SYMBOLS,
            ALL_METRICS,
            ALL_CATEGORIES,
            ALL_EQUITIES,
            ASSET_NAME,
            CATEGORIES,
            SUB_CATEGORIES,
            COINGECKO_ID,
            MC_RANK,
            SUPPORTED_METRICS,
            SUPPORTED_BREAKDOWNS
        }

    }
}
