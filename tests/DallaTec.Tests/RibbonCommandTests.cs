/*
 * Drives the add-in's ribbon commands through a host child process, one text command at a time,
 * and checks the results three ways: against the service's data file, against the service's
 * request log, and against the XML inside saved .xlsx files. One data service from the class
 * fixture is shared by every test in the class, so its log also holds earlier tests' requests;
 * each test reads only the lines after a Mark offset. Each test starts its own Host and gets its
 * own temp folder, deleted in Dispose. The helpers at the end turn host output and unpacked
 * workbook parts into dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DallaTec.Tests
{
    /// <summary>
    /// The ribbon's commands, each clicked in the stand-in host on a workbook made for it, then the
    /// rules they rest on: the optimizer's tiles and date order, the refresh keys, the Mac
    /// export's prefixes and the add-in type property.
    /// </summary>
    public class RibbonCommandTests : IClassFixture<ServiceFixture>, IDisposable
    {
        /// <summary>
        /// Matched against the name attribute of the property elements in docProps/custom.xml by
        /// AddinTypeElement.
        /// </summary>
        const string AddinTypeProperty = "ArtemisAddinType";   // ExcelUtils.ADDINTYPECUSTOMPROPERTY
        /// <summary>
        /// Loaded once for the class; expected cell values, symbol names and metric labels are all
        /// computed from this file rather than written into the tests.
        /// </summary>
        static readonly JObject Data = JObject.Parse(File.ReadAllText(Repo.Path("stubs/DataService/data.json")));
        /// <summary>
        /// Ribbon control ids that must be disabled while no workbook is open and enabled once one
        /// is.
        /// </summary>
        static readonly string[] WorksheetControls = { "formulaBuilder", "sampleFormula", "tpl001", "refreshSelection", "refreshSheet", "refreshWorkbook", "optimizeSheet", "exportForMac" };
        readonly DataService service;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder; every saved book
        /// and unpacked part goes here and is removed recursively in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dallatec-ribbon-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The service is shared across tests, which is why requests are counted from a Mark offset
        /// and never from the start of its log.
        /// </summary>
        public RibbonCommandTests(ServiceFixture fixture) => service = fixture.Service;

        public void Dispose() => Directory.Delete(dir, true);

        // ---- the commands ----

        [Theory]
        [InlineData("refreshSelection", "PRICE/?symbols=BTC", "PRICE/?symbols=ETH")]
        [InlineData("refreshSheet", "PRICE/?symbols=BTC", "PRICE/?symbols=ETH", "PRICE/?symbols=SOL")]
        [InlineData("refreshWorkbook", "PRICE/?symbols=BTC", "PRICE/?symbols=ETH", "PRICE/?symbols=SOL", "MC/?symbols=BTC")]
        public void RefreshAsksTheServiceAgainOnlyForTheRefreshedCells(string command, params string[] refetched)
        {
            using var host = new Host(service);
            // Sheet1 holds BTC and ETH in the selection and SOL at C1 outside it; the hidden sheet
            // Other holds a fourth formula, so each command covers a strictly larger set.
            host.Run("new", "set A1 =ART(\"BTC\",\"PRICE\")", "set A2 =ART(\"ETH\",\"PRICE\")", "set C1 =ART(\"SOL\",\"PRICE\")",
                "sheet Other", "set A1 =ART(\"BTC\",\"MC\")", "sheet Sheet1", "hide Other", "select A1:A2");
            // The first calc must request all four cells once, so the later count reflects only
            // what the refresh command caused.
            Assert.Equal(4, DataRequests(Mark(), () => host.Run("calc"), 4).Count);
            // Both sides are sorted because DataRequests sorts its result; with refreshSelection,
            // only BTC and ETH may come back, and any extra request logged within the grace wait
            // makes the lists differ.
            Assert.Equal(refetched.Select(r => "GET /data/" + r).OrderBy(r => r), DataRequests(Mark(), () => host.Run("click " + command, "calc"), refetched.Length));
        }

        [Fact]
        public void OptimizeSheetWritesTheConsolidatedFormulaOnACopyAndReportsItsFigures()
        {
            using var host = new Host(service);
            host.Run("new");
            // On an empty sheet the command ends in a dialog instead of ok, so Send is used and
            // the dialog is dismissed by the next Run.
            Assert.Equal("dialog: DallaTec: Optimize Sheet: No optimizable ART formulas found", host.Send("click optimizeSheet").Last());
            host.Run("press OK", "set B1 2024-01-05", "set A5 BTC", "set A6 ETH", "set A7 SOL");
            for (int row = 5; row <= 7; row++)
                host.Run($"set B{row} =ART($A{row},\"price\",$B$1,,\"desc\")");
            host.Run("calc");
            var source = host.Show();

            // The three rows B5:B7 form one block; the active sheet after the command is the copy,
            // which Show then reads.
            Assert.Equal("dialog: DallaTec: Sheet Sheet1 optimized into Sheet1_optimized: 3 formulas consolidated in 1 blocks.", host.Send("click optimizeSheet").Last());
            host.Run("press OK", "calc");
            var copy = host.Show();
            // Each argument keeps its position: the omitted end date stays blank before "desc".
            Assert.Equal("=ART($A5:$A7, \"price\", $B$1, , \"desc\")", copy["B5"].Formula);
            // The consolidated formula in B5 fills B5:B7, so the lower cells keep no formula of
            // their own yet still show the per-symbol values checked next.
            Assert.Equal(new[] { "", "" }, new[] { copy["B6"].Formula, copy["B7"].Formula });
            Assert.Equal(new[] { "btc", "eth", "sol" }.Select(s => Value(s, "price", "2024-01-05")), new[] { "B5", "B6", "B7" }.Select(a => copy[a].Value));
            // The symbol column is copied as plain values.
            Assert.Equal(("", "BTC"), copy["A5"]);
            host.Run("sheet Sheet1");
            // The source sheet is compared cell for cell with its state before the command, so the
            // optimizer must not have touched it.
            Assert.Equal(source, host.Show());
        }

        [Fact]
        public void FormulaBuilderListsTheServiceAssetsAndMetricsAndInsertsTheFormula()
        {
            using var host = new Host(service);
            // Marked before the workbook exists, so Log(mark) covers both openings of the builder.
            int mark = Mark();
            host.Run("new", "select C3");
            Assert.StartsWith("dialog: Formula Builder", host.Send("click formulaBuilder").Last());
            // The token list opens on the first symbol in ordinal order, with that symbol's name
            // as its description.
            var symbols = Data["symbols"].OrderBy(s => (string)s["symbol"], StringComparer.Ordinal).ToList();
            var first = Controls(host);
            Assert.Equal(((string)symbols[0]["symbol"], (string)symbols[0]["name"]), (first["comboBoxToken"], first["labelSymbolDescription"]));
            // Extension metrics follow each asset's own metrics, from the first asset on.
            foreach (var (token, metric) in new[] { ("btc", "price_ma_7d"), ("steth", "price_ma_7d"), ("btc", "fees_ma_7d") })
            {
                // Metrics are chosen by their label from the data file, and the live formula must
                // then name the metric id.
                host.Run($"fill comboBoxToken {token}", $"fill comboBoxMetric {Data["metrics"][metric]["label"]}");
                Assert.Contains($"=ART(\"{token}\", \"{metric}\", ", Controls(host)["textBoxLiveFormula"]);
            }
            host.Run("press btnCancel");

            // The second opening answers its lists from the cache.
            host.Send("click formulaBuilder");
            var sol = Data["symbols"].Single(s => (string)s["symbol"] == "sol");
            var mc = Data["metrics"]["mc"];
            host.Run("fill comboBoxToken sol", $"fill comboBoxMetric {mc["label"]}", "fill dateTimePickerDate 2024-01-03", "fill dateTimePickerEndDate 2024-01-05");
            var form = Controls(host);
            Assert.Equal((string)sol["name"], form["labelSymbolDescription"]);
            Assert.Equal((string)mc["description"], form["labelMetricDescription"]);
            // The live formula is prefixed with the absolute address of the selected cell, C3.
            Assert.Equal("$C$3=ART(\"sol\", \"mc\", \"2024-01-03\", \"2024-01-05\")", form["textBoxLiveFormula"]);
            host.Run("press btnInsert", "calc");

            var cells = host.Show("C3:C6");
            Assert.Equal("=ART(\"sol\", \"mc\", \"2024-01-03\", \"2024-01-05\")", cells["C3"].Formula);
            // The range fills C3 down one row per date, so C3:C5 hold the three daily values and
            // C6 stays empty.
            Assert.Equal(new[] { "2024-01-03", "2024-01-04", "2024-01-05" }.Select(d => Value("sol", "mc", d)), cells.Values.Select(c => c.Value));
            var log = Log(mark);
            // Only one metric request and one parameter-search request over both openings: the
            // second opening must not fetch its lists again.
            Assert.Single(log, l => l.StartsWith("GET /metric/"));
            Assert.Single(log, l => l.StartsWith("GET /param-search/"));
        }

        [Fact]
        public void SampleFormulaWritesTheSampleBlockAndTheDateColumnAtTheActiveCell()
        {
            using var host = new Host(service);
            // C3 is the active cell, so the block is written relative to it: labels on row 3 and
            // formulas on row 4 in D and E, with dates in column C.
            host.Run("new", "select C3", "click sampleFormula", "calc");
            var expected = new Dictionary<string, (string, string)>
            {
                ["D3"] = ("", "ETH Price Today"),
                ["E3"] = ("", "ETH Price Last 7 Days"),
                ["C4"] = ("=TODAY()", ""),
                ["D4"] = ("=ART(\"ETH\",\"PRICE\")", Latest("eth", "price")),
                ["E4"] = ("=ARTRANGE(\"ETH\",\"PRICE\",TODAY()-7,TODAY(),\"DESC\")", ""),
            };
            for (int row = 5; row <= 11; row++)
                expected[$"C{row}"] = ($"=C{row - 1}-1", "");
            // Comparing the whole A1:H20 area also proves that no cell outside the expected ones
            // was filled.
            Assert.Equal(expected, host.Show("A1:H20"));
        }

        [Fact]
        public void TemplateCopiesTheServedSheetAfterTheLastSheet()
        {
            string template = Repo.Path("stubs/DataService/static/templates/VSTO001.xlsx");
            using var host = new Host(service);
            int mark = Mark();
            // Sheet1 is made active again before the click, so the check below shows the template
            // goes after the last sheet, not after the active one.
            host.Run("new", "sheet Second", "sheet Sheet1", "click tpl001");
            var inserted = host.Show();
            host.Run($"save {dir}/Book.xlsx");
            Assert.Contains("GET /sheets/templates/VSTO001.xlsx", Log(mark));
            var templateSheets = SheetNames(template);
            Assert.Single(templateSheets);
            // The template's only sheet must follow Sheet1 and Second in the saved book's sheet
            // order.
            Assert.Equal(new[] { "Sheet1", "Second", templateSheets[0] }, SheetNames($"{dir}/Book.xlsx"));
            host.Run($"open {template}");
            // Opening the template file itself must show the same cells as the inserted sheet.
            Assert.Equal(host.Show(), inserted);
        }

        [Fact]
        public void ExportForMacWritesAPrefixedCopyThatComesBackOnOpen()
        {
            using var host = new Host(service);
            host.Run("new", "set A1 =ART(\"BTC\",\"PRICE\")", "set A2 BTC", $"save {dir}/Book.xlsx");
            string copy = $"{dir}/Book_JS.xlsx";
            // The copy is written next to the saved book, with _JS added to its name.
            Assert.Equal($"dialog: Artemis: A MAC compatible Excel file was created here: {copy}", host.Send("click exportForMac").Last());
            // Then Process.Start("explorer.exe") fails: there is no Windows file browser here.
            Assert.StartsWith("dialog: Error: ", host.Send("press OK").Last());
            host.Run("press OK");
            // The open workbook keeps its plain formula; no calc has run, so A1 shows no value.
            Assert.Equal(new Dictionary<string, (string, string)> { ["A1"] = ("=ART(\"BTC\",\"PRICE\")", ""), ["A2"] = ("", "BTC") }, host.Show());
            // Only A1 holds a formula, so the copy's single f element must carry the _xldudf_
            // prefix.
            Assert.Equal(new[] { "_xldudf_ART(\"BTC\",\"PRICE\")" }, Formulas(copy));

            SetAddinType(copy, "JS");   // as the Mac add-in tags it
            host.Run($"open {copy}", "calc");
            // Opening a copy tagged JS restores the plain formula, which then calculates to the
            // latest BTC price.
            Assert.Equal(("=ART(\"BTC\",\"PRICE\")", Latest("btc", "price")), host.Show()["A1"]);
            host.Run($"save {dir}/Back.xlsx");
            // Saving the restored book tags it VSTO again.
            Assert.Equal("VSTO", AddinType($"{dir}/Back.xlsx"));
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 0)]
        [InlineData(true, 1)]   // a newer version with fewer digits
        public void CheckForUpdatesAnswersFromTheServedVersionFile(bool newer, int minorStep)
        {
            var version = typeof(AddIn).Assembly.GetName().Version;
            var shipped = JObject.Parse(File.ReadAllText(Repo.Path("stubs/DataService/static/versions/version.json")));
            // The shipped file matches the running add-in to three parts, so the shared service
            // always answers that no update is available.
            Assert.Equal(version.ToString(3), (string)shipped["AddinVersion"]);
            // For version 1.2.3, minorStep 0 gives 1.2.4 and minorStep 1 gives 1.3, a two-part
            // version that must still be read as newer.
            string next = minorStep == 0 ? $"{version.Major}.{version.Minor}.{version.Build + 1}" : $"{version.Major}.{version.Minor + minorStep}";
            Directory.CreateDirectory($"{dir}/versions");
            shipped["AddinVersion"] = next;
            File.WriteAllText($"{dir}/versions/version.json", shipped.ToString());

            // Only the newer case starts a second service serving the folder written above, so the
            // version file it serves is the raised one.
            using var newerService = newer ? new DataService(dir) : null;
            using var host = new Host(newerService ?? service);
            host.Send("click checkForUpdates");
            // The dialog command prints the open dialog's lines, one of which starts with text:.
            var box = host.Run("dialog");
            // No PerUserInstall value in the registry: a per-machine install.
            Assert.Equal(newer ? $"text: New version ({next}) is available. Please contact your IT administrator for updating." : "text: No updates available.",
                box.Single(l => l.StartsWith("text: ")));
            host.Run("press OK");
        }

        [Theory]
        [InlineData(10, UserData.MESSAGEUNREGISTEREDUSER)]
        [InlineData(40, UserData.MESSAGETRIALEXPIRED)]
        public void RibbonShowsTheTrialStateAndEnablesWorksheetControlsWithAWorkbook(int trialDays, string message)
        {
            var start = DateTime.Today.AddDays(-trialDays);
            // The trial start date is written into the home folder before the host starts, so the
            // add-in reads it on load.
            using var host = new Host(service, home => TrialStartedOn(home, start));
            // Uses the current culture's default date-time format, with spaces turned into line
            // breaks to match the ribbon label; with trialDays 10, the end is 21 days from today.
            string end = start.AddDays(31).ToString().Replace(" ", "\n");   // day 1 is the start day
            var ribbon = Ribbon(host);
            // The ribbon prints each control on one line, so the label's line breaks appear as the
            // two characters backslash and n.
            Assert.Equal((message.Replace(UserData.PLACEHOLDERTRIALENDDATE, end).Replace("\n", "\\n"), "true"), ribbon["trialState"]);
            Assert.Equal("true", ribbon["checkForUpdates"].Enabled);
            // With no workbook open, every worksheet control is disabled, while the update check
            // stays enabled.
            Assert.All(WorksheetControls, id => Assert.Equal("false", ribbon[id].Enabled));

            // Creating a workbook must invalidate the ribbon, so the controls are queried again.
            Assert.Contains("ribbon invalidated", host.Run("new"));
            host.Run($"save {dir}/First.xlsx");
            Assert.All(WorksheetControls, id => Assert.Equal("true", Ribbon(host)[id].Enabled));
            host.Run("new");
            Assert.Contains("ribbon invalidated", host.Run($"open {dir}/First.xlsx"));   // activation only
        }

        // ---- the rules they rest on ----

        [Fact]
        public void OptimizerTilesBlocksAtTheMetricAndSymbolCaps()
        {
            using var host = new Host(service);
            // 3 symbols x 21 metrics: MetricCap (20) splits the columns; 502 symbols: SymbolCap (500) splits the rows.
            var commands = new List<string> { "new", "set B1 2024-01-05", "set A5 BTC", "set A6 ETH", "set A7 SOL" };
            // Columns B to V are 21 metric columns, each with a header in row 4 and formulas in
            // rows 5 to 7: 63 formulas.
            for (int col = 2; col <= 22; col++)
            {
                commands.Add($"set {Col(col)}4 price");
                for (int row = 5; row <= 7; row++)
                    commands.Add($"set {Col(col)}{row} =ART($A{row},{Col(col)}$4,$B$1)");
            }
            // Rows 10 to 511 are 502 single-symbol formulas; together with the 63 above, that
            // gives the 565 in the dialog.
            for (int row = 10; row <= 511; row++)
                commands.Add($"set B{row} =ART($A{row},\"price\")");
            host.Run(commands.ToArray());

            // Four blocks: B5:U7 (20 metrics), V5:V7 (the 21st), B10:B509 (500 symbols) and
            // B510:B511 (the last two).
            Assert.Equal("dialog: DallaTec: Sheet Sheet1 optimized into Sheet1_optimized: 565 formulas consolidated in 4 blocks.", host.Send("click optimizeSheet").Last());
            host.Run("press OK");
            // AssertFormulas also requires that no other cell of the copy keeps a formula.
            AssertFormulas(new Dictionary<string, string>
            {
                ["B5"] = "=ART($A5:$A7, B$4:U$4, $B$1)",
                ["V5"] = "=ART($A5:$A7, V$4, $B$1)",
                ["B10"] = "=ART($A10:$A509, \"price\")",
                ["B510"] = "=ART($A510:$A511, \"price\")",
            }, host.Show());
        }

        [Fact]
        public void OptimizerOrdersDateRangesAndSplitsSparseDates()
        {
            using var host = new Host(service);
            // Row to date, so that every formula cell's value can be checked against the data file
            // at the end.
            var dates = new Dictionary<int, string>();
            var commands = new List<string> { "new", "set B19 BTC", "set C19 ETH" };
            // Writes each day into column A of its row, and the formula into each listed column,
            // with {col} and {row} replaced.
            void Region(int firstRow, string[] days, string formula, params string[] cols)
            {
                for (int i = 0; i < days.Length; i++)
                {
                    int row = firstRow + i;
                    dates[row] = days[i];
                    commands.Add($"set A{row} {days[i]}");
                    foreach (var col in cols)
                        commands.Add($"set {col}{row} " + formula.Replace("{col}", col).Replace("{row}", row.ToString()));
                }
            }
            string[] down = { "2024-01-07", "2024-01-06", "2024-01-05" }, up = { "2024-01-05", "2024-01-06", "2024-01-07" };
            Region(10, down, "=ART(\"BTC\",\"price\",$A{row})", "B");             // descending: the range is turned round, "desc" added
            Region(15, up, "=ART(\"BTC\",\"price\",$A{row})", "B");               // ascending
            Region(20, new[] { "2024-01-05", "2024-01-06", "2024-01-09" }, "=ART({col}$19,\"price\",$A{row})", "B", "C");   // not daily: one block a date
            Region(25, down, "=ART(\"BTC\",\"price\",$A{row},,,FALSE)", "B");    // descending, with a later option but no order
            host.Run(commands.ToArray());

            // 3 + 3 + 6 + 3 = 15 formulas. The blocks are one each for the two daily regions and
            // the last region, plus three for the non-daily region, one per date row: 6.
            Assert.Equal("dialog: DallaTec: Sheet Sheet1 optimized into Sheet1_optimized: 15 formulas consolidated in 6 blocks.", host.Send("click optimizeSheet").Last());
            host.Run("press OK", "calc");
            var copy = host.Show("B10:C27");
            AssertFormulas(new Dictionary<string, string>
            {
                ["B10"] = "=ART(\"BTC\", \"price\", $A12, $A10, \"desc\")",
                ["B15"] = "=ART(\"BTC\", \"price\", $A15, $A17)",
                ["B20"] = "=ART(B$19:C$19, \"price\", $A20)",
                ["B21"] = "=ART(B$19:C$19, \"price\", $A21)",
                ["B22"] = "=ART(B$19:C$19, \"price\", $A22)",
                ["B25"] = "=ART(\"BTC\", \"price\", $A27, $A25, \"desc\", FALSE)",
            }, copy);
            // Every cell of the copy shows what its single formula showed: the price on its row's date.
            foreach (var row in dates.Keys)
                foreach (var (col, symbol) in row >= 20 && row <= 22 ? new[] { ("B", "btc"), ("C", "eth") } : new[] { ("B", "btc") })
                    Assert.True(Value(symbol, "price", dates[row]) == copy[col + row].Value, $"{col}{row}: {copy[col + row].Value}, expected the {symbol} price of {dates[row]}");
        }

        [Fact]
        public void RefreshKeysNameTheCallingCellWhateverTheBookAndSheetNames()
        {
            using var host = new Host(service);
            // The book name has spaces and parentheses, and the sheet names have a space and an
            // apostrophe; refresh must still find each calling cell.
            host.Run("new", $"save {dir}/Q1 (draft).xlsx", "set A1 =ART(\"BTC\",\"PRICE\")",
                "sheet My Data", "set A1 =ART(\"ETH\",\"PRICE\")", "sheet Bob's", "set A1 =ART(\"SOL\",\"PRICE\")");
            Assert.Equal(3, DataRequests(Mark(), () => host.Run("calc"), 3).Count);
            // BTC, ETH and SOL are already in sorted order, matching the sorted list DataRequests
            // returns.
            Assert.Equal(new[] { "BTC", "ETH", "SOL" }.Select(s => "GET /data/PRICE/?symbols=" + s),
                DataRequests(Mark(), () => host.Run("click refreshWorkbook", "calc"), 3));
        }

        [Fact]
        public void ExportPrefixesEveryFunctionOnEverySheetAndOnlyAJsTaggedFileIsImported()
        {
            using var host = new Host(service);
            var sheet1 = new[] { "ART(\"BTC\",\"PRICE\")", "ARTRANGE(\"ETH\",\"PRICE\",\"2024-01-01\")", "ARTINFO(\"help\")", "SUM(B1:B2)" };
            var sheet2 = new[] { "ARTBREAKDOWN(\"USDC\",\"STABLECOIN_SUPPLY\",\"chain\")", "ARTFINANCIALS(\"AAPL\",\"ALL\")", "ARTDUNE(1000001)", "IF(TRUE,artinfo(\"symbols\"),ART(\"SOL\",\"MC\"))" };
            var commands = new List<string> { "new" };
            commands.AddRange(sheet1.Select((f, i) => $"set A{i + 1} ={f}"));
            commands.Add("sheet Two");
            commands.AddRange(sheet2.Select((f, i) => $"set A{i + 1} ={f}"));
            commands.Add($"save {dir}/Book.xlsx");
            host.Run(commands.ToArray());
            Assert.Equal("VSTO", AddinType($"{dir}/Book.xlsx"));   // a new workbook is tagged VSTO

            // The same dialog sequence as the export test: the info dialog, then the error dialog,
            // then ok.
            host.Send("click exportForMac");
            host.Send("press OK");
            host.Run("press OK");
            var names = new[] { "ARTBREAKDOWN", "ARTFINANCIALS", "ARTRANGE", "ARTINFO", "ARTDUNE", "ART" };
            // Every call of each of the add-in's functions gets the prefix once, whatever its case.
            var exported = sheet1.Concat(sheet2).Select(f => Regex.Replace(f, $@"\b({string.Join("|", names)})\(", m => $"_xldudf_{m.Groups[1].Value.ToUpperInvariant()}(", RegexOptions.IgnoreCase)).ToList();
            Assert.Equal(exported, Formulas($"{dir}/Book_JS.xlsx"));

            // JS: imported and tagged VSTO; VSTO: left as it is; no tag or another one: tagged VSTO only.
            foreach (var (tag, imported) in new[] { ("JS", true), ("VSTO", false), ((string)null, false), ("Other", false) })
            {
                // A null tag gets the file name none.xlsx.
                string file = $"{dir}/{tag ?? "none"}.xlsx";
                File.Copy($"{dir}/Book_JS.xlsx", file);
                SetAddinType(file, tag);
                // Open then save in place, so the file holds whatever tag and formulas the host
                // writes back.
                host.Run($"open {file}", $"save {file}");
                Assert.Equal("VSTO", AddinType(file));
                Assert.Equal(imported ? exported.Select(f => f.Replace("_xldudf_", "")) : exported, Formulas(file));
            }
        }

        // ---- helpers ----

        int Mark() => service.Log.Length;
        List<string> Log(int mark) => service.Log.Skip(mark).ToList();

        /// <summary>The data requests that the action caused, sorted, once at least the expected number have been logged.</summary>
        List<string> DataRequests(int mark, Action action, int expected)
        {
            action();
            // Polls up to 50 times at 100 ms, about 5 seconds, until enough data requests are
            // logged; if fewer ever arrive, the shorter list fails the caller's comparison.
            for (int i = 0; i < 50 && Log(mark).Count(l => l.StartsWith("GET /data/")) < expected; i++)
                Thread.Sleep(100);
            // One more wait, so that requests beyond the expected count can also show up and make
            // the comparison fail.
            Thread.Sleep(100);
            return Log(mark).Where(l => l.StartsWith("GET /data/")).OrderBy(l => l).ToList();
        }

        static void AssertFormulas(Dictionary<string, string> expected, Dictionary<string, (string Formula, string Value)> cells)
        {
            // Only cells whose formula text is not empty count.
            var actual = cells.Where(p => p.Value.Formula.Length > 0).ToDictionary(p => p.Key, p => p.Value.Formula);
            // Equal key sets mean no expected formula is missing and no other cell has one.
            Assert.Equal(expected.Keys.OrderBy(k => k), actual.Keys.OrderBy(k => k));
            foreach (var pair in expected)
                Assert.Equal(pair.Key + " " + pair.Value, pair.Key + " " + actual[pair.Key]);
        }

        /// <summary>
        /// Dialog control lines have four tab-separated fields: field 0 is the control name and
        /// field 2 its current text.
        /// </summary>
        static Dictionary<string, string> Controls(Host host) =>
            host.Run("dialog").Select(l => l.Split('\t')).Where(p => p.Length == 4).ToDictionary(p => p[0], p => p[2]);

        /// <summary>
        /// Ribbon lines have three fields: control id, label, enabled.
        /// </summary>
        static Dictionary<string, (string Label, string Enabled)> Ribbon(Host host) =>
            host.Run("ribbon").Select(l => l.Split('\t')).Where(p => p.Length == 3).ToDictionary(p => p[0], p => (p[1], p[2]));

        /// <summary>
        /// Valid for columns 1 to 26 only; 22 is the most used here.
        /// </summary>
        static string Col(int col) => ((char)('A' + col - 1)).ToString();

        /// <summary>A value of the data file as the host shows it.</summary>
        static string Value(string symbol, string metric, string date) =>
            Text(Data["series"][symbol][metric][Data["dates"].Select(d => (string)d).ToList().IndexOf(date)]);

        /// <summary>
        /// The last non-null entry of the series, which is what a formula with no date shows.
        /// </summary>
        static string Latest(string symbol, string metric) => Text(Data["series"][symbol][metric].Last(v => v.Type != JTokenType.Null));

        /// <summary>
        /// Round-trip format with the invariant culture, matching how the host prints numbers.
        /// </summary>
        static string Text(JToken value) => ((double)value).ToString("R", CultureInfo.InvariantCulture);

        static void TrialStartedOn(string home, DateTime start)
        {
            // Mono keeps the registry as files under HOME/.mono/registry, so this creates the
            // CurrentUser key the add-in reads its trial date from.
            string key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "dallatec")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"),
                $"<values>\n<value name=\"TrialStartDate\"\ntype=\"string\">{start:yyyy-MM-dd}</value>\n</values>");
        }

        /// <summary>The parts of an .xlsx file, unpacked into a fresh folder.</summary>
        string Unpack(string xlsx)
        {
            // A new folder per call, so unpacking the same file twice never clashes; it is removed
            // together with dir.
            string folder = Path.Combine(dir, "unpacked-" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(xlsx, folder);
            return folder;
        }

        /// <summary>
        /// Null when the part does not exist, which Elements turns into an empty sequence.
        /// </summary>
        static XDocument Part(string folder, string name) => File.Exists(Path.Combine(folder, name)) ? XDocument.Load(Path.Combine(folder, name)) : null;

        /// <summary>
        /// Matches by local name, so the parts' XML namespaces don't matter.
        /// </summary>
        static IEnumerable<XElement> Elements(XDocument part, string name) => part?.Descendants().Where(e => e.Name.LocalName == name) ?? Enumerable.Empty<XElement>();

        /// <summary>
        /// In workbook.xml order, which is the sheet order of the book.
        /// </summary>
        List<string> SheetNames(string xlsx) => Elements(Part(Unpack(xlsx), "xl/workbook.xml"), "sheet").Select(e => (string)e.Attribute("name")).ToList();

        /// <summary>The formulas of the file, sheet by sheet in the workbook's order, row by row.</summary>
        List<string> Formulas(string xlsx)
        {
            string folder = Unpack(xlsx);
            // Relationship targets may be absolute (/xl/...) or relative; both become paths
            // relative to xl/.
            var targets = Elements(Part(folder, "xl/_rels/workbook.xml.rels"), "Relationship")
                .ToDictionary(e => (string)e.Attribute("Id"), e => ((string)e.Attribute("Target")).TrimStart('/').Replace("xl/", ""));
            return Elements(Part(folder, "xl/workbook.xml"), "sheet")
                .SelectMany(s => Elements(Part(folder, "xl/" + targets[(string)s.Attributes().First(a => a.Name.LocalName == "id")]), "f"))
                .Select(e => e.Value).ToList();
        }

        /// <summary>
        /// The first property element whose name attribute is the add-in type name.
        /// </summary>
        static XElement AddinTypeElement(XDocument custom) => Elements(custom, "property").FirstOrDefault(e => (string)e.Attribute("name") == AddinTypeProperty);

        string AddinType(string xlsx) => AddinTypeElement(Part(Unpack(xlsx), "docProps/custom.xml"))?.Value;

        /// <summary>Sets the add-in type property of the file (null removes it).</summary>
        void SetAddinType(string xlsx, string value)
        {
            string folder = Unpack(xlsx), path = Path.Combine(folder, "docProps/custom.xml");
            var custom = XDocument.Load(path);
            if (value == null)
                AddinTypeElement(custom).Remove();
            else
                AddinTypeElement(custom).Elements().Single().Value = value;
            custom.Save(path);
            // The old file is deleted first, because ZipFile.CreateFromDirectory throws if the
            // target already exists.
            File.Delete(xlsx);
            ZipFile.CreateFromDirectory(folder, xlsx);
        }
    }
}
