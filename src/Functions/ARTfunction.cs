/*
 * Implements the ART worksheet function and its ARTRANGE alias, which turn a symbol, a metric and
 * a date or date range into a grid of values for Excel. ART checks its inputs through FormatDates
 * and ValidateParameters, then returns a result cached under a key from BuildCacheKey, or calls
 * API.GetV1DataExtended and reads the JSON under data.symbols[symbol][metric]. Each symbol and
 * metric pair becomes one ValuesSymbolMetric entry. BuildExcelArray then picks one of four
 * builders, based on which input is a list and whether the dates span more than one day. Built
 * grids go into FunctionsCommon.cache for a year, and "No data", invalid responses and other
 * results for five minutes.
 */
using DallaTec.Helpers;
using DallaTec.Utils;
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Text;

namespace DallaTec.Functions
{
    /// <summary>
    /// Everything is static. The only shared state is FunctionsCommon.cache, plus the AddIn
    /// settings that it reads.
    /// </summary>
    internal class ARTfunction
    {
        /// <summary>
        /// ART under its second name.
        /// </summary>
        public static object ARTRANGE(object symbol, object metric, object startDate, object endDate = null, string sortOrder = "Asc", bool showDates = false, bool hideWeekends = false)
            => ART(symbol, metric, startDate, endDate, sortOrder, showDates, hideWeekends);

