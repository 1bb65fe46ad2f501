/*
 * Nests a list of Symbol inside Data, which FBlists exposes as data.
 */
using System.Collections.Generic;

namespace DallaTec.Helpers
{
    public class FBlists
    {
        public Data data { get; set; }
    }

    public class Data
    {
        public List<Symbol> symbols { get; set; }
    }
}
