/*
 * Wraps the add-in's HTTP traffic to a data service: it builds request URLs for time-series data,
 * metric and symbol lookups, Dune queries, equity financials and API-key checks, and turns each
 * reply into a ValidationResponse whose Valid flag tells callers whether Value holds data or error
 * text. These requests share one lazily built static HttpClient. OpenHTTPclient creates it with
 * identifying and authorization headers taken from AddIn.userData, and CloseHTTPclient discards it
 * so the next call rebuilds it. Excel-facing reads go through GetValueFromURL and GetResponseV1,
 * while GetDeserialized blocks for a typed result and IsArtemisAPIkeyValid awaits its own request.
 * The file also posts analytics event batches through a separate client, and holds VersionChecker,
 * which compares the published version manifest with the running assembly and either launches a
 * full installer or replaces the add-in file in place.
 */
using DallaTec.Helpers;
using DallaTec.Utils;
using static DallaTec.Amplitude;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using DallaTec;
using System.Runtime.Caching;
using ExcelDna.Integration;
using static DallaTec.API.VersionChecker;
namespace DallaTec
{

    public class API
    {

        #region Constants

        /// <summary>
        /// Shared client for every request except the event upload; it is null until OpenHTTPclient
        /// runs and again after CloseHTTPclient, so its default headers reflect the user data
        /// present when it was created.
        /// </summary>
        static HttpClient httpClient;
        /// <summary>
        /// Root of all data-service URLs; when the environment variable is set it replaces the
        /// default host, and the route constants below are appended directly, each supplying its
        /// own leading slash.
        /// </summary>
        private static readonly string BASE_PATH_SVC = Environment.GetEnvironmentVariable("DALLATEC_DATA_URL") ?? "https://data.vendor.example";
        /// <summary>
        /// Root for the version manifest, update downloads and templates, overridable through its
        /// own environment variable in the same way.
        /// </summary>
        private static readonly string STATIC_BASE_PATH = Environment.GetEnvironmentVariable("DALLATEC_STATIC_URL") ?? "https://static.vendor.example/sheets";
        /// <summary>
        /// Route fragments start and end with "/" so concatenation gives single separators, e.g.
        /// DATA_PATH followed by "price,volume" and "/" yields "/data/price,volume/".
        /// </summary>
        private const string STATIC_VERSIONS_PATH = "/versions/";
        private const string STATIC_TEMPLATES_PATH = "/templates/";
        private const string IS_API_KEY_VALID_PATH = "/is-dallatec-key-valid/";
        private const string PARAM_SEARCH_PATH = "/param-search/";
        private const string SYMBOL_INFO_PATH = "/data-router/symbol-info/";
        private const string ALL_METRICS_PATH = "/metric/";
        private const string SUPPORTED_METRICS_PATH = "/supported-metrics/";
        /// <summary>
        /// Returned as the cell value whenever the service answers with HTTP 429.
        /// </summary>
        private const string TOO_MANY_REQUESTS_MESSAGE = "Too many requests. Try using Optimize Sheet in the Artemis ribbon.";
        private const string DATA_PATH = "/data/";
        private const string EXTERNAL_DATA_PROVIDERS_PATH = "/external-data-providers/";
        private const string EQUITIES_FINANCIALS_PATH = "/equities/financials/";
        /// <summary>
        /// Returned by VersionCheckAsync when the user declines the install prompt, so callers can
        /// compare against this exact text.
        /// </summary>
        public const string DOWNLOADPOSTPONED = "Download postponed";
        /// <summary>
        /// Appended to the success message after an in-place add-in update.
        /// </summary>
        public const string CHANGELOGLINK = "https://docs.vendor.example/changelog#changes-1/";

        #endregion Constants

        #region httpClient 

        /// <summary>
        /// Builds the shared client only when it is null, so later calls do nothing. Any exception
        /// is logged and swallowed; httpClient may then remain null, or be assigned but only partly
        /// configured if the failure came after its creation.
        /// </summary>
        static void OpenHTTPclient()
        {
          var allowedIDs = new []{"<ALLOWED_API_KEY>"};
          try
          {
            if (httpClient == null)
            { 
              if(allowedIDs.Contains(AddIn.userData.ArtemisAPIkey)) {
              // ServicePointManager.DefaultConnectionLimit is process-wide, so this raises the
              // per-host cap on concurrent connections for all HttpClient use inside Excel's
              // process, not only for this client.
              ServicePointManager.DefaultConnectionLimit = 300;

              }
              else {
                ServicePointManager.DefaultConnectionLimit = 300;
              }
              // A thirty-minute timeout lets long data requests finish; the cancellation token
              // passed in GetValueFromURL can still end a request earlier.
              httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            // Sent with every request from the shared client to tag the calling client type.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Art-Client", "excel-vsto");

            var assemblyVersion = ExcelUtils.GetAssemblyVersion();
            double excelVersion = ExcelDnaUtil.ExcelVersion;
            int ExcelBitness = ExcelUtils.GetExcelBitness();
            var os = Environment.OSVersion;

            // Each call appends another User-Agent value, so the header carries these four
            // segments in this order; TryAddWithoutValidation skips the product-token format check
            // that free text like "Addin version: x; " would fail.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Addin version: {assemblyVersion}; ");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Excel version: {excelVersion.ToString()}; ");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Excel bitness: {ExcelBitness.ToString()}; ");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Windows version: {os.VersionString}"); ;


            // Provider tokens are combined into a single comma-separated Authorization header,
            // e.g. "BearerTokenTerminal t1,BearerDune d1"; empty keys are skipped and no header is
            // added when none is set. Because default headers are fixed at creation, a changed key
            // only reaches requests after CloseHTTPclient and a new OpenHTTPclient.
            var authorization = new List<string>();
            if (!string.IsNullOrEmpty(AddIn.userData.APIkeyTokenTerminal)) { authorization.Add($"BearerTokenTerminal {AddIn.userData.APIkeyTokenTerminal}"); }
            if (!string.IsNullOrEmpty(AddIn.userData.APIkeyDune)) { authorization.Add($"BearerDune {AddIn.userData.APIkeyDune}"); }
            if (!string.IsNullOrEmpty(AddIn.userData.APIkeyTokenUnlocks)) { authorization.Add($"BearerTokenUnlocks {AddIn.userData.APIkeyTokenUnlocks}"); }
            if (authorization.Count > 0 ) { httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Join(",", authorization)); }


            };




          }
          catch (Exception ex) 
          { 
            // The exception is not rethrown, so callers go on to use httpClient as it stands.
            Log.Error(ex, "OpenHTTPclient");
          }

        }

