// Stand-in for the vendor's data service, its static file site and the analytics endpoint.
// It is not the vendor's service: it answers the routes the add-in calls (src/DallaTec.API.cs),
// in the shapes the add-in parses, from a data file (data.json) and a static folder that ship
// beside it. It only reads and filters that file; no answer is canned per request.
//
// Usage:
//   mono DataService.exe --port N [--data FILE] [--static DIR]
//     --port N       port to listen on, at http://127.0.0.1:N/ (required)
//     --data FILE    the data file (default: data.json beside the exe)
//     --static DIR   the static site's folder (default: the "static" folder beside the exe)
//   Point the add-in at it with DALLATEC_DATA_URL=http://127.0.0.1:N,
//   DALLATEC_STATIC_URL=http://127.0.0.1:N/sheets and DALLATEC_AMPLITUDE_URL=http://127.0.0.1:N.
//   Every request is logged on standard output as one line ("GET /data/price/?symbols=btc...",
//   a dallaTecAPIKey value shown as ***). Stop it with Ctrl+C.
//
// Routes:
//   GET  /data/{metrics}/?symbols=a,b[&startDate=yyyy-MM-dd&endDate=yyyy-MM-dd][&dimensionType=d]
//   GET  /param-search/?q=                    GET /data-router/symbol-info/?searchKey=a,b
//   GET  /metric/?assetClass=crypto           GET /supported-metrics/?symbol=
//   GET  /external-data-providers/dune/?queryId=
//   GET  /equities/financials/{ticker}/{income_statement|balance_sheet|cashflow_statement}/?period=quarterly|annual
//   GET  /is-dallatec-key-valid/              (licence check: always {"valid": false})
//   GET  /sheets/{path}                       (files under the static folder)
//   POST /batch                               (analytics upload: logs how many events came)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataService
{
    /// <summary>An answer with an error status and {"error": message}.</summary>
    class HttpError : Exception
    {
        public int Status { get; }
        public HttpError(int status, string message) : base(message) { Status = status; }
    }

    static class Program
    {
        static JObject db;
        static string staticRoot;
        static readonly object logLock = new object();
        static readonly StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        static int Main(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            int port = 0;
            string dataFile = Path.Combine(exeDir, "data.json");
            staticRoot = Path.Combine(exeDir, "static");
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": if (!int.TryParse(next, out port)) port = 0; i++; break;
                    case "--data": dataFile = next; i++; break;
                    case "--static": staticRoot = next; i++; break;
                    default: return Usage($"unknown argument: {args[i]}");
                }
            }
            if (port < 1 || port > 65535) return Usage("--port N is required (1-65535)");
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile)) return Usage($"data file not found: {dataFile}");
            if (string.IsNullOrEmpty(staticRoot) || !Directory.Exists(staticRoot)) return Usage($"static folder not found: {staticRoot}");
            staticRoot = Path.GetFullPath(staticRoot).TrimEnd(Path.DirectorySeparatorChar);

            using (var reader = new JsonTextReader(new StreamReader(dataFile)) { DateParseHandling = DateParseHandling.None })
                db = JObject.Load(reader);

            var listener = new HttpListener();
            string prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
            try { listener.Start(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"cannot listen on {prefix}: {ex.Message}");
                return 1;
            }
            Log($"listening on {prefix}");
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
            return 0;
        }

        static int Usage(string error)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: DataService.exe --port N [--data FILE] [--static DIR]");
            return 2;
        }

        static void Log(string line)
        {
            lock (logLock) stdout.WriteLine(line);
        }

        static string MaskKey(string url) =>
            Regex.Replace(url ?? "", "(dallaTecAPIKey=)[^&\\s]*", "$1***", RegexOptions.IgnoreCase);

        #region Request handling

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            Log($"{req.HttpMethod} {MaskKey(req.RawUrl)}");
            try
            {
                Route(ctx);
            }
            catch (HttpError e)
            {
                Reply(ctx, e.Status, new JObject { ["error"] = e.Message });
            }
            catch (Exception e)
            {
                Log($"error: {e}");
                Reply(ctx, 500, new JObject { ["error"] = "Internal error: " + e.Message });
            }
        }

        static void Route(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string[] seg = req.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(Uri.UnescapeDataString).ToArray();
            NameValueCollection q = req.QueryString;
            string route = string.Join("/", seg.Take(2));
            bool get = req.HttpMethod == "GET";

            if (req.HttpMethod == "POST" && route == "batch" && seg.Length == 1) { Batch(ctx); return; }
            if (seg.Length > 0 && seg[0] == "sheets" && get) { StaticFile(ctx, seg.Skip(1).ToArray()); return; }
            if (!get) throw new HttpError(405, $"Method {req.HttpMethod} not allowed on {req.Url.AbsolutePath}");

            JToken body;
            if (seg.Length == 2 && seg[0] == "data") body = Data(seg[1], q);
            else if (seg.Length == 1 && seg[0] == "data") throw new HttpError(400, "Missing metric parameter");
            else if (seg.Length == 1 && seg[0] == "param-search") body = ParamSearch(q["q"]);
            else if (seg.Length == 2 && route == "data-router/symbol-info") body = SymbolInfo(q["searchKey"]);
            else if (seg.Length == 1 && seg[0] == "metric") body = Catalogue(null);
            else if (seg.Length == 1 && seg[0] == "supported-metrics") body = SupportedMetrics(q["symbol"]);
            else if (seg.Length == 2 && route == "external-data-providers/dune") body = Dune(q["queryId"]);
            else if (seg.Length == 4 && route == "equities/financials") body = Financials(seg[2], seg[3], q["period"]);
            else if (seg.Length == 1 && seg[0] == "is-dallatec-key-valid") body = KeyCheck(req);
            else throw new HttpError(404, $"Not found: {req.Url.AbsolutePath}");
            Reply(ctx, 200, body);
        }

        static void Reply(HttpListenerContext ctx, int status, JToken json) =>
            Reply(ctx, status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json; charset=utf-8");

        static void Reply(HttpListenerContext ctx, int status, byte[] bytes, string contentType)
        {
            try
            {
                var res = ctx.Response;
                res.StatusCode = status;
                res.ContentType = contentType;
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
            catch (ObjectDisposedException) { } // the listener already answered (e.g. 411 for a POST without a length)
            catch (Exception e)
            {
                Log($"error writing the answer: {e.Message}");
            }
        }

        #endregion

        #region Data file helpers

        static JObject Obj(JToken parent, string key) => parent?[key] as JObject;

        /// <summary>Property of an object by name, ignoring case.</summary>
        static JProperty Prop(JObject obj, string name) =>
            obj?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        static List<string> SplitList(string value) =>
            (value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>The series id of a symbol as asked: "BTC" is "btc"; an equity may drop its "eq-" prefix.</summary>
        static string SeriesId(string symbol)
        {
            var series = Obj(db, "series");
            string id = symbol.Trim().ToLowerInvariant();
            if (series[id] != null) return id;
            if (series["eq-" + id] != null) return "eq-" + id;
            throw new HttpError(404, $"Unknown symbol: {symbol}");
        }

        static DateTime? ParseDate(string value, string name)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            throw new HttpError(400, $"Invalid {name} '{value}', expected yyyy-MM-dd");
        }

        /// <summary>
        /// A series is an array of values lined up with the file's "dates" (null: no value that day).
        /// With dates: [{"date","val"}] for the days in [start, end]; without: the latest value.
        /// </summary>
        static JToken Values(JArray values, DateTime? start, DateTime? end)
        {
            var dates = (JArray)db["dates"];
            if (start == null)
            {
                for (int i = Math.Min(values.Count, dates.Count) - 1; i >= 0; i--)
                    if (values[i].Type != JTokenType.Null) return values[i].DeepClone();
                return JValue.CreateNull();
            }
            var result = new JArray();
            for (int i = 0; i < Math.Min(values.Count, dates.Count); i++)
            {
                var day = DateTime.ParseExact((string)dates[i], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (day >= start && day <= end && values[i].Type != JTokenType.Null)
                    result.Add(new JObject { ["date"] = (string)dates[i], ["val"] = values[i].DeepClone() });
            }
            return result;
        }

        #endregion

        #region Routes

        /// <summary>
        /// {"data":{"symbols":{"btc":{"PRICE":[{"date","val"}...]}}}}: symbols in lower case, metrics
        /// as asked. With dimensionType, one key per part of the breakdown, named "part-symbol".
        /// </summary>
        static JToken Data(string metricsSegment, NameValueCollection q)
        {
            var metrics = SplitList(metricsSegment);
            var symbols = SplitList(q["symbols"]);
            if (metrics.Count == 0) throw new HttpError(400, "Missing metric parameter");
            if (symbols.Count == 0) throw new HttpError(400, "Missing symbols parameter");
            DateTime? start = ParseDate(q["startDate"], "startDate"), end = ParseDate(q["endDate"], "endDate");
            start ??= end;
            end ??= start;
            if (start > end) throw new HttpError(400, "startDate is after endDate");
            string dimension = q["dimensionType"];

            var catalogue = Obj(db, "metrics");
            foreach (var metric in metrics)
                if (Prop(catalogue, metric) == null) throw new HttpError(404, $"Unknown metric: {metric}");

            var result = new JObject();
            foreach (var symbol in symbols)
            {
                string id = SeriesId(symbol);
                string key = symbol.Trim().ToLowerInvariant();
                foreach (var metric in metrics)
                {
                    if (string.IsNullOrEmpty(dimension))
                    {
                        var values = Prop(Obj(db["series"], id), metric)?.Value as JArray
                            ?? throw new HttpError(404, $"Metric {metric} is not available for symbol {symbol}");
                        var entry = result[key] as JObject ?? (JObject)(result[key] = new JObject());
                        entry[metric] = Values(values, start, end);
                    }
                    else
                    {
                        var parts = Prop(Prop(Obj(db["breakdowns"], id), metric)?.Value as JObject, dimension)?.Value as JObject
                            ?? throw new HttpError(404, $"No breakdown by {dimension} for metric {metric} of symbol {symbol}");
                        foreach (var part in parts.Properties())
                        {
                            string partKey = $"{part.Name}-{key}";
                            var entry = result[partKey] as JObject ?? (JObject)(result[partKey] = new JObject());
                            entry[metric] = Values((JArray)part.Value, start, end);
                        }
                    }
                }
            }
            return new JObject { ["data"] = new JObject { ["symbols"] = result } };
        }

        static bool Matches(JToken item, string needle) =>
            needle.Length == 0
            || ((string)item["symbol"] ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
            || ((string)item["name"] ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>{"data":{"symbols":[{symbol,name,icon,coingeckoId,category}],"tickers":[{symbol,name}]}}, in the file's (market cap) order.</summary>
        static JToken ParamSearch(string query)
        {
            string needle = (query ?? "").Trim();
            var symbols = new JArray(db["symbols"].Where(s => Matches(s, needle)).Select(s => new JObject
            {
                ["symbol"] = s["symbol"], ["name"] = s["name"], ["icon"] = s["icon"],
                ["coingeckoId"] = s["coingeckoId"], ["category"] = s["category"],
            }));
            var tickers = new JArray(db["tickers"].Where(t => Matches(t, needle))
                .Select(t => new JObject { ["symbol"] = t["symbol"], ["name"] = t["name"] }));
            return new JObject { ["data"] = new JObject { ["symbols"] = symbols, ["tickers"] = tickers } };
        }

        /// <summary>An array with one object per known symbol asked for; symbols not found are left out.</summary>
        static JToken SymbolInfo(string searchKey)
        {
            var keys = SplitList(searchKey);
            if (keys.Count == 0) throw new HttpError(400, "Missing searchKey parameter");
            var result = new JArray();
            foreach (var key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var s = db["symbols"].FirstOrDefault(x => string.Equals((string)x["symbol"], key, StringComparison.OrdinalIgnoreCase));
                if (s == null) continue;
                result.Add(new JObject
                {
                    ["chain_name"] = s["chain_name"], ["app_namespace"] = s["app_namespace"],
                    ["app_name"] = s["app_name"], ["app_symbol"] = s["app_symbol"],
                    ["category_name"] = s["category"], ["category_display_name"] = s["category_display_name"],
                    ["sub_category"] = s["sub_category"], ["token_symbol"] = s["symbol"],
                    ["token_market_cap_rank"] = s["market_cap_rank"],
                });
            }
            return result;
        }

        /// <summary>{"metrics":[{"key":{...}}, ...]}: the catalogue, or only the keys accepted by the filter.</summary>
        static JToken Catalogue(Func<string, JObject, JObject> filter)
        {
            var list = new JArray();
            foreach (var metric in Obj(db, "metrics").Properties())
            {
                var definition = (JObject)metric.Value.DeepClone();
                if (filter != null) definition = filter(metric.Name, definition);
                if (definition != null) list.Add(new JObject { [metric.Name] = definition });
            }
            return new JObject { ["metrics"] = list };
        }

        /// <summary>
        /// The catalogue's metrics that the symbol has data for (EXTENSION metrics are left out: the
        /// add-in adds them from the whole catalogue by base_metric), each with only the cuts
        /// (breakdown dimensions) that the symbol has, plus TOTAL.
        /// </summary>
        static JToken SupportedMetrics(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) throw new HttpError(400, "Missing symbol parameter");
            string id = SeriesId(symbol);
            var series = Obj(db["series"], id);
            var breakdowns = Obj(db["breakdowns"], id);
            return Catalogue((name, definition) =>
            {
                if (series[name] == null) return null;
                if (definition["tags"] is JArray tags && tags.Any(t => string.Equals((string)t["value"], "EXTENSION", StringComparison.OrdinalIgnoreCase)))
                    return null;
                if (definition["cuts"] is JArray cuts)
                {
                    var dimensions = Obj(breakdowns, name);
                    foreach (var cut in cuts.ToList())
                    {
                        string type = (string)cut["dimension_type"];
                        if (type != "TOTAL" && Prop(dimensions, type) == null) cut.Remove();
                    }
                }
                return definition;
            });
        }

        static JToken Dune(string queryId)
        {
            if (string.IsNullOrWhiteSpace(queryId)) throw new HttpError(400, "Missing queryId parameter");
            var rows = db["dune"]?[queryId.Trim()] as JArray ?? throw new HttpError(404, $"Unknown queryId: {queryId}");
            return new JObject { ["data"] = rows.DeepClone() };
        }

        /// <summary>An array of {value,label,path,metric:{"2024 Q1":n,...},data_type,separator}.</summary>
        static JToken Financials(string ticker, string statement, string period)
        {
            string id = ticker.Trim().ToLowerInvariant();
            if (id.StartsWith("eq-")) id = id.Substring(3);
            var statements = Obj(db["financials"], id) ?? throw new HttpError(404, $"Unknown ticker: {ticker}");
            var periods = Obj(statements, statement.ToLowerInvariant())
                ?? throw new HttpError(404, $"Unknown statement: {statement} (income_statement, balance_sheet or cashflow_statement)");
            if (string.IsNullOrWhiteSpace(period)) throw new HttpError(400, "Missing period parameter");
            var items = periods[period.Trim().ToLowerInvariant()] as JArray
                ?? throw new HttpError(400, $"Invalid period: {period} (quarterly or annual)");
            return items.DeepClone();
        }

        /// <summary>The licence check: no key is ever valid here. The key itself is never printed.</summary>
        static JToken KeyCheck(HttpListenerRequest req)
        {
            bool inHeader = !string.IsNullOrEmpty(req.Headers["dallatec-api-key"]);
            bool inQuery = !string.IsNullOrEmpty(req.QueryString["dallaTecAPIKey"]);
            Log($"key check: key in header: {(inHeader ? "yes" : "no")}, in query: {(inQuery ? "yes" : "no")}; answered valid=false");
            return new JObject { ["valid"] = false };
        }

        /// <summary>GET /sheets/{path}: a file under the static folder; any path outside it is refused.</summary>
        static void StaticFile(HttpListenerContext ctx, string[] parts)
        {
            if (parts.Length == 0) throw new HttpError(404, "Not found: /sheets/");
            string full;
            try { full = Path.GetFullPath(Path.Combine(staticRoot, Path.Combine(parts))); }
            catch (Exception) { throw new HttpError(400, "Invalid path"); }
            if (!full.StartsWith(staticRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new HttpError(403, "Path outside the static folder");
            if (!File.Exists(full)) throw new HttpError(404, $"Not found: /sheets/{string.Join("/", parts)}");
            string type = Path.GetExtension(full).ToLowerInvariant() switch
            {
                ".json" => "application/json; charset=utf-8",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "application/octet-stream",
            };
            Reply(ctx, 200, File.ReadAllBytes(full), type);
        }

        /// <summary>POST /batch: {api_key, events:[{user_id, event_type, event_properties}]}; logs the count and user.</summary>
        static void Batch(HttpListenerContext ctx)
        {
            string text;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            JObject payload;
            try { payload = JObject.Parse(text); }
            catch (JsonException) { throw new HttpError(400, "Invalid JSON payload"); }
            if (!(payload["events"] is JArray events)) throw new HttpError(400, "Missing events");
            var users = events.Select(e => (string)e["user_id"]).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            Log($"batch: {events.Count} events for user {(users.Count == 0 ? "(none)" : string.Join(", ", users))}");
            Reply(ctx, 200, new JObject { ["code"] = 200 });
        }

        #endregion
    }
}
