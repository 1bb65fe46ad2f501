/*
 * Builds an ART worksheet formula in a dialog that offers, for each argument, either a cell
 * reference or a literal value, and shows the result live before inserting it into Excel. On load
 * it reads the symbol list and the full metric catalogue from a shared MemoryCache, or from the
 * API when the cache has no entry, and binds the symbols to a combo box. Selecting a symbol
 * fetches that symbol's supported metrics, which fill the category combo, whose selection then
 * fills the metric combo. Every control handler ends by calling UpdateLiveFormula, which rebuilds
 * the text from the current state of all radio pairs, pickers and check boxes. Cell mode asks
 * Excel for a range through an InputBox, and Insert hands the finished text to
 * ExcelUtils.InsertSampleFormula before closing.
 */
using DallaTec.Helpers;
using DallaTec.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Caching;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.IntelliSense;

namespace DallaTec.UI
{
    /// <summary>
    /// Dialog form whose designer code sits at the end of the class; the handlers above rely on the
    /// control names and Tag strings assigned there.
    /// </summary>
    public class FormFormulaBuilder : Form
    {
        // MemoryCache for storing results to optimize performance
        private static MemoryCache cache;
        /// <summary>
        /// Name passed to ExcelUtils.InitMemoryCache when the first form is constructed.
        /// </summary>
        private const string MEMORYCACHENAME = "ARTEMISCACHE";
        // Constant representing "No period" option
        private const string NOPERIOD = "No period";

        /// <summary>
        /// Designer container, released in Dispose when it is not null.
        /// </summary>
        private IContainer components;

        // Lists to store metrics and tokens
        List<MetricCategory> allMetricCategories = new List<MetricCategory>();
        /// <summary>
        /// Full catalogue from GetAllMetrics, as categories and as one flattened metric list. It
        /// must be loaded before any symbol is selected, because GetSupportedMetrics copies the
        /// EXTENSION category from here.
        /// </summary>
        List<MetricInfo> allMetricList = new List<MetricInfo>();
        /// <summary>
        /// Per-symbol lists rebuilt by GetSupportedMetrics on each symbol change;
        /// supportedMetricList feeds the metric combo.
        /// </summary>
        List<MetricCategory> supportedMetricCategories = new List<MetricCategory>();
        List<MetricInfo> supportedMetricList = new List<MetricInfo>();
        /// <summary>
        /// Symbols bound to comboBoxToken after GetLists has filtered, de-duplicated, capped and
        /// sorted them.
        /// </summary>
        List<Symbol> tokenList = new List<Symbol>();

        //Saved Values
        string tokenRange = string.Empty;
        /// <summary>
        /// Full text last picked for the token and metric cells, for example "A1:A10"; emptied when
        /// the matching cell radio is unchecked and read back by SetCellOrRange.
        /// </summary>
        string metricRange = string.Empty;

        /// <summary>
        /// Constructor for FormFormulaBuilder
        /// </summary>
        public FormFormulaBuilder()
        {
            // Builds the controls and wires events; the cache is first used only later, in the
            // Load handler.
            InitializeComponent();
            //If cache is not intialized, intialize it
            if (FormFormulaBuilder.cache == null)
            {
                // Only the first construction creates the cache; later forms reuse it, so cached
                // lists survive closing and reopening the dialog.
                FormFormulaBuilder.cache = ExcelUtils.InitMemoryCache(FormFormulaBuilder.MEMORYCACHENAME);
            }
        }

        /// <summary>
        /// Get lists from API/cache
        /// </summary>
        private void GetLists()
        {
            //Get from metrics from cache
            var cacheKey = "FBlists";
            // Holds either a wrapper around the cached FBlists or the raw API response, so the
            // parsing below treats both the same way.
            ValidationResponse listsResponse;
            // Absolute expiry: a list fetched now is fetched again from the API on the first open
            // after 24 hours.
            var cacheExpiration = DateTime.Now.AddDays(1); // Cache expiration time
            //If cache is not empty, read from cache
            if (cache[cacheKey] is FBlists cachedLists)
            {
                // Use the cached data
                listsResponse = new ValidationResponse() { Value = cachedLists, Valid = true };
            }
            else
            {
                //Get categories from API and map them to our MetricCategories Object
                listsResponse = API.GetLists();
                if (!listsResponse.Valid)
                {
                    // On failure the message shows the response Value.
                    MessageBox.Show(string.Format("Error fetching from server: {0}", listsResponse.Value));
                    // Returning here skips GetAllMetrics, so no metric catalogue is loaded and
                    // nothing is cached.
                    return;
                }
                // Only a valid response is cached, so a failed fetch is retried on the next open.
                cache.Set(cacheKey, listsResponse.Value, cacheExpiration);
            }

            //Proceed to parse lists object
            if (listsResponse.Value is FBlists lists && lists.data != null)
            {
                // Keeps symbols of at least two characters made only of codes 32 to 126 and keeps
                // the first of each repeated symbol. It then takes the first 1000 in API order and
                // only after that sorts them, so the cap is applied before sorting. Example: API
                // order "X", "SOL", "BTC", "SOL" gives "SOL", "BTC" after filtering and
                // de-duplication, then "BTC", "SOL" after sorting. When symbols is null the whole
                // chain yields null and tokenList is set to null.
                tokenList = lists.data.symbols?.Where(s => s.symbol.Length >= 2 && s.symbol.All(c => c >= 32 && c <= 126)) // Valid printable ASCII
                        .GroupBy(s => s.symbol) // Group by symbol string
                        .Select(g => g.First()) // Take first from each group (removes duplicates)
                        .Take(1000) // Take top 1000 (maintains original order)
                        .OrderBy(s => s.symbol) // Final sort
                        .ToList();
            }
            else
            {
                // Shown when the value is not FBlists or has no data; GetAllMetrics still runs
                // below.
                MessageBox.Show("FBlists data is not available.");
            }
            //Proceed to get metrics
            this.GetAllMetrics();
        }

        /// <summary>
        /// Loads the complete metric catalogue into allMetricCategories and allMetricList. It reads
        /// the shared cache first under its own key and, when that key is absent, stores the API
        /// result for one day. GetLists calls it after parsing symbols, and it must finish before
        /// the first GetSupportedMetrics, which copies the EXTENSION category from this catalogue.
        /// </summary>
        private void GetAllMetrics()
        {
            //Get from metrics from cache
            var cacheKey = "all_metric_list";
            // Set either from the cache wrapper or from a valid API response.
            ValidationResponse getMetricListResponse = null;
            var cacheExpiration = DateTime.Now.AddDays(1); // Cache expiration time
            //If cache is not empty, read from cache
            if (cache[cacheKey] is MetricData cachedMetrics)
            {
                // Use the cached data
                getMetricListResponse = new ValidationResponse() { Value = cachedMetrics, Valid = true };
            }
            else
            {
                //Get categories from API and map them to our MetricCategories Object
                var allMetricsResponse = API.GetAllMetrics();
                if (allMetricsResponse != null)
                {
                    if (allMetricsResponse.Valid)
                    {
                        getMetricListResponse = allMetricsResponse;
                    }
                    else
                    {
                        // An invalid response shows a message and returns before caching, leaving
                        // the previously loaded catalogue lists as they were.
                        MessageBox.Show("Metrics not available.");
                        return;
                    }
                }
                // Same one-day absolute expiry as the symbol lists; the stored object is the
                // response Value, which the cache check above expects to be MetricData.
                cache.Set(cacheKey, getMetricListResponse?.Value, cacheExpiration);
            }
            //Set the metric categories and list from the API
            this.allMetricCategories = this.GetMetricCategories(getMetricListResponse);
            // Flattens every category's Metrics into one list, so a metric listed under two
            // categories appears twice.
            this.allMetricList = this.allMetricCategories.SelectMany(category => category.Metrics).ToList();

        }

