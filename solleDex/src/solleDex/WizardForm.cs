using System;
using draneZa;
using raldeVik;
using static draneZa.GeneralPurpose;
using Tools = Microsoft.Office.Tools.Excel;

namespace solleDex
{
    /// <summary>
    /// The Load wizard (not part of this code) and what the Refresh uses of it.
    /// </summary>
    public partial class WizardForm
    {
        public static FormVisualizer createVisualizer()
        {
            return new FormVisualizer();
        }

        /// <summary>
        /// Esegue il WS con la Login salvata e i Filters del foglio attivo: restituisce il risultato, message "" se tutto ok
        /// </summary>
        public static string wsExecute(WsDescription ws, CookieLogin cl, out string message)
        {
            string url = !string.IsNullOrEmpty(ws.wsURLAbsolute) ? ws.wsURLAbsolute : cl.PortalUrl + "/" + ws.wsName + "?WSDL";
            string filters = "";
            Tools.Worksheet oWs = Globals.Factory.GetVstoObject(Globals.ThisAddIn.Application.ActiveWorkbook.ActiveSheet);
            for (int i = 1; i <= oWs.CustomProperties.Count; i++)
            {
                if (oWs.CustomProperties[i].Name == "Filters")
                {
                    filters = oWs.CustomProperties[i].Value;
                    break;
                }
            }
            string[] extraParams = string.IsNullOrEmpty(filters) ? new string[0] : filters.Split('|');
            object result;
            string outFilters;
            FormVisualizer visualizer = createVisualizer();
            bool ok = ZProxy.ServiceCall(url, ws.wsName + "WS", cl.User, cl.Password, cl.Environment, extraParams, visualizer, out result, out message, out outFilters, 0);
            visualizer.Close();
            // Annulla nella richiesta dei parametri: nessun risultato, il foglio resta com'è
            if (ok && result == null)
                message = "Esecuzione del WS annullata dall'utente";
            return ok ? Convert.ToString(result) : "";
        }
    }
}
