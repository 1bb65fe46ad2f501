/*
 * Runs one PleaseWaitForm on its own thread with its own message loop, so the window keeps
 * painting while the calling thread works. ShowWaitForm creates the shared form and thread on
 * first use, centres the form on the primary screen and sets up its progress bar. CloseWaitForm
 * closes the form on that thread and clears both fields, so the next show starts fresh. The other
 * methods do nothing when no form exists and ignore any exception the form throws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using WPFComponents;

namespace DallaTec.UI
{
    public sealed class WaitForm
    {
        /// <summary>
        /// Shared by every method; ShowWaitForm builds a new form only while this is null, and both
        /// close paths reset it to null.
        /// </summary>
        static PleaseWaitForm pleaseWait;
        static Thread threadWait;

        public static void ShowWaitForm(string msg, int min, int max)
        {
            bool isNew = false;

            if (pleaseWait == null)
            {
                isNew = true;
                pleaseWait = new PleaseWaitForm() { StartPosition = FormStartPosition.Manual, TopMost = true };
            }

            // Centres the form in the primary screen's working area; for example, a 1920x1040 area
            // and a 400x150 form give (760, 445).
            Point locationPoint = new Point((int)((Screen.PrimaryScreen.WorkingArea.Width - pleaseWait.Width) / 2.0), (int)((Screen.PrimaryScreen.WorkingArea.Height - pleaseWait.Height) / 2.0));

            if (isNew)
            {
                if (pleaseWait.Location != locationPoint)
                {
                    pleaseWait.Location = locationPoint;
                }
                // Application.Run gives the new thread its own message loop, which owns the form
                // and runs until the form closes.
                threadWait = new Thread(delegate () { Application.Run(pleaseWait); });
                threadWait.Start();
                // Invoke needs the window handle, which exists only after the new thread has
                // created it, so this waits until it has.
                SpinWait.SpinUntil(() => pleaseWait.IsHandleCreated);
            }
            else
            {
                // The existing form belongs to its own thread, so its position is changed through
                // Invoke on that thread.
                pleaseWait.Invoke(new MethodInvoker(delegate () { if (pleaseWait.Location != locationPoint) { pleaseWait.Location = locationPoint; } }));
            }
            InitProgressBar(msg, min, max);
        }

        public static void CloseWaitForm()
        {
            if (pleaseWait != null)
            {
                try
                {
                    // Close runs on the form's thread through Invoke, and afterwards the fields
                    // are cleared so the next ShowWaitForm builds a new form and thread.
                    pleaseWait.Invoke(new MethodInvoker(delegate () { pleaseWait.Close(); }));

                    pleaseWait = null;
                    threadWait = null;
                }
                catch (Exception)
                {
                    // The fields are cleared even when Invoke throws, so a form that can no longer
                    // be reached is not reused.
                    pleaseWait = null;
                    threadWait = null;
                }
            }
        }

        public static void SetWaitFormVisible(bool visible)
        {
            if (pleaseWait != null)
            {
                try
                {
                    if (visible)
                    {
                        pleaseWait.Invoke(new MethodInvoker(delegate () { pleaseWait.Show(); }));
                    }
                    else
                    {
                        pleaseWait.Invoke(new MethodInvoker(delegate () { pleaseWait.Hide(); }));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void InitProgressBar(string msg, int min, int max)
        {
            if (pleaseWait != null)
            {
                try
                {
                    pleaseWait.InitProgress(msg, min, max);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void SetMessage(string msg)
        {
            if (pleaseWait != null)
            {
                try
                {
                    pleaseWait.SetMessage(msg);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void SetProgressValue(int value)
        {
            if (pleaseWait != null)
            {
                try
                {
                    pleaseWait.SetProgress(value);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void SetProgressValueAndMessage(int value, string progressMsg, string msg = "")
        {
            if (pleaseWait != null)
            {
                try
                {
                    pleaseWait.SetProgress(value);
                    pleaseWait.SetProgressMessage(progressMsg);

                    // A null or empty msg leaves the main message as it is, so only the progress
                    // value and progress text change.
                    if (!string.IsNullOrEmpty(msg))
                    {
                        pleaseWait.SetMessage(msg);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
