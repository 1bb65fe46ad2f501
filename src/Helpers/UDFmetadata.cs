/*
 * Plain data classes made only of auto-properties, with no logic, so nothing here checks or
 * changes values. Each property stays null until it is assigned, and the bool and the int start at
 * false and 0. Several types use object, ExpandoObject or Dictionary<string, object>, so their
 * contents can take any shape, and the code that reads them must check the types itself.
 */
using System;
using System.Collections.Generic;

namespace DallaTec.Helpers
{
    #region UDFmetadata

    class UDFmetadata
    {
        public string Definition { get; set; }
        public string Example { get; set; }
        public string Parameters { get; set; }
        public string Notes { get; set; }
    }

    class ValidAPIkey
    {
        /// <summary>
        /// As a bool, valid reads false whenever nothing has set it, so an unset value looks the
        /// same as an explicit false.
        /// </summary>
        public bool valid { get; set; }
    }

    class ApplicationVersion
    {
        public string AddinVersion { get; set; }
        public string SetupVersion { get; set; }
        public string AddinName { get; set; }
        public string SetupName { get; set; }
    }

    public class ExternalDataResponses
    {
        /// <summary>
        /// Each row is an ExpandoObject, so its members are added at run time and can differ from
        /// one row to the next.
        /// </summary>
        public List<System.Dynamic.ExpandoObject> data { get; set; }
    }

    public class HistoricalResponse
    {
        public string date { get; set; }
        /// <summary>
        /// Because val is typed as object, it can hold a number, text or any other value, and
        /// readers must check its type before using it.
        /// </summary>
        public System.Object val { get; set; }
    }

    public class HistoricalResponses
    {
        public List<HistoricalResponse> data { get; set; }
    }

    public class RealTimeResponse
    {
        public System.Object data { get; set; }
    }

    public class ValuesSymbolMetric
    {
        public System.Object[] Values { get; set; }
        public string Metric { get; set; }
        public string Symbol { get; set; }
    }

    public class SymbolAndArtemisId
    {
        public string Symbol { get; set; }
    }

    public class SymbolsMetricsLists
    {
        public List<string> symbols { get; set; }
        public List<string> metrics { get; set; }
    }

    public class FinancialMetricItem
    {
        public string value { get; set; }
        public string label { get; set; }
        public List<string> path { get; set; }
        /// <summary>
        /// Holds metric details as name-to-object pairs, so this class does not fix which keys are
        /// present.
        /// </summary>
        public Dictionary<string, System.Object> metric { get; set; }
        public string data_type { get; set; }
        public string separator { get; set; }
    }

    public class Symbol
    {
        public string symbol { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public string coingeckoId { get; set; }
        public string category { get; set; }
    }

    public class SymbolInfo
    {
        public string chain_name { get; set; }
        public string app_namespace { get; set; }
        public string app_name { get; set; }
        public string app_symbol { get; set; }
        public string category_name { get; set; }
        public string category_display_name { get; set; }
        public string sub_category { get; set; }
        public string token_symbol { get; set; }
        /// <summary>
        /// An int rather than a nullable, so a rank that was never set reads as 0.
        /// </summary>
        public int token_market_cap_rank { get; set; }
    }

    /// <summary>
    /// One row of ARTINFO's help table; the properties are read by reflection in this order.
    /// </summary>
    public class ArtInfoParameters
    {
        public string param1 { get; set; }
        public string param2 { get; set; }
        public string param3 { get; set; }
        public string param4 { get; set; }
        public string description { get; set; }
    }

    #endregion
}