        /// <summary>
        /// Load dynamic metrics of the given symbol from API
        /// </summary>
        /// <param name="symbol"></param>
        private void GetSupportedMetrics(string symbol)
        {
            // Called on every symbol selection without caching, so each change of symbol costs one
            // request and replaces the previous supported lists.
            ValidationResponse supportedMetricsResponse = API.GetSupportedMetrics(symbol);
            // A null response leaves every list and combo as it was.
            if (supportedMetricsResponse != null)
            {
                if (supportedMetricsResponse.Valid)
                {
                    // Categories built from this symbol's metrics; empty when the response carries
                    // no metrics.
                    this.supportedMetricCategories = this.GetMetricCategories(supportedMetricsResponse);
                    // Extension metrics come from the full list. They are kept only when their
                    // BaseMetric equals the Value of an entry in this asset's supportedMetricList,
                    // and the category is added, as a copy, only when that list is not empty.
                    MetricCategory extensionCategory = this.allMetricCategories.FirstOrDefault(category => category.Value == "EXTENSION");
                    this.supportedMetricList = this.supportedMetricCategories.SelectMany(category => category.Metrics).ToList();
                    if (extensionCategory != null && supportedMetricList.Count > 0)
                    {
                        supportedMetricCategories.Add(new MetricCategory { Value = extensionCategory.Value, Label = extensionCategory.Label, Icon = extensionCategory.Icon,
                            Metrics = extensionCategory.Metrics.Where(metric => supportedMetricList.Any(supportedMetric => supportedMetric.Value == metric.BaseMetric)).ToList() });
                    }
                    // Recomputed so the copied extension metrics are included; the earlier list
                    // held only the symbol's own metrics, which is what the extension filter above
                    // matched against.
                    this.supportedMetricList = this.supportedMetricCategories.SelectMany(category => category.Metrics).ToList();
                    // Refilling the category combo selects "ALL", which in turn repopulates the
                    // metric combo.
                    this.FillMetricCategoriesList();
                }
                else
                {
                    // An invalid response keeps the previous symbol's categories and metrics on
                    // screen.
                    MessageBox.Show("Supported metrics not available.");
                    return;
                }
            }
        }

        /// <summary>
        /// Reads a metrics member dynamically from the response Value and converts it through
        /// MetricTransformer into categories. A null Value, a metrics value that is not a
        /// List&lt;MetricItem&gt;, or an empty list all give an empty category list.
        /// </summary>
        private List<MetricCategory> GetMetricCategories(ValidationResponse response)
        {
            List<MetricItem> metricListItems = ((dynamic)response.Value)?.metrics as List<MetricItem>;
            if (metricListItems == null)
            {
                return new List<MetricCategory>();
            }
            else if (metricListItems.Count > 0)
            {
                // Two steps: backend items are first reshaped into a MetricObject, which is then
                // grouped into categories.
                MetricObject metricObject = MetricTransformer.TransformBackendMetricsToFrontendMetrics(metricListItems);
                return MetricTransformer.CreateMetricCategories(metricObject);
            }
            else
            {
                return new List<MetricCategory>();
            }
        }

        /// <summary>
        /// Fill List of metric cateogories
        /// </summary>
        private void FillMetricCategoriesList()
        {
            // Labels follow the order of supportedMetricCategories, so the copied EXTENSION
            // category, added last, is listed last.
            List<string> metricCategoriesList = this.supportedMetricCategories.Select(x => x.Label).ToList();
            comboBoxMetricsCategories.Items.Clear();
            // "ALL" must stay at index 0, because the category handler compares the selected text
            // with this literal to show every supported metric.
            this.comboBoxMetricsCategories.Items.Add("ALL");
            foreach (var label in metricCategoriesList)
            {
                comboBoxMetricsCategories.Items.Add(label);
            }
            // Selecting index 0 raises SelectedIndexChanged, which fills the metric combo; with no
            // categories the combo still holds "ALL".
            comboBoxMetricsCategories.SelectedIndex = 0;
        }

        /// <summary>
        /// Fill List of symbols
        /// </summary>
        private void FillTokensList()
        {
            // Binding and selecting a symbol lead to comboBoxToken_SelectedIndexChanged, which
            // calls GetSupportedMetrics for that symbol. Both members point at the symbol string,
            // so SelectedValue is the raw symbol written into the formula.
            comboBoxToken.DataSource = tokenList;
            comboBoxToken.DisplayMember = "symbol";
            comboBoxToken.ValueMember = "symbol";
            // An empty or null list leaves nothing selected, so no supported metrics are fetched.
            if (comboBoxToken.Items.Count > 0)
            {
                comboBoxToken.SelectedIndex = 0;
            }
        }

        /// Form Events

        /// <summary>
        /// Form Show Event
        /// </summary>
        private void FormFormulaBuilder_Load(object sender, EventArgs e)
        {
            // Default start date is one week before today, set before the lists load so the picker
            // already holds it when a metric enables the date panels.
            dateTimePickerDate.Value = DateTime.Now.AddDays(-7);

            // Shown while the loading below blocks the UI thread and closed at the end of this
            // handler.
            WaitForm.ShowWaitForm("Getting assets and metrics...", 1, 1);
            //Set data
            this.GetLists();
            // Must follow GetLists, because binding the symbols starts the chain that needs the
            // metric catalogue already loaded.
            this.FillTokensList();
            //Check the text radiobuttons by default
            radioButtonIdentCell.Checked = true;
            // Checking each Ident radio raises its CheckedChanged handler, which restores the
            // picker or check box for that row; for the cell row it fills textBoxCell with the
            // active cell's address.
            radioButtonIdentToken.Checked = true;
            radioButtonIdentMetric.Checked = true;
            radioButtonIdentDate.Checked = true;
            radioButtonIdentEndDate.Checked = true;
            radioButtonIdentSortOrder.Checked = true;
            radioButtonIdentShowDates.Checked = true;
            radioButtonIdentHideWeekends.Checked = true;
            //Preview formula
            this.UpdateLiveFormula();
            WaitForm.CloseWaitForm();
        }



        private void comboBoxMetric_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selection is null while the metric combo is being rebound; returning here avoids
            // casting a missing item.
            if (comboBoxMetric.SelectedItem == null)
            {
                return;
            }
            MetricInfo selectedMetric = (MetricInfo)comboBoxMetric.SelectedItem;
            // The five date-related panels and both pickers' check boxes follow AcceptsDate. A
            // metric without dates therefore sends no date arguments: UpdateLiveFormula adds a
            // picker date only when its box is checked, and adds trailing options only for enabled
            // panels.
            this.labelMetricDescription.Text = selectedMetric.Description;
            //Disable date aggregations if metric doesn't accept period or date params
            this.panelDate.Enabled = selectedMetric.AcceptsDate;
            this.panelEndDate.Enabled = selectedMetric.AcceptsDate;
            this.panelSortOrder.Enabled = selectedMetric.AcceptsDate;
            this.panelShowDates.Enabled = selectedMetric.AcceptsDate;
            this.panelHideWeekends.Enabled = selectedMetric.AcceptsDate;
            //Disable first datepicker checkbox if metric doesn't accept period or date params
            dateTimePickerDate.Checked = selectedMetric.AcceptsDate;
            dateTimePickerEndDate.Checked = selectedMetric.AcceptsDate;
            //UpdateTextbox
            this.UpdateLiveFormula();
        }

