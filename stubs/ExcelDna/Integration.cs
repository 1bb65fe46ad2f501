// Stand-in for Excel-DNA's ExcelDna.Integration library: only the types and members that the
// add-in calls, written from those calls, and the loader's part that the stand-in Excel host uses
// (creating the add-in, registering its functions, answering XlCall and running async tasks).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public enum ExcelError
    {
        ExcelErrorValue = 15,
        ExcelErrorNA = 42,
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
        public override string ToString() => "";
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
        public override string ToString() => "";
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A reference to a block of cells; rows and columns count from zero.</summary>
    public class ExcelReference
    {
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast; SheetId = sheetId;
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }
    }

    public class DnaLibrary
    {
        public string Name { get; set; }
        public static DnaLibrary CurrentLibrary { get; set; }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The host's Application object; the stand-in host sets it before AutoOpen.</summary>
        public static object Application { get; set; }
        public static string XllPath { get; set; }
        public static double ExcelVersion { get; set; } = 16.0;
    }

    public class XlCallException : Exception
    {
        public XlCallException(string message) : base(message) { }
    }

    public static class XlCall
    {
        public const int xlfCaller = 89;
        public const int xlfAddress = 219;
        public const int xlSheetNm = 0x4000 | 5;

        /// <summary>The host's answer to a C API call; an unknown call throws, as in Excel.</summary>
        public static Func<int, object[], object> Handler { get; set; }

        public static object Excel(int xlFunction, params object[] parameters)
        {
            if (Handler == null)
                throw new XlCallException($"XlCall {xlFunction} failed: no host");
            return Handler(xlFunction, parameters);
        }
    }

    /// <summary>Worksheet function registration, with Excel-DNA's handling of omitted arguments.</summary>
    public static class ExcelIntegration
    {
        static readonly Dictionary<string, MethodInfo> functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterMethods(List<MethodInfo> methods)
        {
            foreach (var method in methods)
                functions[method.Name] = method;
        }

        public static bool IsRegistered(string name) => functions.ContainsKey(name);

        /// <summary>
        /// Calls a registered function; a missing or omitted (ExcelMissing) argument becomes the
        /// parameter's default, else ExcelMissing for object, "" for string and false for bool.
        /// </summary>
        public static object Call(string name, object[] arguments)
        {
            var method = functions[name];
            var parameters = method.GetParameters();
            if (arguments.Length > parameters.Length)
                return "#VALUE!";
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var argument = i < arguments.Length ? arguments[i] : ExcelMissing.Value;
                values[i] = argument is ExcelMissing ? Omitted(parameters[i]) : Convert(argument, parameters[i].ParameterType);
            }
            try
            {
                return method.Invoke(null, values);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        static object Omitted(ParameterInfo parameter)
        {
            if (parameter.HasDefaultValue)
                return parameter.DefaultValue;
            if (parameter.ParameterType == typeof(string))
                return "";
            if (parameter.ParameterType == typeof(bool))
                return false;
            return ExcelMissing.Value;
        }

        static object Convert(object value, Type type)
        {
            if (type == typeof(string))
                return value is ExcelEmpty ? "" : value is bool b ? (b ? "TRUE" : "FALSE") : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (type == typeof(bool))
                return value is string s ? string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase) : !(value is ExcelEmpty) && System.Convert.ToBoolean(value);
            if (type == typeof(double))
                return value is ExcelEmpty ? 0.0 : System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            return value;
        }
    }

    /// <summary>
    /// Runs a function's task once per function name and parameters: #N/A while it runs, then its
    /// result once, after which the same call starts a new task.
    /// </summary>
    public static class ExcelAsyncUtil
    {
        static readonly ConcurrentDictionary<string, Task<object>> running = new ConcurrentDictionary<string, Task<object>>();

        public static object RunTaskWithCancellation<TResult>(string callerFunctionName, object callerParameters, Func<CancellationToken, Task<TResult>> taskSource)
        {
            var key = callerFunctionName + "|" + Key(callerParameters);
            if (running.TryGetValue(key, out var task))
            {
                if (!task.IsCompleted)
                    return NotReady();
                running.TryRemove(key, out _);
                return task.Status == TaskStatus.RanToCompletion ? task.Result : ExcelError.ExcelErrorNA;
            }
            running[key] = Task.Run(async () => (object)await taskSource(CancellationToken.None).ConfigureAwait(false));
            return NotReady();
        }

        static int notReadyAnswers;

        static object NotReady()
        {
            Interlocked.Increment(ref notReadyAnswers);
            return ExcelError.ExcelErrorNA;
        }

        /// <summary>
        /// For the host: how many not-yet-ready (#N/A) answers have been given so far; a cell whose
        /// evaluation raised it is evaluated again once the tasks are done.
        /// </summary>
        public static int NotReadyAnswers => Volatile.Read(ref notReadyAnswers);

        static string Key(object parameters) =>
            parameters is Array array ? string.Join("|", array.Cast<object>().Select(Key)) : parameters?.ToString() ?? "";

        /// <summary>For the host: waits until every started task has finished, or the timeout.</summary>
        public static bool WaitAll(TimeSpan timeout)
        {
            return Task.WaitAll(running.Values.ToArray(), timeout);
        }
    }
}
