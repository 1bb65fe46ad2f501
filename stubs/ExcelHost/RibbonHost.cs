// Stand-in for Excel (the host program): its ribbon, as text. It lists the controls of the
// add-in's ribbon XML with the label and enabled state it last read from the callbacks (read on load
// and again after IRibbonUI.Invalidate, as Excel does), and clicks a control by calling its onAction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    sealed class RibbonHost : IRibbonUI
    {
        sealed class Control : IRibbonControl
        {
            public ExcelRibbon Ribbon;
            public XElement Xml;
            public string Id { get; set; }
            public string Label;
            public bool Enabled;
        }

        readonly List<Control> controls = new List<Control>();
        volatile bool invalidated = true;

        public void Invalidate()
        {
            invalidated = true;
            Program.Print("ribbon invalidated");
        }

        /// <summary>Buttons (also those inside menus) and labels, in the XML's order.</summary>
        public void Load(IEnumerable<ExcelRibbon> ribbons)
        {
            foreach (var ribbon in ribbons)
                foreach (var x in Loader.RibbonXml(ribbon).Descendants().Where(e => e.Name.LocalName == "button" || e.Name.LocalName == "labelControl"))
                    controls.Add(new Control { Ribbon = ribbon, Xml = x, Id = (string)x.Attribute("id") });
        }

        /// <summary>Reads the labels and enabled states again if the ribbon was invalidated (on the UI thread).</summary>
        public void Refresh()
        {
            if (!invalidated)
                return;
            invalidated = false;
            foreach (var c in controls)
            {
                string getLabel = (string)c.Xml.Attribute("getLabel"), getEnabled = (string)c.Xml.Attribute("getEnabled");
                c.Label = getLabel != null ? (string)Loader.CallRibbon(c.Ribbon, getLabel, c) : (string)c.Xml.Attribute("label") ?? "";
                c.Enabled = getEnabled != null ? (bool)Loader.CallRibbon(c.Ribbon, getEnabled, c) : (string)c.Xml.Attribute("enabled") != "false";
            }
        }

        public IEnumerable<string> List()
        {
            Refresh();
            return controls.Select(c => $"{c.Id}\t{c.Label.Replace("\r\n", "\n").Replace("\n", "\\n")}\t{(c.Enabled ? "true" : "false")}").ToList();
        }

        public void Click(string id)
        {
            Refresh();
            var c = controls.FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException($"no ribbon control {id}");
            if (!c.Enabled)
                throw new InvalidOperationException($"ribbon control {id} is disabled");
            string onAction = (string)c.Xml.Attribute("onAction") ?? throw new InvalidOperationException($"ribbon control {id} has no onAction");
            Loader.CallRibbon(c.Ribbon, onAction, c);
        }
    }
}
