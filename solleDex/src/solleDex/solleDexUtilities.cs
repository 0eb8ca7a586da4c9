/*
 * Lets COM callers open the refresh dialog, or overwrite one position in the pipe-delimited
 * "Filters" custom property of the active worksheet.
 */
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools.Excel;
using System.Runtime.InteropServices;
using drareLor_Message;

namespace solleDex
{
    /// <summary>
    /// Exposed to COM so macros can call it through IsolleDexUtilities.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class solleDexUtilities : IsolleDexUtilities
    {
        /// <summary>
        /// Any nonzero ShowEsito sets bShowEsito; the modal dialog blocks until closed and is then
        /// disposed.
        /// </summary>
        public void RefreshData(int ShowEsito)
        {
            RefreshForm oFrm = new RefreshForm();
            oFrm.bShowEsito = ShowEsito != 0;

            oFrm.ShowDialog();
            oFrm.Dispose();
        }


        /// <summary>
        /// iParam is a 1-based position, e.g. Filters "a|b" with SetParams(4,"x") becomes "a|b||x",
        /// while SetParams(1,"x") gives "x|b".
        /// </summary>
        public void SetParams(int iParam, string sParam)
        {
            Tools.Worksheet oWs = Globals.Factory.GetVstoObject(Globals.ThisAddIn.Application.ActiveWorkbook.ActiveSheet);
            string sVal = "";
            if (oWs.CustomProperties != null)
            {
                // Worksheet custom properties are indexed from 1 to Count.
                for (int i = 1; i <= oWs.CustomProperties.Count; i++)
                {
                    if (oWs.CustomProperties[i].Name == "Filters")
                    {
                        sVal = oWs.CustomProperties[i].Value;
                        // A missing or empty Filters value is left untouched, so nothing is
                        // written.
                        if (!string.IsNullOrEmpty(sVal))
                        {
                            string[] sValues = sVal.Split('|');
                           
                            if (iParam > sValues.Length)
                            {
                                // Added slots are null and join as empty text between the pipes.
                                Array.Resize(ref sValues, iParam);
                            }
                            sValues[iParam-1] = sParam;
                            sVal = "";
                            for (int j=0; j< sValues.Length;j++)
                            {
                                sVal += (j == 0 ? "" : "|") + sValues[j];
                            }
                            oWs.CustomProperties[i].Value = sVal;
                        }
                        // Only the first property named Filters is handled.
                        break;
                    }
                }
            }
        }
    }
}
