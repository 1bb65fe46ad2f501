/*
 * Serves an Excel worksheet function that returns an equity's financial statements as a table.
 * Inputs are trimmed, upper-cased and validated, and the API key is checked before any data call.
 * Then one statement, or all three, is fetched through API.GetFinancialsData and shaped into a
 * grid: a period header row, then one row per metric label. The ALL path reads and writes a shared
 * memory cache keyed by ticker, statement and period, and fetches only what it lacks; the
 * single-statement path calls the API directly. Columns are ordered by numeric keys from
 * CompareDateKeys, and "#BUSY" is returned when the API answers #N/A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Caching;
using ExcelDna.Integration;
using Newtonsoft.Json;
using DallaTec.Helpers;
using DallaTec.Utils;
using Serilog;

namespace DallaTec.Functions
{
    internal class ARTFINANCIALSfunction
    {
        #region Constants

        /// <summary>
        /// Maps accepted statement codes, case-insensitively, to the API's statement type strings.
        /// ARTFINANCIALS indexes this map directly, relying on ValidateParameters having limited
        /// the input to VALID_STATEMENTS, with ALL branched off before the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> STATEMENT_TYPE_MAP = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "INCOME", "income_statement" },
            { "IS", "income_statement" },
            { "BALANCE", "balance_sheet" },
            { "BS", "balance_sheet" },
            { "CASH_FLOW", "cashflow_statement" },
            { "CF", "cashflow_statement" }
        };

        /// <summary>
        /// Section titles for the combined table, keyed by API type string; every entry in
        /// STATEMENT_TYPES_ALL needs a title here or BuildCombinedStatementsArray throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> STATEMENT_TITLES = new Dictionary<string, string>
        {
            { "income_statement", "INCOME STATEMENT" },
            { "balance_sheet", "BALANCE SHEET" },
            { "cashflow_statement", "CASH FLOW STATEMENT" }
        };

        /// <summary>
        /// Order in which the ALL path checks the cache, fetches and lays out statements; the first
        /// of these with data also supplies the date columns for the whole table.
        /// </summary>
        private static readonly string[] STATEMENT_TYPES_ALL = new[]
        {
            "income_statement",
            "balance_sheet",
            "cashflow_statement"
        };

        /// <summary>
        /// Matched case-sensitively with Contains, which works because every parameter is
        /// upper-cased before validation.
        /// </summary>
        private static readonly string[] VALID_STATEMENTS = new[]
        {
            "ALL", "INCOME", "IS", "BALANCE", "BS", "CASH_FLOW", "CF"
        };

        private static readonly string[] VALID_PERIODS = new[]
        {
            "ANNUAL", "A", "QUARTERLY", "Q"
        };

        private static readonly string[] VALID_ORDERS = new[]
        {
            "ASC", "DESC"
        };

        #endregion

        #region Main function

        /// <summary>
        /// Excel entry point that returns object[,] on success and a plain string for validation,
        /// API key, busy and no-data outcomes. Null statement, period or order fall back to the
        /// defaults, and ticker may be any cell value, converted with ToString.
        /// </summary>
        public static object ARTFINANCIALS(object ticker, string statement = "ALL", string period = "QUARTERLY", string order = "ASC")
        {
            // Declared outside the try so the catch block can serialize whatever result existed
            // into the log.
            object[,] result = null;

            try
            {
                // Validate inputs
                string tickerParam = ticker?.ToString()?.Trim() ?? string.Empty;
                // Upper-casing makes statement, period and order case-insensitive; the ticker is
                // only trimmed, and its case is folded later for the prefix check and the cache
                // key.
                string statementParam = statement?.Trim()?.ToUpper() ?? "ALL";
                string periodParam = period?.Trim()?.ToUpper() ?? "QUARTERLY";
                string orderParam = order?.Trim()?.ToUpper() ?? "ASC";

                // The first failing check's message comes back as a string, so the cell shows that
                // text instead of a table.
                string validationError = ValidateParameters(tickerParam, statementParam, periodParam, orderParam);
                if (validationError != null)
                {
                    return validationError;
                }

                // An invalid key short-circuits before any API call, and its Value is returned as
                // the cell content.
                ValidationResponse apiKeyCheck = AddIn.userData.CheckArtemisAPIkey();
                if (!apiKeyCheck.Valid)
                {
                    return apiKeyCheck.Value;
                }

                // Normalize period to API format
                string apiPeriod = periodParam == "Q" || periodParam == "QUARTERLY" ? "quarterly" : "annual";
                // Goes in the header's top-left cell, e.g. "Quarter" above columns such as "2024
                // Q2" or "Year" above "2024".
                string periodLabel = apiPeriod == "quarterly" ? "Quarter" : "Year";
                // Validation has already limited order to ASC or DESC, so anything not DESC here
                // is ascending.
                bool sortDescending = orderParam == "DESC";

                // Determine what to fetch
                object dataResult;
                if (statementParam == "ALL")
                {
                    dataResult = FetchAllStatements(tickerParam, apiPeriod, periodLabel, sortDescending);
                }
                else
                {
                    string statementType = STATEMENT_TYPE_MAP[statementParam];
                    dataResult = FetchSingleStatement(tickerParam, statementType, apiPeriod, periodLabel, sortDescending);
                }

                // Handle #BUSY
                if (dataResult is string dataStr && dataStr == "#BUSY")
                {
                    // Checked before the cast below, because a string would otherwise fall through
                    // to "No data".
                    return "#BUSY";
                }

                // Error arrays from the fetchers are also object[,], so they pass through as the
                // result; only a non-array value that is not BUSY becomes "No data".
                result = dataResult as object[,];
                if (result == null)
                {
                    return "No data";
                }
                return result;
            }
            catch (Exception e)
            {
                // Logs the raw arguments as passed, not the normalized ones.
                Log.Error(e, "Generic - ARTFINANCIALS; ticker: {ticker}; statement: {statement}; period: {period}; order: {order}; response: {response}", ticker, statement, period, order, JsonConvert.SerializeObject(result));
                return FunctionsCommon.ThrowGenericError("ARTFINANCIALS");
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Checks ticker, statement, period and order in that order and returns the first failure;
        /// null means every check passed. The prefix test upper-cases the ticker, so "eq-aapl" is
        /// accepted.
        /// </summary>
        private static string ValidateParameters(string ticker, string statement, string period, string order)
        {
            // Validate ticker
            if (string.IsNullOrEmpty(ticker))
                return "Missing ticker parameter";
            if (!ticker.ToUpper().StartsWith("EQ-"))
                return "Invalid ticker format. Ticker must start with \"EQ-\" (e.g., \"EQ-AAPL\", \"EQ-COIN\")";

            // Validate statement
            if (!VALID_STATEMENTS.Contains(statement))
                return $"Invalid statement parameter \"{statement}\". Must be one of: ALL, INCOME, IS, BALANCE, BS, CASH_FLOW, CF";

            // Validate period
            if (!VALID_PERIODS.Contains(period))
                return $"Invalid period parameter \"{period}\". Must be one of: ANNUAL, A, QUARTERLY, Q";

            // Validate order
            if (!VALID_ORDERS.Contains(order))
                return $"Invalid order parameter \"{order}\". Must be one of: ASC, DESC";

            return null; // All valid
        }

        #endregion

        #region Data Fetching

        /// <summary>
        /// Build cache key for a single statement
        /// </summary>
        private static string BuildStatementCacheKey(string ticker, string statementType, string period)
        {
            // The ticker is lower-cased so differently cased inputs share one entry; statement
            // type and period are already normalized API strings.
            return $"artfinancials_stmt;ticker={ticker.ToLower()};type={statementType};period={period}";
        }

        /// <summary>
        /// Fetch a single financial statement
        /// </summary>
        private static object FetchSingleStatement(string ticker, string statementType, string period, string periodLabel, bool sortDescending)
        {
            // Fetch from API
            object response = API.GetFinancialsData(ticker, statementType, period);

            // The API signals a pending request with #N/A, which is turned into the "#BUSY" marker
            // that ARTFINANCIALS passes on.
            if (object.Equals(response, ExcelError.ExcelErrorNA))
            {
                return "#BUSY";
            }

            if (response is ValidationResponse responseObject)
            {
                if (!responseObject.Valid)
                {
                    return CreateErrorArray(responseObject.Value?.ToString() ?? "Error fetching data");
                }

                List<FinancialMetricItem> data;
                try
                {
                    // Value is expected to hold a JSON array of metric items; a JSON null body
                    // yields a null list, which the check below reports as "No data".
                    data = JsonConvert.DeserializeObject<List<FinancialMetricItem>>(responseObject.Value.ToString());
                }
                catch (JsonException e)
                {
                    Log.Error(e, "ARTFINANCIALS - JSON parse error; response: {response}", responseObject.Value);
                    return CreateErrorArray("Invalid data in ARTFINANCIALS function.");
                }

                if (data == null || data.Count == 0)
                {
                    return CreateErrorArray("No data");
                }

                return TransformStatementToArray(data, periodLabel, sortDescending);
            }

            // Any response that is neither #N/A nor a ValidationResponse ends here.
            return CreateErrorArray("Unexpected response type");
        }

        /// <summary>
        /// Fetch all three financial statements and combine into one table
        /// </summary>
        private static object FetchAllStatements(string ticker, string period, string periodLabel, bool sortDescending)
        {
            // Per-statement metric lists gathered from the cache or the API, keyed by API type
            // string.
            var statementsData = new Dictionary<string, List<FinancialMetricItem>>();

            // First, check cache for all statements
            List<string> uncachedStatements = new List<string>();
            foreach (string statementType in STATEMENT_TYPES_ALL)
            {
                string cacheKey = BuildStatementCacheKey(ticker, statementType, period);
                var cached = GetCachedStatementData(cacheKey);
                // Only null counts as a miss, so an empty list cached earlier is a hit and is not
                // fetched again.
                if (cached != null)
                {
                    statementsData[statementType] = cached;
                }
                else
                {
                    uncachedStatements.Add(statementType);
                }
            }

            // Fetch only uncached data
            if (uncachedStatements.Count > 0)
            {
                // A pending (#N/A) statement does not stop the loop, so the remaining statements
                // are still requested and cached; BUSY is returned only after every uncached type
                // has been tried.
                bool hasError = false;
                foreach (string statementType in uncachedStatements)
                {
                    object response = API.GetFinancialsData(ticker, statementType, period);

                    if (object.Equals(response, ExcelError.ExcelErrorNA))
                    {
                        hasError = true;
                        continue;
                    }

                    if (response is ValidationResponse responseObject)
                    {
                        if (!responseObject.Valid)
                        {
                            // An invalid response ends the whole ALL request at once with its
                            // message, even if other statements were already fetched in this call.
                            return CreateErrorArray(responseObject.Value?.ToString() ?? "Error fetching data");
                        }

                        List<FinancialMetricItem> data;
                        try
                        {
                            data = JsonConvert.DeserializeObject<List<FinancialMetricItem>>(responseObject.Value.ToString());
                        }
                        catch (JsonException e)
                        {
                            Log.Error(e, "ARTFINANCIALS - JSON parse error for {statementType}; response: {response}", statementType, responseObject.Value);
                            // A parse failure degrades to an empty list for that statement, so the
                            // others can still render; the empty list is then cached like real
                            // data.
                            data = new List<FinancialMetricItem>();
                        }

                        // Cache the data
                        string cacheKey = BuildStatementCacheKey(ticker, statementType, period);
                        // Cached entries expire five minutes after being stored; see
                        // CacheStatementData.
                        CacheStatementData(cacheKey, data ?? new List<FinancialMetricItem>());
                        statementsData[statementType] = data ?? new List<FinancialMetricItem>();
                    }
                }

                if (hasError)
                {
                    return "#BUSY";
                }
            }

            // Build combined table
            var validStatements = new List<(string type, List<FinancialMetricItem> data)>();
            List<string> commonDates = null;

            foreach (string statementType in STATEMENT_TYPES_ALL)
            {
                // Statements without rows are left out entirely, with no title or separator row.
                if (!statementsData.TryGetValue(statementType, out var data) || data == null || data.Count == 0)
                    continue;

                validStatements.Add((statementType, data));

                // Collect dates from first metric row
                if (commonDates == null && data.Count > 0 && data[0].metric != null)
                {
                    // Columns come from the first metric of the first non-empty statement, sorted
                    // by CompareDateKeys with a reversed comparer for DESC. Ascending, "2023 Q4"
                    // (20234) precedes "2024 Q1" (20241). Other statements are looked up by these
                    // keys, and their cells stay blank where a key is missing.
                    commonDates = data[0].metric.Keys.OrderBy(d => CompareDateKeys(d), sortDescending ? Comparer<int>.Create((a, b) => b.CompareTo(a)) : Comparer<int>.Default).ToList();
                }
            }

            // commonDates stays null when the first non-empty statement's first metric map is
            // null.
            if (validStatements.Count == 0 || commonDates == null)
            {
                return CreateErrorArray("No data");
            }

            // Build the combined 2D array
            return BuildCombinedStatementsArray(validStatements, commonDates, periodLabel);
        }

        #endregion

        #region Main Caching

        /// <summary>
        /// Both the read and the write lazily create the shared cache, so either may run first.
        /// </summary>
        private static List<FinancialMetricItem> GetCachedStatementData(string cacheKey)
        {
            if (FunctionsCommon.cache == null)
            {
                FunctionsCommon.cache = ExcelUtils.InitMemoryCache(FunctionsCommon.MEMORYCACHENAME);
            }

            // Yields null on a miss, and also when the stored value under this key is not a
            // List<FinancialMetricItem>.
            return FunctionsCommon.cache[cacheKey] as List<FinancialMetricItem>;
        }

        private static void CacheStatementData(string cacheKey, List<FinancialMetricItem> data)
        {
            if (FunctionsCommon.cache == null)
            {
                FunctionsCommon.cache = ExcelUtils.InitMemoryCache(FunctionsCommon.MEMORYCACHENAME);
            }

            // Absolute expiry measured in local time; a later Set on the same key replaces the
            // entry and its expiry.
            DateTime future = DateTime.Now.AddMinutes(5);
            FunctionsCommon.cache.Set(cacheKey, data, future, null);
        }

        #endregion

        #region Array Building

        /// <summary>
        /// Build combined 2D array for ALL statements
        /// </summary>
        private static object[,] BuildCombinedStatementsArray(List<(string type, List<FinancialMetricItem> data)> statementsData, List<string> commonDates, string periodLabel)
        {
            // Every row is built with commonDates.Count + 1 cells, so the width ConvertTo2DArray
            // takes from the header fits all rows. For example, statements with 3 and 2 metrics
            // give header, title, 3 rows, separator, title and 2 rows, 9 in all.
            var rows = new List<object[]>();

            // Header row: Quarter + all date columns
            var header = new object[commonDates.Count + 1];
            // The header's first cell holds the period label, and each following cell holds one
            // date key in the sorted order.
            header[0] = periodLabel;
            for (int i = 0; i < commonDates.Count; i++)
            {
                header[i + 1] = commonDates[i];
            }
            rows.Add(header);

            // For each statement
            for (int stmtIdx = 0; stmtIdx < statementsData.Count; stmtIdx++)
            {
                var stmt = statementsData[stmtIdx];

                // Blank separator row (except before first statement)
                if (stmtIdx > 0)
                {
                    // Separator cells are filled with empty strings.
                    var sep = new object[commonDates.Count + 1];
                    for (int i = 0; i < sep.Length; i++)
                        sep[i] = "";
                    rows.Add(sep);
                }

                // Section title row
                var titleRow = new object[commonDates.Count + 1];
                // The title goes in the label column only; the rest of the row is filled with
                // empty strings.
                titleRow[0] = STATEMENT_TITLES[stmt.type];
                for (int i = 1; i < titleRow.Length; i++)
                    titleRow[i] = "";
                rows.Add(titleRow);

                // Metric rows
                foreach (var item in stmt.data)
                {
                    var itemRow = new object[commonDates.Count + 1];
                    itemRow[0] = item.label;
                    for (int dateIdx = 0; dateIdx < commonDates.Count; dateIdx++)
                    {
                        string dateKey = commonDates[dateIdx];
                        if (item.metric != null && item.metric.TryGetValue(dateKey, out var value))
                        {
                            // A null value and a missing date key both render as an empty string.
                            itemRow[dateIdx + 1] = value ?? "";
                        }
                        else
                        {
                            itemRow[dateIdx + 1] = "";
                        }
                    }
                    rows.Add(itemRow);
                }
            }

            return ConvertTo2DArray(rows);
        }

        #endregion

        #region Transformation to 2D Array

        /// <summary>
        /// Transform single statement into 2D array
        /// </summary>
        private static object[,] TransformStatementToArray(List<FinancialMetricItem> data, string periodLabel, bool sortDescending)
        {
            // Date keys come from the first item only, so items with other keys get empty cells
            // for these columns, and their extra keys are not shown.
            if (data == null || data.Count == 0)
            {
                return CreateErrorArray("No data");
            }

            // Get first item's metric to extract date keys
            var firstItem = data[0];
            if (firstItem.metric == null || firstItem.metric.Count == 0)
            {
                return CreateErrorArray("No data");
            }

            // Extract and sort date keys
            var dateKeys = firstItem.metric.Keys
                .OrderBy(d => CompareDateKeys(d), sortDescending ? Comparer<int>.Create((a, b) => b.CompareTo(a)) : Comparer<int>.Default)
                .ToList();

            // Create 2D array
            int rows = data.Count + 1; // +1 for header
            // For example, 5 metrics over 8 quarters gives a 6 by 9 array.
            int cols = dateKeys.Count + 1; // +1 for label column

            var result = new object[rows, cols];

            // Header row
            result[0, 0] = periodLabel;
            for (int i = 0; i < dateKeys.Count; i++)
            {
                result[0, i + 1] = dateKeys[i];
            }

            // Data rows
            for (int rowIdx = 0; rowIdx < data.Count; rowIdx++)
            {
                var item = data[rowIdx];

                // Label
                result[rowIdx + 1, 0] = item.label;

                // Metric values
                for (int colIdx = 0; colIdx < dateKeys.Count; colIdx++)
                {
                    string dateKey = dateKeys[colIdx];
                    if (item.metric != null && item.metric.TryGetValue(dateKey, out var value))
                    {
                        result[rowIdx + 1, colIdx + 1] = value ?? "";
                    }
                    else
                    {
                        result[rowIdx + 1, colIdx + 1] = "";
                    }
                }
            }

            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Compare date keys numerically for sorting
        /// Handles formats: "2024 Q2" (quarterly) or "2024" (annual)
        /// Converts to numbers: "2024 Q2" → 20242, "2024" → 20240
        /// </summary>
        private static int CompareDateKeys(string dateStr)
        {
            // Quarterly format: "2024 Q2"
            var quarterlyMatch = Regex.Match(dateStr, @"^(\d{4})\s*Q(\d)$");
            // Whitespace between year and quarter is optional, so "2024Q2" also matches. "2024 Q2"
            // scores 2024*10+2 = 20242.
            if (quarterlyMatch.Success)
            {
                int year = int.Parse(quarterlyMatch.Groups[1].Value);
                int quarter = int.Parse(quarterlyMatch.Groups[2].Value);
                return year * 10 + quarter;
            }

            // Annual format: "2024"
            var annualMatch = Regex.Match(dateStr, @"^(\d{4})$");
            if (annualMatch.Success)
            {
                int year = int.Parse(annualMatch.Groups[1].Value);
                // An annual "2024" scores 20240, so in a mixed list a year sorts just before its
                // own quarters.
                return year * 10;
            }

            // Fallback
            return 0;
        }

        /// <summary>
        /// Create error array for display in cell
        /// </summary>
        private static object[,] CreateErrorArray(string message)
        {
            // Create 1x1 array with error message
            var result = new object[1, 1];
            // A single-cell array, so the message fills only the calling cell.
            result[0, 0] = message;
            return result;
        }

        /// <summary>
        /// Convert list of object arrays to 2D array
        /// </summary>
        private static object[,] ConvertTo2DArray(List<object[]> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return CreateErrorArray("No data");
            }

            int rowCount = rows.Count;
            // The width is taken from the first row, so every row must be at least that long or
            // the copy throws IndexOutOfRangeException.
            int colCount = rows[0].Length;

            var result = new object[rowCount, colCount];

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    result[r, c] = rows[r][c];
                }
            }

            return result;
        }

        #endregion
    }
}
