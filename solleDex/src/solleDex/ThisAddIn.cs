/*
 * Initialize runs when the host loads the add-in and keeps the host's Excel application and a VSTO
 * factory in static Globals fields, which wsExecute reads to reach the active sheet.
 * RequestComAddInAutomationService gives macros a new solleDexUtilities object.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools.Excel;

namespace solleDex
{
    /// <summary>
    /// The add-in's start: Excel loads it, and macros reach solleDexUtilities through it.
    /// </summary>
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Excel.Application Application;

        public ThisAddIn(Excel.Application application) : base(application)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Excel.Application>();
            // Both Globals fields stay null until Initialize runs.
            Globals.ThisAddIn = this;
            Globals.Factory = new Tools.ApplicationFactory();
        }

        protected override object RequestComAddInAutomationService()
        {
            return new solleDexUtilities();
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn;
        internal static Tools.ApplicationFactory Factory;
    }
}