    /// <summary>
    /// Disposes and clears the shared client so the next OpenHTTPclient builds a fresh one with
    /// current keys; a second call finds null and does nothing.
    /// </summary>
    public static void CloseHTTPclient()
    {
        if (httpClient != null)
        {
            httpClient.Dispose();
            httpClient = null;
        }
    }
    #endregion httpClient

    #region getValuesFromURLs

    #region V1

    /// <summary>
    /// Entry point for cell-level reads: ensures the client exists, then hands an async GET to
    /// ExcelTaskUtil.RunTask under the method name and URL. The continuation maps the raw response
    /// to a ValidationResponse, and Unwrap flattens the resulting Task of Task. The token from
    /// RunTask is passed to GetAsync, so cancelling it aborts the request.
    /// </summary>
    static object GetValueFromURL(string url)
    {
      OpenHTTPclient();
      return ExcelTaskUtil.RunTask("GetValueFromURL", url, (cancellationToken) =>
          httpClient.GetAsync(url, cancellationToken).ContinueWith((t) => GetResponseV1(t))
                                                  .Unwrap()
      );
    }

    /// <summary>
    /// Runs as a continuation, so t has already finished and t.Result does not wait; a faulted or
    /// cancelled request throws there and lands in the catch. A 429 gives the fixed throttling
    /// message, a success status returns the body with Valid true, and any other status goes
    /// through ExtractErrorMessageV1.
    /// </summary>
    static Task<ValidationResponse> GetResponseV1(Task<HttpResponseMessage> t)
      {
          HttpResponseMessage response = null;
          try
          {
              response = t.Result;
              if (response.StatusCode == (HttpStatusCode)429)
              {
                  return Task.FromResult(new ValidationResponse() { Value = TOO_MANY_REQUESTS_MESSAGE, Valid = false});
              }
              // The body is read for error statuses too, because the service's error text is
              // inside it.
              var result = response.Content.ReadAsStringAsync().Result;
              ValidationResponse validationResponse = response.IsSuccessStatusCode ? new ValidationResponse()
              {
                  Value = result,
                  Valid = true
              } : ExtractErrorMessageV1(result, response);

              // Written only in debug mode, and with the Value unmasked.
              LogDebugMessage("GetResponseV1", validationResponse);

              return Task.FromResult(validationResponse);
          }
          catch (Exception exception)
          {
              // response is still null here when t itself failed, so the log then shows an empty
              // response.
              LogError("GetResponseV1", exception, response);     
              return Task.FromResult(new ValidationResponse()
              {
                  Value = exception.ToString(),
                  Valid = false
              });
          }
      }

      /// <summary>
      /// Writes only when AddIn.debugMode is on; the value is not passed through MaskApiKey.
      /// </summary>
      static void LogDebugMessage(string methodName, ValidationResponse validationResponse)
      {
          if (AddIn.debugMode)
          {
              Log.Debug($"{methodName}. Value: {validationResponse.Value}, Valid: {validationResponse.Valid}");
          }
      }

      static void LogError(string methodName, Exception ex, HttpResponseMessage response)
    {
        // HttpResponseMessage.ToString gives the status line and headers, not the body.
        Log.Error(ex, $"{methodName}. Response: {response}");
    }

    #endregion V1

    #region Shared

    /// <summary>
    /// Awaits the send, then parses the body as ValidAPIkey without checking the status code. A
    /// body that isn't JSON of a fitting shape throws and comes back as Valid false with the
    /// exception text. Valid true means only that an answer was parsed; whether the key is accepted
    /// is in Value.
    /// </summary>
    static async Task<ValidationResponse> GetResponseAPIkeyValidation(Task<HttpResponseMessage> t)
    {
      HttpResponseMessage response = null;
        try
        {
            response = await t;
            var content = await response.Content.ReadAsStringAsync();

            var isValidAPIkey = JsonConvert.DeserializeObject<ValidAPIkey>(content);

            ValidationResponse validationResponse = CreateValidationResponse(isValidAPIkey);
            LogDebugMessage("GetResponseAPIkeyValidation", validationResponse);

            return validationResponse;
        }
        catch (Exception exception)
        {
            LogError("GetResponseAPIkeyValidation", exception, response);
            return new ValidationResponse() { Value = exception.ToString(), Valid = false };
        }
    }

