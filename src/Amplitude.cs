/*
 * Collects usage events in memory and uploads them in batches on a timer. AddAmplitudeEvent turns
 * loose arguments into an AmplitudeEventProperties, and StoreAmplitudeEvent serializes each event
 * to JSON under its own expiring key in a lazily created MemoryCache. The static timer calls
 * TickTimer, which drains the cache through GetAmplitudeEvents and passes the events to
 * API.AmplitudeBatchEventUpload with a user ID taken from AddIn.userData. Until the first event is
 * stored the cache is null, so ticks before then send nothing.
 */
using DallaTec.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;

namespace DallaTec
{
    public static class Amplitude
    {
        private const string PROPS_KEY_AMPLITUDE_BASE_EVENT_ID = "AMPLITUDE_BASE_EVENT_ID";
        private const int AMPLITUDE_EVENTS_UPLOAD_INTERVAL_MINUTES = 10;
        private const string AMPLITUDE_API_KEY = "YOUR_AMPLITUDE_API_KEY";
        /// <summary>
        /// The environment variable, when set, replaces the default endpoint; it is read once, when
        /// the type's static fields are initialized.
        /// </summary>
        public static readonly string AMPLITUDE_URL_BATCH_EVENT_UPLOAD = Environment.GetEnvironmentVariable("DALLATEC_AMPLITUDE_URL") ?? "https://api2.amplitude.com";
        private static MemoryCache? cache = null;
        private const String MEMORYCACHENAME = "ARTEMISAMPLITUDE";

        /// <summary>
        /// The timer first fires after 1000 ms and then every 600000 ms, which is the same 10
        /// minutes as AMPLITUDE_EVENTS_UPLOAD_INTERVAL_MINUTES; it is created along with the other
        /// static fields, so uploading starts only once the type is initialized.
        /// </summary>
        private static readonly System.Threading.Timer timerUpload = new System.Threading.Timer(TickTimer, null, 1000, 600000);

        public static void AddAmplitudeEvent(string eventType, object? symbol = null, object? metric = null, string? startDate = null, string? endDate = null, string? order = null, string? queryID = null)
        {
            var eventProperties = new AmplitudeEventProperties();

            try
            {
                if (symbol != null)
                {
                    // Excel ranges arrive as arrays such as object[,]; Cast<object> flattens every
                    // dimension, so {{"aapl","msft"}} becomes ["AAPL","MSFT"].
                    if (symbol is Array)
                    {
                        eventProperties.symbols = (symbol as System.Collections.IEnumerable)!.Cast<object>().Select(x => x.ToString().ToUpper()).ToArray();
                    }
                    else
                    {
                        // A scalar is upper-cased and wrapped in a one-element array, so 42
                        // becomes ["42"].
                        symbol = symbol.ToString().ToUpper();
                        eventProperties.symbols = [symbol.ToString()];
                    }
                }

                if (metric != null)
                {
                    if (metric is Array)
                    {
                        eventProperties.metrics = (metric as System.Collections.IEnumerable)!.Cast<object>().Select(x => x.ToString().ToUpper()).ToArray();
                    }
                    else
                    {
                        metric = metric.ToString().ToUpper();
                        eventProperties.metrics = [metric.ToString()];
                    }
                }

                // Null or empty strings leave the property null rather than storing an empty
                // value.
                if (!string.IsNullOrEmpty(startDate))
                {
                    eventProperties.startDate = startDate;
                }

                if (!string.IsNullOrEmpty(endDate))
                {
                    eventProperties.endDate = endDate;
                }

                if (!string.IsNullOrEmpty(order))
                {
                    eventProperties.order = order.ToUpper();
                }

                if (!string.IsNullOrEmpty(queryID))
                {
                    eventProperties.queryID = queryID;
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("AddAmplitudeEvent error: {0}", ex));
            }

            // This runs even if building the properties threw part way, so the event is still
            // stored with whatever was filled in before the error.
            StoreAmplitudeEvent(new AmplitudeEvent
            {
                event_type = eventType,
                event_properties = eventProperties
            });
        }

