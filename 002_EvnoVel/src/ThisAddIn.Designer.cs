namespace EvnoVel
{
    partial class ThisAddIn
    {
        private Microsoft.Office.Tools.Outlook.FormRegionCollection formRegions;

        #region VSTO Generated Code

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        public Microsoft.Office.Tools.Outlook.FormRegionCollection FormRegions { get { return this.formRegions; } }

        #endregion
    }
}