        private void comboBoxMetricsCategories_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (comboBoxMetricsCategories.SelectedItem == null)
            {
                return;
            }
            string selectedCategory = comboBoxMetricsCategories.SelectedItem.ToString();
            // Filters by category label rather than by category object, so a metric appears under
            // every category whose label it carries; "ALL" takes the whole supported list, copied
            // extension metrics included.
            MetricInfo[] metricsList = selectedCategory == "ALL" ? supportedMetricList.ToArray() : supportedMetricList.Where(x => x.Categories != null && x.Categories.Any(c => c.label == selectedCategory)).ToArray();
            // Clears the selection and the old binding before rebinding, so the metric combo
            // starts from the new array.
            this.comboBoxMetric.SelectedIndex = -1;
            comboBoxMetric.DataSource = null;
            comboBoxMetric.DataSource = metricsList;
            // The combo shows Label, but UpdateLiveFormula writes the selected item's Value, so
            // the displayed text and the formula argument can differ.
            comboBoxMetric.DisplayMember = "Label";
            comboBoxMetric.ValueMember = "Label";
            // Selecting the first metric raises comboBoxMetric_SelectedIndexChanged, which sets
            // the date panels and refreshes the formula.
            if (comboBoxMetric.Items.Count > 0)
            {
                comboBoxMetric.SelectedIndex = 0;
            };
            //Set selected index, this is used for onchange metric_categories event
        }

        private void btnInsert_Click(object sender, EventArgs e)
        {
            // The live text, target address included, is the exact string handed over; the dialog
            // then closes.
            ExcelUtils.InsertSampleFormula(textBoxLiveFormula.Text);
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes without inserting; this button is also the form's CancelButton, so Esc does
            // the same.
            this.Close();
        }

        // Method to set the range address from the user
        private bool SetRangeAddressFromUser(TextBox textBox, RadioButton radioButton)
        {
            // Get the active Excel application
            Microsoft.Office.Interop.Excel.Application xlApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // When there is an active cell, its address becomes the default shown in the Excel
            // InputBox.
            Microsoft.Office.Interop.Excel.Range activeCell = xlApp.ActiveCell;
            string activeCellStr = "";
            // Only the token and metric boxes accept a multi-cell range; every other box is
            // reduced to one cell below.
            bool isRange = ( new List<string>() { "textBoxToken", "textBoxMetric" } ).Contains(textBox.Name);
            string text = isRange? "Select cell(s) - multiple cells allowed:" : "Select cell - one cell allowed:";
            string title = isRange? "Cell(s) selection" : "Cell selection";
            // Check if the active cell is not null
            if (activeCell != null)
            {
                // Get the address of the active cell in A1 format
                activeCellStr = activeCell.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }

            // Activate range selection
            var range = xlApp.InputBox(
                Prompt: text,
                Title: title,
                Default: activeCellStr,
                Type: 8) as Microsoft.Office.Interop.Excel.Range; // Type 8 indicates range selection

            // Check if the range is not null
            if (range != null)
            {
                // A block spanning several rows and columns is cut to one line along its longer
                // side. For example, A1:C10 (10 rows, 3 columns) becomes A1:A10, A1:E2 becomes
                // A1:E1, and a square block such as A1:C3 keeps its first row, A1:C1.
                if (range.Rows.Count > 1 && range.Columns.Count > 1)
                {
                    if (range.Rows.Count > range.Columns.Count)
                    {
                        range = range.Columns[1];
                    }
                    else
                    {
                        range = range.Rows[1];
                    }
                }
                if (!isRange) {
                    // Single-cell boxes keep only the top-left cell, so B2:B9 becomes B2.
                    range = range.Cells[1, 1];
                }
                // Set the range address to the text box
                textBox.Text = range.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                // The relative address just written, with no $ signs, is locked against typing;
                // the box is made visible because cell-mode boxes start hidden.
                textBox.Enabled = false;
                textBox.Visible = true;
                return true;
            }
            else
            {
                //If error, check indent
                radioButton.Checked = true;
                // Reached when the InputBox is cancelled, since Excel then returns false rather
                // than a Range. The radio passed in has just been checked, switching the row back
                // to literal mode and firing that radio's handler, and false tells the caller to
                // keep its picker or check box shown.
                return false;
            }

        }

        /// <summary>
        /// Returns the active cell's address in Excel's default absolute form, such as $B$2, unlike
        /// the relative addresses written by SetRangeAddressFromUser.
        /// </summary>
        private string GetActiveCellAddress()
        {
            // Get the active Excel application
            Microsoft.Office.Interop.Excel.Application xlApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            Microsoft.Office.Interop.Excel.Range activeCell = xlApp.ActiveCell;
            return activeCell.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
        }

        private void radioButtonCellCell_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // The Tag holds the name of the target text box, and the form's own Controls
                // collection is searched because textBoxCell is a direct child of the form. On
                // cancel the cell row falls back to radioButtonIdentCell.
                TextBox textBox = Controls[checkRadioButton.Tag.ToString()] as TextBox;
                this.SetRangeAddressFromUser(textBox, radioButtonIdentCell);
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentCell_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // Literal mode re-reads the active cell, so the address follows whichever cell is
                // active when the radio is checked.
                this.textBoxCell.Text = this.GetActiveCellAddress();
                textBoxCell.Enabled = true;
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonCellToken_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            // Cell mode hides the symbol combo and its description and shows textBoxToken in the
            // same place; literal mode does the reverse.
            labelSymbolDescription.Visible = !checkRadioButton.Checked;
            comboBoxToken.Visible = !checkRadioButton.Checked;
            textBoxToken.Visible = checkRadioButton.Checked;
            if (checkRadioButton.Checked)
            {
                TextBox textBox = Controls[checkRadioButton.Tag.ToString()] as TextBox;
                this.SetRangeAddressFromUser(textBox, radioButtonIdentToken);
                // Saves whatever the box holds after the pick, for example A2:A20.
                tokenRange = textBoxToken.Text;
            }
            else
            {
                tokenRange = string.Empty;
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentToken_CheckedChanged(object sender, EventArgs e)
        {
            // Only a refresh; the paired cell radio's handler, which also fires when that radio is
            // unchecked, restores the combo.
            this.UpdateLiveFormula();
        }

        private void radioButtonCellMetric_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            // Same toggle as the token row, extended to the category combo and its label.
            labelMetricDescription.Visible = !checkRadioButton.Checked;
            comboBoxMetric.Visible = !checkRadioButton.Checked;
            labelMetricsCategories.Visible = !checkRadioButton.Checked;
            comboBoxMetricsCategories.Visible = !checkRadioButton.Checked;
            textBoxMetric.Visible = checkRadioButton.Checked;
            if (checkRadioButton.Checked)
            {
                TextBox textBox = Controls[checkRadioButton.Tag.ToString()] as TextBox;
                this.SetRangeAddressFromUser(textBox, radioButtonIdentMetric);
                metricRange = textBoxMetric.Text;
            }
            else
            {
                metricRange = string.Empty;
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentMetric_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateLiveFormula();
        }

        private void radioButtonCellDate_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // The date text boxes live inside panelDate, so the Tag name is looked up in that
                // panel rather than in the form.
                TextBox textBox = this.panelDate.Controls[checkRadioButton.Tag.ToString()] as TextBox;
                if (this.SetRangeAddressFromUser(textBox, radioButtonIdentDate))
                {
                    // Hidden only after a successful pick; UpdateLiveFormula then ignores the
                    // picker because it checks Visible.
                    dateTimePickerDate.Visible = false;
                }
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentDate_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // Brings the picker back and hides the text box; the address entered earlier stays
                // in textBoxDate but is no longer used, because radioButtonCellDate is unchecked.
                dateTimePickerDate.Visible = true;
                textBoxDate.Visible = false;
            }
            this.UpdateLiveFormula();
        }

        private void dateTimePickerDate_ValueChanged(object sender, EventArgs e)
        {
            // Unchecking the start date also unchecks the end date, so the pickers never leave an
            // end date without a start date. The three trailing panels follow the start picker's
            // check box.
            if (!dateTimePickerDate.Checked)
            {
                dateTimePickerEndDate.Checked = false;
            }
            this.panelSortOrder.Enabled = dateTimePickerDate.Checked;
            this.panelShowDates.Enabled = dateTimePickerDate.Checked;
            this.panelHideWeekends.Enabled = dateTimePickerDate.Checked;
            this.UpdateLiveFormula();
        }
        private void dateTimePickerEndDate_ValueChanged(object sender, EventArgs e)
        {
            // Checking an end date forces a start date. Here the trailing panels follow the end
            // picker, so they track whichever picker changed last.
            if (dateTimePickerEndDate.Checked)
            {
                dateTimePickerDate.Checked = true;
            }
            this.panelSortOrder.Enabled = dateTimePickerEndDate.Checked;
            this.panelShowDates.Enabled = dateTimePickerEndDate.Checked;
            this.panelHideWeekends.Enabled = dateTimePickerEndDate.Checked;
            this.UpdateLiveFormula();
        }

        private void comboBoxToken_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxToken.SelectedItem == null)
            {
                return;
            }
            Symbol selectedSymbol = (Symbol)comboBoxToken.SelectedItem;
            labelSymbolDescription.Text = selectedSymbol.name;
            // Every symbol change refetches the supported metrics and rebuilds both metric combos,
            // so the selected metric may change too.
            this.GetSupportedMetrics(selectedSymbol.symbol);
            //Preview formula
            this.UpdateLiveFormula();
        }

        // Method to update the live formula textbox
        private void UpdateLiveFormula()
        {
            // Get text value or cell address from textboxes
            string tokenValue = string.Empty;
            string metricValue = string.Empty;
            string dateValue = string.Empty;
            string endDateValue = string.Empty;
            string sortOrderValue = string.Empty;
            string showDatesValue = string.Empty;
            string hideWeekendsValue = string.Empty;

            // For each argument, the Cell radio supplies the text box's address unquoted and the
            // Ident radio a quoted literal. The two radios share one panel, so at most one branch
            // per argument runs.
            if (radioButtonCellToken.Checked)
            {
                tokenValue = textBoxToken.Text;
            }
            if (radioButtonIdentToken.Checked)
            {
                // SelectedValue is the symbol string because ValueMember is "symbol"; with no
                // selection this yields a pair of quotes, which is not empty and is still added.
                tokenValue = string.Format("\"{0}\"", this.comboBoxToken.SelectedValue?.ToString());
            }
            if (radioButtonCellMetric.Checked)
            {
                metricValue = textBoxMetric.Text;
            }
            if (radioButtonIdentMetric.Checked)
            {
                MetricInfo selectedMetric = this.comboBoxMetric.SelectedItem as MetricInfo;
                if (selectedMetric == null)
                {
                    // With no metric selected, the previous live text is kept unchanged rather
                    // than rebuilt.
                    return;
                }
                metricValue = string.Format("\"{0}\"", selectedMetric.Value);
            }
            if (radioButtonCellDate.Checked)
            {
                dateValue = textBoxDate.Text;
            }
            // A picker date counts only when the picker is shown and its box is checked, and it is
            // written as quoted yyyy-MM-dd text.
            if (radioButtonIdentDate.Checked && dateTimePickerDate.Visible && dateTimePickerDate.Checked)
            {
                dateValue = string.Format("\"{0}\"", dateTimePickerDate.Value.ToString("yyyy-MM-dd"));
            }
            if (radioButtonCellEndDate.Checked)
            {
                endDateValue = textBoxEndDate.Text;
            }
            if (radioButtonIdentEndDate.Checked && dateTimePickerEndDate.Visible && dateTimePickerEndDate.Checked)
            {
                endDateValue = string.Format("\"{0}\"", dateTimePickerEndDate.Value.ToString("yyyy-MM-dd"));
            }
            // Add additional parameters if they are filled
            if (radioButtonCellSortOrder.Checked)
            {
                sortOrderValue = textBoxSortOrder.Text;
            }
            if (radioButtonIdentSortOrder.Checked)
            {
                // The literal sort order is "Desc" only when the box is ticked; an unticked box
                // leaves the value empty so the default below can apply.
                sortOrderValue = checkBoxDesc.Checked ? "\"Desc\"" : "";
            }
            if (radioButtonCellShowDates.Checked)
            {
                showDatesValue = textBoxShowDates.Text;
            }
            if (radioButtonIdentShowDates.Checked)
            {
                // TRUE and FALSE are written unquoted, as Excel booleans; an unticked box leaves
                // the value empty.
                showDatesValue = checkBoxShowDates.Checked ? "TRUE" : "";
            }
            if (radioButtonCellHideWeekends.Checked)
            {
                hideWeekendsValue = textBoxHideWeekends.Text;
            }
            if (radioButtonIdentHideWeekends.Checked)
            {
                hideWeekendsValue = checkBoxHideWeekends.Checked ? "TRUE" : "";
            }

            // Positional list: token, metric, start, end, then the three trailing options. Once
            // any trailing option has a value, every enabled trailing panel contributes, with
            // "Asc" or FALSE filling the gaps. Example, with all trailing panels enabled: cell B2,
            // symbol BTC, metric value price, start date picked, end date not, only Hide weekends
            // ticked gives B2=ART("BTC", "price", the quoted start date, "Asc", FALSE, TRUE).
            List<string> formulaParts = new List<string>();

            if (!string.IsNullOrEmpty(tokenValue))
            {
                formulaParts.Add(tokenValue);
            }

            if (!string.IsNullOrEmpty(metricValue))
            {
                formulaParts.Add(metricValue);
            }

            if (!string.IsNullOrEmpty(dateValue))
            {
                formulaParts.Add(dateValue);
            }

            if (!string.IsNullOrEmpty(endDateValue))
            {
                // The picker handlers check the start box whenever the end box is checked, so a
                // picker end date never appears here without a start date before it.
                formulaParts.Add(endDateValue);
            }

            // Add additional parameters if they are filled
            if (!string.IsNullOrEmpty(sortOrderValue) || !string.IsNullOrEmpty(showDatesValue) || !string.IsNullOrEmpty(hideWeekendsValue))
            {
                // Add sort order parameter only if it is enabled
                if (this.panelSortOrder.Enabled)
                {
                    // A disabled panel drops its argument entirely, so any later option moves one
                    // position left.
                    formulaParts.Add(!string.IsNullOrEmpty(sortOrderValue) ? sortOrderValue : "\"Asc\"");
                }

                // Add show dates parameter only if it is enabled
                if (this.panelShowDates.Enabled)
                {
                    formulaParts.Add(!string.IsNullOrEmpty(showDatesValue) ? showDatesValue : "FALSE");
                }

                // Add hide weekends parameter only if it is enabled
                if (this.panelHideWeekends.Enabled)
                {
                    formulaParts.Add(!string.IsNullOrEmpty(hideWeekendsValue) ? hideWeekendsValue : "FALSE");
                }
            }

            // Construct the formula string
            string formula = $"{this.textBoxCell.Text}=ART({string.Join(", ", formulaParts)})";

            // Update the live formula textbox
            this.textBoxLiveFormula.Text = formula;
        }

        /// <summary>
        /// Resets the start-date label, reduces the saved token and metric ranges to their first
        /// cell in the text boxes, then refreshes the live text.
        /// </summary>
        private void comboBoxFormulas_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Set default labels
            labelStartDate.Text = "Start Date";
            SetCellOrRange(tokenRange, textBoxToken);
            SetCellOrRange(metricRange, textBoxMetric);

            // Update the live formula textbox
            this.UpdateLiveFormula();
        }

        private void SetCellOrRange(string savedRange, TextBox textBox)
        {
            if (!string.IsNullOrEmpty(savedRange))
            {
                // Takes the part before the first colon: "A1:A10" gives "A1" and "B3" stays "B3";
                // an empty saved value leaves the box untouched.
                textBox.Text = savedRange.Split(':')[0];
            }
        }

        private void checkBoxDesc_CheckedChanged(object sender, EventArgs e)
        {
            // Update the live formula textbox
            this.UpdateLiveFormula();
        }

        private void radioButtonCellEndDate_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // Same lookup and pick as the start-date row, but inside panelEndDate, with
                // radioButtonIdentEndDate as the fallback.
                TextBox textBox = this.panelEndDate.Controls[checkRadioButton.Tag.ToString()] as TextBox;
                if (this.SetRangeAddressFromUser(textBox, radioButtonIdentEndDate))
                {
                    dateTimePickerEndDate.Visible = false;
                }
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentEndDate_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // Restores the end picker and hides textBoxEndDate; any address entered there is
                // ignored from now on.
                dateTimePickerEndDate.Visible = true;
                textBoxEndDate.Visible = false;
            }
            this.UpdateLiveFormula();
        }


        private void radioButtonCellSortOrder_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // The sort, show-dates and hide-weekends rows repeat the date-row pattern, hiding
                // their check box instead of a picker after a successful pick.
                TextBox textBox = this.panelSortOrder.Controls[checkRadioButton.Tag.ToString()] as TextBox;
                if (this.SetRangeAddressFromUser(textBox, radioButtonIdentSortOrder))
                {
                    checkBoxDesc.Visible = false;
                }
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentSortOrder_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                // Literal mode shows the Descending box again and hides textBoxSortOrder; the
                // address text remains in the box but is ignored.
                checkBoxDesc.Visible = true;
                textBoxSortOrder.Visible = false;
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonCellShowDates_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                TextBox textBox = this.panelShowDates.Controls[checkRadioButton.Tag.ToString()] as TextBox;
                if (this.SetRangeAddressFromUser(textBox, radioButtonIdentShowDates))
                {
                    checkBoxShowDates.Visible = false;
                }
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentShowDates_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                checkBoxShowDates.Visible = true;
                textBoxShowDates.Visible = false;
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonCellHideWeekends_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                TextBox textBox = this.panelHideWeekends.Controls[checkRadioButton.Tag.ToString()] as TextBox;
                if (this.SetRangeAddressFromUser(textBox, radioButtonIdentHideWeekends))
                {
                    checkBoxHideWeekends.Visible = false;
                }
            }
            this.UpdateLiveFormula();
        }

        private void radioButtonIdentHideWeekends_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton checkRadioButton = sender as RadioButton;
            if (checkRadioButton.Checked)
            {
                checkBoxHideWeekends.Visible = true;
                textBoxHideWeekends.Visible = false;
            }
            this.UpdateLiveFormula();
        }

        private void textBoxCell_TextChanged(object sender, EventArgs e)
        {
            // Editing the target address, or setting it from Excel, refreshes the text to the left
            // of =ART.
            UpdateLiveFormula();
        }

        private void checkBoxShowDates_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLiveFormula();
        }

        private void checkBoxHideWeekends_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLiveFormula();
        }

        #region Designer's Form
        /// <summary>
        /// Designer controls. The Cell and Ident radios of each row share a small panel, which
        /// makes them mutually exclusive, and each Cell radio's Tag names the text box it fills.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        /// <summary>
        /// Occupies the same location as textBoxToken; only one of the two is visible at a time.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxToken;
        private System.Windows.Forms.TextBox textBoxCell;
        private System.Windows.Forms.ComboBox comboBoxMetric;
        private System.Windows.Forms.TextBox textBoxToken;
        private System.Windows.Forms.TextBox textBoxMetric;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button btnInsert;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RadioButton radioButtonIdentCell;
        private System.Windows.Forms.RadioButton radioButtonCellCell;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.RadioButton radioButtonCellToken;
        private System.Windows.Forms.RadioButton radioButtonIdentToken;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.RadioButton radioButtonCellMetric;
        private System.Windows.Forms.RadioButton radioButtonIdentMetric;
        /// <summary>
        /// Read-only multiline output, rewritten by every call to UpdateLiveFormula.
        /// </summary>
        private System.Windows.Forms.TextBox textBoxLiveFormula;
        /// <summary>
        /// Enabled by the metric's AcceptsDate; UpdateLiveFormula reads the picker's Checked and
        /// Visible state, not this panel's Enabled state.
        /// </summary>
        private System.Windows.Forms.Panel panelDate;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.RadioButton radioButtonCellDate;
        private System.Windows.Forms.RadioButton radioButtonIdentDate;
        private System.Windows.Forms.DateTimePicker dateTimePickerDate;
        private System.Windows.Forms.Label labelStartDate;
        private System.Windows.Forms.TextBox textBoxDate;
        private System.Windows.Forms.Panel panelEndDate;
        private System.Windows.Forms.Panel panel6;
        private System.Windows.Forms.RadioButton radioButtonCellEndDate;
        private System.Windows.Forms.RadioButton radioButtonIdentEndDate;
        private System.Windows.Forms.DateTimePicker dateTimePickerEndDate;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBoxEndDate;
        /// <summary>
        /// Together with panelShowDates and panelHideWeekends, this panel's Enabled state decides
        /// whether its trailing argument is written at all.
        /// </summary>
        private System.Windows.Forms.Panel panelSortOrder;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.RadioButton radioButtonCellSortOrder;
        private System.Windows.Forms.RadioButton radioButtonIdentSortOrder;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBoxSortOrder;
        /// <summary>
        /// Ticked gives "Desc"; unticked lets the "Asc" default apply.
        /// </summary>
        private System.Windows.Forms.CheckBox checkBoxDesc;
        private ComboBox comboBoxMetricsCategories;
        private Label labelMetricsCategories;
        private Label labelMetricDescription;
        private Label labelSymbolDescription;
        private Panel panelShowDates;
        private Panel panel7;
        private RadioButton radioButtonCellShowDates;
        private RadioButton radioButtonIdentShowDates;
        private Label label4;
        private TextBox textBoxShowDates;
        private Panel panelHideWeekends;
        private Panel panel10;
        private RadioButton radioButtonCellHideWeekends;
        private RadioButton radioButtonIdentHideWeekends;
        private Label label8;
        private TextBox textBoxHideWeekends;
        private CheckBox checkBoxShowDates;
        private CheckBox checkBoxHideWeekends;
        private Label label10;

        /// <summary>
        /// Child controls are disposed by base.Dispose; components is disposed only when it is not
        /// null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer

        /// <summary>
        /// Creates every control and places the hidden text boxes over the combos, pickers and
        /// check boxes they replace. It also sets the Tag names the handlers look up and wires
        /// every event, with Insert as AcceptButton and Close as CancelButton. Layout is suspended
        /// on all panels and on the form while children are added, then resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.comboBoxToken = new System.Windows.Forms.ComboBox();
            this.textBoxCell = new System.Windows.Forms.TextBox();
            this.comboBoxMetric = new System.Windows.Forms.ComboBox();
            this.textBoxToken = new System.Windows.Forms.TextBox();
            this.textBoxMetric = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.btnInsert = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.radioButtonIdentCell = new System.Windows.Forms.RadioButton();
            this.radioButtonCellCell = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.radioButtonCellToken = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentToken = new System.Windows.Forms.RadioButton();
            this.panel3 = new System.Windows.Forms.Panel();
            this.radioButtonCellMetric = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentMetric = new System.Windows.Forms.RadioButton();
            this.textBoxLiveFormula = new System.Windows.Forms.TextBox();
            this.panelDate = new System.Windows.Forms.Panel();
            this.panel4 = new System.Windows.Forms.Panel();
            this.radioButtonCellDate = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentDate = new System.Windows.Forms.RadioButton();
            this.dateTimePickerDate = new System.Windows.Forms.DateTimePicker();
            this.labelStartDate = new System.Windows.Forms.Label();
            this.textBoxDate = new System.Windows.Forms.TextBox();
            this.panelEndDate = new System.Windows.Forms.Panel();
            this.panel6 = new System.Windows.Forms.Panel();
            this.radioButtonCellEndDate = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentEndDate = new System.Windows.Forms.RadioButton();
            this.dateTimePickerEndDate = new System.Windows.Forms.DateTimePicker();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxEndDate = new System.Windows.Forms.TextBox();
            this.panelSortOrder = new System.Windows.Forms.Panel();
            this.checkBoxDesc = new System.Windows.Forms.CheckBox();
            this.panel8 = new System.Windows.Forms.Panel();
            this.radioButtonCellSortOrder = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentSortOrder = new System.Windows.Forms.RadioButton();
            this.label9 = new System.Windows.Forms.Label();
            this.textBoxSortOrder = new System.Windows.Forms.TextBox();
            this.comboBoxMetricsCategories = new System.Windows.Forms.ComboBox();
            this.labelMetricsCategories = new System.Windows.Forms.Label();
            this.labelMetricDescription = new System.Windows.Forms.Label();
            this.labelSymbolDescription = new System.Windows.Forms.Label();
            this.panelShowDates = new System.Windows.Forms.Panel();
            this.checkBoxShowDates = new System.Windows.Forms.CheckBox();
            this.panel7 = new System.Windows.Forms.Panel();
            this.radioButtonCellShowDates = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentShowDates = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxShowDates = new System.Windows.Forms.TextBox();
            this.panelHideWeekends = new System.Windows.Forms.Panel();
            this.checkBoxHideWeekends = new System.Windows.Forms.CheckBox();
            this.panel10 = new System.Windows.Forms.Panel();
            this.radioButtonCellHideWeekends = new System.Windows.Forms.RadioButton();
            this.radioButtonIdentHideWeekends = new System.Windows.Forms.RadioButton();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxHideWeekends = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panelDate.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panelEndDate.SuspendLayout();
            this.panel6.SuspendLayout();
            this.panelSortOrder.SuspendLayout();
            this.panel8.SuspendLayout();
            this.panelShowDates.SuspendLayout();
            this.panel7.SuspendLayout();
            this.panelHideWeekends.SuspendLayout();
            this.panel10.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Cell for Formula";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(33, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Asset";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 140);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(36, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Metric";
            // 
            // comboBoxToken
            // 
            this.comboBoxToken.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.comboBoxToken.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.comboBoxToken.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxToken.FormattingEnabled = true;
            this.comboBoxToken.Location = new System.Drawing.Point(185, 58);
            this.comboBoxToken.Margin = new System.Windows.Forms.Padding(1);
            this.comboBoxToken.Name = "comboBoxToken";
            this.comboBoxToken.Size = new System.Drawing.Size(245, 21);
            this.comboBoxToken.TabIndex = 2;
            this.comboBoxToken.SelectedIndexChanged += new System.EventHandler(comboBoxToken_SelectedIndexChanged);
            // 
            // textBoxCell
            // 
            this.textBoxCell.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxCell.Location = new System.Drawing.Point(185, 28);
            this.textBoxCell.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxCell.Name = "textBoxCell";
            this.textBoxCell.Size = new System.Drawing.Size(108, 20);
            this.textBoxCell.TabIndex = 1;
            this.textBoxCell.TextChanged += new System.EventHandler(this.textBoxCell_TextChanged);
            // 
            // comboBoxMetric
            // 
            this.comboBoxMetric.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.comboBoxMetric.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.comboBoxMetric.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxMetric.FormattingEnabled = true;
            this.comboBoxMetric.Location = new System.Drawing.Point(185, 136);
            this.comboBoxMetric.Margin = new System.Windows.Forms.Padding(1);
            this.comboBoxMetric.Name = "comboBoxMetric";
            this.comboBoxMetric.Size = new System.Drawing.Size(245, 21);
            this.comboBoxMetric.TabIndex = 3;
            this.comboBoxMetric.SelectedIndexChanged += new System.EventHandler(this.comboBoxMetric_SelectedIndexChanged);
            // 
            // textBoxToken
            // 
            this.textBoxToken.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxToken.Location = new System.Drawing.Point(185, 58);
            this.textBoxToken.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxToken.Name = "textBoxToken";
            this.textBoxToken.Size = new System.Drawing.Size(135, 20);
            this.textBoxToken.TabIndex = 17;
            this.textBoxToken.Visible = false;
            // 
            // textBoxMetric
            // 
            this.textBoxMetric.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxMetric.Location = new System.Drawing.Point(185, 136);
            this.textBoxMetric.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxMetric.Name = "textBoxMetric";
            this.textBoxMetric.Size = new System.Drawing.Size(135, 20);
            this.textBoxMetric.TabIndex = 18;
            this.textBoxMetric.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 373);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 13);
            this.label5.TabIndex = 21;
            this.label5.Text = "Live View";
            // 
            // btnInsert
            // 
            this.btnInsert.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(64)))), ((int)(((byte)(254)))));
            this.btnInsert.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnInsert.ForeColor = System.Drawing.Color.White;
            this.btnInsert.Location = new System.Drawing.Point(16, 438);
            this.btnInsert.Margin = new System.Windows.Forms.Padding(1);
            this.btnInsert.Name = "btnInsert";
            this.btnInsert.Size = new System.Drawing.Size(98, 24);
            this.btnInsert.TabIndex = 7;
            this.btnInsert.Text = "&Insert formula";
            this.btnInsert.UseVisualStyleBackColor = false;
            this.btnInsert.Click += new System.EventHandler(this.btnInsert_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnCancel.Location = new System.Drawing.Point(343, 438);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(1);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 24);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "&Close";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(121, 8);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(59, 13);
            this.label6.TabIndex = 25;
            this.label6.Text = "Cell  |  Text";
            // 
            // radioButtonIdentCell
            // 
            this.radioButtonIdentCell.AutoSize = true;
            this.radioButtonIdentCell.BackColor = System.Drawing.SystemColors.Control;
            this.radioButtonIdentCell.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentCell.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentCell.Name = "radioButtonIdentCell";
            this.radioButtonIdentCell.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentCell.TabIndex = 9;
            this.radioButtonIdentCell.TabStop = true;
            this.radioButtonIdentCell.UseVisualStyleBackColor = false;
            this.radioButtonIdentCell.CheckedChanged += new System.EventHandler(this.radioButtonIdentCell_CheckedChanged);
            // 
            // radioButtonCellCell
            // 
            this.radioButtonCellCell.AutoSize = true;
            this.radioButtonCellCell.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellCell.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellCell.Name = "radioButtonCellCell";
            this.radioButtonCellCell.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellCell.TabIndex = 8;
            this.radioButtonCellCell.TabStop = true;
            this.radioButtonCellCell.Tag = "textBoxCell";
            this.radioButtonCellCell.UseVisualStyleBackColor = true;
            this.radioButtonCellCell.CheckedChanged += new System.EventHandler(this.radioButtonCellCell_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.radioButtonCellCell);
            this.panel1.Controls.Add(this.radioButtonIdentCell);
            this.panel1.Location = new System.Drawing.Point(115, 28);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(64, 19);
            this.panel1.TabIndex = 30;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.radioButtonCellToken);
            this.panel2.Controls.Add(this.radioButtonIdentToken);
            this.panel2.Location = new System.Drawing.Point(115, 59);
            this.panel2.Margin = new System.Windows.Forms.Padding(2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(64, 19);
            this.panel2.TabIndex = 31;
            // 
            // radioButtonCellToken
            // 
            this.radioButtonCellToken.AutoSize = true;
            this.radioButtonCellToken.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellToken.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellToken.Name = "radioButtonCellToken";
            this.radioButtonCellToken.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellToken.TabIndex = 10;
            this.radioButtonCellToken.TabStop = true;
            this.radioButtonCellToken.Tag = "textBoxToken";
            this.radioButtonCellToken.UseVisualStyleBackColor = true;
            this.radioButtonCellToken.CheckedChanged += new System.EventHandler(this.radioButtonCellToken_CheckedChanged);
            // 
            // radioButtonIdentToken
            // 
            this.radioButtonIdentToken.AutoSize = true;
            this.radioButtonIdentToken.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentToken.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentToken.Name = "radioButtonIdentToken";
            this.radioButtonIdentToken.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentToken.TabIndex = 11;
            this.radioButtonIdentToken.TabStop = true;
            this.radioButtonIdentToken.UseVisualStyleBackColor = true;
            this.radioButtonIdentToken.CheckedChanged += new System.EventHandler(this.radioButtonIdentToken_CheckedChanged);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.radioButtonCellMetric);
            this.panel3.Controls.Add(this.radioButtonIdentMetric);
            this.panel3.Location = new System.Drawing.Point(115, 136);
            this.panel3.Margin = new System.Windows.Forms.Padding(2);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(64, 19);
            this.panel3.TabIndex = 32;
            // 
            // radioButtonCellMetric
            // 
            this.radioButtonCellMetric.AutoSize = true;
            this.radioButtonCellMetric.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellMetric.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellMetric.Name = "radioButtonCellMetric";
            this.radioButtonCellMetric.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellMetric.TabIndex = 12;
            this.radioButtonCellMetric.TabStop = true;
            this.radioButtonCellMetric.Tag = "textBoxMetric";
            this.radioButtonCellMetric.UseVisualStyleBackColor = true;
            this.radioButtonCellMetric.CheckedChanged += new System.EventHandler(this.radioButtonCellMetric_CheckedChanged);
            // 
            // radioButtonIdentMetric
            // 
            this.radioButtonIdentMetric.AutoSize = true;
            this.radioButtonIdentMetric.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentMetric.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentMetric.Name = "radioButtonIdentMetric";
            this.radioButtonIdentMetric.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentMetric.TabIndex = 13;
            this.radioButtonIdentMetric.TabStop = true;
            this.radioButtonIdentMetric.UseVisualStyleBackColor = true;
            this.radioButtonIdentMetric.CheckedChanged += new System.EventHandler(this.radioButtonIdentMetric_CheckedChanged);
            // 
            // textBoxLiveFormula
            // 
            this.textBoxLiveFormula.BackColor = System.Drawing.Color.Gray;
            this.textBoxLiveFormula.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxLiveFormula.ForeColor = System.Drawing.Color.White;
            this.textBoxLiveFormula.Location = new System.Drawing.Point(105, 373);
            this.textBoxLiveFormula.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxLiveFormula.Multiline = true;
            this.textBoxLiveFormula.Name = "textBoxLiveFormula";
            this.textBoxLiveFormula.ReadOnly = true;
            this.textBoxLiveFormula.Size = new System.Drawing.Size(325, 54);
            this.textBoxLiveFormula.TabIndex = 6;
            // 
            // panelDate
            // 
            this.panelDate.Controls.Add(this.panel4);
            this.panelDate.Controls.Add(this.dateTimePickerDate);
            this.panelDate.Controls.Add(this.labelStartDate);
            this.panelDate.Controls.Add(this.textBoxDate);
            this.panelDate.Location = new System.Drawing.Point(12, 214);
            this.panelDate.Name = "panelDate";
            this.panelDate.Size = new System.Drawing.Size(423, 32);
            this.panelDate.TabIndex = 4;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.radioButtonCellDate);
            this.panel4.Controls.Add(this.radioButtonIdentDate);
            this.panel4.Location = new System.Drawing.Point(144, 5);
            this.panel4.Margin = new System.Windows.Forms.Padding(2);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(64, 19);
            this.panel4.TabIndex = 37;
            // 
            // radioButtonCellDate
            // 
            this.radioButtonCellDate.AutoSize = true;
            this.radioButtonCellDate.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellDate.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellDate.Name = "radioButtonCellDate";
            this.radioButtonCellDate.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellDate.TabIndex = 14;
            this.radioButtonCellDate.TabStop = true;
            this.radioButtonCellDate.Tag = "textBoxDate";
            this.radioButtonCellDate.UseVisualStyleBackColor = true;
            this.radioButtonCellDate.CheckedChanged += new System.EventHandler(this.radioButtonCellDate_CheckedChanged);
            // 
            // radioButtonIdentDate
            // 
            this.radioButtonIdentDate.AutoSize = true;
            this.radioButtonIdentDate.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentDate.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentDate.Name = "radioButtonIdentDate";
            this.radioButtonIdentDate.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentDate.TabIndex = 15;
            this.radioButtonIdentDate.TabStop = true;
            this.radioButtonIdentDate.UseVisualStyleBackColor = true;
            this.radioButtonIdentDate.CheckedChanged += new System.EventHandler(this.radioButtonIdentDate_CheckedChanged);
            // 
            // dateTimePickerDate
            // 
            this.dateTimePickerDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dateTimePickerDate.Location = new System.Drawing.Point(215, 5);
            this.dateTimePickerDate.Margin = new System.Windows.Forms.Padding(2);
            this.dateTimePickerDate.Name = "dateTimePickerDate";
            this.dateTimePickerDate.ShowCheckBox = true;
            this.dateTimePickerDate.Size = new System.Drawing.Size(108, 20);
            this.dateTimePickerDate.TabIndex = 5;
            this.dateTimePickerDate.ValueChanged += new System.EventHandler(this.dateTimePickerDate_ValueChanged);
            // 
            // labelStartDate
            // 
            this.labelStartDate.AutoSize = true;
            this.labelStartDate.Location = new System.Drawing.Point(7, 9);
            this.labelStartDate.Name = "labelStartDate";
            this.labelStartDate.Size = new System.Drawing.Size(76, 13);
            this.labelStartDate.TabIndex = 34;
            this.labelStartDate.Text = "Date (optional)";
            // 
            // textBoxDate
            // 
            this.textBoxDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxDate.Location = new System.Drawing.Point(215, 5);
            this.textBoxDate.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxDate.Name = "textBoxDate";
            this.textBoxDate.Size = new System.Drawing.Size(108, 20);
            this.textBoxDate.TabIndex = 36;
            this.textBoxDate.Visible = false;
            // 
            // panelEndDate
            // 
            this.panelEndDate.Controls.Add(this.panel6);
            this.panelEndDate.Controls.Add(this.dateTimePickerEndDate);
            this.panelEndDate.Controls.Add(this.label7);
            this.panelEndDate.Controls.Add(this.textBoxEndDate);
            this.panelEndDate.Location = new System.Drawing.Point(12, 243);
            this.panelEndDate.Name = "panelEndDate";
            this.panelEndDate.Size = new System.Drawing.Size(423, 32);
            this.panelEndDate.TabIndex = 33;
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.radioButtonCellEndDate);
            this.panel6.Controls.Add(this.radioButtonIdentEndDate);
            this.panel6.Location = new System.Drawing.Point(144, 5);
            this.panel6.Margin = new System.Windows.Forms.Padding(2);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(64, 19);
            this.panel6.TabIndex = 37;
            // 
            // radioButtonCellEndDate
            // 
            this.radioButtonCellEndDate.AutoSize = true;
            this.radioButtonCellEndDate.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellEndDate.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellEndDate.Name = "radioButtonCellEndDate";
            this.radioButtonCellEndDate.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellEndDate.TabIndex = 14;
            this.radioButtonCellEndDate.TabStop = true;
            this.radioButtonCellEndDate.Tag = "textBoxEndDate";
            this.radioButtonCellEndDate.UseVisualStyleBackColor = true;
            this.radioButtonCellEndDate.CheckedChanged += new System.EventHandler(this.radioButtonCellEndDate_CheckedChanged);
            // 
            // radioButtonIdentEndDate
            // 
            this.radioButtonIdentEndDate.AutoSize = true;
            this.radioButtonIdentEndDate.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentEndDate.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentEndDate.Name = "radioButtonIdentEndDate";
            this.radioButtonIdentEndDate.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentEndDate.TabIndex = 15;
            this.radioButtonIdentEndDate.TabStop = true;
            this.radioButtonIdentEndDate.UseVisualStyleBackColor = true;
            this.radioButtonIdentEndDate.CheckedChanged += new System.EventHandler(this.radioButtonIdentEndDate_CheckedChanged);
            // 
            // dateTimePickerEndDate
            // 
            this.dateTimePickerEndDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dateTimePickerEndDate.Location = new System.Drawing.Point(215, 4);
            this.dateTimePickerEndDate.Margin = new System.Windows.Forms.Padding(2);
            this.dateTimePickerEndDate.Name = "dateTimePickerEndDate";
            this.dateTimePickerEndDate.ShowCheckBox = true;
            this.dateTimePickerEndDate.Size = new System.Drawing.Size(108, 20);
            this.dateTimePickerEndDate.TabIndex = 5;
            this.dateTimePickerEndDate.ValueChanged += new System.EventHandler(this.dateTimePickerEndDate_ValueChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(7, 8);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(98, 13);
            this.label7.TabIndex = 34;
            this.label7.Text = "End Date (optional)";
            // 
            // textBoxEndDate
            // 
            this.textBoxEndDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxEndDate.Location = new System.Drawing.Point(215, 5);
            this.textBoxEndDate.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxEndDate.Name = "textBoxEndDate";
            this.textBoxEndDate.Size = new System.Drawing.Size(108, 20);
            this.textBoxEndDate.TabIndex = 36;
            this.textBoxEndDate.Visible = false;
            // 
            // panelSortOrder
            // 
            this.panelSortOrder.Controls.Add(this.checkBoxDesc);
            this.panelSortOrder.Controls.Add(this.panel8);
            this.panelSortOrder.Controls.Add(this.label9);
            this.panelSortOrder.Controls.Add(this.textBoxSortOrder);
            this.panelSortOrder.Location = new System.Drawing.Point(12, 269);
            this.panelSortOrder.Name = "panelSortOrder";
            this.panelSortOrder.Size = new System.Drawing.Size(423, 32);
            this.panelSortOrder.TabIndex = 37;
            // 
            // checkBoxDesc
            // 
            this.checkBoxDesc.Location = new System.Drawing.Point(216, 8);
            this.checkBoxDesc.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxDesc.Name = "checkBoxDesc";
            this.checkBoxDesc.Size = new System.Drawing.Size(115, 17);
            this.checkBoxDesc.TabIndex = 38;
            this.checkBoxDesc.Text = "Descending";
            this.checkBoxDesc.UseVisualStyleBackColor = true;
            this.checkBoxDesc.CheckedChanged += new System.EventHandler(this.checkBoxDesc_CheckedChanged);
            // 
            // panel8
            // 
            this.panel8.Controls.Add(this.radioButtonCellSortOrder);
            this.panel8.Controls.Add(this.radioButtonIdentSortOrder);
            this.panel8.Location = new System.Drawing.Point(144, 6);
            this.panel8.Margin = new System.Windows.Forms.Padding(2);
            this.panel8.Name = "panel8";
            this.panel8.Size = new System.Drawing.Size(64, 19);
            this.panel8.TabIndex = 37;
            // 
            // radioButtonCellSortOrder
            // 
            this.radioButtonCellSortOrder.AutoSize = true;
            this.radioButtonCellSortOrder.Location = new System.Drawing.Point(14, 3);
            this.radioButtonCellSortOrder.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellSortOrder.Name = "radioButtonCellSortOrder";
            this.radioButtonCellSortOrder.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellSortOrder.TabIndex = 14;
            this.radioButtonCellSortOrder.TabStop = true;
            this.radioButtonCellSortOrder.Tag = "textBoxSortOrder";
            this.radioButtonCellSortOrder.UseVisualStyleBackColor = true;
            this.radioButtonCellSortOrder.CheckedChanged += new System.EventHandler(this.radioButtonCellSortOrder_CheckedChanged);
            // 
            // radioButtonIdentSortOrder
            // 
            this.radioButtonIdentSortOrder.AutoSize = true;
            this.radioButtonIdentSortOrder.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentSortOrder.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentSortOrder.Name = "radioButtonIdentSortOrder";
            this.radioButtonIdentSortOrder.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentSortOrder.TabIndex = 15;
            this.radioButtonIdentSortOrder.TabStop = true;
            this.radioButtonIdentSortOrder.UseVisualStyleBackColor = true;
            this.radioButtonIdentSortOrder.CheckedChanged += new System.EventHandler(this.radioButtonIdentSortOrder_CheckedChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(7, 9);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(101, 13);
            this.label9.TabIndex = 34;
            this.label9.Text = "Sort Order (optional)";
            // 
            // textBoxSortOrder
            // 
            this.textBoxSortOrder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxSortOrder.Location = new System.Drawing.Point(215, 6);
            this.textBoxSortOrder.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxSortOrder.Name = "textBoxSortOrder";
            this.textBoxSortOrder.Size = new System.Drawing.Size(108, 20);
            this.textBoxSortOrder.TabIndex = 36;
            this.textBoxSortOrder.Visible = false;
            // 
            // comboBoxMetricsCategories
            // 
            this.comboBoxMetricsCategories.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxMetricsCategories.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxMetricsCategories.Location = new System.Drawing.Point(185, 103);
            this.comboBoxMetricsCategories.Margin = new System.Windows.Forms.Padding(1);
            this.comboBoxMetricsCategories.Name = "comboBoxMetricsCategories";
            this.comboBoxMetricsCategories.Size = new System.Drawing.Size(245, 21);
            this.comboBoxMetricsCategories.TabIndex = 38;
            this.comboBoxMetricsCategories.SelectedIndexChanged += new System.EventHandler(this.comboBoxMetricsCategories_SelectedIndexChanged);
            // 
            // labelMetricsCategories
            // 
            this.labelMetricsCategories.AutoSize = true;
            this.labelMetricsCategories.Location = new System.Drawing.Point(15, 107);
            this.labelMetricsCategories.Name = "labelMetricsCategories";
            this.labelMetricsCategories.Size = new System.Drawing.Size(88, 13);
            this.labelMetricsCategories.TabIndex = 39;
            this.labelMetricsCategories.Text = "Metric categories";
            // 
            // labelMetricDescription
            // 
            this.labelMetricDescription.Location = new System.Drawing.Point(186, 160);
            this.labelMetricDescription.Name = "labelMetricDescription";
            this.labelMetricDescription.Size = new System.Drawing.Size(244, 51);
            this.labelMetricDescription.TabIndex = 42;
            // 
            // labelSymbolDescription
            // 
            this.labelSymbolDescription.Location = new System.Drawing.Point(186, 83);
            this.labelSymbolDescription.Name = "labelSymbolDescription";
            this.labelSymbolDescription.Size = new System.Drawing.Size(244, 19);
            this.labelSymbolDescription.TabIndex = 43;
            // 
            // panelShowDates
            // 
            this.panelShowDates.Controls.Add(this.checkBoxShowDates);
            this.panelShowDates.Controls.Add(this.panel7);
            this.panelShowDates.Controls.Add(this.label4);
            this.panelShowDates.Controls.Add(this.textBoxShowDates);
            this.panelShowDates.Location = new System.Drawing.Point(12, 299);
            this.panelShowDates.Name = "panelShowDates";
            this.panelShowDates.Size = new System.Drawing.Size(423, 32);
            this.panelShowDates.TabIndex = 44;
            // 
            // checkBoxShowDates
            // 
            this.checkBoxShowDates.Location = new System.Drawing.Point(216, 8);
            this.checkBoxShowDates.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxShowDates.Name = "checkBoxShowDates";
            this.checkBoxShowDates.Size = new System.Drawing.Size(115, 17);
            this.checkBoxShowDates.TabIndex = 38;
            this.checkBoxShowDates.Text = "Show dates";
            this.checkBoxShowDates.UseVisualStyleBackColor = true;
            this.checkBoxShowDates.CheckedChanged += new System.EventHandler(this.checkBoxShowDates_CheckedChanged);
            // 
            // panel7
            // 
            this.panel7.Controls.Add(this.radioButtonCellShowDates);
            this.panel7.Controls.Add(this.radioButtonIdentShowDates);
            this.panel7.Location = new System.Drawing.Point(145, 6);
            this.panel7.Margin = new System.Windows.Forms.Padding(2);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(64, 19);
            this.panel7.TabIndex = 37;
            // 
            // radioButtonCellShowDates
            // 
            this.radioButtonCellShowDates.AutoSize = true;
            this.radioButtonCellShowDates.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellShowDates.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellShowDates.Name = "radioButtonCellShowDates";
            this.radioButtonCellShowDates.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellShowDates.TabIndex = 14;
            this.radioButtonCellShowDates.TabStop = true;
            this.radioButtonCellShowDates.Tag = "textBoxShowDates";
            this.radioButtonCellShowDates.UseVisualStyleBackColor = true;
            this.radioButtonCellShowDates.CheckedChanged += new System.EventHandler(this.radioButtonCellShowDates_CheckedChanged);
            // 
            // radioButtonIdentShowDates
            // 
            this.radioButtonIdentShowDates.AutoSize = true;
            this.radioButtonIdentShowDates.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentShowDates.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentShowDates.Name = "radioButtonIdentShowDates";
            this.radioButtonIdentShowDates.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentShowDates.TabIndex = 15;
            this.radioButtonIdentShowDates.TabStop = true;
            this.radioButtonIdentShowDates.UseVisualStyleBackColor = true;
            this.radioButtonIdentShowDates.CheckedChanged += new System.EventHandler(this.radioButtonIdentShowDates_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(7, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(111, 13);
            this.label4.TabIndex = 34;
            this.label4.Text = "Show Dates (optional)";
            // 
            // textBoxShowDates
            // 
            this.textBoxShowDates.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxShowDates.Location = new System.Drawing.Point(215, 6);
            this.textBoxShowDates.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxShowDates.Name = "textBoxShowDates";
            this.textBoxShowDates.Size = new System.Drawing.Size(108, 20);
            this.textBoxShowDates.TabIndex = 36;
            this.textBoxShowDates.Visible = false;
            // 
            // panelHideWeekends
            // 
            this.panelHideWeekends.Controls.Add(this.checkBoxHideWeekends);
            this.panelHideWeekends.Controls.Add(this.panel10);
            this.panelHideWeekends.Controls.Add(this.label8);
            this.panelHideWeekends.Controls.Add(this.textBoxHideWeekends);
            this.panelHideWeekends.Location = new System.Drawing.Point(12, 329);
            this.panelHideWeekends.Name = "panelHideWeekends";
            this.panelHideWeekends.Size = new System.Drawing.Size(423, 32);
            this.panelHideWeekends.TabIndex = 45;
            // 
            // checkBoxHideWeekends
            // 
            this.checkBoxHideWeekends.Location = new System.Drawing.Point(215, 8);
            this.checkBoxHideWeekends.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxHideWeekends.Name = "checkBoxHideWeekends";
            this.checkBoxHideWeekends.Size = new System.Drawing.Size(115, 17);
            this.checkBoxHideWeekends.TabIndex = 38;
            this.checkBoxHideWeekends.Text = "Hide weekends";
            this.checkBoxHideWeekends.UseVisualStyleBackColor = true;
            this.checkBoxHideWeekends.CheckedChanged += new System.EventHandler(this.checkBoxHideWeekends_CheckedChanged);
            // 
            // panel10
            // 
            this.panel10.Controls.Add(this.radioButtonCellHideWeekends);
            this.panel10.Controls.Add(this.radioButtonIdentHideWeekends);
            this.panel10.Location = new System.Drawing.Point(144, 6);
            this.panel10.Margin = new System.Windows.Forms.Padding(2);
            this.panel10.Name = "panel10";
            this.panel10.Size = new System.Drawing.Size(64, 19);
            this.panel10.TabIndex = 37;
            // 
            // radioButtonCellHideWeekends
            // 
            this.radioButtonCellHideWeekends.AutoSize = true;
            this.radioButtonCellHideWeekends.Location = new System.Drawing.Point(13, 3);
            this.radioButtonCellHideWeekends.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonCellHideWeekends.Name = "radioButtonCellHideWeekends";
            this.radioButtonCellHideWeekends.Size = new System.Drawing.Size(14, 13);
            this.radioButtonCellHideWeekends.TabIndex = 14;
            this.radioButtonCellHideWeekends.TabStop = true;
            this.radioButtonCellHideWeekends.Tag = "textBoxHideWeekends";
            this.radioButtonCellHideWeekends.UseVisualStyleBackColor = true;
            this.radioButtonCellHideWeekends.CheckedChanged += new System.EventHandler(this.radioButtonCellHideWeekends_CheckedChanged);
            // 
            // radioButtonIdentHideWeekends
            // 
            this.radioButtonIdentHideWeekends.AutoSize = true;
            this.radioButtonIdentHideWeekends.Location = new System.Drawing.Point(42, 3);
            this.radioButtonIdentHideWeekends.Margin = new System.Windows.Forms.Padding(2);
            this.radioButtonIdentHideWeekends.Name = "radioButtonIdentHideWeekends";
            this.radioButtonIdentHideWeekends.Size = new System.Drawing.Size(14, 13);
            this.radioButtonIdentHideWeekends.TabIndex = 15;
            this.radioButtonIdentHideWeekends.TabStop = true;
            this.radioButtonIdentHideWeekends.UseVisualStyleBackColor = true;
            this.radioButtonIdentHideWeekends.CheckedChanged += new System.EventHandler(this.radioButtonIdentHideWeekends_CheckedChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(7, 9);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(130, 13);
            this.label8.TabIndex = 34;
            this.label8.Text = "Hide Weekends (optional)";
            // 
            // textBoxHideWeekends
            // 
            this.textBoxHideWeekends.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxHideWeekends.Location = new System.Drawing.Point(215, 6);
            this.textBoxHideWeekends.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxHideWeekends.Name = "textBoxHideWeekends";
            this.textBoxHideWeekends.Size = new System.Drawing.Size(108, 20);
            this.textBoxHideWeekends.TabIndex = 36;
            this.textBoxHideWeekends.Visible = false;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(15, 74);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(90, 24);
            this.label10.TabIndex = 46;
            this.label10.Text = "(Token, Stablecoin,\r\nDAT, Crypto Equitiy)";
            // 
            // FormFormulaBuilder
            // 
            this.AcceptButton = this.btnInsert;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(441, 472);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.panelHideWeekends);
            this.Controls.Add(this.panelShowDates);
            this.Controls.Add(this.labelSymbolDescription);
            this.Controls.Add(this.labelMetricDescription);
            this.Controls.Add(this.comboBoxMetricsCategories);
            this.Controls.Add(this.labelMetricsCategories);
            this.Controls.Add(this.panelSortOrder);
            this.Controls.Add(this.panelEndDate);
            this.Controls.Add(this.panelDate);
            this.Controls.Add(this.textBoxLiveFormula);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnInsert);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.comboBoxMetric);
            this.Controls.Add(this.textBoxCell);
            this.Controls.Add(this.comboBoxToken);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBoxMetric);
            this.Controls.Add(this.textBoxToken);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormFormulaBuilder";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Formula Builder";
            this.Load += new System.EventHandler(this.FormFormulaBuilder_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.panelDate.ResumeLayout(false);
            this.panelDate.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.panelEndDate.ResumeLayout(false);
            this.panelEndDate.PerformLayout();
            this.panel6.ResumeLayout(false);
            this.panel6.PerformLayout();
            this.panelSortOrder.ResumeLayout(false);
            this.panelSortOrder.PerformLayout();
            this.panel8.ResumeLayout(false);
            this.panel8.PerformLayout();
            this.panelShowDates.ResumeLayout(false);
            this.panelShowDates.PerformLayout();
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            this.panelHideWeekends.ResumeLayout(false);
            this.panelHideWeekends.PerformLayout();
            this.panel10.ResumeLayout(false);
            this.panel10.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        #endregion

    }
}