    /// <summary>
    /// A null parse result, as JsonConvert gives for an empty body, counts as a definite "not
    /// valid" answer (Value false, Valid true) rather than as a failure.
    /// </summary>
    static ValidationResponse CreateValidationResponse(ValidAPIkey isValidAPIkey)
    {
        return isValidAPIkey != null ? new ValidationResponse() { Value = isValidAPIkey.valid, Valid = true }
                                    : new ValidationResponse() { Value = false, Valid = true };
    }

    #endregion Shared

    #region V1 Error Handling

    /// <summary>
    /// Builds the failure response for any non-success status other than 429; Value carries only
    /// the extracted message, not the status code.
    /// </summary>
    static ValidationResponse ExtractErrorMessageV1(string result, HttpResponseMessage response)
    {
        try
        {
            var errorMessage = ExtractErrorMessage(result);

            LogDebugMessage(errorMessage);

            return new ValidationResponse()
            {
                Value = errorMessage,
                Valid = false
            };
        }
        catch (Exception exception)
        {
            LogError(exception, result);

            return new ValidationResponse()
            {
                Value = exception.ToString(),
                Valid = false
            };
        }
    }

    /// <summary>
    /// Prefers the "error" property, then "detail", then the whole object reserialized; e.g.
    /// {"detail":"Not found"} yields "Not found". A JSON array passes IsValidJson but makes
    /// JObject.Parse throw, which ExtractErrorMessageV1 turns into an exception-text response.
    /// </summary>
    static string ExtractErrorMessage(string result)
    {
        if (IsValidJson(result))
        {
            var response = JObject.Parse(result);
            return response["error"]?.ToString() ?? response["detail"]?.ToString() ?? response.ToString();
        }

        return result; // Return raw result if it is not valid JSON.
    }

    /// <summary>
    /// Logs under the fixed label ProcessResponseV1 with Valid always false, since only the error
    /// path calls it.
    /// </summary>
    static void LogDebugMessage(string message)
    {
        if (AddIn.debugMode)
        {
            Log.Debug("ProcessResponseV1. Value: {Value}, Valid: {Valid}", message, false);
        }
    }

    static void LogError(Exception ex, string result)
    {
        // The raw response body is logged in full.
        Log.Error(ex, "ProcessResponseV1. Result: {result}", result);
    }

    #endregion V1 Error Handling

    #region Miscellaneous

    /// <summary>
    /// Null or whitespace input returns false without parsing. Otherwise a full JToken parse
    /// decides, and each failure is logged at error level, so every plain-text error body also adds
    /// an error log entry.
    /// </summary>
    static bool IsValidJson(string strInput)
    {
        if (string.IsNullOrWhiteSpace(strInput)) { return false; }
        strInput = strInput.Trim();

        try
        {
            JToken.Parse(strInput);
            return true;
        }
        catch (JsonReaderException jsonEx)
        {
            LogError("IsValidJson", jsonEx);
            return false;
        }
        catch (Exception ex)
        {
            LogError("IsValidJson", ex);
            return false;
        }
    }

    static void LogError(string methodName, Exception ex)
    {
        Log.Error(ex, methodName);
    }

    /// <summary>
    /// Replaces the value after dallaTecAPIKey= up to the next &amp; or whitespace, ignoring case;
    /// e.g. "...?dallaTecAPIKey=abc123&amp;symbols=x" becomes
    /// "...?dallaTecAPIKey=***&amp;symbols=x". Other tokens in the text are left as they are.
    /// </summary>
    static string MaskApiKey(object value)
    {
        return value == null ? null : Regex.Replace(value.ToString(), "(dallaTecAPIKey=)[^&\\s]*", "$1***", RegexOptions.IgnoreCase);
    }
    #endregion

    #endregion getValuesFromURLs

    #region API V1

    /// <summary>
    /// Fetches time-series data: the Excel inputs become symbol and metric lists, BuildUri turns
    /// them into a URL, and FetchData issues it through GetValueFromURL; the outcome is normalized
    /// like the lookups below.
    /// </summary>
    public static object GetV1DataExtended(MemoryCache cache, object symbols, object metrics, DateTime? startDate, DateTime? endDate = null, object breakdown = null)
    {
        object response = null;

        try
        {
            response = FetchData(BuildUri(ExcelUtils.GetSymbolsMetricsLists(symbols, metrics), startDate, endDate, breakdown));
            // #N/A from the task wrapper is returned as is, so Excel shows it instead of a wrapped
            // response.
            if(Equals(response,ExcelError.ExcelErrorNA))
                return response;
            return CreateResponse(response);
        }
        catch (Exception ex)
        {
            LogError(ex, symbols, metrics, startDate, endDate, response);
            return new ValidationResponse()
            {
                Value = ex.ToString(),
                Valid = false
            };
        }
    }

        /// <summary>
        /// Metrics go into the path, symbols and everything else into the query. For metrics
        /// ["price","","volume"] the path becomes ".../data/price,volume/", because empty entries
        /// are dropped. ParseQueryString on the empty query gives a collection whose ToString
        /// URL-encodes each value.
        /// </summary>
        private static Uri BuildUri(SymbolsMetricsLists symbolsMetricsLists, DateTime? startDate, DateTime? endDate, object breakdown = null)
        {
            var metricsArray = string.Join(",", symbolsMetricsLists.metrics.Where(s => !string.IsNullOrEmpty(s)));
            var path = $"{DATA_PATH}{metricsArray}/";
            var uriBuilder = new UriBuilder($"{BASE_PATH_SVC}{path}");
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            AddQueryParameters(query, symbolsMetricsLists, startDate, endDate, breakdown);
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri;
        }

