/*
 * Excel worksheet function that fetches the rows of a stored query by id and returns them as a
 * table. It checks the id and then the stored API key, records a usage event, and drops the
 * calling cell from the shared pending-refresh list before fetching. A JSON reply becomes a 2D
 * array whose first row holds the column names of the first record. DateTime values, and strings
 * matching fixed date formats, are rewritten as invariant "M/d/yyyy HH:mm:ss" text, and nulls
 * become empty strings. Failures come back as the cell's value rather than as exceptions.
 */
using DallaTec.Utils;
using DallaTec.Helpers;
using DallaTec.Functions;
using ExcelDna.Integration;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;


namespace DallaTec.Functions
{
    class ARTDUNEfunction
    {
        /// <summary>
        /// Event type sent with each call that passes both validation checks.
        /// </summary>
        const string AMPLITUDE_EVENT_TYPE_ARTDUNE = "ARTDUNE calls";

        /// <summary>
        /// The id is checked before the API key, so a missing id is reported even when no key is
        /// set. Non-table results are strings, validation values, helper error values, or the raw
        /// fetch result when it is not a ValidationResponse.
        /// </summary>
        public static object ARTDUNE(string queryId)
        {
            object[,] resultToReturn = null;
            try
            {
                ValidationResponse vRes = CheckMissingQueryId(queryId);
                if (!vRes.Valid)
                {
                    return vRes.Value;
                }

                ValidationResponse valResponse = AddIn.userData.CheckArtemisAPIkey();
                if (!valResponse.Valid)
                {
                    return valResponse.Value;
                }

                Amplitude.AddAmplitudeEvent(AMPLITUDE_EVENT_TYPE_ARTDUNE, queryID:queryId);

                // Only the first entry equal to the calling cell's reference is removed. If none
                // matches, foundRefresh is null and Remove leaves the list unchanged.
                if (FunctionsCommon.refreshList.Count > 0)
                {
                    string cellRef = FunctionsCommon.CallingCellReference();
                    string foundRefresh = FunctionsCommon.refreshList.Where(r => r == cellRef).FirstOrDefault();
                    FunctionsCommon.refreshList.Remove(foundRefresh);
                }

                dynamic webResult = API.GetDuneData(queryId);
                // An N/A error from the fetch means the data is not ready yet, so the cell shows
                // "#BUSY".
                if (Equals(webResult, ExcelError.ExcelErrorNA))
                {
                    return "#BUSY";
                }
                if (AddIn.debugMode)
                {
                    Log.Debug("ARTDUNE. webResult: {webResult}", webResult);
                }

                if (webResult is ValidationResponse)
                {
                    ValidationResponse webRes = (ValidationResponse)webResult;
                    if (!webRes.Valid)
                    {
                        return webRes.Value;
                    }
                    else
                    {
                        ExternalDataResponses deserializedClass = null;
                        try
                        {
                            deserializedClass = JsonConvert.DeserializeObject<ExternalDataResponses>(webRes.Value.ToString());
                        }
                        catch (JsonReaderException e)
                        {
                            // Can be thrown if the API request fails.
                            Log.Error(e, $"Data - ARTDUNE; queryId: {queryId}; result: {JsonConvert.SerializeObject(webRes)}");
                            return FunctionsCommon.ThrowDataError("ARTDUNE", webRes, null, null);
                        }

                        // Empty or missing data gives a plain "No data" cell instead of a table
                        // with only a header row.
                        if (deserializedClass == null || deserializedClass.data == null
                            || deserializedClass.data.Count == 0)
                        {
                            return "No data";
                        }

                        var colHeaders = new List<string>();
                        // Headers come from the first record only. Later records are placed by
                        // position, not by key, so they must have the same field order and no more
                        // fields than the first.
                        foreach (var field in deserializedClass.data[0])
                        {
                            colHeaders.Add(field.Key);
                        }
                        // One extra row for the header. For example, three records with two fields
                        // give a 4 x 2 array.
                        resultToReturn = new object[deserializedClass.data.Count + 1, colHeaders.Count];
                        for (int i = 0; i < colHeaders.Count; i++)
                        {
                            resultToReturn[0, i] = colHeaders[i];
                        }

                        // j and k are incremented before use, so record n lands on row n (after
                        // the header) and its first field lands in column 0.
                        int j = 0;
                        foreach (ExpandoObject record in deserializedClass.data)
                        {
                            j++;
                            int k = -1;
                            foreach (var field in record)
                            {
                                k++;
                                if (field.Value == null)
                                {
                                    resultToReturn[j, k] = "";
                                }
                                else
                                {
                                    if (field.Value is DateTime)
                                    {
                                        DateTime dt = (DateTime)field.Value;
                                        resultToReturn[j, k] = dt.ToString("M/d/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // Other values are turned to strings and tried as dates. A
                                        // number that matches no format is kept as is on the next
                                        // branch, so it stays numeric in Excel.
                                        DateTime? potentialDate = ParseStringForDate(field.Value.ToString());
                                        if (potentialDate != null)
                                        {
                                            resultToReturn[j, k] = potentialDate.Value.ToString("M/d/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            resultToReturn[j, k] = field.Value;
                                        }
                                    }
                                }
                            }
                        }
                        return resultToReturn;
                    }
                }
                else
                {
                    return webResult;
                }

            }
            catch (Exception e)
            {
                // resultToReturn is still null unless the failure happened while the table was
                // being filled, so the logged response is often null.
                Log.Error(e, $"Generic - ARTDUNE; queryId: {queryId}; response: {JsonConvert.SerializeObject(resultToReturn)}");
                return FunctionsCommon.ThrowGenericError("ARTDUNE");
            }
        }

        /// <summary>
        /// Returns Valid with a null Value for any non-empty id. Null and "" both give the message
        /// as the cell value.
        /// </summary>
        private static ValidationResponse CheckMissingQueryId(string queryId)
        {
            ValidationResponse valid = new ValidationResponse() { Value = null, Valid = true };
            if (string.IsNullOrEmpty(queryId))
            {
                valid = new ValidationResponse() { Value = "Missing queryId parameter", Valid = false };
            }

            return valid;
        }

        private static DateTime? ParseStringForDate(string s)
        {
            string[] formats = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-dd HH:mm:ss.fff UTC" };
            DateTime dt;
            // The whole string must match one format exactly. RoundtripKind marks strings ending
            // in Z as UTC without converting them to local time, and zone-less strings keep an
            // unspecified kind.
            if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out dt))
            {
                return dt;
            }
            else
            {
                return null;
            }
        }
    }
}