        /// <summary>
        /// Returns either a 2D object array for Excel to spill or a single value: an error message
        /// string, "#BUSY", "No data", a cached item, or whatever the API call returned when it is
        /// not a ValidationResponse. Any exception inside is logged and turned into
        /// FunctionsCommon.ThrowGenericError("ART").
        /// </summary>
        public static object ART(object symbol, object metric, object startDate, object endDate = null, string sortOrder = "Asc", bool showDates = false, bool hideWeekends = false)
        {
            // Declared outside the try so the catch block can log whatever grid had been built
            // before the failure.
            object[,] artResponse = null;
            try
            {
                DateTime? dateStart, dateEnd;

                // Formatting dates and checking for invalid inputs
                object dateErrors = FormatDates(startDate, endDate, out dateStart, out dateEnd);
                // A non-null result is the error value from ExcelUtils.ParseDate for the first bad
                // date, and it goes straight back to the cell.
                if (dateErrors != null)
                {
                    return dateErrors;
                }

                // Checking for the other invalid inputs
                object invalidParameterErrors = ValidateParameters(symbol, metric, sortOrder, dateStart, dateEnd);
                // Holds the first failed check's message, which is shown in the cell as is.
                if (invalidParameterErrors != null)
                {
                    return invalidParameterErrors;
                }

                // Sending an event to Amplitude
                Amplitude.AddAmplitudeEvent(
                    FunctionsCommon.AMPLITUDE_EVENT_TYPE_ART_ARTRANGE,
                    symbol,
                    metric,
                    dateStart?.ToString("yyyy-MM-dd"),
                    dateEnd?.ToString("yyyy-MM-dd"),
                    sortOrder
                );

                // Trying to get the data from the cache
                string cacheKey = BuildCacheKey(symbol, metric, dateStart, dateEnd, sortOrder, showDates, hideWeekends);
                // The Amplitude event above is sent before this lookup, so cache hits are counted
                // too. A hit returns the stored grid, message or "No data" without calling the
                // API.
                if (FunctionsCommon.TryGetCachedItem(cacheKey, out object cachedItem))
                {
                    return cachedItem;
                }

                // Querying the data
                object webResult = API.GetV1DataExtended(FunctionsCommon.cache, symbol, metric, dateStart, dateEnd);
                // An ExcelErrorNA answer is shown as "#BUSY" and nothing is cached, so the next
                // recalculation calls the API again.
                if (object.Equals(webResult, ExcelError.ExcelErrorNA))
                {
                    return "#BUSY";
                }

                if (AddIn.debugMode)
                {
                    Log.Debug("ART. webResult: {webResult}", webResult);
                }

                // A built grid is kept for a year, while "No data", messages and other results are
                // kept five minutes so that they are requested again soon.
                var cacheExpiration = DateTime.Now.AddYears(1);
                var noDataExpiration = DateTime.Now.AddMinutes(5);

                //check if endpoint returned some kind of message
                if (webResult is ValidationResponse validationResponse)
                {
                    // A valid ValidationResponse carries the JSON body in Value. An invalid one
                    // carries a message that the else branch below caches and returns.
                    if (validationResponse.Valid)
                    {
                        //we always separate symbols and metrics in lists
                        SymbolsMetricsLists symbolsMetricsLists = ExcelUtils.GetSymbolsMetricsLists(symbol, metric);

                        dynamic jsonResponse = null;

                        try
                        {
                            // A body that is not a JSON object throws JsonReaderException. The
                            // full response is logged, and ThrowDataError receives the cache key
                            // and the five-minute expiry.
                            jsonResponse = JObject.Parse(validationResponse.Value.ToString()!);
                        }
                        catch (JsonReaderException ex)
                        {
                            Log.Error(ex, $"Data - ART; symbol: {symbol}; metric: {metric}; startDate: {startDate}; endDate: {endDate}; sortOrder: {sortOrder}; response: {JsonConvert.SerializeObject(validationResponse)}");
                            return FunctionsCommon.ThrowDataError("ART", validationResponse, cacheKey, noDataExpiration);
                        }

                        // A missing or empty data node means nothing came back for any pair in the
                        // request.
                        if (jsonResponse == null || jsonResponse.data == null || jsonResponse.data.Count == 0)
                        {
                            const string noData = "No data";
                            FunctionsCommon.cache.Set(cacheKey, noData, noDataExpiration);
                            return noData;
                        }

                        List<SymbolAndArtemisId> symbolsAndArtemisIdList = BuildSymbolAndArtemisIdList(symbolsMetricsLists);
                        List<ValuesSymbolMetric> valuesList = new();
                        List<object> datesList = new();

                        // Getting the data for the API, we have to iterate twice because the results could have a different order
                        foreach (string item in symbolsMetricsLists.metrics)
                        {
                            // Metrics form the outer loop and symbols the inner one, so valuesList
                            // gets one entry per pair. For example, symbols abc and xyz with
                            // metric price give two entries. The builders look entries up by name,
                            // so this order does not decide the layout.
                            foreach (var symbolAndArtemisIdItem in symbolsAndArtemisIdList)
                            {
                                dynamic symbolReceived = null;
                                string symbolStringValue = string.Empty;
                                string metricStringValue = item;
                                // Only the symbol is lowercased before indexing data.symbols; the
                                // metric is used exactly as given. With an empty symbol,
                                // symbolReceived stays null.
                                if (!string.IsNullOrEmpty(symbolAndArtemisIdItem.Symbol))
                                {
                                    symbolStringValue = symbolAndArtemisIdItem.Symbol!.ToLower();
                                    symbolReceived = jsonResponse.data.symbols[symbolStringValue][metricStringValue];
                                }

                                object[]? data;
                                string[]? datesInData = null;

                                // A JSON array is a time series of date and value objects.
                                // Anything else is taken as a single value with no dates.
                                if (symbolReceived is JArray symbolArrayData)
                                {
                                    IList<HistoricalResponse> completeDataArray = null;

                                    try
                                    {
                                        completeDataArray = symbolArrayData.ToObject<IList<HistoricalResponse>>();
                                    }
                                    catch (JsonReaderException ex)
                                    {
                                        Log.Error(ex, $"Data - ART; symbol: {symbol}; metric: {metric}; startDate: {startDate}; endDate: {endDate}; sortOrder: {sortOrder}; response: {JsonConvert.SerializeObject(validationResponse)}");
                                        return FunctionsCommon.ThrowDataError("ART", validationResponse, cacheKey, noDataExpiration);
                                    }

                                    // A single empty series ends the whole call with "No data",
                                    // even when other pairs had values.
                                    if (completeDataArray == null || completeDataArray.Count() == 0)
                                    {
                                        const string noData = "No data";
                                        FunctionsCommon.cache.Set(cacheKey, noData, noDataExpiration);
                                        return noData;
                                    }

                                    // Removing weekends data
                                    if (hideWeekends)
                                    {
                                        completeDataArray = completeDataArray.Where(historicalResponse =>
                                        {
                                            // Each date must parse as yyyy-MM-dd. Any other text
                                            // throws FormatException, which the outer catch
                                            // reports as a generic error.
                                            DateTime itemDate = DateTime.ParseExact(historicalResponse.date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                            return itemDate.DayOfWeek != DayOfWeek.Saturday && itemDate.DayOfWeek != DayOfWeek.Sunday;
                                        }).ToList();
                                    }

                                    // Checking if the timeseries has to be sorted asc or desc
                                    if (sortOrder.ToUpper() == "DESC")
                                    {
                                        // Sorting the yyyy-MM-dd strings as text gives date order,
                                        // since that format sorts the same both ways. Values and
                                        // dates are sorted by the same key, so each value stays
                                        // paired with its date.
                                        data = completeDataArray.OrderByDescending(x => x.date).Select(x => x.val).ToArray();
                                        datesInData = completeDataArray.OrderByDescending(x => x.date).Select(x => x.date).ToArray();
                                    }
                                    else
                                    {
                                        // ASC, or any sortOrder other than DESC, keeps the order
                                        // the response gave, and no sort is applied.
                                        data = completeDataArray.Select(x => x.val).ToArray();
                                        datesInData = completeDataArray.Select(x => x.date).ToArray();
                                    }
                                }
                                else
                                {
                                    // A scalar becomes a one-element array and datesInData stays
                                    // null, so the builders skip it when picking the longest
                                    // dates.
                                    data = new object[1];
                                    data[0] = symbolReceived.Value;
                                }

                                ValuesSymbolMetric valuesAndSymbolMetricItem = new()
                                {
                                    Metric = metricStringValue,
                                    Symbol = symbolStringValue,
                                    Values = data
                                };

                                valuesList.Add(valuesAndSymbolMetricItem);
                                if (showDates)
                                {
                                    // One entry is added per symbol and metric pair, but the
                                    // builders only use the longest dates array. This assumes
                                    // every series starts on the same dates.
                                    datesList.Add(datesInData);
                                }
                            }
                        }

                        // Building the Excel response
                        artResponse = BuildExcelArray(symbol, metric, valuesList, dateStart, dateEnd, datesList);
                    }
                    else
                    {
                        // An invalid response's message is cached for five minutes unless it is
                        // null, and returned as the cell result.
                        if (validationResponse.Value != null)
                        {
                            FunctionsCommon.cache.Set(cacheKey, validationResponse.Value, noDataExpiration);
                        }

                        return validationResponse.Value;
                    }

                    // This year-long entry is replaced by the short "No data" entry below when the
                    // grid turns out empty.
                    FunctionsCommon.cache.Set(cacheKey, artResponse, cacheExpiration);

                    // A 1x1 grid whose only cell is null or empty is shown as "No data" instead of
                    // a blank cell, and cached as "No data" for the short expiry.
                    if (artResponse != null && artResponse.GetLength(0) == 1 && artResponse.GetLength(1) == 1 && string.IsNullOrEmpty(artResponse[0, 0]?.ToString()))
                    {
                        FunctionsCommon.cache.Set(cacheKey, "No data", noDataExpiration);
                        return "No data";
                    }

                    return artResponse;

                }
                else
                {
                    // Any other result type is passed through unchanged and, unless null, cached
                    // for five minutes.
                    if (webResult != null)
                    {
                        FunctionsCommon.cache.Set(cacheKey, webResult, noDataExpiration);
                    }
                    return webResult;
                }
            }
            catch (Exception ex)
            {
                // The log line includes the grid built so far, serialized, which is null if the
                // failure came before BuildExcelArray.
                Log.Error(ex, $"Generic - ART; symbol: {symbol}; metric: {metric}; startDate: {startDate}; endDate: {endDate}; sortOrder: {sortOrder}; response: {JsonConvert.SerializeObject(artResponse)}");
                return FunctionsCommon.ThrowGenericError("ART");
            }
        }