        private static void AddQueryParameters(NameValueCollection query, SymbolsMetricsLists symbolsMetricsLists, DateTime? startDate, DateTime? endDate, object breakdown = null)
        {
            AddListToQuery(query, "symbols", symbolsMetricsLists.symbols);

            AddDateToQuery(query, startDate, endDate);

            AddBreakdownToQuery(query, breakdown);

            // The key or email is added last; the key ends up in the URL text, which is why URLs
            // are masked before logging.
            AddApiKeyOrEmailToQuery(query);
        }

        /// <summary>
        /// An empty list adds nothing, while a list of only empty strings still sets the parameter
        /// to an empty value; ["btc","","eth"] gives "btc,eth".
        /// </summary>
        private static void AddListToQuery(NameValueCollection query, string paramName, List<string> list)
        {
            if (list.Count > 0)
            {
                var listString = string.Join(",", list.Where(s => !string.IsNullOrEmpty(s)));
                query[paramName] = listString;
            }
        }

        /// <summary>
        /// Dates are added only when a start date is given; a start date alone copies its string
        /// into endDate, giving a one-day range, and an end date without a start is ignored.
        /// </summary>
        private static void AddDateToQuery(NameValueCollection query, DateTime? startDate, DateTime? endDate)
        {
            if (startDate.HasValue)
            {
                query["startDate"] = startDate.Value.ToString("yyyy-MM-dd");
                query["endDate"] = endDate.HasValue ? endDate.Value.ToString("yyyy-MM-dd") : query["startDate"];
            }

        }

        /// <summary>
        /// Any object whose ToString is non-empty becomes dimensionType, so a number is sent by its
        /// text form.
        /// </summary>
        private static void AddBreakdownToQuery(NameValueCollection query, object breakdown)
        {
            if (!string.IsNullOrEmpty(breakdown?.ToString()))
            {
                query["dimensionType"] = breakdown?.ToString();
            }
        }

        /// <summary>
        /// The API key takes precedence, the email is sent only when no key is set, and with
        /// neither the request carries no user identity in the query.
        /// </summary>
        private static void AddApiKeyOrEmailToQuery(NameValueCollection query)
        {
            if (!string.IsNullOrEmpty(AddIn.userData.ArtemisAPIkey))
            {
                query["dallaTecAPIKey"] = AddIn.userData.ArtemisAPIkey;
            }
            else if (!string.IsNullOrEmpty(AddIn.userData.Email))
            {
                query["trackingEmailAddress"] = AddIn.userData.Email;
            }
        }

        /// <summary>
        /// Logs the masked URL in debug mode before delegating to GetValueFromURL.
        /// </summary>
        private static object FetchData(Uri uri)
        {
            var url = uri.AbsoluteUri;
            if (AddIn.debugMode){Log.Debug("GetV1DataExtended. url: {url}", MaskApiKey(url)); }

            return GetValueFromURL(url);
        }

        /// <summary>
        /// A ValidationResponse passes through; anything else, such as an Excel error other than
        /// #N/A, is wrapped as invalid with its text, and null gives a null Value.
        /// </summary>
        private static object CreateResponse(object response)
        {
            if (AddIn.debugMode){Log.Debug("GetV1DataExtended. response: {response}", response);}

            return response as ValidationResponse ?? new ValidationResponse() { Value = response?.ToString(), Valid = false };
        }

        /// <summary>
        /// The API key is logged only as "***" or null, while the email is logged in clear.
        /// </summary>
        private static void LogError(Exception ex, object symbols, object metrics, DateTime? startDate, DateTime? endDate, object response)
        {
            Log.Error(ex, "GetV1DataExtended. symbol: {symbol}; metric: {metric}; startDate: {startDate}; endDate: {endDate}; dallaTecAPIKey: {dallaTecAPIKey}; emailAddress: {emailAddress}; response: {response}", symbols, metrics, startDate.HasValue ? startDate.Value.ToString("yyyy-MM-dd") : null, endDate.HasValue ? endDate.Value.ToString("yyyy-MM-dd") : null, string.IsNullOrEmpty(AddIn.userData.ArtemisAPIkey) ? null : "***", AddIn.userData.Email, response);
        }


        #endregion API V1

        #region GetMetricsInfo

