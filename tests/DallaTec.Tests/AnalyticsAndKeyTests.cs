using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExcelDna.Integration;
using Xunit;

namespace DallaTec.Tests
{
    /// <summary>
    /// The usage-analytics upload and the key validation call, run in this process through the
    /// add-in's own code against the stand-in service. The add-in reads its addresses once, so
    /// the fixture points them at the service before anything touches the add-in's API.
    /// </summary>
    public class AnalyticsAndKeyTests : IClassFixture<AnalyticsAndKeyTests.AddInInProcess>
    {
        public sealed class AddInInProcess : IDisposable
        {
            public readonly DataService Service = new DataService();

            public AddInInProcess()
            {
                Environment.SetEnvironmentVariable("DALLATEC_DATA_URL", Service.Url);
                Environment.SetEnvironmentVariable("DALLATEC_AMPLITUDE_URL", Service.Url);
                // The stand-in Excel's Application object, as the host hands it to the add-in.
                var host = Assembly.LoadFrom(Repo.Path("stubs/ExcelHost/bin/Debug/net48/ExcelHost.exe"));
                ExcelDnaUtil.Application = Activator.CreateInstance(host.GetType("ExcelHost.ExcelApplication"), IntPtr.Zero);
                AddIn.userData = new UserData();
            }

            public void Dispose() => Service.Dispose();
        }

        readonly DataService service;

        public AnalyticsAndKeyTests(AddInInProcess fixture) => service = fixture.Service;

        static object Call(string function, params object[] arguments)
        {
            var type = typeof(AddIn).Assembly.GetType($"DallaTec.Functions.{function}function");
            return type.GetMethod(function).Invoke(null, arguments);
        }

        [Fact]
        public void TheTimersTickUploadsTheEventsThatTheFunctionsStored()
        {
            Amplitude.TickTimer(null);
            Thread.Sleep(1500);   // past the timer's own first tick
            Call("ART", "BTC", "PRICE", ExcelMissing.Value, null, "Asc", false, false);
            Call("ARTDUNE", "1000001");

            Amplitude.TickTimer(null);

            // The service's log arrives through its output, a moment after its answer.
            Func<int, bool> logged = events => SpinWait.SpinUntil(() => service.Log.Contains($"batch: {events} events for user Trial_WindowsUser_{Environment.UserName}"), 5000);
            Assert.True(logged(2));
            // An uploaded event is not sent again by the next tick.
            Call("ARTDUNE", "1000001");
            Amplitude.TickTimer(null);
            Assert.True(logged(1));
        }

        [Fact]
        public void AfterTheWholeCacheIsClearedTheFunctionsCacheAgain()
        {
            // The first call starts the request; the second takes its answer; the third is cached.
            for (int call = 0; call < 3; call++, ExcelAsyncUtil.WaitAll(TimeSpan.FromSeconds(10)))
            {
                Call("ART", "SOL", "MC", ExcelMissing.Value, null, "Asc", false, false);
                if (call == 0)
                    Functions.FunctionsCommon.ClearMemoryCache();   // as AutoClose does
            }

            Assert.Single(service.Log, l => l.StartsWith("GET /data/MC/?symbols=SOL"));
        }

        [Fact]
        public async System.Threading.Tasks.Task TheLicenceRouteRefusesTheKeyAndAnEmptyKeyAsksNothing()
        {
            Assert.Equal(false, await API.IsArtemisAPIkeyValid("a-key"));
            Assert.Contains("key check: key in header: yes, in query: yes; answered valid=false", service.Log);

            int requests = service.Log.Length;
            Assert.Equal(false, await API.IsArtemisAPIkeyValid(""));
            Thread.Sleep(200);
            Assert.Equal(requests, service.Log.Length);
        }
    }
}
