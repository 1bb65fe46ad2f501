/*
 * Converts a list of backend metric dictionaries into a keyed set of frontend metric descriptions,
 * then groups those descriptions into ordered categories by their tags.
 * TransformBackendMetricsToFrontendMetrics produces the MetricObject that CreateMetricCategories
 * consumes. The only state they share is the two static read-only lookup tables. Unit codes are
 * rewritten through UNIT_REPLACEMENTS, and category order follows SORTED_METRIC_CATEGORIES, with
 * unlisted categories placed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;

namespace DallaTec.Utils
{
    public class Cuts
    {
        public string granularity { get; set; }
        public string dimension_type { get; set; }
    }

    public class Group
    {
        public string value { get; set; }
        public string label { get; set; }
        public bool? external { get; set; }
    }

    public class MetricInfo {
        public string Value { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public string Unit { get; set; }
        public AggregationType? Aggregation { get; set; }
        public string Formula { get; set; }
        public List<Group> Categories { get; set; }
        public List<Cuts> Cuts { get; set; }
        public bool AcceptsDate { get; set; }
        public string BaseMetric { get; set; }
        public string Methodology { get; set; }
    }

    /// <summary>
    /// Keyed by metric identifier; the transformer also copies the key into MetricInfo.Value.
    /// </summary>
    public class MetricObject : Dictionary<string, MetricInfo> { }
    
    public class MetricCategory
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public List<MetricInfo> Metrics { get; set; }
    }

    public class BackendMetric
    {
        public string label { get; set; }
        public List<Group> tags { get; set; }
        public string internal_data_source { get; set; }
        public string aggregation_type { get; set; }
        public string unit { get; set; }
        public string description { get; set; }
        public string base_metric { get; set; }
        public bool accepts_date { get; set; }
        public List<Cuts> cuts { get; set; }
        public string thumbnail_url { get; set; }
        public string source { get; set; }
        public string source_link { get; set; }
        public string methodology { get; set; }
    }

    /// <summary>
    /// The transformer reads only the first entry of each item.
    /// </summary>
    public class MetricItem : Dictionary<string, BackendMetric> { }

    public class MetricData
    {
        // ReSharper disable once InconsistentNaming
        public List<MetricItem> metrics { get; set; }
    }

    public static class MetricTransformer
    {
        /// <summary>
        /// CreateMetricCategories sorts categories by their index here, compared against the
        /// upper-cased tag value, so a category missing from this list sorts after every listed
        /// one.
        /// </summary>
        private static readonly List<string> SORTED_METRIC_CATEGORIES = new List<string> {
            "USAGE_DATA",
            "ECONOMIC_ACTIVITY",
            "STABLECOINS",
            "FINANCIAL_METRICS",
            "MARKET_DATA",
            "DEVELOPMENT_ACTIVITY",
            "VALUATION_MULTIPLES",
            "SOCIAL_DATA",
            "INFRASTRUCTURE_DATA",
            "ETFS",
            "OTHER"
        };

        /// <summary>
        /// Listed unit codes are replaced on output, so a backend unit of "CURRENCY" becomes "$";
        /// null and unlisted units pass through unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> UNIT_REPLACEMENTS = new Dictionary<string, string> {
            { "CURRENCY", "$" },
            { "NOMINAL", "" },
        };

        public static MetricObject TransformBackendMetricsToFrontendMetrics(List<MetricItem> metrics)
        {
            
            var newMetrics = new MetricObject();
            foreach (var metric in metrics)
            {
                // First() throws on an empty MetricItem, and any entries after the first are
                // ignored.
                var key = metric.First().Key;
                var value = metric.First().Value;
                
                // Assigning through the indexer means a later item with the same key overwrites
                // the earlier one instead of throwing. Aggregation falls back to AVERAGE when
                // aggregation_type is null or fails to parse, so it is never null here.
                newMetrics[key] = new MetricInfo
                {
                    Value = key,
                    Label = value.label,
                    Description = value.description,
                    Source = value.source,
                    Unit = value.unit != null && UNIT_REPLACEMENTS.ContainsKey(value.unit) ? UNIT_REPLACEMENTS[value.unit] : value.unit,
                    Aggregation = Enum.TryParse<AggregationType>(value.aggregation_type, out var aggType) ? aggType : AggregationType.AVERAGE,
                    Categories = value.tags,
                    Cuts = value.cuts,
                    AcceptsDate = value.accepts_date,
                    BaseMetric = value.base_metric,
                    Methodology = value.methodology
                };
            }
            return newMetrics;
        }

        /// <summary>
        /// Builds one category per distinct tag value, each listing the metrics that carry that
        /// tag, sorted by metric key; categories left with no metrics are dropped. Any exception,
        /// such as a tag whose value is null reaching ToLower, yields an empty list instead.
        /// </summary>
        public static List<MetricCategory> CreateMetricCategories(MetricObject metrics)
        {
            try {
                // Duplicates are removed by exact tag value, so the first label seen wins;
                // "extension" is moved behind all other tags before mapping.
                return metrics
                    .Values
                    .SelectMany(metric => metric.Categories ?? new List<Group>())
                    .GroupBy(category => category.value)
                    .Select(g => g.First())  // Remove duplicates by taking first of each key
                    .OrderBy(category => category.value.ToLower() == "extension" ? 1 : 0)
                    .ToList()
                    .Select(category => {
                        // Upper-casing lets tags that differ only in case match, e.g. a metric
                        // tagged "usage_data" lands in category "USAGE_DATA".
                        var categoryValue = category.value.ToUpper();
                        var metricsList = metrics.Values
                            .Where(metric => metric.Categories?.Any(cat => cat.value.ToUpper() == categoryValue) ?? false)
                            .OrderBy(metric => metric.Value)
                            .ToList();

                        return new MetricCategory
                        {
                            Value = categoryValue,
                            Label = category.label,
                            Icon = string.Empty,
                            Metrics = metricsList
                        };
                    })
                    .ToList()
                    .Where(category => category.Metrics.Count > 0)
                    .OrderBy(category => {
                        // OrderBy is stable, so unlisted categories sharing int.MaxValue keep the
                        // earlier order that put "extension" last. For example, "ETFS" gets 9 and
                        // "OTHER" gets 10.
                        var sortedIndex = SORTED_METRIC_CATEGORIES.IndexOf(category.Value);
                        return sortedIndex != -1 ? sortedIndex : int.MaxValue;
                    })
                    .ToList();
            }
            catch (Exception ex) {
                // The error is only written to the console, so callers cannot tell a failure from
                // having no tagged metrics.
                Console.WriteLine($"Error in CreateMetricCategories: {ex.Message}");
                return new List<MetricCategory>();
            }
        }
    }
}