        /// <summary>
        /// Joins every input that changes the output into one string. symbol and metric are
        /// JSON-serialized, so a range becomes a JSON array and a string gets quotes, which keeps a
        /// range distinct from a single cell. The whole key is lowercased, so "ABC" and "abc", or
        /// "Desc" and "DESC", share one entry. For example, symbol "ABC", metric "price", no dates,
        /// "Asc" and both flags false give
        /// symbol="abc";metric="price";startdate=;enddate=;sortorder=asc;showdates=false;hideweekends=false.
        /// </summary>
        private static string BuildCacheKey(
            object symbol,
            object metric,
            DateTime? dateStart,
            DateTime? dateEnd,
            string sortOrder,
            bool showDates,
            bool hideWeekends)
        {
            StringBuilder cacheKey = new();
            cacheKey.Append("symbol=");
            cacheKey.Append(JsonConvert.SerializeObject(symbol));
            cacheKey.Append(";metric=");
            cacheKey.Append(JsonConvert.SerializeObject(metric));
            cacheKey.Append(";startDate=");
            cacheKey.Append(dateStart?.ToString("yyyy-MM-dd") ?? string.Empty);
            cacheKey.Append(";endDate=");
            cacheKey.Append(dateEnd?.ToString("yyyy-MM-dd") ?? string.Empty);
            cacheKey.Append(";sortOrder=");
            cacheKey.Append(sortOrder);
            cacheKey.Append(";showDates=");
            cacheKey.Append(showDates.ToString());
            cacheKey.Append(";hideWeekends=");
            cacheKey.Append(hideWeekends.ToString());
            return cacheKey.ToString().ToLower();
        }

