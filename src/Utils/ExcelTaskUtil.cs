using System;
using System.Threading;
using System.Threading.Tasks;
using ExcelDna.Integration;

namespace DallaTec.Utils
{
    /// <summary>
    /// Runs a worksheet function's request as an Excel-DNA async task: #N/A while it runs, the
    /// task's result once it is done.
    /// </summary>
    internal static class ExcelTaskUtil
    {
        public static object RunTask<TResult>(string callerFunctionName, object callerParameters, Func<CancellationToken, Task<TResult>> taskSource)
        {
            return ExcelAsyncUtil.RunTaskWithCancellation(callerFunctionName, callerParameters, taskSource);
        }
    }
}
