// Stand-in for Excel (the host program): a console program that plays Excel for the add-in. It
// loads DallaTec.dll beside it as Excel-DNA's loader does (AutoOpen, ribbon onLoad), then reads one
// command a line from standard input and runs it on its UI thread, the main thread, which runs a
// WinForms message loop with a real, hidden main window (Application.Hwnd).
//
// Commands: new · open PATH · sheet NAME · hide NAME · select A1[:C3] · set A1 TEXT · calc ·
// show [A1:D20] · ribbon · click ID · save PATH · dialog · press NAME-or-TEXT · fill NAME VALUE ·
// wait · quit.
// The host prints "ready" once AutoOpen has run. Each command's output ends with one line: "ok",
// "error: MESSAGE", or "dialog: TITLE: TEXT" when the command opened a modal dialog and is still
// running (dialog/press/fill act on it; wait waits for the command once the dialog is closed).
// End of input is "quit".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace ExcelHost
{
    static class Program
    {
        /// <summary>A command's action, run on the UI thread (or on a dialog's thread).</summary>
        sealed class Job
        {
            public Action Action;
            public bool OnUiThread;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public Exception Error;
            public Form Dialog;   // the dialog it was waiting on when the command returned

            public void Run()
            {
                try { Action(); }
                catch (Exception ex) { Error = ex; }
                finally
                {
                    if (OnUiThread)
                        try { ribbon.Refresh(); } catch (Exception) { }
                    Done.Set();
                }
            }
        }

        static readonly StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        static readonly List<string> output = new List<string>();
        static readonly Stack<Job> detached = new Stack<Job>();
        static Form window;
        static ExcelApplication app;
        static RibbonHost ribbon;

        /// <summary>Adds a line to the output of the command now running.</summary>
        public static void Print(string line)
        {
            lock (output)
                output.Add(line);
        }

        static void Emit(string terminator)
        {
            lock (output)
            {
                foreach (var line in output)
                    stdout.WriteLine(line);
                output.Clear();
                stdout.WriteLine(terminator.Replace("\r", "").Replace("\n", " "));
            }
        }

        static string Message(Exception ex) => "error: " + ex.Message;

        [STAThread]
        static int Main()
        {
            window = new Form { Text = "Excel", ShowInTaskbar = false };
            app = new ExcelApplication(window.Handle);
            ribbon = new RibbonHost();
            try
            {
                Loader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DallaTec.dll"), app, Calc.XlCallHandler, ribbon);
                ribbon.Load(Loader.Ribbons);
                ribbon.Refresh();
            }
            catch (Exception ex)
            {
                Emit(Message(ex.InnerException ?? ex));
                return 1;
            }
            Emit("ready");
            new Thread(ReadCommands) { IsBackground = true }.Start();
            System.Windows.Forms.Application.Run(new ApplicationContext());
            return 0;
        }

        static void ReadCommands()
        {
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            for (string line; (line = stdin.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                int space = line.IndexOf(' ');
                string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (command == "quit")
                    break;
                try { Dispatch(command, argument); }
                catch (Exception ex) { Emit(Message(ex)); }
            }
            var close = new Job { Action = Loader.Close };
            window.BeginInvoke((Action)close.Run);
            close.Done.Wait(TimeSpan.FromSeconds(30));
            Emit(close.Error == null ? "ok" : Message(close.Error));
            Environment.Exit(0);
        }

        static void Dispatch(string command, string argument)
        {
            switch (command)
            {
                case "dialog":
                    var form = Dialogs.Current() ?? throw new InvalidOperationException("no dialog");
                    foreach (var line in (List<string>)form.Invoke((Func<List<string>>)(() => Dialogs.Describe(form))))
                        Print(line);
                    Emit("ok");
                    return;
                case "press":
                case "fill":
                    ActOnDialog(command, argument);
                    return;
                case "wait":
                    if (detached.Count == 0) { Emit("ok"); return; }
                    if (Dialogs.Open().Contains(detached.Peek().Dialog))
                        throw new InvalidOperationException("the dialog is still open: " + detached.Peek().Dialog.Text);
                    Await(detached.Pop(), Dialogs.Open(), null);
                    return;
            }
            Action action = command switch
            {
                "new" => () => app.AddWorkbook(),
                "open" => () => app.Workbooks.Open(argument),
                "sheet" => () => (ActiveBook().Find(argument) ?? ActiveBook().AddSheet(null, ActiveBook().SheetList.Last(), argument)).Activate(),
                "hide" => () => (ActiveBook().Find(argument) ?? throw new ArgumentException("no sheet " + argument)).Hidden = true,
                "select" => () => ((ExcelRange)ActiveSheet().get_Range(argument)).Select(),
                "set" => () => Set(argument),
                "calc" => () => Calc.Recalculate(ActiveBook()),
                "show" => () => Show(argument),
                "ribbon" => () => ribbon.List().ToList().ForEach(Print),
                "click" => () => ribbon.Click(argument),
                "save" => () => ActiveBook().SaveAs(argument),
                _ => null,
            };
            if (action == null)
            {
                Emit("error: unknown command");
                return;
            }
            var before = Dialogs.Open();
            var job = new Job { Action = action, OnUiThread = true };
            window.BeginInvoke((Action)job.Run);
            Await(job, before, null);
        }

        static ExcelWorkbook ActiveBook() => app.Active ?? throw new InvalidOperationException("no workbook is open");
        static ExcelWorksheet ActiveSheet() => ActiveBook().Active ?? throw new InvalidOperationException("no sheet is active");

        static void Set(string argument)
        {
            int space = argument.IndexOf(' ');
            var range = (ExcelRange)ActiveSheet().get_Range(space < 0 ? argument : argument.Substring(0, space));
            range.Formula = space < 0 ? "" : argument.Substring(space + 1);
        }

        /// <summary>One line per non-empty cell: address, formula, value (newlines as \n).</summary>
        static void Show(string argument)
        {
            var range = (ExcelRange)(argument.Length == 0 ? ActiveSheet().UsedRange : ActiveSheet().get_Range(argument));
            var area = range.Areas[0];
            foreach (var pair in range.Sheet.Data.Where(p => area.Contains(p.Key.Row, p.Key.Col) && (p.Value.Formula != null || !"".Equals(p.Value.Value))).OrderBy(p => p.Key.Row).ThenBy(p => p.Key.Col))
                Print($"{A1.Address(pair.Key.Row, pair.Key.Col, false, false)}\t{Escape(pair.Value.Formula ?? "")}\t{Escape(A1.Text(pair.Value.Value))}");
        }

        static string Escape(string text) => text.Replace("\r\n", "\n").Replace("\n", "\\n").Replace("\t", "\\t");

        /// <summary>press or fill, run on the dialog's own thread; a press that closes the dialog goes on to wait for the command that opened it.</summary>
        static void ActOnDialog(string command, string argument)
        {
            var form = Dialogs.Current() ?? throw new InvalidOperationException("no dialog");
            int space = argument.IndexOf(' ');
            Action action = command == "press" ? () => Dialogs.Press(form, argument)
                : () => Dialogs.Fill(form, space < 0 ? argument : argument.Substring(0, space), space < 0 ? "" : argument.Substring(space + 1));
            var before = Dialogs.Open();
            var job = new Job { Action = action };
            form.BeginInvoke((Action)job.Run);
            Await(job, before, command == "press" ? form : null);
        }

        /// <summary>Waits until the job is done or a new modal dialog is open, then prints the terminator.</summary>
        static void Await(Job job, List<Form> before, Form pressed)
        {
            while (true)
            {
                if (job.Done.Wait(50))
                {
                    if (pressed != null && job.Error == null)
                    {
                        for (int i = 0; i < 40 && Dialogs.Open().Contains(pressed); i++)
                            Thread.Sleep(50);
                        if (detached.Count > 0 && detached.Peek().Dialog == pressed && !Dialogs.Open().Contains(pressed))
                        {
                            job = detached.Pop();
                            pressed = null;
                            continue;
                        }
                    }
                    Emit(job.Error == null ? "ok" : Message(job.Error));
                    return;
                }
                var fresh = Dialogs.Open().LastOrDefault(f => !before.Contains(f));
                if (fresh != null)
                {
                    job.Dialog = fresh;
                    detached.Push(job);
                    Emit($"dialog: {fresh.Text}: {Dialogs.Text(fresh)}");
                    return;
                }
            }
        }
    }
}