        private static void StoreAmplitudeEvent(AmplitudeEvent amplitudeEvent)
        {
            try
            {
                if (cache == null)
                {
                    cache = ExcelUtils.InitMemoryCache(MEMORYCACHENAME);
                }
                var guid = System.Guid.NewGuid().ToString();
                // A fresh GUID in each key keeps identical events from overwriting one another.
                var key = PROPS_KEY_AMPLITUDE_BASE_EVENT_ID + "_" + guid;
                // The expiry is one minute longer than the upload interval. An event stored just
                // after a tick is therefore still present at the next tick 10 minutes later.
                var expiryTime = DateTime.Now.AddMinutes(AMPLITUDE_EVENTS_UPLOAD_INTERVAL_MINUTES + 1);
                var value = JsonConvert.SerializeObject(amplitudeEvent);
                cache!.Set(key, value, expiryTime);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("StoreAmplitudeEvent error: {0}", ex));
            }
        }

        public static void TickTimer(Object? state)
        {
            UploadAmplitudeEvents();
        }

        /// <summary>
        /// Events are taken out of the cache as they are read; one not uploaded by then is cleared
        /// by its expiry.
        /// </summary>
        private static void UploadAmplitudeEvents()
        {
            try
            {
                var amplitudeEvents = GetAmplitudeEvents();
                if (amplitudeEvents != null && amplitudeEvents.Any())
                {
                    var userID = AddIn.userData.Email;
                    // The user ID comes from the email unless it is empty or still begins with
                    // "Enter email". In that case the API key is used, and if that is also empty
                    // the ID becomes "Trial_WindowsUser_" followed by the Windows user name.
                    if (string.IsNullOrEmpty(userID) || userID.StartsWith("Enter email"))
                    {
                        if (string.IsNullOrEmpty(AddIn.userData.ArtemisAPIkey))
                        {
                            userID = "Trial_WindowsUser_" + Environment.UserName;
                        }
                        else
                        {
                            userID = AddIn.userData.ArtemisAPIkey;
                        }
                    }
                    // Each partition goes out in its own upload call. If a call throws, the loop
                    // stops and the catch below logs the error; the events were already removed
                    // from the cache.
                    foreach (var amplitudeEventsPartition in amplitudeEvents.Partition(2000))
                    {
                        API.AmplitudeBatchEventUpload(amplitudeEventsPartition, userID);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("UploadAmplitudeEvents error: {0}", ex));
            }
        }

        private static List<AmplitudeEvent>? GetAmplitudeEvents()
        {
            if (cache == null)
            {
                return null;
            }
            try
            {
                // Each cached value is a JSON string written by StoreAmplitudeEvent; one bad entry
                // makes the whole read fail and return null.
                // The entries read are removed, so the next tick does not upload them again.
                var entries = cache.ToList();
                var amplitudeEvents = entries.Select(kvp => JsonConvert.DeserializeObject<AmplitudeEvent>(kvp.Value.ToString()))?.ToList();
                // Only the keys read above are removed, so events stored during the upload stay
                // for the next tick.
                entries.ForEach(kvp => cache.Remove(kvp.Key));
                return amplitudeEvents;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("GetAmplitudeEvents error: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// This is the request body for a batch upload, and api_key defaults to the class constant.
        /// </summary>
        public class AmplitudePayload
        {
            public string api_key { get; set; } = AMPLITUDE_API_KEY;
            public List<AmplitudeEvent> events { get; set; }
        }

        public class AmplitudeEvent
        {
            // instead of hardcoding user_id, we pass that into the API call
            public string? user_id { get; set; }
            public string event_type { get; set; }
            public AmplitudeEventProperties? event_properties { get; set; }
        }

        public class AmplitudeEventProperties
        {
            /// <summary>
            /// The empty-array defaults make the JSON carry [] instead of null when no symbols or
            /// metrics were given.
            /// </summary>
            public string[] symbols { get; set; } = Array.Empty<string>();
            public string[] metrics { get; set; } = Array.Empty<string>();
            public string? startDate { get; set; }
            public string? endDate { get; set; }
            public string? order { get; set; }
            public string? queryID { get; set; }
            public string? plugin_type { get; set; }
        }
    }
}
