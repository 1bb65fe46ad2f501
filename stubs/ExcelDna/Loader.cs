// Stand-in for Excel-DNA's loader (the part of ExcelDna.Integration that Excel's .xll runs): it
// loads the add-in's assembly, sets the host's objects, creates the IExcelAddIn classes and calls
// AutoOpen, creates the ExcelRibbon classes and calls their onLoad callback, and calls AutoClose.
// The stand-in Excel host (stubs/ExcelHost) calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelDna.Integration
{
    public static class Loader
    {
        public static List<IExcelAddIn> AddIns { get; } = new List<IExcelAddIn>();
        public static List<ExcelRibbon> Ribbons { get; } = new List<ExcelRibbon>();

        /// <summary>
        /// Loads the add-in as Excel-DNA does: the library and host objects first, then AutoOpen
        /// of each IExcelAddIn, then each ribbon (its XML is read and its onLoad callback called).
        /// </summary>
        public static void Load(string dllPath, object application, Func<int, object[], object> xlCallHandler, IRibbonUI ribbonUI)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            DnaLibrary.CurrentLibrary = new DnaLibrary { Name = Path.GetFileNameWithoutExtension(dllPath) };
            ExcelDnaUtil.Application = application;
            ExcelDnaUtil.XllPath = Path.ChangeExtension(dllPath, ".xll");
            XlCall.Handler = xlCallHandler;

            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
            foreach (var type in types.Where(t => typeof(IExcelAddIn).IsAssignableFrom(t)))
            {
                var addIn = (IExcelAddIn)Activator.CreateInstance(type);
                AddIns.Add(addIn);
                addIn.AutoOpen();
            }
            foreach (var type in types.Where(t => typeof(ExcelRibbon).IsAssignableFrom(t)))
            {
                var ribbon = (ExcelRibbon)Activator.CreateInstance(type);
                Ribbons.Add(ribbon);
                var onLoad = (string)RibbonXml(ribbon).Root.Attribute("onLoad");
                if (!string.IsNullOrEmpty(onLoad))
                    CallRibbon(ribbon, onLoad, ribbonUI);
            }
        }

        /// <summary>The ribbon's XML as Excel asks for it.</summary>
        public static XDocument RibbonXml(ExcelRibbon ribbon) => XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));

        /// <summary>Calls a ribbon callback named in the XML; an exception it throws is rethrown as is.</summary>
        public static object CallRibbon(ExcelRibbon ribbon, string callback, params object[] arguments)
        {
            var method = ribbon.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException(ribbon.GetType().Name, callback);
            try
            {
                return method.Invoke(ribbon, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Calls AutoClose of each add-in, as Excel-DNA does when the add-in is unloaded.</summary>
        public static void Close()
        {
            foreach (var addIn in AddIns)
                addIn.AutoClose();
            AddIns.Clear();
        }
    }
}