        /// <summary>
        /// Returns null on success, with the out dates set, or else the error value from
        /// ExcelUtils.ParseDate. A null ParseDate result leaves that date unset. With only a start
        /// date, the end is set equal to it. Reversed dates are swapped so that dateStart is not
        /// after dateEnd.
        /// </summary>
        private static object FormatDates(object startDate, object endDate, out DateTime? dateStart, out DateTime? dateEnd)
        {
            dateStart = null;
            dateEnd = null;

            ValidationResponse dateStartValidationResponse = ExcelUtils.ParseDate(startDate);
            if (dateStartValidationResponse != null)
            {
                if (!dateStartValidationResponse.Valid)
                {
                    return dateStartValidationResponse.Value;
                }
                // ParseDate's Value must print as yyyy-MM-dd. Any other text throws here, and ART
                // reports that as a generic error.
                dateStart = DateTime.ParseExact(dateStartValidationResponse.Value!.ToString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            ValidationResponse dateEndValidationResponse = ExcelUtils.ParseDate(endDate);
            if (dateEndValidationResponse != null)
            {
                if (!dateEndValidationResponse.Valid)
                {
                    return dateEndValidationResponse.Value;
                }
                dateEnd = DateTime.ParseExact(dateEndValidationResponse.Value!.ToString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else if (dateStartValidationResponse != null)
            {
                // Reusing the start date makes a one-day query, so hasMultipleDates is false later
                // and the no-dates builders are used.
                dateEndValidationResponse = dateStartValidationResponse;
                dateEnd = DateTime.ParseExact(dateEndValidationResponse.Value!.ToString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // The lifted comparison is false when either side is null, so a lone end date with no
            // start stays as it is.
            if (dateStart > dateEnd)
            {
                (dateStart, dateEnd) = (dateEnd, dateStart);
            }

            return null;
        }

        /// <summary>
        /// The checks run in this order, and the first failure's message becomes the cell value;
        /// null means every check passed. The missing-input check comes before the API key check,
        /// so a missing symbol is reported even without a key.
        /// </summary>
        private static object ValidateParameters(
            object symbol,
            object metric,
            string sortOrder,
            DateTime? dateStart,
            DateTime? dateEnd)
        {
            ValidationResponse emptySymbolMetricValidation = CheckMissingSymbolMetric(symbol, metric);
            if (!emptySymbolMetricValidation.Valid)
            {
                return emptySymbolMetricValidation.Value;
            }

            ValidationResponse apiTokenValidation = AddIn.userData.CheckArtemisAPIkey();
            if (!apiTokenValidation.Valid)
            {
                return apiTokenValidation.Value;
            }

            // A single row or column is allowed. FunctionsCommon.Is2Darray decides what counts as
            // two-dimensional.
            if (symbol is Array && FunctionsCommon.Is2Darray(symbol))
            {
                return "Symbol parameter must be in one row or column";
            }

            if (metric is Array && FunctionsCommon.Is2Darray(metric))
            {
                return "Metric parameter must be in one row or column";
            }

            // An empty sortOrder passes here. The check ignores case through ToUpper, so "desc"
            // and "Desc" both count as DESC.
            if (!string.IsNullOrEmpty(sortOrder) && sortOrder.ToUpper() != "ASC" && sortOrder.ToUpper() != "DESC")
            {
                return "Invalid order parameter, must be 'ASC' or 'DESC'";
            }

            // Symbol and metric ranges together are rejected only when the dates span more than
            // one day (dateEnd > dateStart). Two symbol ranges and two metric ranges on a single
            // date are allowed.
            if (symbol is Array && metric is Array && dateStart != null && dateEnd != null && dateEnd > dateStart)
            {
                return "Only two of the three: symbol, metric, and date, can be a range of values at once";
            }

            return null;
        }

        /// <summary>
        /// Reports the first missing input, symbol before metric, as a message ready to show.
        /// </summary>
        private static ValidationResponse CheckMissingSymbolMetric(object symbol, object metric)
        {
            if (IsParameterInvalid(symbol))
            {
                return new ValidationResponse { Value = "Missing symbol parameter", Valid = false };
            }

            if (IsParameterInvalid(metric))
            {
                return new ValidationResponse { Value = "Missing metric parameter", Valid = false };
            }

            return new ValidationResponse { Value = null, Valid = true };
        }

        /// <summary>
        /// A parameter counts as missing when it is null, ExcelMissing, or holds no non-empty
        /// string. A non-string scalar such as a number fails CheckEmptyArray, so a numeric symbol
        /// is reported as missing.
        /// </summary>
        private static bool IsParameterInvalid(object parameter)
        {
            return parameter == null || parameter is ExcelMissing || !CheckEmptyArray(parameter) || string.IsNullOrEmpty(parameter.ToString());
        }

        /// <summary>
        /// Returns true when there is content: for an array, at least one non-empty string element,
        /// and otherwise a non-empty string. An array of only blanks or numbers returns false.
        /// </summary>
        private static bool CheckEmptyArray(object obj)
        {
            return obj is Array array
                ? array.Cast<object>().Any(o => o is string str && !string.IsNullOrEmpty(str))
                : obj is string str && !string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Wraps each symbol in a SymbolAndArtemisId, with only Symbol set, keeping the list order.
        /// </summary>
        private static List<SymbolAndArtemisId> BuildSymbolAndArtemisIdList(SymbolsMetricsLists symbolsMetricsLists) =>
            symbolsMetricsLists.symbols.Select(x => new SymbolAndArtemisId { Symbol = x }).ToList();

        /// <summary>
        /// Chooses the layout from FunctionsCommon.IsMultiple for each input and the count of
        /// symbols. hasMultipleDates is dateEnd &gt; dateStart, which is false when either date is
        /// null. The symbol checks come before the metric check.
        /// </summary>
        private static object[,] BuildExcelArray(
            object symbol,
            object metric,
            List<ValuesSymbolMetric> valuesList,
            DateTime? dateStart,
            DateTime? dateEnd,
            List<object> datesList)
        {
            List<string> symbols = FunctionsCommon.GetItemsFromParameter(symbol);
            List<string> metrics = FunctionsCommon.GetItemsFromParameter(metric);
            bool isSymbolMultiple = FunctionsCommon.IsMultiple(symbol);
            bool isMetricMultiple = FunctionsCommon.IsMultiple(metric);
            bool hasMultipleDates = dateEnd > dateStart;

            // Multiple symbols: with dates, one row per series under a header row of dates;
            // without dates, symbols run down the rows and metrics across the columns.
            if (isSymbolMultiple)
            {
                return hasMultipleDates
                    ? BuildResponseArrayVerticalWithDates(symbols, metrics, valuesList, datesList)
                    : BuildResponseArrayVerticalNoDates(symbols, metrics, valuesList);
            }

            // More than one symbol while IsMultiple is false: with dates, one column per series
            // beside a dates column; without dates, metrics run down the rows and symbols across
            // the columns.
            if (symbols.Count > 1)
            {
                return hasMultipleDates
                    ? BuildResponseArrayHorizontalWithDates(symbols, metrics, valuesList, datesList)
                    : BuildResponseArrayHorizontalNoDates(symbols, metrics, valuesList);
            }

            // Multiple metrics with a single symbol: with dates, one row per metric under the
            // dates row; without dates, a single column with one row per metric.
            if (isMetricMultiple)
            {
                return hasMultipleDates
                    ? BuildResponseArrayVerticalWithDates(symbols, metrics, valuesList, datesList)
                    : BuildResponseArrayHorizontalNoDates(symbols, metrics, valuesList);
            }

            // A single symbol and a single metric: one value column beside a dates column, or a
            // 1x1 grid that ART turns into "No data" when the cell is empty.
            return hasMultipleDates
                ? BuildResponseArrayHorizontalWithDates(symbols, metrics, valuesList, datesList)
                : BuildResponseArrayVerticalNoDates(symbols, metrics, valuesList);
        }

        private static object[,] BuildResponseArrayHorizontalWithDates(List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList, List<object> datesList)
        {
            // The longest series sets the height. For example, series of 5 and 3 points give 5
            // rows, and the last two cells of the shorter one are "".
            int maxDataLength = valuesList.Max(s => s.Values?.Length ?? 0);
            object[,] result = new object[maxDataLength, Math.Max(symbols.Count, metrics.Count)];

            for (int i = 0; i < symbols.Count; i++)
            {
                for (int j = 0; j < metrics.Count; j++)
                {
                    object[] data = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
                    // Math.Max(i, j) gives the index in whichever list has more than one item. For
                    // example, symbols a, b and c with one metric fill columns 0, 1 and 2.
                    int columnIndex = Math.Max(i, j);
                    for (int row = 0; row < maxDataLength; row++)
                    {
                        // Missing points and null values become "" so that the cells show blank.
                        result[row, columnIndex] = data != null && row < data.Length && data[row] != null ? data[row] : "";
                    }
                }
            }

            // The longest dates array covers every row or column, since the grid is as long as
            // the longest series.
            string[] longestDates = null;
            foreach (var dates in datesList)
            {
                if (dates is string[] arr && arr.Length > (longestDates?.Length ?? 0))
                {
                    longestDates = arr;
                }
            }

            if (longestDates != null)
            {
                // The dates go in a new column 0 because each series runs down a column in this
                // layout.
                result = AddDatesColumn(result, longestDates);
            }

            return result;
        }

        /// <summary>
        /// Returns a new grid one column wider, with the dates in column 0 and the old columns
        /// shifted right by one. A yyyy-MM-dd date becomes M/d/yyyy text in the invariant culture,
        /// so month and day lose their leading zeros. Text that does not parse is copied unchanged.
        /// dates needs an entry for each row.
        /// </summary>
        private static object[,] AddDatesColumn(object[,] response, string[] dates)
        {
            int numberOfRows = response.GetLength(0);
            int numberOfColumns = response.GetLength(1) + 1; // an additional column for the dates
            object[,] result = new object[numberOfRows, numberOfColumns];

            for (int row = 0; row < numberOfRows; row++)
            {
                try
                {
                    // The cell holds a formatted string, not a DateTime value.
                    result[row, 0] = DateTime.ParseExact(dates[row], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("M/d/yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    result[row, 0] = dates[row];
                }

                for (int column = 1; column < numberOfColumns; column++)
                {
                    result[row, column] = response[row, column - 1];
                }
            }

            return result;
        }

        /// <summary>
        /// The transposed form of BuildResponseArrayHorizontalWithDates: one row per series at
        /// index Math.Max(i, j) and one column per point, with "" for missing or null points. The
        /// longest series sets the width.
        /// </summary>
        private static object[,] BuildResponseArrayVerticalWithDates(List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList, List<object> datesList)
        {
            int maxItems = valuesList.Max(s => s.Values?.Length ?? 0);
            object[,] result = new object[Math.Max(symbols.Count, metrics.Count), maxItems];

            for (int i = 0; i < symbols.Count; i++)
            {
                for (int j = 0; j < metrics.Count; j++)
                {
                    object[] data = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
                    int rowIndex = Math.Max(i, j);
                    for (int column = 0; column < maxItems; column++)
                    {
                        result[rowIndex, column] = data != null && column < data.Length && data[column] != null ? data[column] : "";
                    }
                }
            }

            // The longest dates array covers every row or column, since the grid is as long as
            // the longest series.
            string[] longestDates = null;
            foreach (var dates in datesList)
            {
                if (dates is string[] arr && arr.Length > (longestDates?.Length ?? 0))
                {
                    longestDates = arr;
                }
            }

            if (longestDates != null)
            {
                // The dates go in a new row 0 because each series runs along a row in this layout.
                result = AddDatesRow(result, longestDates);
            }

            return result;
        }

        /// <summary>
        /// Returns a new grid one row taller. Row 0 holds the dates as M/d/yyyy text, or the raw
        /// text when it does not parse as yyyy-MM-dd, and every old row moves down by one. dates
        /// needs an entry for each column.
        /// </summary>
        private static object[,] AddDatesRow(object[,] response, string[] dates)
        {
            int numberOfRows = response.GetLength(0) + 1; // an additional row for the dates
            int numberOfColumns = response.GetLength(1);
            object[,] result = new object[numberOfRows, numberOfColumns];

            for (int row = 0; row < numberOfRows; row++)
            {
                if (row == 0)
                {
                    for (int column = 0; column < numberOfColumns; column++)
                    {
                        try
                        {
                            result[row, column] = DateTime.ParseExact(dates[column], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("M/d/yyyy", CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            result[row, column] = dates[column];
                        }
                    }
                }
                else
                {
                    for (int column = 0; column < numberOfColumns; column++)
                    {
                        result[row, column] = response[row - 1, column];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a symbols-by-metrics grid with one cell per pair. The inner loop writes the same
        /// cell for each point, so the series' last value is kept; a one-day query normally gives
        /// one point. A pair with no entry gets an empty array, the loop never runs, and the cell
        /// stays null.
        /// </summary>
        private static object[,] BuildResponseArrayVerticalNoDates(List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList)
        {
            object[,] result = new object[symbols.Count, metrics.Count];
            for (int i = 0; i < symbols.Count; i++)
            {
                for (int j = 0; j < metrics.Count; j++)
                {
                    object[] data = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
                    for (int row = 0; row < data.Length; row++)
                    {
                        result[i, j] = data != null && data[row] != null ? data[row] : "";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The same as BuildResponseArrayVerticalNoDates, with the grid transposed so that metrics
        /// run down and symbols across. For example, metrics price and volume for one symbol give a
        /// 2x1 grid.
        /// </summary>
        private static object[,] BuildResponseArrayHorizontalNoDates(List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList)
        {
            object[,] result = new object[metrics.Count, symbols.Count];
            for (int i = 0; i < symbols.Count; i++)
            {
                for (int j = 0; j < metrics.Count; j++)
                {
                    object[] data = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
                    for (int row = 0; row < data.Length; row++)
                    {
                        result[j, i] = data != null && data[row] != null ? data[row] : "";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the first entry whose Symbol and Metric match, ignoring case. The entries store
        /// lowercased symbols, so a case-sensitive match could miss names the builders pass in. No
        /// match gives an empty array, never null.
        /// </summary>
        private static object[] GetValuesByParameter(List<ValuesSymbolMetric> valuesList, string symbol = null, string metric = null) =>
            valuesList.FirstOrDefault(x =>
                    string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Metric, metric, StringComparison.OrdinalIgnoreCase))?.Values ?? [];
    }
}
