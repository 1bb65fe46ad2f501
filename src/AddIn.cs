using DallaTec.Utils;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelDna.IntelliSense;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace
namespace DallaTec
{
    public partial class AddIn : IExcelAddIn
    {
        public static UserData userData;
        public static bool debugMode;
        private const string PRODUCTMANUFACTURER = @"Artemis.xyz";
        private const string PRODUCTNAME = @"DallaTec Excel Add-In";
        public static bool isDynamicArraysSupported = false;

        /// <summary>
        /// The log comes first so that every later step can write to it; the update check runs in
        /// the background.
        /// </summary>
        public void AutoOpen()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.File(GetLogFile()).CreateLogger();
            userData = new UserData();
            isDynamicArraysSupported = ExcelUtils.IsDynamicArraysSupported();

            var functions = typeof(Functions.FunctionsCommon).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(Functions.FunctionsCommon).Namespace)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m => Functions.FunctionsCommon.UserDefinedFunctions.Contains(m.Name))
                .ToList();
            ExcelIntegration.RegisterMethods(functions);
            IntelliSenseServer.Install();

            var xlApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            xlApp.WorkbookActivate += ExcelApp_WorkbookActivate;
            xlApp.WorkbookOpen += ExcelApp_WorkbookOpen;
            xlApp.NewWorkbook += ExcelApp_NewWorkbook;

            _ = CheckForUpdatesAsync(xlApp);
            Log.Information("{AddInName} opened; functions registered: {Functions}.", DnaLibrary.CurrentLibrary.Name, string.Join(", ", functions.Select(f => f.Name)));
        }

        /// <summary>
        /// Order matters on shutdown: IntelliSense, the HTTP client and the cache are released
        /// before the log is flushed, so their messages still reach the file.
        /// </summary>
        public void AutoClose()
        {
            IntelliSenseServer.Uninstall();
            API.CloseHTTPclient();
            Functions.FunctionsCommon.ClearMemoryCache();
            Log.Information("{AddInName} closed.", DnaLibrary.CurrentLibrary.Name);
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Creating the folder on every call means callers can open the returned path without
        /// checking it exists first.
        /// </summary>
        public static string GetLogFile(UserData? dummyParam = null)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string directory = Path.Combine(appData, PRODUCTMANUFACTURER, PRODUCTNAME, "logs");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "logFile");
        }

        /// <summary>
        /// Re-evaluates ribbon controls so their state follows the workbook that just became
        /// active.
        /// </summary>
        private static void ExcelApp_WorkbookActivate(Workbook Wb)
        {
            Ribbon.InvalidateRibbon();
        }

        /// <summary>
        /// Opened and newly created workbooks both go through the same custom-property handling.
        /// </summary>
        private static void ExcelApp_WorkbookOpen(Workbook Wb)
        {
            ExcelUtils.ProcessAddinTypeCustomProperty();
        }

        private static void ExcelApp_NewWorkbook(Workbook Wb)
        {
            ExcelUtils.ProcessAddinTypeCustomProperty();
        }
        private async Task CheckForUpdatesAsync(Microsoft.Office.Interop.Excel.Application xlApp)
        {

            // https://stackoverflow.com/a/536999/11597294
            // to center the message box on the Excel app in the center of the screen,
            // we need to wrap the Excel Application ("owning" window) in a NativeWindow based class
            // as MessageBox.Show() only accepts objects that implement the IWin32Window interface.
            var excelWindowThatIsTheOwner = new NativeWindow();
            excelWindowThatIsTheOwner.AssignHandle(new IntPtr(xlApp.Hwnd));

            string response = "";
            // ContinueWith runs after the check finishes; t.Result rethrows if the check faulted,
            // and the box is shown only for a non-empty reply that starts with "DallaTec".
            await API.VersionChecker.VersionCheckAsync(excelWindowThatIsTheOwner, true).ContinueWith(t =>
            {
                response = t.Result;
                if (!string.IsNullOrEmpty(response) && response.StartsWith("DallaTec")) UI.FlexibleMessageBox.Show(excelWindowThatIsTheOwner, response, "DallaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // The log line follows the await, so it always records the final response, which stays
            // empty when nothing came back.
            Log.Information("Check for updates on startup done: {response}", response);
            excelWindowThatIsTheOwner.ReleaseHandle();
        }
    }
}
