/*
 * The add-in's ribbon. GetCustomUI hands Excel the tab's XML, and Office then calls this class's
 * public methods by the names in that XML's onLoad, onAction, getEnabled and getLabel attributes.
 * That is why the class is COM-visible, and why renaming a method cuts its control off without any
 * compile error. OnLoad keeps the IRibbonUI in a static field so that any code can call
 * InvalidateRibbon, which makes Office ask GetWorksheetEnabled and GetTrialLabel again; until then
 * their last answers stay on screen. Most command callbacks just pass the work to static helpers
 * elsewhere in the add-in.
 */
using DallaTec.UI;
using DallaTec.Utils;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace
namespace DallaTec
{
    /// <summary>
    /// The add-in's ribbon tab: one control for each command, the trial state as a label.
    /// Controls that need a worksheet are enabled only while one is active.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : ExcelRibbon
    {
        /// <summary>
        /// Null until Office calls OnLoad; it is static so the static InvalidateRibbon can reach it
        /// without a ribbon instance.
        /// </summary>
        private static IRibbonUI ribbonUI;

        public override string GetCustomUI(string RibbonID)
        {
            // Check for Updates is the only button without getEnabled, so it stays usable when no
            // worksheet is active. The template button's id, tpl001, is the value OnTemplate
            // passes on.
            return @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
  <ribbon>
    <tabs>
      <tab id='tabDallaTec' label='DallaTec'>
        <group id='groupFormulas' label='Formulas'>
          <button id='formulaBuilder' label='Formula Builder' size='large' onAction='OnFormulaBuilder' getEnabled='GetWorksheetEnabled'/>
          <button id='sampleFormula' label='Sample Formula' onAction='OnSampleFormula' getEnabled='GetWorksheetEnabled'/>
          <button id='tpl001' label='Template' onAction='OnTemplate' getEnabled='GetWorksheetEnabled'/>
        </group>
        <group id='groupRefresh' label='Refresh'>
          <button id='refreshSelection' label='Refresh Selection' onAction='OnRefreshSelection' getEnabled='GetWorksheetEnabled'/>
          <button id='refreshSheet' label='Refresh Sheet' onAction='OnRefreshSheet' getEnabled='GetWorksheetEnabled'/>
          <button id='refreshWorkbook' label='Refresh Workbook' onAction='OnRefreshWorkbook' getEnabled='GetWorksheetEnabled'/>
          <button id='optimizeSheet' label='Optimize Sheet' onAction='OnOptimizeSheet' getEnabled='GetWorksheetEnabled'/>
        </group>
        <group id='groupTools' label='Tools'>
          <button id='exportForMac' label='Export for Mac' onAction='OnExportForMac' getEnabled='GetWorksheetEnabled'/>
          <menu id='menuResources' label='Resources'>
            <button id='checkForUpdates' label='Check for Updates' onAction='OnCheckForUpdates'/>
          </menu>
          <labelControl id='trialState' getLabel='GetTrialLabel'/>
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }

        public void OnLoad(IRibbonUI ribbon)
        {
            ribbonUI = ribbon;
        }

        public static void InvalidateRibbon()
        {
            // Until OnLoad has run this does nothing.
            ribbonUI?.Invalidate();
        }

        /// <summary>
        /// Every worksheet-bound control names this callback, and Office keeps each control's
        /// answer until the ribbon is invalidated.
        /// </summary>
        public bool GetWorksheetEnabled(IRibbonControl control)
        {
            return ExcelUtils.IsWorksheetActive();
        }

        /// <summary>
        /// The check's answer tells the state: not valid once the trial has expired, a key or
        /// e-mail for a registered user, empty during the trial.
        /// </summary>
        public string GetTrialLabel(IRibbonControl control)
        {
            ValidationResponse check = AddIn.userData.CheckArtemisAPIkey();
            // The cases are checked in order. An invalid key gives the expired message whatever
            // Value holds, a valid check whose Value is null or prints as empty gives the
            // unregistered message, and anything else gives the registered one.
            string message = !check.Valid ? UserData.MESSAGETRIALEXPIRED
                           : string.IsNullOrEmpty(check.Value?.ToString()) ? UserData.MESSAGEUNREGISTEREDUSER
                           : UserData.MESSAGEREGISTEREDUSER;
            // The trial end date goes into whichever message was chosen; a message without the
            // placeholder comes back unchanged.
            return message.Replace(UserData.PLACEHOLDERTRIALENDDATE, AddIn.userData.GetTrialEndDate(true));
        }

        public void OnFormulaBuilder(IRibbonControl control)
        {
            // ShowDialog blocks until the builder is closed, and the using block then disposes the
            // form.
            using (var form = new FormFormulaBuilder())
            {
                form.ShowDialog();
            }
        }

        public void OnSampleFormula(IRibbonControl control)
        {
            ExcelUtils.InsertSampleFormula();
        }

        public void OnTemplate(IRibbonControl control)
        {
            // The id comes from the ribbon XML, so this passes "tpl001".
            ExcelUtils.InsertTemplate(control.Id);
        }

        public void OnRefreshSelection(IRibbonControl control)
        {
            ExcelFunctionUpdater.RefreshSelection();
        }

        public void OnRefreshSheet(IRibbonControl control)
        {
            ExcelFunctionUpdater.RefreshSheet();
        }

        public void OnRefreshWorkbook(IRibbonControl control)
        {
            ExcelFunctionUpdater.RefreshWorkbook();
        }

        public void OnOptimizeSheet(IRibbonControl control)
        {
            var result = FormulaOptimizer.OptimizeActiveSheet();
            // The text follows whether Error is empty, while the icon chosen below follows
            // Success.
            string message = string.IsNullOrEmpty(result.Error)
                ? $"Sheet {result.OriginalSheetName} optimized into {result.NewSheetName}: {result.FormulasConsolidated} formulas consolidated in {result.BlocksOptimized} blocks."
                : $"Optimize Sheet: {result.Error}";
            MessageBox.Show(message, "DallaTec", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }

        public void OnExportForMac(IRibbonControl control)
        {
            ExcelUtils.ExportForJS();
        }

        /// <summary>
        /// This is async void because Office expects a void callback: it returns control to Excel
        /// at the await and finishes once the version check completes.
        /// </summary>
        public async void OnCheckForUpdates(IRibbonControl control)
        {
            var xlApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // Wraps Excel's main window handle so that the message box is owned by Excel.
            var owner = new NativeWindow();
            owner.AssignHandle(new IntPtr(xlApp.Hwnd));
            string response = await API.VersionChecker.VersionCheckAsync(owner);
            if (!string.IsNullOrEmpty(response))
            {
                FlexibleMessageBox.Show(owner, response, "DallaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Detaches the wrapper from Excel's window without destroying that window.
            owner.ReleaseHandle();
        }
    }
}