        /// <summary>
        /// Searches parameters by free text with the pattern shared by the lookups: build the URL,
        /// log it masked, fetch through GetValueFromURL, normalize with ProcessResponse, and turn
        /// exceptions into Valid false responses. No key or email is added to this query.
        /// </summary>
        public static object GetParamSearchResult(string symbol = "")
        {
          object result = null;
          var uri = "";
          try
          {
            uri = BuildSearchUrl(symbol);
            LogDebug("GetParamSearchResult", "url", uri);

            result = GetValueFromURL(uri);

            LogDebug("GetParamSearchResult", "response", result);
            return ProcessResponse(result);
          }
          catch (Exception ex)
          {
            LogError("GetParamSearchResult", ex, symbol, result);
            return new ValidationResponse()
            {
                Value = ex.ToString(),
                Valid = false
            };
          }

        }
        /// <summary>
        /// The symbol goes into q URL-encoded; an empty symbol sends an empty q, which is what
        /// GetLists uses.
        /// </summary>
        private static string BuildSearchUrl(string symbol)
        {
            var paramSearchPath = $"{BASE_PATH_SVC}{PARAM_SEARCH_PATH}";
            var uriBuilder = new UriBuilder(paramSearchPath);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["q"] = symbol;
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        public static object GetAllMetricsResult()
        {
          object result = null;
          var uri = "";
          try
          {
            uri = BuildAllMetricsUrl();
            LogDebug("GetAllMetricsResult", "url", uri);

            result = GetValueFromURL(uri);

            LogDebug("GetAllMetricsResult", "response", result);
            return ProcessResponse(result);
            }
          catch (Exception ex)
          {
              LogError("GetAllMetricsResult", ex, "", result);
              return new ValidationResponse()
              {
                  Value = ex.ToString(),
                  Valid = false
              };
          }
        }
        /// <summary>
        /// assetClass is written into the base string, so parsing and writing back the query keeps
        /// it as ".../metric/?assetClass=crypto".
        /// </summary>
        private static string BuildAllMetricsUrl()
        {
            var baseUrl = $"{BASE_PATH_SVC}{ALL_METRICS_PATH}?assetClass=crypto";
            var uriBuilder = new UriBuilder(baseUrl);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        public static object GetSupportedMetricsResult(string symbol = "")
        {
          object result = null;
          var uri = "";
          try
          {
            uri = BuildSupportedMetricsUrl(symbol);
            LogDebug("GetSupportedMetricsResult", "url", uri);

            result = GetValueFromURL(uri);

            LogDebug("GetSupportedMetricsResult", "response", result);
            return ProcessResponse(result);
          }
          catch (Exception ex)
          {
              LogError("GetSupportedMetricsResult", ex, symbol, result);
              return new ValidationResponse()
              {
                  Value = ex.ToString(),
                  Valid = false
              };
          }
        }
        private static string BuildSupportedMetricsUrl(string symbol)
        {
            var baseUrl = $"{BASE_PATH_SVC}{SUPPORTED_METRICS_PATH}";
            var uriBuilder = new UriBuilder(baseUrl);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["symbol"] = symbol;
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Typed counterparts of the lookups for callers that need an answer at once rather than a
        /// cell value; each parses the body into the named type through GetDeserialized.
        /// </summary>
        public static ValidationResponse GetLists()
        {
            return GetDeserialized<FBlists>(BuildSearchUrl(""));
        }

        public static ValidationResponse GetAllMetrics()
        {
            return GetDeserialized<MetricData>(BuildAllMetricsUrl());
        }

        public static ValidationResponse GetSupportedMetrics(string symbol)
        {
            return GetDeserialized<MetricData>(BuildSupportedMetricsUrl(symbol));
        }

        /// <summary>
        /// For the formula builder, which runs on the UI thread and needs the answer at once: the
        /// request is waited for on a pool thread instead of answering #N/A.
        /// </summary>
        private static ValidationResponse GetDeserialized<T>(string url)
        {
            try
            {
                OpenHTTPclient();
                LogDebug("GetDeserialized", "url", url);
                // Task.Run starts GetAsync on a pool thread, so finishing the request does not
                // depend on the calling thread; .Result then blocks the caller until GetResponseV1
                // has mapped the reply.
                ValidationResponse response = GetResponseV1(Task.Run(() => httpClient.GetAsync(url))).Result;
                // On success the body text is parsed into T; a body of another shape throws, and
                // the catch returns only the exception message, whereas the other paths return the
                // full exception text.
                return response.Valid ? new ValidationResponse() { Value = JsonConvert.DeserializeObject<T>(response.Value.ToString()), Valid = true }
                                      : response;
            }
            catch (Exception ex)
            {
                LogError("GetDeserialized", ex, url, null);
                return new ValidationResponse() { Value = ex.Message, Valid = false };
            }
        }

        /// <summary>
        /// Shared normalizer: #N/A is returned unchanged, a ValidationResponse passes through, and
        /// anything else becomes invalid with its text.
        /// </summary>
        static object ProcessResponse(object response)
        {
            if (Equals(response, ExcelError.ExcelErrorNA))
                return response;
            return response as ValidationResponse ?? new ValidationResponse() { Value = response?.ToString(), Valid = false };
        }


        #endregion GetMetricsInfo

        #region symbolInfo
        /// <summary>
        /// Looks up symbol information by searchKey along the same build, log, fetch and normalize
        /// path as the parameter search.
        /// </summary>
        public static object GetSymbolInfo(string symbol)
        {
          object result = null;
          var uri = "";
          try
          {
            uri = BuildSymbolInfoUrl(symbol);
            LogDebug("GetSymbolInfo", "url", uri);

            result = GetValueFromURL(uri);

            LogDebug("GetSymbolInfo", "response", result);

            return ProcessResponse(result);
          }
          catch (Exception ex)
          {
              LogError("GetSymbolInfo", ex, symbol, result);
              return new ValidationResponse()
              {
                  Value = ex.ToString(),
                  Valid = false
              };
          }
        }
        private static string BuildSymbolInfoUrl(string symbol)
        {
            var baseUrl = $"{BASE_PATH_SVC}{SYMBOL_INFO_PATH}";
            var uriBuilder = new UriBuilder(baseUrl);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["searchKey"] = symbol;
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        #endregion symbolInfo

        #region Dune

        /// <summary>
        /// Get Dune query data for a queryId with API key or tracking email set as additional parameter.
        /// </summary>
        public static object GetDuneData(string queryId)
        {
          object result = null;
          var uri = "";
          try
          {
            uri = BuildDuneDataUrl(queryId);
            LogDebug("GetDuneData", "url", uri);

            result = GetValueFromURL(uri);

            LogDebug("GetDuneData", "response", result);

            return ProcessResponse(result);
          }
          catch (Exception ex)
          {
              LogError("GetDuneData", ex, queryId, result);
              return new ValidationResponse()
              {
                  Value = ex.ToString(),
                  Valid = false
              };
          }
        }

        /// <summary>
        /// The path is "/external-data-providers/dune/"; queryId is sent only when non-empty, and
        /// the key or email is added as for data requests.
        /// </summary>
        private static string BuildDuneDataUrl(string queryId)
        {
            var path = $"{EXTERNAL_DATA_PROVIDERS_PATH}dune/";

            var uriBuilder = new UriBuilder($"{BASE_PATH_SVC}{path}");
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);

            AddQueryIdToQuery(query, queryId);
            AddApiKeyOrEmailToQuery(query);

            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        private static void AddQueryIdToQuery(NameValueCollection query, string queryId)
        {
            if (!string.IsNullOrEmpty(queryId))
            {
                query["queryId"] = queryId;
            }
        }

        #endregion Dune 

        #region Financials API
        public static object GetFinancialsData(string ticker, string statementType, string period)
        {
          object result = null;
          var uri = "";
          try
          {
              uri = BuildFinancialsDataUrl(ticker, statementType, period);
              LogDebug("GetFinancialsData", "url", uri);

              result = GetValueFromURL(uri);

              LogDebug("GetFinancialsData", "response", result);

              return ProcessResponse(result);
          }
          catch (Exception ex)
          {
              // Ticker and statement type are joined as "ticker/statementType" to identify the
              // request in the log.
              LogError("GetFinancialsData", ex, $"{ticker}/{statementType}", result);
              return new ValidationResponse() { Value = ex.ToString(), Valid = false };
          }
        }

        /// <summary>
        /// The ticker is lower-cased and a leading "eq-" removed, so "EQ-ABC" gives
        /// ".../equities/financials/abc/{statementType}/". A null ticker throws here, which
        /// GetFinancialsData reports as an invalid response.
        /// </summary>
        private static string BuildFinancialsDataUrl(string ticker, string statementType, string period)
        {
            var ticker_fixed = ticker.ToLower();
            if (ticker_fixed.StartsWith("eq-"))
            {
              ticker_fixed = ticker_fixed.Substring(3);
            }
            var path = $"{EQUITIES_FINANCIALS_PATH}{ticker_fixed}/{statementType}/";
            var uriBuilder = new UriBuilder($"{BASE_PATH_SVC}{path}");
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);

            query["period"] = period;
            AddApiKeyOrEmailToQuery(query);

            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Copies only Value and forces Valid to false.
        /// </summary>
        private static ValidationResponse CreateErrorResponseGeneric(ValidationResponse response)
        {
            return new ValidationResponse()
            {
                Value = response.Value,
                Valid = false
            };
        }
        #endregion Financials API

        #region LogDebug

        /// <summary>
        /// Debug-only; prefixes each message with "GetAsset." and, unlike the three-argument
        /// overload, does not mask the value.
        /// </summary>
        private static void LogDebug(string message, object value)
        {
            if (AddIn.debugMode)
            {
                Log.Debug($"GetAsset. {message}: {value}");
            }
        }

        #endregion LogDebug

        #region apiKeyValidation
        /// <summary>
        /// Checks a key with the service; an empty key returns false without a request. Otherwise
        /// the runtime type of the result varies: the parsed validity value when an answer was
        /// read, a ValidationResponse with Valid false when parsing failed, or the exception
        /// message string when sending threw. The key is sent both in the query and as a header.
        /// </summary>
        public static async Task<Object> IsArtemisAPIkeyValid(string apiKey, UserData dummyParam = null)
        {
          if (string.IsNullOrEmpty(apiKey))
            return false;

          string result = "";
          ValidationResponse isValidAPIkeyResponse = null;

          try
          {
            OpenHTTPclient();

              // Build the URL for the request
              result = BuildArtemisAPIkeyValidationUrl(apiKey);
              LogDebug("IsArtemisAPIkeyValid", "url", result);

            // Create the HTTP request
            var request = CreateAPIkeyValidationRequest(result, apiKey);

            // Send the request and get the response
            var response = await httpClient.SendAsync(request);

            // Process the response
            var responseContent = await GetResponseAPIkeyValidation(Task.FromResult(response));

            // Log and return the result
            isValidAPIkeyResponse = responseContent;
            LogDebug("IsArtemisAPIkeyValid", "result", isValidAPIkeyResponse);
            return !isValidAPIkeyResponse.Valid ? new ValidationResponse() { Value = isValidAPIkeyResponse.Value, Valid = false }
                                   : isValidAPIkeyResponse.Value;

          }
          catch (Exception ex)
          {
            // result holds the built URL at this point, and LogError masks it, so the key does not
            // appear in clear.
            LogError("IsArtemisAPIkeyValid", ex, result, isValidAPIkeyResponse?.Value);
              return ex.Message;
          }
        }

        private static string BuildArtemisAPIkeyValidationUrl(string apiKey)
        {
            var paramSearchPath = $"{BASE_PATH_SVC}{IS_API_KEY_VALID_PATH}";
            var uriBuilder = new UriBuilder(paramSearchPath);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["dallaTecAPIKey"] = apiKey;
            uriBuilder.Query = query.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Adds the key as the dallatec-api-key header on this one request only, leaving the shared
        /// client's defaults untouched.
        /// </summary>
        private static HttpRequestMessage CreateAPIkeyValidationRequest(string url, string apiKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("dallatec-api-key", apiKey);
            return request;
        }


        #endregion apiKeyValidation

        #region LogDebug

        /// <summary>
        /// The value passes through MaskApiKey, so URLs logged here hide the key.
        /// </summary>
        private static void LogDebug(string methodName, string key, object value)
        {
            if (AddIn.debugMode)
            {
                Log.Debug($"{methodName}. {key}: {MaskApiKey(value)}");
            }
        }

        /// <summary>
        /// The URL is masked but resultValue is logged as it is.
        /// </summary>
        private static void LogError(string methodName, Exception ex, string url, object resultValue)
        {
            Log.Error(ex, $"{methodName}. URL: {MaskApiKey(url)}; result: {resultValue}");
        }
        #endregion LogDebug
        
        #region API Routes Helpers
        /// <summary>
        /// Built from STATIC_BASE_PATH, so its environment override applies to templates too.
        /// </summary>
        public static string GetApiUrlTemplatesPath(UserData dummyParam = null)
        {
            return $"{STATIC_BASE_PATH}{STATIC_TEMPLATES_PATH}";
        }

        /// <summary>
        /// Posts the events in one batch. Each event is stamped with userId and the plugin type in
        /// place, so the caller's objects are changed. A new HttpClient is used per call, without
        /// the shared client's headers, and the call blocks until the reply. It returns false,
        /// after logging, on a non-success status or on any exception, such as an event whose
        /// event_properties is null.
        /// </summary>
        public static bool AmplitudeBatchEventUpload(List<AmplitudeEvent> amplitudeEvents, string userId)
        {
            try
            {
                var body = new AmplitudePayload() { events = amplitudeEvents };
                foreach (var item in body.events)
                {
                    item.user_id = userId;
                    item.event_properties.plugin_type = "Excel VSTO";
                }
                
                // AMPLITUDE_URL_BATCH_EVENT_UPLOAD comes from the static import of
                // DallaTec.Amplitude.
                string url = $"{AMPLITUDE_URL_BATCH_EVENT_UPLOAD}/batch";



                var content = new StringContent(JsonConvert.SerializeObject(body),
                                                    Encoding.UTF8,
                                                    "application/json");

                using (HttpClient client = new HttpClient())
                {
                    var response = client.PostAsync(
                        url,
                        content).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        Log.Error("AmplitudeBatchEventUpload error: " + responseContent);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"AmplitudeBatchEventUpload error: {ex}");
                return false;
            }
        }
        #endregion End API Routes Helpers
        #region Version checker
        /// <summary>
        /// Self-update logic that runs on startup or when the user asks.
        /// </summary>
        public static class VersionChecker
    {
        /// <summary>
        /// When true, both version.json and the download are read from LocalVersionsFolder instead
        /// of the static host.
        /// </summary>
        static readonly bool IsTestMode = false;
        static readonly string LocalVersionsFolder = @"C:\Users\devuser\Documents\backend\static\versions";

        /// <summary>
        /// Steps in order: fetch and parse version.json, compare its AddinVersion with the
        /// assembly, ask the user or stop for per-machine installs, choose between the full setup
        /// and an add-in swap by major version, download, then install. It returns null on startup
        /// when up to date, "" after launching an installer, DOWNLOADPOSTPONED when declined, and
        /// otherwise a message for the user.
        /// </summary>
        public static async Task<string> VersionCheckAsync(NativeWindow excelWindowThatIsTheOwner, bool onStartup = false)
        {
            string versionFilename = "version.json";
            string urlVersionsPath = $"{STATIC_BASE_PATH}{STATIC_VERSIONS_PATH}";
            string fullUrlToVersionFile = $"{urlVersionsPath}{versionFilename}";
            string assemblyAddInVersion = ExcelUtils.GetAssemblyVersion();
            string assemblyPath = ExcelUtils.GetAssemblyPath();
            bool downloadFullSetup = false;
            string result = "";

            OpenHTTPclient();
            ApplicationVersion latestVersion;
            try
            {
                string versionResponseString;
                if (IsTestMode)
                {
                    var versionFilePath = Path.Combine(LocalVersionsFolder, versionFilename);
                    using (StreamReader reader = new StreamReader(versionFilePath, Encoding.UTF8))
                    {
                        versionResponseString = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    // A non-success status throws through EnsureSuccessStatusCode and ends in the
                    // "Could not check for updates" message.
                    HttpResponseMessage response = await httpClient.GetAsync(fullUrlToVersionFile);
                    response.EnsureSuccessStatusCode();
                    byte[] data = await response.Content.ReadAsByteArrayAsync();
                    versionResponseString = Encoding.UTF8.GetString(data);
                }
                // The manifest's AddinVersion, SetupVersion, AddinName and SetupName drive every
                // later step.
                latestVersion = JsonConvert.DeserializeObject<ApplicationVersion>(versionResponseString);
            }
            catch (Exception e)
            {
                result = "Could not check for updates: " + e.Message;
                Log.Error(e, result);
                return result;
            }

            //if up-to-date, nothing to do unless triggered from user
            Version currentAddInVersion = new Version(assemblyAddInVersion);
            // System.Version compares component by component: a manifest "2.1.0" against an
            // assembly "2.0.5" continues, while equal versions stop here and return null on
            // startup so nothing is shown.
            if (new Version(latestVersion.AddinVersion) <= currentAddInVersion)
            {
                result = "No updates available.";
                return onStartup ? null : result;
            }

            //user interaction
            if (!onStartup)
            {
                //Can't update addin for per machine installs
                if(!ExcelUtils.IsPerUserInstall())
                {
                    // Per-machine installs can't be replaced by the user, so only the new version
                    // number is reported.
                    result = $"New version ({latestVersion.AddinVersion}) is available. Please contact your IT administrator for updating.";
                    return result;
                }
                
                // The prompt is owned by the Excel window; answering No leaves everything
                // unchanged.
                if (MessageBox.Show(excelWindowThatIsTheOwner, $"A new version ({latestVersion.AddinVersion}) is available. " +
                                                               $"Please save and close all open Excel files before continuing. " +
                                                               $"You’ll be asked to close Excel after the installer starts.\n\n" +
                                                               $"Do you want to install it now?",
                                    "DallaTec", 
                                    MessageBoxButtons.YesNo, 
                                    MessageBoxIcon.Question) == DialogResult.No)
                {
                    return DOWNLOADPOSTPONED;
                }
            }
            else
            {
                //machine install -> no update possible without interaction
                if (!ExcelUtils.IsPerUserInstall())
                {
                    // On startup a per-machine install stops quietly with this message and no
                    // prompt.
                    result = "Per machine installation detected, aborting.";
                    return result;
                }
            }

            //If there exists a new major version then the installer needs to be run
            try
            {
                
                // Only the first dotted part counts: an add-in at "2.4.1" and a SetupVersion of
                // "3.0.0" give 2 and 3, so the full installer is needed. A non-numeric part throws
                // and yields "Error in versions". On startup such an update is only announced,
                // never installed.
                var currentMajorVersion = Convert.ToInt16(assemblyAddInVersion.Split('.')[0]);
                var newSetupMajorVersion = Convert.ToInt16(latestVersion.SetupVersion.Split('.')[0]);
                if (newSetupMajorVersion > currentMajorVersion)
                {
                    if (onStartup)
                    {
                        result = $"A new major version ({latestVersion.SetupVersion}) is available. " +
                                 $"To install it, click 'Check for Updates' under the Resources menu in the DallaTec ribbon.";
                        MessageBox.Show(excelWindowThatIsTheOwner, result, "DallaTec");
                        return result;
                    }
                    downloadFullSetup = true;
                }
            }
            catch (Exception e)
            {
                result = "Error in versions: " + e.Message;
                Log.Error(e, result);
                return result;
            }

            //download latest version
            var download = downloadFullSetup ? latestVersion.SetupName : latestVersion.AddinName;
            // Opened here and consumed by exactly one of the two install paths below.
            Stream stream;
            try
            {
                if (IsTestMode)
                {
                    var localFilePath = Path.Combine(LocalVersionsFolder, download);
                    stream = File.OpenRead(localFilePath);
                }
                else
                {
                    // The file to fetch is named by the manifest and sits next to version.json.
                    var fullPathToDownload = $"{urlVersionsPath}{download}";
                    HttpResponseMessage response = await httpClient.GetAsync(fullPathToDownload);
                    response.EnsureSuccessStatusCode();
                    stream = await response.Content.ReadAsStreamAsync();
                }
            }
            catch (Exception e)
            {
                result = "Could not download latest version: " + e.Message;
                Log.Error(e, result);
                return result;
            }
            
            if (downloadFullSetup)
            {
                try
                {
                    // SetupName is resolved against the temp folder and accepted only if the full
                    // path stays inside it and is longer than it; "..\x.exe" resolves outside and
                    // is rejected, and an empty name resolves to the folder itself and fails the
                    // length test.
                    string tempFolder = Path.GetFullPath(Path.GetTempPath());
                    string tempPath = Path.GetFullPath(Path.Combine(tempFolder, latestVersion.SetupName));
                    if (!tempPath.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase)
                        || tempPath.Length <= tempFolder.Length)
                    {
                        result = "Invalid setup file name: " + latestVersion.SetupName;
                        Log.Error(result);
                        return result;
                    }

                    // The whole download is buffered in memory before writing, so a failure while
                    // reading leaves no file behind.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        await stream.CopyToAsync(ms);
                        File.WriteAllBytes(tempPath, ms.ToArray());
                    }

                    result = $"Installer {latestVersion.SetupVersion} launched.";
                    Log.Information(result);
                    Log.Information(tempPath);
                    // Process.Start opens the setup file through the shell, after which the method
                    // returns "" so callers show nothing more.
                    System.Diagnostics.Process.Start(tempPath);
                }
                catch (Exception e)
                {
                    result = "Could not write downloaded setup file: " + e.Message;
                    Log.Error(e, result);
                    return result;
                }

                return "";
            }
            //move existing file
            try
            {
                // Any earlier ".old" file is removed first because File.Move fails when the target
                // exists; the current add-in is then renamed and kept so the catch below can
                // restore it.
                File.Delete(assemblyPath + ".old");
                File.Move(assemblyPath, assemblyPath + ".old");
            }
            catch (Exception e)
            {
                result = "Could not move existing add-in: " + e.Message;
                Log.Error(e, result);
                return result;
            }
            try
            {
                // The new add-in is written at the original path that the rename freed.
                using (FileStream fileStream = File.Create(assemblyPath))
                {
                    await stream.CopyToAsync(fileStream);
                }
            }
            catch (Exception ex)
            {
                // On a write failure the partial file is deleted and the renamed original moved
                // back, so the add-in path again holds the previous version.
                File.Delete(assemblyPath);
                File.Move(assemblyPath + ".old", assemblyPath);

                result = "Could not write updated add-in: " + ex.Message;
                Log.Error(ex, result);
                return result;
            }


            // The restart notice names the installed version and ends with the changelog link.
            result = "DallaTec updated. Please restart Excel to use the latest version."
                    +Environment.NewLine + "Changelog for latest version (" + latestVersion.AddinVersion
                        + "): " + CHANGELOGLINK;
            Log.Information(result);
            return result;
        }

    }
    #endregion Version checker
    }

}
