// Stand-in for Excel (the host program): what a user does with the add-in's modal dialogs (message
// boxes and forms shown with ShowDialog), as text: list one, click its buttons, fill its fields.
// Dialogs are found through Application.OpenForms, whichever thread shows them; Describe, Press and
// Fill run on the dialog's own thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ExcelHost
{
    static class Dialogs
    {
        static readonly FieldInfo isLoadedField = typeof(Form).GetField("is_loaded", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The open modal dialogs, oldest first; one counts once its Load handlers have run (Mono's flag).</summary>
        public static List<Form> Open()
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && (isLoadedField == null || (bool)isLoadedField.GetValue(f))).ToList(); }
                catch (InvalidOperationException) when (attempt < 10) { Thread.Sleep(10); }   // changed while read
            }
        }

        /// <summary>The newest open dialog, waiting up to 10 s for one to open.</summary>
        public static Form Current()
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(50))
            {
                var form = Open().LastOrDefault();
                if (form != null)
                    return form;
            }
            return null;
        }

        /// <summary>A message box's message (Mono keeps it in a field); else the text of a form's only label.</summary>
        public static string Text(Form form)
        {
            var field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
                return Escape(field.GetValue(form) as string ?? "");
            var labels = All(form).OfType<Label>().ToList();
            return labels.Count == 1 ? Escape(labels[0].Text) : "";
        }

        static string Escape(string text) => text.Replace("\r\n", "\n").Replace("\n", "\\n").Replace("\t", "\\t");

        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var child in All(c))
                    yield return child;
            }
        }

        public static List<string> Describe(Form form)
        {
            var lines = new List<string> { "title: " + Escape(form.Text), "text: " + Text(form) };
            lines.AddRange(All(form).Select(c => $"{c.Name}\t{c.GetType().Name}\t{Escape(c.Text ?? "")}\t{(c.Enabled ? "true" : "false")}"));
            return lines;
        }

        /// <summary>By Name, else the first control of that type (for unnamed ones, e.g. an input box's TextBox).</summary>
        static Control Find(Form form, string name) =>
            All(form).FirstOrDefault(c => c.Name == name) ?? All(form).FirstOrDefault(c => c.GetType().Name == name)
            ?? throw new ArgumentException($"no control {name} in the dialog");

        public static void Press(Form form, string nameOrText)
        {
            var button = All(form).OfType<Button>().FirstOrDefault(b => b.Name == nameOrText)
                ?? All(form).OfType<Button>().FirstOrDefault(b => string.Equals(b.Text.Replace("&", ""), nameOrText.Replace("&", ""), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"no button {nameOrText} in the dialog");
            button.PerformClick();
        }

        public static void Fill(Form form, string name, string value)
        {
            switch (Find(form, name))
            {
                case ComboBox combo:
                    int index = Enumerable.Range(0, combo.Items.Count).Where(i => combo.GetItemText(combo.Items[i]) == value).DefaultIfEmpty(-1).First();
                    if (index >= 0)
                        combo.SelectedIndex = index;
                    else
                        combo.Text = value;
                    break;
                case RadioButton radio:
                    radio.Checked = bool.Parse(value);
                    break;
                case CheckBox check:
                    check.Checked = bool.Parse(value);
                    break;
                case DateTimePicker picker:
                    picker.Value = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case Control control:
                    control.Text = value;
                    break;
            }
        }
    }
}
