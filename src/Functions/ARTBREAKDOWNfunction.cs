/*
 * Implements the ARTBREAKDOWN Excel worksheet function. It parses and validates the arguments,
 * then builds a lower-cased cache key and returns any cached value. Otherwise it calls
 * API.GetV1DataExtended and reads the JSON under data.symbols into a table with one row per date
 * and one column per symbol key. Full tables are cached for a year, and failure values for five
 * minutes. The remaining helpers lay out ValuesSymbolMetric lists as arrays in either orientation,
 * optionally adding a row or column of dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DallaTec.Helpers;
using DallaTec.Utils;
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace DallaTec.Functions {
  /// <summary>
  /// Stateless holder for the worksheet entry point and its static helpers; no fields are kept
  /// between calls.
  /// </summary>
  internal class ARTBREAKDOWNfunction {
    /// <summary>
    /// Returns a 2D object array on success, otherwise a message string or an error object from
    /// ExcelUtils, the API or FunctionsCommon; every exception is logged and turned into the
    /// generic ART error.
    /// </summary>
    public static object ARTBREAKDOWN(
        object symbol,
        object metric,
        object breakdown,
        object startDate,
        object endDate = null,
        string sortOrder = "Asc",
        bool showDates = false)
    {
        object[,] result = null;
        try
        {
            // Dates are parsed before validation because ValidateParameters needs the parsed
            // values for its range check.
            object dateError = FormatDates(startDate, endDate, out DateTime? dateStart, out DateTime? dateEnd);
            if (dateError != null) return dateError;

            object validationError = ValidateParameters(symbol, metric, sortOrder, dateStart, dateEnd);
            if (validationError != null) return validationError;

            // The event is sent before the cache lookup, so it fires on cache hits as well.
            Amplitude.AddAmplitudeEvent(FunctionsCommon.AMPLITUDE_EVENT_TYPE_ART_ARTRANGE, symbol, metric,
                dateStart?.ToString("yyyy-MM-dd"), dateEnd?.ToString("yyyy-MM-dd"), sortOrder);

            // sortOrder and showDates are part of the key because they change the shape of the
            // returned table.
            string cacheKey = BuildCacheKey(symbol, metric, breakdown, dateStart, dateEnd, sortOrder, showDates);
            if (FunctionsCommon.TryGetCachedItem(cacheKey, out object cachedResponse))
                return cachedResponse;

            object webResult = API.GetV1DataExtended(
                FunctionsCommon.cache, symbol, metric, dateStart, dateEnd, breakdown);
            // An ExcelErrorNA result becomes the text #BUSY and is not cached, so the next
            // recalculation calls the API again.
            if (object.Equals(webResult, ExcelError.ExcelErrorNA)) return "#BUSY";
            if (AddIn.debugMode) Log.Debug("ART. webResult: {webResult}", webResult);

            // A successful table is kept for a year; error or missing-data values are kept only
            // five minutes so they are fetched again soon.
            DateTime fullTableExpirationTime = DateTime.Now.AddYears(1);
            DateTime missingDataExpirationTime = DateTime.Now.AddMinutes(5);

            if (webResult is ValidationResponse validationResponse)
            {
                if (!validationResponse.Valid)
                {
                    // Only a non-null failure value is cached; a null one falls through to the
                    // uncached fallback text.
                    if (validationResponse.Value != null)
                        FunctionsCommon.cache.Set(cacheKey, validationResponse.Value, missingDataExpirationTime);
                    return validationResponse.Value ?? "Error fetching data";
                }

                JObject jsonObj;
                try
                {
                    // Value holds the JSON body; a parse failure is handed to ThrowDataError with
                    // the key and the five-minute expiry.
                    jsonObj = JObject.Parse(validationResponse.Value.ToString());
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error parsing JSON for ARTBREAKDOWN: " +
                        JsonConvert.SerializeObject(validationResponse));
                    return FunctionsCommon.ThrowDataError("ARTBREAKDOWN", validationResponse,
                        cacheKey, missingDataExpirationTime);
                }

                // The expected shape is data.symbols → symbol key → metric → array of objects with
                // date and val fields.
                JToken dataSymbols = jsonObj.SelectToken("data.symbols");
                if (dataSymbols == null || !dataSymbols.HasValues)
                    return "No data";

                // If data.symbols is not a JSON object, this cast throws and the outer catch
                // returns the generic error.
                JObject symbolsObj = (JObject)dataSymbols;
                // Sorting the keys fixes the column order; this same list drives both the header
                // and every data row, so the two stay aligned.
                List<string> symbolKeys = symbolsObj.Properties()
                    .Select(p => p.Name)
                    .OrderBy(n => n)
                    .ToList();

                List<string> symbolDisplayNames = symbolKeys
                    .Select(name => {
                        // Text after the last dash is dropped for display, so "abc-def-2" shows as
                        // "abc-def"; a name with no dash, or only a leading one, is kept whole.
                        int lastDashIndex = name.LastIndexOf('-');
                        return lastDashIndex > 0
                            ? name.Substring(0, lastDashIndex)
                            : name;
                    })
                    .ToList();

                // matrix maps symbol key → date text → value, and allDates collects the union of
                // dates across all symbols, so each date gets one output row.
                var matrix = new System.Collections.Generic.Dictionary<string, Dictionary<string, double?>>();
                var allDates = new System.Collections.Generic.HashSet<string>();

                foreach (string symKey in symbolKeys)
                {
                    JToken metricToken = symbolsObj[symKey]?[metric];
                    // A symbol without this metric still gets a header column, and its cells end
                    // up blank.
                    if (metricToken == null) continue;
                    // A string in place of the array is returned as the whole result, uncached,
                    // and ends processing at the first symbol that has one.
                    if (metricToken.Type == JTokenType.String)
                        return metricToken.ToString();

                    if (metricToken.Type == JTokenType.Array)
                    {
                        matrix[symKey] = new Dictionary<string, double?>();
                        foreach (JToken entry in metricToken)
                        {
                            string entryDate = entry["date"]?.ToString();
                            // A missing or null val gives a null cell, which is shown blank.
                            double? entryVal = entry["val"]?.ToObject<double?>();
                            // Entries without a date are dropped; if a date repeats for the same
                            // symbol, the later entry wins.
                            if (entryDate != null)
                            {
                                allDates.Add(entryDate);
                                matrix[symKey][entryDate] = entryVal;
                            }
                        }
                    }
                }

                // The "No data" text is not cached, so it is retried on the next call.
                if (allDates.Count == 0) return "No data";

                // Dates are sorted as text, which is chronological for zero-padded yyyy-MM-dd
                // strings.
                var sortedDates = allDates.OrderBy(d => d).ToList();
                // Only DESC, in any letter case, reverses the order; a null or empty sortOrder
                // stays ascending.
                if (string.Equals(sortOrder?.Trim(), "DESC", StringComparison.OrdinalIgnoreCase))
                    sortedDates.Reverse();

                var outputRows = new List<System.Collections.Generic.List<object>>();
                var headerRow = new System.Collections.Generic.List<object>();
                // With showDates the header starts with "Date": keys a-1 and b-2 give a header of
                // Date, a, b, and each following row holds the formatted date and then one value
                // per key.
                if (showDates) headerRow.Add("Date");
                headerRow.AddRange(symbolDisplayNames);
                outputRows.Add(headerRow);

                foreach (string dateKey in sortedDates)
                {
                    var dataRow = new System.Collections.Generic.List<object>();
                    if (showDates)
                        dataRow.Add(FormatDate(dateKey));
                    foreach (string symKey in symbolKeys)
                    {
                        double? cellValue = null;
                        if (matrix.ContainsKey(symKey) && matrix[symKey].ContainsKey(dateKey))
                            cellValue = matrix[symKey][dateKey];
                        dataRow.Add(cellValue);
                    }
                    outputRows.Add(dataRow);
                }

                // To2DArray turns null cells into empty strings.
                object[,] outputArray = To2DArray(outputRows);
                FunctionsCommon.cache.Set(cacheKey, outputArray, fullTableExpirationTime);
                return outputArray;
            }

            // Non-ValidationResponse
            if (webResult != null) FunctionsCommon.cache.Set(cacheKey, webResult, missingDataExpirationTime);
            return webResult ?? "Error fetching data";
        }
        catch (Exception ex)
        {
            // The raw, unparsed arguments are logged so the failing call can be reproduced.
            Log.Error(ex, string.Format(
                "Generic - ART; symbol: {0}; metric: {1}; startDate: {2}; endDate: {3}; sortOrder: {4}; response: {5}",
                symbol, metric, startDate, endDate, sortOrder,
                JsonConvert.SerializeObject(result)));
            return FunctionsCommon.ThrowGenericError("ART");
        }
    }

    /// <summary>
    /// The width is the longest row, and cells past the end of a shorter row stay null. The list
    /// must not be empty, because Max throws on empty input; ARTBREAKDOWN always passes at least
    /// the header row.
    /// </summary>
    private static object[,] To2DArray(System.Collections.Generic.List<System.Collections.Generic.List<object>> list)
    {
        int rows    = list.Count;
        int columns = list.Max(r => r.Count);
        var result  = new object[rows, columns];
        for (int i = 0; i < rows;    i++)
        for (int j = 0; j < list[i].Count; j++)
            result[i, j] = list[i][j] ?? "";
        return result;
    }

    /// <summary>
    /// TryParse uses the current culture; yyyy-MM-dd text becomes MM/dd/yyyy, and text that cannot
    /// be parsed is returned unchanged.
    /// </summary>
    private static string FormatDate(string date) {
      return DateTime.TryParse(date, out DateTime parsedDate)
          ? parsedDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
          : date;
    }

    /// <summary>
    /// Symbol, metric and breakdown are JSON-serialized, so range arguments add their contents to
    /// the key. Lower-casing the whole key lets "Asc" and "asc" share one entry. FormatDates has
    /// already swapped reversed dates, so reversed ranges map to the same key.
    /// </summary>
    private static string BuildCacheKey(object symbol, object metric, object breakdown,
        DateTime? dateStart, DateTime? dateEnd, string sortOrder, bool showDates) {
      var sb = new StringBuilder();
      sb.Append("symbol="); sb.Append(JsonConvert.SerializeObject(symbol));
      sb.Append(";metric="); sb.Append(JsonConvert.SerializeObject(metric));
      sb.Append(";breakdown="); sb.Append(JsonConvert.SerializeObject(breakdown));
      sb.Append(";startDate="); sb.Append(dateStart?.ToString("yyyy-MM-dd") ?? string.Empty);
      sb.Append(";endDate="); sb.Append(dateEnd?.ToString("yyyy-MM-dd") ?? string.Empty);
      sb.Append(";sortOrder="); sb.Append(sortOrder);
      sb.Append(";showDates="); sb.Append(showDates.ToString());
      return sb.ToString().ToLower();
    }

    /// <summary>
    /// Returns the first invalid ParseDate value as the error to show, or null on success, and
    /// fills the parsed dates. A valid Value must be yyyy-MM-dd text, otherwise ParseExact throws
    /// into the caller's catch.
    /// </summary>
    private static object FormatDates(object startDate, object endDate, out DateTime? dateStart, out DateTime? dateEnd) {
      dateStart = null;
      dateEnd = null;


      ValidationResponse startDateResult = ExcelUtils.ParseDate(startDate);
      if (startDateResult != null) {
        if (!startDateResult.Valid) {
          return startDateResult.Value;
        }

        dateStart = DateTime.ParseExact(startDateResult.Value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
      }

      // A null ParseDate result leaves that date unset.
      ValidationResponse endDateResult = ExcelUtils.ParseDate(endDate);
      if (endDateResult != null) {
        if (!endDateResult.Valid) {
          return endDateResult.Value;
        }

        dateEnd = DateTime.ParseExact(endDateResult.Value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
      }
      else if (startDateResult != null) {
        endDateResult = startDateResult;
        dateEnd = DateTime.ParseExact(endDateResult.Value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
      }

      // Swapping keeps start ≤ end. If either date is null the lifted comparison is false, so
      // nothing is swapped.
      if (dateStart > dateEnd) {
        var aux = dateEnd;
        dateEnd = dateStart;
        dateStart = aux;
      }

      return null;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure's message is the one the user sees;
    /// missing arguments are reported before API-key problems.
    /// </summary>
    private static object ValidateParameters(
        object symbol, object metric, string sortOrder,
        DateTime? dateStart, DateTime? dateEnd) {
      ValidationResponse missingParametersResponse = CheckMissingSymbolMetric(symbol, metric);
      if (!missingParametersResponse.Valid) return missingParametersResponse.Value;

      ValidationResponse apiKeyResponse = AddIn.userData.CheckArtemisAPIkey();
      if (!apiKeyResponse.Valid) return apiKeyResponse.Value;

      // Symbol and metric ranges that FunctionsCommon.Is2Darray reports as two-dimensional are
      // rejected.
      if (symbol is Array && FunctionsCommon.Is2Darray(symbol))
        return "Symbol parameter must be in one row or column";

      if (metric is Array && FunctionsCommon.Is2Darray(metric))
        return "Metric parameter must be in one row or column";

      // An empty or null sortOrder is accepted; otherwise it is compared case-insensitively with
      // ASC and DESC.
      if (!string.IsNullOrEmpty(sortOrder) && sortOrder.ToUpper() != "ASC" && sortOrder.ToUpper() != "DESC")
        return "Invalid order parameter, must be 'ASC' or 'DESC'";

      // Symbol and metric arrays together are allowed only for a single date; equal start and end
      // dates count as one date.
      if (symbol is Array && metric is Array && dateStart != null && dateEnd != null && dateEnd > dateStart)
        return "Only two of the three: symbol, metric, and date, can be a range of values at once";

      return null;
    }

    /// <summary>
    /// Symbol is checked first, so when both are missing only the symbol message is returned.
    /// </summary>
    private static ValidationResponse CheckMissingSymbolMetric(object symbol, object metric) {
      if (IsParameterInvalid(symbol)) return new ValidationResponse { Value = "Missing symbol parameter", Valid = false };
      if (IsParameterInvalid(metric)) return new ValidationResponse { Value = "Missing metric parameter", Valid = false };

      return new ValidationResponse { Value = null, Valid = true };
    }


    /// <summary>
    /// A parameter counts as missing unless it is a non-empty string or an array holding at least
    /// one non-empty string. A numeric cell, or a range of only numbers, counts as missing.
    /// </summary>
    private static bool IsParameterInvalid(object parameter) {
      return parameter == null || parameter is ExcelMissing || !CheckEmptyArray(parameter) || string.IsNullOrEmpty(parameter.ToString());
    }

    /// <summary>
    /// Returns true when the value has content: for arrays, at least one non-empty string element,
    /// and for strings, non-empty; any other type gives false.
    /// </summary>
    private static bool CheckEmptyArray(object obj)
    {
      if (obj is Array array) return array.Cast<object>().Any(o => o is string str && !string.IsNullOrEmpty(str));
      if (obj is string str2) return !string.IsNullOrEmpty(str2);
      return false;
    }

    /// <summary>
    /// Only Symbol is set on each entry; other members keep their defaults.
    /// </summary>
    private static List<SymbolAndArtemisId> BuildSymbolAndArtemisIdList(SymbolsMetricsLists symbolsMetricsLists) {
      return symbolsMetricsLists.symbols
        .Select(x => new SymbolAndArtemisId { Symbol = x })
        .ToList();
    }

    /// <summary>
    /// The layout is chosen by checking flags in order: multiple symbols, then more than one symbol
    /// item, then multiple metrics, then the single case. A date range exists only when the end is
    /// strictly after the start.
    /// </summary>
    private static object[,] BuildExcelArray(
        object symbol, object metric,
        List<ValuesSymbolMetric> valuesList,
        DateTime? dateStart, DateTime? dateEnd, List<object> datesList) {
      List<string> symbols = FunctionsCommon.GetItemsFromParameter(symbol);
      List<string> metrics = FunctionsCommon.GetItemsFromParameter(metric);
      bool isSymbolMultiple = FunctionsCommon.IsMultiple(symbol);
      bool isMetricMultiple = FunctionsCommon.IsMultiple(metric);
      bool isDateRange      = dateEnd != null && dateStart != null && dateEnd > dateStart;

      if (isSymbolMultiple) {
        return isDateRange
          ? BuildResponseArrayVerticalWithDates(symbols, metrics, valuesList, datesList)
          : BuildResponseArrayVerticalNoDates(symbols, metrics, valuesList);
      }

      if (symbols.Count > 1) {
        return isDateRange
          ? BuildResponseArrayHorizontalWithDates(symbols, metrics, valuesList, datesList)
          : BuildResponseArrayHorizontalNoDates(symbols, metrics, valuesList);
      }

      if (isMetricMultiple) {
        return isDateRange
          ? BuildResponseArrayVerticalWithDates(symbols, metrics, valuesList, datesList)
          : BuildResponseArrayHorizontalNoDates(symbols, metrics, valuesList);
      }

      return isDateRange
        ? BuildResponseArrayHorizontalWithDates(symbols, metrics, valuesList, datesList)
        : BuildResponseArrayVerticalNoDates(symbols, metrics, valuesList);
    }

    /// <summary>
    /// The layout has one row per value index and one column per pair, placed at max(i, j). With
    /// symbols a, b and one metric, the pairs land in columns 0 and 1. A missing value becomes an
    /// empty string.
    /// </summary>
    private static object[,] BuildResponseArrayHorizontalWithDates(
        List<string> symbols, List<string> metrics,
        List<ValuesSymbolMetric> valuesList, List<object> datesList) {
      int maxRows = valuesList.Max(s => s.Values?.Length ?? 0);
      var response = new object[maxRows, Math.Max(symbols.Count, metrics.Count)];

      for (int i = 0; i < symbols.Count; ++i) {
        for (int j = 0; j < metrics.Count; ++j) {
          var values = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
          int col = Math.Max(i, j);
          for (int k = 0; k < maxRows; ++k)
            response[k, col] = (values != null && k < values.Length && values[k] != null) ? values[k] : "";
        }
      }

      // Dates come from the first non-empty string[] in datesList; other element types are
      // skipped, and if none is found no date column is added.
      string[] dates = null;
      foreach (var d in datesList) {
        if (d is string[] arr && arr.Length > 0) { dates = arr; break; }
      }
      if (dates != null)
        response = AddDatesColumn(response, dates);

      return response;
    }

    /// <summary>
    /// Copies the table one column to the right and puts the dates in column 0. yyyy-MM-dd text is
    /// shown as M/d/yyyy, and any other text is kept as-is.
    /// </summary>
    private static object[,] AddDatesColumn(object[,] response, string[] dates) {
      int rows    = response.GetLength(0);
      int origCols = response.GetLength(1);
      var result  = new object[rows, origCols + 1];
      for (int k = 0; k < rows; k++) {
        try {
          result[k, 0] = DateTime.ParseExact(dates[k], "yyyy-MM-dd",
              CultureInfo.InvariantCulture, DateTimeStyles.None).ToString("M/d/yyyy");
        } catch (Exception) {
          result[k, 0] = dates[k];
        }
        for (int j = 0; j < origCols; j++)
          result[k, j + 1] = response[k, j];
      }
      return result;
    }

    /// <summary>
    /// Mirror of the horizontal layout: each pair takes row max(i, j), value indexes run across the
    /// columns, and dates go in a new top row.
    /// </summary>
    private static object[,] BuildResponseArrayVerticalWithDates(
        List<string> symbols, List<string> metrics,
        List<ValuesSymbolMetric> valuesList, List<object> datesList) {
      int maxCols = valuesList.Max(s => s.Values?.Length ?? 0);
      var response = new object[Math.Max(symbols.Count, metrics.Count), maxCols];

      for (int i = 0; i < symbols.Count; ++i) {
        for (int j = 0; j < metrics.Count; ++j) {
          var values = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
          int row = Math.Max(i, j);
          for (int k = 0; k < maxCols; ++k)
            response[row, k] = (values != null && k < values.Length && values[k] != null) ? values[k] : "";
        }
      }

      string[] dates = null;
      foreach (var d in datesList) {
        if (d is string[] arr && arr.Length > 0) { dates = arr; break; }
      }
      if (dates != null)
        response = AddDatesRow(response, dates);

      return response;
    }

    /// <summary>
    /// Row 0 receives the formatted dates, one per column, and each original row moves down by one.
    /// </summary>
    private static object[,] AddDatesRow(object[,] response, string[] dates) {
      int origRows = response.GetLength(0);
      int cols     = response.GetLength(1);
      var result   = new object[origRows + 1, cols];
      for (int row = 0; row < origRows + 1; row++) {
        if (row == 0) {
          for (int j = 0; j < cols; j++) {
            try {
              result[row, j] = DateTime.ParseExact(dates[j], "yyyy-MM-dd",
                  CultureInfo.InvariantCulture, DateTimeStyles.None).ToString("M/d/yyyy");
            } catch (Exception) {
              result[row, j] = dates[j];
            }
          }
        } else {
          for (int j = 0; j < cols; j++)
            result[row, j] = response[row - 1, j];
        }
      }
      return result;
    }

    /// <summary>
    /// Symbols become rows and metrics become columns. Each cell ends up holding the last element
    /// of its pair's values, and a pair with no values leaves the cell null.
    /// </summary>
    private static object[,] BuildResponseArrayVerticalNoDates(
        List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList) {
      var response = new object[symbols.Count, metrics.Count];

      for (int i = 0; i < symbols.Count; ++i) {
        for (int j = 0; j < metrics.Count; ++j) {
          var values = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
          for (int k = 0; k < values.Length; ++k)
            response[i, j] = (values != null && values[k] != null) ? values[k] : "";
        }
      }

      return response;
    }

    /// <summary>
    /// Same as the vertical version but transposed, with metrics as rows and symbols as columns.
    /// </summary>
    private static object[,] BuildResponseArrayHorizontalNoDates(
        List<string> symbols, List<string> metrics, List<ValuesSymbolMetric> valuesList) {
      var response = new object[metrics.Count, symbols.Count];

      for (int i = 0; i < symbols.Count; ++i) {
        for (int j = 0; j < metrics.Count; ++j) {
          var values = GetValuesByParameter(valuesList, symbols[i], metrics[j]);
          for (int k = 0; k < values.Length; ++k)
            response[j, i] = (values != null && values[k] != null) ? values[k] : "";
        }
      }

      return response;
    }

    /// <summary>
    /// Matches symbol and metric case-insensitively and takes the first match; with no match it
    /// returns an empty array, never null.
    /// </summary>
    private static object[] GetValuesByParameter(
        List<ValuesSymbolMetric> valuesList, string symbol = null, string metric = null) {
      return valuesList.FirstOrDefault(x =>
          string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
          string.Equals(x.Metric, metric, StringComparison.OrdinalIgnoreCase))?.Values
        ?? new object[] { };
    }
  }
}
