/*
 * Refreshes the active Excel sheet by re-running the web service that first filled it. Go reads
 * saved login data from a per-Windows-user XML file, calls a login service, then a catalog service
 * at the same portal URL, and loads the catalog reply. It then reads the sheet's Procedure and WS
 * custom properties to find the matching service, runs it, and writes the XML result back into the
 * sheet. On success it stamps a LastUpdate property. The steps run strictly in sequence, and a
 * failing step generally stops the run with a message box.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;
using draneZa;
using static draneZa.GeneralPurpose;
using raldeVik;

using Window = Microsoft.Office.Interop.Excel.Window;

namespace solleDex
{
    /// <summary>
    /// Holds only the static entry point Go and keeps no state between calls.
    /// </summary>
    public class SheetRefresh
    {
        /// <summary>
        /// Metodo principale per eseguire il Refresh di un singolo foglio
        /// in base ai dati di Login e di WS del foglio stesso
        /// </summary>
        /// <param name="ShowEsito">false: il messaggio di Refresh eseguito non viene mostrato</param>
        public static void Go(bool ShowEsito = true)
        {
            // Stays null until the catalog call succeeds, and is cleared again if the catalog
            // fails to load.
            WsCatalog StoredWS = null;
            string CookieLoginPath = Application.LocalUserAppDataPath + "\\zTOcookieLogin_" + WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml";
            CookieLogin CL = new CookieLogin();
            string CL_ErrorMessage;
            // Read reports failure through its bool result, and its error text is shown in the
            // outermost else.
            if (CL.Read(CookieLoginPath, out CL_ErrorMessage))
            {
                // All four saved values must be non-empty; otherwise the user is told to use Load
                // instead of Refresh, since a refresh cannot log in.
                if (CL.User != "" && CL.Password != "" && CL.Environment != "" && CL.PortalUrl != "")
                {
                    // INIZIO LOGIN
                    string LoginUrl = CL.PortalUrl + "/usws_blogin?WSDL";
                    // LoginName, LoginResult, LoginErrorMessage and LoginFilters are reused for
                    // the catalog call below.
                    string LoginName = "usws_bloginWS";
                    object LoginResult = new object();
                    string LoginErrorMessage;
                    string LoginFilters;
                    // On success the reply is placed in LoginResult; on failure the text in
                    // LoginErrorMessage is shown at the matching else.
                    if (ZProxy.ServiceCall(LoginUrl, LoginName, CL.User, CL.Password, CL.Environment, null, null, out LoginResult, out LoginErrorMessage, out LoginFilters, 0))
                    {
                        BLogin BL = new BLogin();
                        // The login reply is parsed with "|" and ":" as separators, and only the
                        // success of that parse decides whether the catalog is requested.
                        if (BL.ReadLoginString(LoginResult.ToString(), "|", ":"))
                        {
                            // INIZIO CATALOGO
                            string ListUrl = CL.PortalUrl + "/usws_flistws?WSDL";
                            // Reassigned to the catalog service name; the same credentials and
                            // environment are sent as for login.
                            LoginName = "usws_flistwsWS";
                            LoginResult = new object();
                            // Because the out variables are shared, a failure here leaves the
                            // catalog call's error in LoginErrorMessage.
                            if (ZProxy.ServiceCall(ListUrl, LoginName, CL.User, CL.Password, CL.Environment, null, null, out LoginResult, out LoginErrorMessage, out LoginFilters, 0))
                            {
                                string xml = LoginResult.ToString();
                                // A catalog reply without an XML declaration is treated as a bare
                                // list of elements and wrapped in a single services root so it
                                // loads as one document.
                                if (!xml.ToLower().StartsWith("<?xml")) xml = "<?xml version=\"1.0\"?><services>" + xml + "</services>";
                                StoredWS = new WsCatalog();
                                // LoadCatalog returns an empty string on success, and otherwise
                                // the error text shown below.
                                string CatalogMessage = StoredWS.LoadCatalog(xml);
                                if (CatalogMessage == "")
                                {
                                    // The refresh always targets whichever sheet is active at this
                                    // moment, wrapped as a VSTO worksheet so its custom properties
                                    // can be read and written.
                                    Microsoft.Office.Tools.Excel.Worksheet WSF = Globals.Factory.GetVstoObject(Globals.ThisAddIn.Application.ActiveWorkbook.ActiveSheet);
                                    // Holds the 1-based index of an existing LastUpdate property,
                                    // with 0 meaning none was found.
                                    int n_Properties = 0;
                                    string Procedure = "";
                                    string WS = "";
                                    string LastUpdate = "";
                                    // INIZIO PROPRIETA' DEL FOGLIO - Cerco LastUpdate - Procedure e WS
                                    // (se ci sono altre proprietà non le considero...!)
                                    if (WSF.CustomProperties != null)
                                    {
                                        // CustomProperties is indexed from 1, so the loop runs
                                        // from 1 up to and including Count; if a name occurs
                                        // twice, the later value wins.
                                        for (int i = 1; i <= WSF.CustomProperties.Count; i++)
                                        {
                                            if (WSF.CustomProperties[i].Name == "Procedure")
                                            {
                                                Procedure = WSF.CustomProperties[i].Value;
                                            }
                                            else if (WSF.CustomProperties[i].Name == "WS")
                                            {
                                                WS = WSF.CustomProperties[i].Value;
                                            }
                                            else if (WSF.CustomProperties[i].Name == "LastUpdate")
                                            {
                                                n_Properties = i;
                                                LastUpdate = WSF.CustomProperties[i].Value;
                                            }
                                        }
                                    }
                                    // FINE PROPRIETA' DEL FOGLIO
                                    if (Procedure != "" && WS != "")
                                    {
                                        // INIZIO RICERCA WS
                                        WsDescription SelectedWs = StoredWS.Find(Procedure, WS);
                                        // Find gives null when the Procedure/WS pair is not in
                                        // this user's catalog, which leads to the not-available
                                        // message.
                                        if (SelectedWs != null)
                                        {
                                            string ResultMessage = "";
                                            // Runs the selected service with the saved login and
                                            // returns the XML text, reporting errors through
                                            // ResultMessage.
                                            string XMLResult = WizardForm.wsExecute(SelectedWs, CL, out ResultMessage);
                                            // An empty message is the only success signal from the
                                            // run; on failure its message is shown.
                                            if (ResultMessage == "")
                                            {
                                                // INIZIO ESECUZIONE
                                                FormVisualizer Visualizer = WizardForm.createVisualizer();
                                                // Writes the XML into the same sheet the properties
                                                // were read from, and returns an empty string on
                                                // success.
                                                ResultMessage = ExcelSpecific.TransferXMLToSheet(XMLResult, WSF, Visualizer);
                                                // The progress form is closed before the result is
                                                // checked, so it disappears on both success and
                                                // failure.
                                                Visualizer.Close();
                                                if (ResultMessage == "")
                                                {
                                                    // INIZIO PROPRIETA' DEL FOGLIO - SETTAGGIO LastUpdate
                                                    LastUpdate = DateTime.Now.ToString();
                                                    // With no LastUpdate property found, a new one is
                                                    // added; otherwise the existing one is overwritten
                                                    // at its recorded index. The timestamp is text from
                                                    // DateTime.Now.ToString, so its format follows the
                                                    // current culture.
                                                    if (n_Properties == 0)
                                                    {
                                                        WSF.CustomProperties.Add("LastUpdate", LastUpdate);
                                                    }
                                                    else
                                                    {
                                                        WSF.CustomProperties[n_Properties].Value = LastUpdate;
                                                    }
                                                    // ShowEsito hides only this success message; error
                                                    // messages still appear.
                                                    if (ShowEsito)
                                                        System.Windows.Forms.MessageBox.Show("Refresh correttamente eseguito!!", "ATTENZIONE!!");
                                                    // FINE ESECUZIONE
                                                }
                                                else
                                                {
                                                    // Error from writing the result into the sheet;
                                                    // LastUpdate is left unchanged.
                                                    System.Windows.Forms.MessageBox.Show(ResultMessage, "ATTENZIONE!!");
                                                }
                                            }
                                            else
                                            {
                                                // Error from running the service; the sheet is not
                                                // touched.
                                                System.Windows.Forms.MessageBox.Show(ResultMessage, "ATTENZIONE!!");
                                            }
                                        }
                                        else
                                        {
                                            System.Windows.Forms.MessageBox.Show("Questo foglio fa riferimento ad un WS di HR Infinity che non è nella Vs. disponibilità", "ATTENZIONE!!");
                                        }
                                        // fine ricerca ws
                                    }
                                    else
                                    {
                                        // The sheet lacks the Procedure or WS property, so there
                                        // is no service to re-run.
                                        System.Windows.Forms.MessageBox.Show("Questo foglio non è stato generato tramite la lettura di un WS HR Infinity", "ATTENZIONE!!");
                                    }
                                }
                                else
                                {
                                    StoredWS = null;
                                    // Shows the reason the catalog reply could not be loaded.
                                    System.Windows.Forms.MessageBox.Show(CatalogMessage, "ATTENZIONE!!");
                                }
                                // FINE CATALOGO
                            }
                            else
                            {
                                StoredWS = null;
                                // Shows the catalog call's error, carried in the shared
                                // LoginErrorMessage variable.
                                System.Windows.Forms.MessageBox.Show(LoginErrorMessage, "ATTENZIONE!!");
                            }
                        }
                    }
                    else
                    {
                        // Shows the login call's own error.
                        System.Windows.Forms.MessageBox.Show(LoginErrorMessage, "ATTENZIONE!!");
                    }
                    // FINE LOGIN
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("I dati necessari per la Login non sono presenti - Impossibile procedere (anzichè effettuare il Refresh, effettuare il Load)", "ATTENZIONE!!");
                }
            }
            else
            {
                // Shows why the saved login file could not be read.
                System.Windows.Forms.MessageBox.Show(CL_ErrorMessage, "ATTENZIONE!!");
            }
        }
    }
}
