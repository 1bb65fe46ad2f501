/*
 * Data holders: Assets wraps a list of Asset entries, each an artemis_id plus symbol.
 */
using System.Collections.Generic;

namespace DallaTec.Helpers
{
    public class Asset
    {
        public string artemis_id { get; set; }
        public string symbol { get; set; }
    }

    public class Assets
    {
        /// <summary>
        /// Null until assigned, since nothing here creates the list.
        /// </summary>
        public List<Asset> assets { get; set; }
    }
}
