using System.IO;
using System.Linq;
using Xunit;

namespace DallaTec.Tests
{
    /// <summary>
    /// The start and stop of the add-in in the stand-in host, and how arguments reach a function.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void AutoOpenRegistersTheFunctionsAndAutoCloseClosesTheLog()
        {
            using var service = new DataService();
            string logFile;
            using (var host = new Host(service))
            {
                logFile = host.LogFile;
                host.Run("new", "set A1 =ARTINFO(\"help\")", "calc");
                var cells = host.Show("A1:E13");
                Assert.Equal(("=ARTINFO(\"help\")", "PARAM1"), cells["A1"]);
                Assert.Equal("DESCRIPTION", cells["E1"].Value);
                Assert.Equal("symbols", cells["B2"].Value);
                Assert.Equal("supported-breakdowns", cells["B13"].Value);

                // The update check at start asks the static site for the version file.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => service.Log.Contains("GET /sheets/versions/version.json"), 10000));
                var ribbon = host.Run("ribbon");
                Assert.Contains(ribbon, line => line.StartsWith("formulaBuilder\tFormula Builder\t"));
                host.Send("quit");
            }
            string log = File.ReadAllText(logFile);
            Assert.Contains("functions registered: ARTBREAKDOWN, ARTDUNE, ARTFINANCIALS, ARTRANGE, ART, ARTINFO", log);
            Assert.EndsWith("DallaTec closed." + System.Environment.NewLine, log.Replace("\r", "").Split('\n').Where(l => l.Length > 0).Last() + System.Environment.NewLine);
        }
        /// <summary>
        /// An omitted argument takes the parameter's C# default, else ExcelMissing (object), ""
        /// (string) or false (bool); a blank cell arrives as ExcelEmpty.
        /// </summary>
        [Fact]
        public void OmittedAndBlankArgumentsReachTheFunctionsAsExcelDnaPassesThem()
        {
            using var service = new DataService();
            using var host = new Host(service);
            host.Run("new",
                "set A1 =ARTFINANCIALS(\"EQ-AAPL\",,\"ANNUAL\")",
                "set F1 =ARTINFO()",
                "set L1 =ART(\"BTC\",\"PRICE\",Z1)",
                "set L2 =ART(\"BTC\",\"PRICE\",\"2024-01-01\",\"2024-01-02\",,TRUE)",
                "set L5 =ART(\"BTC\",\"PRICE\",\"2024-01-01\",\"2024-01-02\")",
                "calc");
            var cells = host.Show();
            // statement defaults to ALL: the income statement and then the balance sheet.
            Assert.Equal("Year", cells["A1"].Value);
            Assert.Contains(cells.Values, cell => cell.Value == "Total Assets");
            // param1 missing: the help table.
            Assert.Equal("PARAM1", cells["F1"].Value);
            // a blank date cell: no date, the latest value.
            Assert.Equal("36350.18", cells["L1"].Value);
            // sortOrder defaults to Asc before showDates; showDates defaults to false.
            Assert.Equal(new[] { "1/1/2024", "43534.92", "1/2/2024" }, new[] { cells["L2"].Value, cells["M2"].Value, cells["L3"].Value });
            Assert.Equal(new[] { "43534.92", "42622.9" }, new[] { cells["L5"].Value, cells["L6"].Value });
        }
    }
}
