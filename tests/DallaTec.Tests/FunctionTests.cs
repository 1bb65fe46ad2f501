/*
 * Each test drives the add-in's worksheet functions through a Host built over the class fixture's
 * data service. Host.Run takes text commands: "new", "set <address> <text>", "calc" and "ribbon".
 * Host.Show then returns every filled cell, keyed by A1 address, as its formula and shown value,
 * both as strings. A spilled result is checked cell by cell at the addresses where it lands. The
 * trial tests also pass Host a callback that writes the trial's start date under the host's home
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DallaTec.Tests
{
    /// <summary>
    /// The six worksheet functions, entered in cells of the stand-in host and calculated against the
    /// stand-in data service; expected values are those of stubs/DataService/data.json.
    /// </summary>
    public class FunctionTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One data service serves every test in the class, and each test disposes its own Host
        /// with using, so no sheet state carries from one test to the next.
        /// </summary>
        readonly DataService service;

        public FunctionTests(ServiceFixture fixture) => service = fixture.Service;

        (string Formula, string Value) Cell(System.Collections.Generic.Dictionary<string, (string, string)> cells, string address)
            => cells.TryGetValue(address, out var cell) ? cell : ("", "");

        [Fact]
        public void ArtAnswersTheLatestValueOneDateAndARangeInEachLayout()
        {
            // H1:H2 and K1:K2 hold symbols in a column, L1 makes K1:L1 a row of symbols, and I1:I2
            // holds metrics; the formulas use these ranges as range arguments.
            using var host = new Host(service);
            host.Run("new", "set H1 BTC", "set H2 ETH", "set I1 PRICE", "set I2 MC",
                "set A1 =ART(\"BTC\",\"PRICE\")",
                "set A2 =ART(\"BTC\",\"PRICE\",\"2024-01-03\")",
                "set A3 =ARTRANGE(\"BTC\",\"PRICE\",\"2024-01-01\",\"2024-01-03\",\"DESC\",TRUE)",
                "set A7 =ART(\"BTC\",\"PRICE\",\"2024-01-05\",\"2024-01-08\",,,TRUE)",
                "set C1 =ART(H1:H2,\"PRICE\",\"2024-01-02\")",
                "set C4 =ART(H1:H2,\"PRICE\",\"2024-01-01\",\"2024-01-02\",,TRUE)",
                "set C8 =ART(\"BTC\",I1:I2)",
                "set C10 =ART(\"ETH\",I1:I2,\"2024-01-01\",\"2024-01-02\")",
                "set K1 AAPL", "set K2 BTC", "set L1 BTC",
                "set A13 =ART(K1:K2,\"PRICE\",\"2024-01-05\",\"2024-01-08\",,TRUE)",
                "set A17 =ART(K1:L1,\"PRICE\",\"2024-01-05\",\"2024-01-08\",,TRUE)",
                "calc");
            // Show is read once after the single calc, so every assertion below sees the same
            // calculated state.
            var cells = host.Show();

            // Latest value (the last day of the file) and one date.
            Assert.Equal("36350.18", cells["A1"].Value);
            // With one date the answer is a single value; 2024-01-03 is also the first row of the
            // DESC range that A3 spills.
            Assert.Equal("43008.9", cells["A2"].Value);
            // ARTRANGE, a range DESC with dates: newest first, dates M/d/yyyy in front.
            Assert.Equal(new[] { "1/3/2024", "43008.9", "1/2/2024", "42622.9", "1/1/2024", "43534.92" },
                new[] { "A3", "B3", "A4", "B4", "A5", "B5" }.Select(a => cells[a].Value));
            // hideWeekends drops Saturday 6 and Sunday 7 January.
            Assert.Equal(new[] { "41995.78", "40570.68", "" }, new[] { "A7", "A8", "A9" }.Select(a => Cell(cells, a).Value));
            // A column of symbols gives a column of values.
            Assert.Equal(new[] { "42622.9", "2322.02" }, new[] { "C1", "C2" }.Select(a => cells[a].Value));
            // Several symbols over dates: one row per symbol under a row of dates.
            Assert.Equal(new[] { "1/1/2024", "1/2/2024", "43534.92", "42622.9", "2358.6", "2322.02" },
                new[] { "C4", "D4", "C5", "D5", "C6", "D6" }.Select(a => cells[a].Value));
            // Several metrics: one value each; over dates, one row per metric.
            Assert.Equal(new[] { "36350.18", "711736524400" }, new[] { "C8", "C9" }.Select(a => cells[a].Value));
            // No row of dates comes first here: C10:D10 holds ETH's PRICE for 1 and 2 January, and
            // C11 starts the MC row.
            Assert.Equal(new[] { "2358.6", "2322.02", "283385790000" }, new[] { "C10", "D10", "C11" }.Select(a => cells[a].Value));
            // A first series shorter than the next (no equity prices at weekends): the dates cover
            // the longest, in a row over symbols in a column and in a column beside a row of them.
            Assert.Equal(new[] { "1/5/2024", "1/8/2024", "41995.78", "40570.68" }, new[] { "A13", "D13", "A15", "D15" }.Select(a => cells[a].Value));
            // In A13, dates run along row 13 (A13 to D13, 5 to 8 January, four days because BTC
            // has weekend values), AAPL fills row 14 and BTC row 15. In A17 the same dates run
            // down A17:A20, with AAPL in column B and BTC in column C.
            Assert.Equal(new[] { "1/5/2024", "1/8/2024", "41995.78", "40570.68" }, new[] { "A17", "A20", "C17", "C20" }.Select(a => cells[a].Value));
        }

        [Fact]
        public void ArtBreakdownSplitsAMetricByItsParts()
        {
            using var host = new Host(service);
            // The breakdown covers two dates, so it should spill a header row and two rows of
            // values.
            host.Run("new", "set A1 =ARTBREAKDOWN(\"USDC\",\"STABLECOIN_SUPPLY\",\"chain\",\"2024-01-01\",\"2024-01-02\")", "calc");
            var cells = host.Show();
            // The breakdown's columns are looked up by their header text, so the test does not
            // depend on the order the parts come in; rows 2 and 3 are the two dates, and an absent
            // A4 shows that no third row spilled.
            var columns = new[] { "A", "B", "C" }.ToDictionary(c => cells[c + "1"].Value, c => c);
            Assert.Equal(new[] { "base", "ethereum", "solana" }, columns.Keys.OrderBy(k => k));
            Assert.Equal("14477292369", cells[columns["ethereum"] + "2"].Value);
            Assert.Equal("1573366212", cells[columns["solana"] + "3"].Value);
            Assert.False(cells.ContainsKey("A4"));
        }

        [Fact]
        public void ArtFinancialsGivesOneStatementOrAllInPeriodOrder()
        {
            using var host = new Host(service);
            // A10 checks that a lower-case ticker and the short aliases IS and A are accepted; A20
            // passes only the ticker, so statement, period and order keep their defaults.
            host.Run("new",
                "set A1 =ARTFINANCIALS(\"EQ-AAPL\",\"INCOME\",\"ANNUAL\")",
                "set A10 =ARTFINANCIALS(\"eq-aapl\",\"IS\",\"A\",\"DESC\")",
                "set A20 =ARTFINANCIALS(\"EQ-MSFT\")",
                "calc");
            var cells = host.Show();
            // The annual income statement puts a Year header in A1 and the years ascending in
            // B1:D1, with the line items down column A.
            Assert.Equal(new[] { "Year", "2022", "2023", "2024" }, new[] { "A1", "B1", "C1", "D1" }.Select(a => cells[a].Value));
            // B2 and D2 are Revenue for 2022 and 2024, the two ends of the ascending row.
            Assert.Equal(new[] { "Revenue", "357200000000", "380000000000" }, new[] { "A2", "B2", "D2" }.Select(a => cells[a].Value));
            // DESC reverses the year row: B10 is 2024 and D10 is 2022.
            Assert.Equal(new[] { "2024", "2022" }, new[] { "B10", "D10" }.Select(a => cells[a].Value));
            // ALL: quarters ascending and the three statements one after the other.
            Assert.Equal(new[] { "Quarter", "2023 Q4" }, new[] { "A20", "B20" }.Select(a => cells[a].Value));
            // Every label in column A below the quarter header is collected, so the test only
            // needs each statement's line item to appear somewhere, not at a fixed row.
            var labels = cells.Where(c => c.Key.StartsWith("A") && int.Parse(c.Key.Substring(1)) > 20).Select(c => c.Value.Value).ToList();
            Assert.Contains("Revenue", labels);
            Assert.Contains("Total Assets", labels);
            Assert.Contains("Operating Cash Flow", labels);
        }

        [Fact]
        public void ArtInfoAnswersEachParam2()
        {
            using var host = new Host(service);
            host.Run("new", "set Z1 BTC", "set Z2 UNI",
                "set A1 =ARTINFO(\"ALL\",\"SYMBOLS\")",
                "set A10 =ARTINFO(\"ALL\",\"TOP2-SYMBOLS\")",
                "set A15 =ARTINFO(\"ALL\",\"EQUITIES\")",
                "set A20 =ARTINFO(\"ALL\",\"CATEGORIES\")",
                "set F1 =ARTINFO(\"ETH\",\"ASSET-NAME\")",
                "set F2 =ARTINFO(\"SOL\",\"COINGECKO-ID\")",
                "set F3 =ARTINFO(\"UNI\",\"CATEGORIES\")",
                "set F4 =ARTINFO(\"UNI\",\"SUB-CATEGORIES\")",
                "set F5 =ARTINFO(\"SOL\",\"MC-RANK\")",
                "set F6 =ARTINFO(\"USDC\",\"SUPPORTED-BREAKDOWNS\",\"STABLECOIN_SUPPLY\")",
                "set G1 =ARTINFO(Z1:Z2,\"MC-RANK\")",
                "set A30 =ARTINFO(\"ALL\",\"METRICS\")",
                "set A60 =ARTINFO(\"USDC\",\"SUPPORTED-METRICS\")",
                "calc");
            var cells = host.Show();
            // SYMBOLS spills a header, "Symbol Token", and then six symbols down A2:A7.
            Assert.Equal(new[] { "Symbol Token", "btc", "eth", "sol", "usdc", "steth", "uni" }, Enumerable.Range(1, 7).Select(r => cells["A" + r].Value));
            // TOP2-SYMBOLS gives exactly two symbols, so A13 is absent and Cell reports it as "".
            Assert.Equal(new[] { "btc", "eth", "" }, new[] { "A11", "A12", "A13" }.Select(a => Cell(cells, a).Value));
            Assert.Equal(new[] { "eq-aapl", "Apple Inc.", "eq-msft" }, new[] { "A16", "B16", "A17" }.Select(a => cells[a].Value));
            Assert.Equal(new[] { "layer 1", "stablecoin", "staked, bridged, or wrapped asset", "defi" }, Enumerable.Range(20, 4).Select(r => cells["A" + r].Value));
            // F1:F6 are single-value answers, one per cell, each read straight from the data file.
            Assert.Equal(new[] { "Ethereum", "solana", "defi", "Decentralized Exchange", "5", "chain" }, Enumerable.Range(1, 6).Select(r => cells["F" + r].Value));
            // A column of symbols gives a column of ranks: BTC in G1, UNI in G2.
            Assert.Equal(new[] { "1", "20" }, new[] { "G1", "G2" }.Select(a => cells[a].Value));
            // Column B in rows 31 to 59 holds the metrics of the METRICS list; Distinct and
            // OrderBy keep the check independent of repeats and row order.
            var metrics = cells.Where(c => c.Key.StartsWith("B") && int.Parse(c.Key.Substring(1)) > 30 && int.Parse(c.Key.Substring(1)) < 60).Select(c => c.Value.Value).ToList();
            Assert.Equal(new[] { "dau", "fees", "fees_ma_7d", "mc", "price", "price_ma_7d", "revenue", "stablecoin_supply" }, metrics.Distinct().OrderBy(m => m));
            // Every B cell below row 60 belongs to USDC's SUPPORTED-METRICS, the last spill on the
            // sheet.
            var usdcMetrics = cells.Where(c => c.Key.StartsWith("B") && int.Parse(c.Key.Substring(1)) > 60).Select(c => c.Value.Value).ToList();
            Assert.Equal(new[] { "mc", "price", "stablecoin_supply" }, usdcMetrics.Distinct().OrderBy(m => m));
        }

        [Fact]
        public void ArtDuneGivesTheQueryResultTable()
        {
            using var host = new Host(service);
            host.Run("new", "set A1 =ARTDUNE(\"1000001\")", "calc");
            var cells = host.Show();
            // Row 1 holds the query result's column names and the rows below hold its values.
            Assert.Equal(new[] { "day", "chain", "volume_usd", "trades" }, new[] { "A1", "B1", "C1", "D1" }.Select(a => cells[a].Value));
            Assert.Equal(new[] { "ethereum", "429160376", "595120" }, new[] { "B2", "C2", "D2" }.Select(a => cells[a].Value));
            // B10 is the ninth and last data row; A11 is absent because the table ends there.
            Assert.Equal("base", cells["B10"].Value);
            Assert.False(cells.ContainsKey("A11"));
        }

        /// <summary>Each function's own argument checks, in the order its code makes them.</summary>
        [Fact]
        public void ArgumentMistakesAnswerTheirMessages()
        {
            using var host = new Host(service);
            // Case i goes into cell A(i+1). The ranges set below give ART three ranges at once,
            // Y1:Y2 as symbols, Z1:Z2 as metrics and two dates, and Z9 is an empty cell, so its
            // metric is missing.
            var cases = new (string Formula, string Message)[]
            {
                ("=ART(\"BTC\",\"PRICE\",\"01/02/2024\")", "Invalid date format! Use 'YYYY-MM-DD'."),
                ("=ART(\"BTC\",\"PRICE\",TRUE)", "Invalid date!"),
                ("=ART(,\"PRICE\")", "Missing symbol parameter"),
                ("=ART(\"BTC\",Z9)", "Missing metric parameter"),
                ("=ART(\"BTC\",\"PRICE\",\"2024-01-01\",,\"UP\")", "Invalid order parameter, must be 'ASC' or 'DESC'"),
                ("=ART(Y1:Y2,Z1:Z2,\"2024-01-01\",\"2024-01-02\")", "Only two of the three: symbol, metric, and date, can be a range of values at once"),
                ("=ART(\"XYZ\",\"PRICE\")", "Unknown symbol: XYZ"),
                ("=ARTBREAKDOWN(\"USDC\",,\"chain\",\"2024-01-01\")", "Missing metric parameter"),
                ("=ARTFINANCIALS(\"\")", "Missing ticker parameter"),
                ("=ARTFINANCIALS(\"AAPL\")", "Invalid ticker format. Ticker must start with \"EQ-\" (e.g., \"EQ-AAPL\", \"EQ-COIN\")"),
                ("=ARTFINANCIALS(\"EQ-AAPL\",\"CASH\")", "Invalid statement parameter \"CASH\". Must be one of: ALL, INCOME, IS, BALANCE, BS, CASH_FLOW, CF"),
                ("=ARTFINANCIALS(\"EQ-AAPL\",\"IS\",\"MONTHLY\")", "Invalid period parameter \"MONTHLY\". Must be one of: ANNUAL, A, QUARTERLY, Q"),
                ("=ARTFINANCIALS(\"EQ-AAPL\",\"IS\",\"Q\",\"UP\")", "Invalid order parameter \"UP\". Must be one of: ASC, DESC"),
                ("=ARTINFO(\"BTC\",\"PRICES\")", "Invalid second parameter (must be one of SYMBOLS,TOPn_SYMBOLS,METRICS,CATEGORIES,EQUITIES,ASSET-NAME,COINGECKO-ID,CATEGORIES,SUB-CATEGORIES,MC-RANK,SUPPORTED-METRICS,SUPPORTED-BREAKDOWNS)"),
                ("=ARTDUNE(\"\")", "Missing queryId parameter"),
            };
            // Y1:Y2 and Z1:Z2 must hold values before the formulas that read them are calculated.
            host.Run("new", "set Y1 BTC", "set Y2 ETH", "set Z1 PRICE", "set Z2 MC");
            for (int i = 0; i < cases.Length; i++)
                host.Run($"set A{i + 1} {cases[i].Formula}");
            // A single calc evaluates all fifteen cases together.
            host.Run("calc");
            var cells = host.Show();
            // The whole tuple is compared, so the formula must also read back unchanged beside its
            // message.
            for (int i = 0; i < cases.Length; i++)
                Assert.Equal((cases[i].Formula, cases[i].Message), cells["A" + (i + 1)]);
        }

        /// <summary>
        /// With the trial's start more than 30 days back and no valid key, every function answers
        /// the expiry message; 30 days back is still inside the trial.
        /// </summary>
        [Fact]
        public void AfterTheTrialEveryFunctionAnswersTheExpiryMessage()
        {
            // This text must match the add-in's message exactly, because each cell's shown value
            // is compared with it.
            const string expired = "30-day free trial has expired. Please upgrade to Institution Plan!";
            // The callback receives the host's home folder, so the trial start date is written
            // there and not in the real user's registry.
            using (var host = new Host(service, home => TrialStartedDaysAgo(home, 31)))
            {
                host.Run("new",
                    "set A1 =ART(\"BTC\",\"PRICE\")", "set A2 =ARTRANGE(\"BTC\",\"PRICE\")",
                    "set A3 =ARTBREAKDOWN(\"USDC\",\"STABLECOIN_SUPPLY\",\"chain\",\"2024-01-01\")",
                    "set A4 =ARTFINANCIALS(\"EQ-AAPL\")", "set A5 =ARTINFO(\"help\")", "set A6 =ARTDUNE(\"1000001\")",
                    "calc");
                var cells = host.Show();
                // A5 calls ARTINFO with only "help", so even a call that needs no data answers the
                // expiry message.
                Assert.All(Enumerable.Range(1, 6), r => Assert.Equal(expired, cells["A" + r].Value));
                // The ribbon command lists one line per control as id, label and enabled state,
                // split by tabs; the trialState label has to announce the expiry.
                Assert.Contains(host.Run("ribbon"), line => line.StartsWith("trialState\tTrial expired on:"));
            }
            using (var host = new Host(service, home => TrialStartedDaysAgo(home, 30)))
            {
                host.Run("new", "set A1 =ART(\"BTC\",\"PRICE\")", "calc");
                // With the start 30 days back, ART answers the same latest BTC price as in the
                // first test.
                Assert.Equal("36350.18", host.Show()["A1"].Value);
            }
        }

        /// <summary>The add-in's registry values as Mono keeps them for HKCU\SOFTWARE\DallaTec.</summary>
        internal static void TrialStartedDaysAgo(string home, int days)
        {
            // The folder follows Mono's file layout for HKCU\SOFTWARE\DallaTec, with the key names
            // in lower case.
            string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "dallatec");
            Directory.CreateDirectory(key);
            // The date is written as yyyy-MM-dd from the local clock, so 31 days back is exactly
            // one day past the trial's 30.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                $"<values>\n<value name=\"TrialStartDate\" type=\"string\">{DateTime.Now.AddDays(-days):yyyy-MM-dd}</value>\n</values>\n");
        }
    }
}
