/*
 * Plain property holders: Metric carries a description, a category and flags for date and
 * aggregation support, and MetricPeriod pairs a name with a description.
 */
namespace DallaTec.Helpers
{
    public class Metric
    {
        public string metric { get; set; }
        public string description { get; set; }
        public bool acceptsDate { get; set; }
        public string category { get; set; }
        public bool acceptsAggregation { get; set; }

    };

    public class MetricPeriod
    {
        public string Name { get; set; }
        public string Description { get; set; }
    };
}
