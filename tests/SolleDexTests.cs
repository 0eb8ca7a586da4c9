/*
 * Runs the Excel add-in end to end against a local portal. Each test sets the Italian culture,
 * starts the portal over a temp folder, writes the login cookie file, wraps the active sheet and
 * starts the add-in, then drives refreshes through the macro interface. A sheet is tied to a
 * service only by its custom properties (Procedure, WS, Filters, LastUpdate), so tests set those,
 * run the refresh inside Dialogs.Run to collect and close message boxes, and read cells back.
 * Later tests rewrite or delete the cookie file between refreshes to reach each failure message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using solleDex;
using Xunit;
using static draneZa.GeneralPurpose;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools.Excel;

namespace Tests
{
    /// <summary>The add-in as Excel starts it and as a macro calls it, against the portal stand-in.</summary>
    public class SolleDexTests : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, before the constructor switches to it-IT, so
        /// Dispose can put the thread back as it was.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        private readonly PortalRun portal;
        /// <summary>
        /// The sheet wrapper and the add-in both work on this application's active workbook, so it
        /// must exist before the constructor runs.
        /// </summary>
        private readonly Excel.Application excel = new Excel.Application { ActiveWorkbook = new Excel.Workbook() };
        private readonly Tools.Worksheet sheet;
        private readonly IsolleDexUtilities macro;

        public SolleDexTests() : this(true)
        {
        }

        /// <summary>
        /// The parameter lets one test build a second instance whose portal serves only the users
        /// file, giving it an empty service catalog.
        /// </summary>
        private SolleDexTests(bool withData)
        {
            // Dates reach the sheet in the thread culture, which is why the expected hire date
            // reads 01/03/2015.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
            portal = new PortalRun(withData);
            // The cookie points at this run's portal URL, and the add-in reads its login from this
            // file.
            Cookie(new CookieLogin { User = "mrossi", Password = "Segreta1", Environment = "AZ01", PortalUrl = portal.Url });
            sheet = new Tools.ApplicationFactory().GetVstoObject(excel.ActiveWorkbook.ActiveSheet);
            var addIn = new ThisAddIn(excel);
            // HostStartup runs first; the macro object is then read from ComAddInObject, the same
            // object a VBA macro would receive.
            addIn.HostStartup();
            macro = (IsolleDexUtilities)addIn.ComAddInObject;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
            portal.Dispose();
        }

        /// <summary>
        /// The file name includes the Windows account name, with backslashes replaced by
        /// underscores, so each user has a separate cookie.
        /// </summary>
        private static readonly string CookiePath = Application.LocalUserAppDataPath + "\\zTOcookieLogin_" + WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml";

        private static void Cookie(CookieLogin login)
        {
            login.Write(CookiePath);
        }

        /// <summary>
        /// Properties are added in this order, so Procedure, WS and Filters sit at indexes 1, 2 and
        /// 3; later tests reach Filters as CustomProperties[3]. A null filters argument adds no
        /// Filters property at all.
        /// </summary>
        private void Loaded(string filters)
        {
            sheet.CustomProperties.Add("Procedure", "HR");
            sheet.CustomProperties.Add("WS", "hr_dipendenti");
            if (filters != null)
                sheet.CustomProperties.Add("Filters", filters);
        }

        /// <summary>
        /// Custom property indexes start at 1. A name that is not present gives null, which the
        /// tests use to check that a property is gone.
        /// </summary>
        private string Property(string name)
        {
            for (int i = 1; i <= sheet.CustomProperties.Count; i++)
                if (sheet.CustomProperties[i].Name == name)
                    return sheet.CustomProperties[i].Value;
            return null;
        }

        /// <summary>
        /// An empty cell gives a null Value2, so null means the refresh left or cleared that cell
        /// empty.
        /// </summary>
        private string Cell(string address)
        {
            return (string)sheet.Range[address, Type.Missing].Value2;
        }

        [Fact]
        public void Refresh_fills_the_active_sheet_from_its_service_and_sets_LastUpdate()
        {
            // A Filters value of "-" must return every row, so all three employees come back, from
            // row 2 to row 4.
            Loaded("-");
            var messages = Dialogs.Run(() => SheetRefresh.Go());
            Assert.Equal(new[] { "Refresh correttamente eseguito!!" }, messages);
            Assert.Equal(new[] { "Matricola", "Cognome", "Reparto", "DataAssunzione", "Ore" }, new[] { "A1", "B1", "C1", "D1", "E1" }.Select(Cell));
            // The it-IT culture turns the hire date into dd/MM/yyyy.
            Assert.Equal(new[] { "1001", "Rossi", "VENDITE", "01/03/2015", "40" }, new[] { "A2", "B2", "C2", "D2", "E2" }.Select(Cell));
            Assert.Equal("1003", Cell("A4"));
            Assert.NotNull(Property("LastUpdate"));
        }

        [Fact]
        public void RefreshData_runs_the_refresh_and_shows_the_outcome_only_when_asked()
        {
            // Filtering on VENDITE keeps employees 1001 and 1003, so the second of them lands in
            // A3 and A4 stays empty.
            Loaded("VENDITE");
            // With argument 0 the refresh shows no message box at all.
            Assert.Empty(Dialogs.Run(() => macro.RefreshData(0)));
            Assert.Equal("1003", Cell("A3"));
            Assert.Null(Cell("A4"));

            // A stale value below the data must be gone after the refresh, so the refresh clears
            // the sheet before writing.
            sheet.Range["A9", Type.Missing].set_Value(Type.Missing, "vecchio");
            // Argument 2 shows the success message.
            Assert.Equal(new[] { "Refresh correttamente eseguito!!" }, Dialogs.Run(() => macro.RefreshData(2)));
            Assert.Null(Cell("A9"));
        }

        [Fact]
        public void SetParams_changes_one_value_of_Filters_and_the_refresh_uses_it()
        {
            // Filters holds the parameter values separated by |, and SetParams counts them from 1.
            Loaded("VENDITE|x");
            macro.SetParams(1, "ACQUISTI");
            Assert.Equal("ACQUISTI|x", Property("Filters"));
            // Setting value 4 when only two exist pads the list with an empty third value:
            // "ACQUISTI|x" becomes "ACQUISTI|x||y".
            macro.SetParams(4, "y");
            Assert.Equal("ACQUISTI|x||y", Property("Filters"));

            // Filters is reset to one value so the refresh gets one parameter; after SetParams it
            // reads ACQUISTI, which only employee 1002 matches.
            sheet.CustomProperties[3].Value = "VENDITE";
            macro.SetParams(1, "ACQUISTI");
            Dialogs.Run(() => macro.RefreshData(0));
            Assert.Equal("1002", Cell("A2"));
            Assert.Null(Cell("A3"));
        }

        [Fact]
        public void SetParams_leaves_an_empty_or_missing_Filters_alone()
        {
            // An empty Filters stays empty. After renaming the property, SetParams must not create
            // a new Filters.
            Loaded("");
            macro.SetParams(1, "ACQUISTI");
            Assert.Equal("", Property("Filters"));
            sheet.CustomProperties[3].Name = "Altro";
            macro.SetParams(1, "ACQUISTI");
            Assert.Null(Property("Filters"));
        }

        [Fact]
        public void LastUpdate_is_added_once_then_updated()
        {
            Loaded("-");
            // With LastUpdate already present there are four properties, and after the refresh
            // there are still four, but with a new value.
            sheet.CustomProperties.Add("LastUpdate", "ieri");
            Dialogs.Run(() => macro.RefreshData(0));
            Assert.Equal(4, sheet.CustomProperties.Count);
            Assert.NotEqual("ieri", Property("LastUpdate"));
        }

        [Fact]
        public void Refresh_without_Filters_asks_for_the_parameters()
        {
            // Without Filters, the refresh opens the parameters form. The handler types ACQUISTI
            // into the value cell of its first row and confirms, so only employee 1002 is loaded.
            Loaded(null);
            Dialogs.Run(() => macro.RefreshData(0), form =>
            {
                if (form is raldeVik.FormParameters)
                {
                    Dialogs.Control<DataGridView>(form, "dataGridView1").Rows[0].Cells[1].Value = "ACQUISTI";
                    Dialogs.Control<Button>(form, "buttonOK").PerformClick();
                }
            });
            Assert.Equal("1002", Cell("A2"));
            Assert.Null(Cell("A3"));
        }

        [Fact]
        public void Annulla_in_the_parameters_dialog_leaves_the_sheet_and_says_so()
        {
            Loaded(null);
            // Clicking Annulla must stop the refresh before it clears the sheet, so the old value
            // in A2 survives.
            sheet.Range["A2", Type.Missing].set_Value(Type.Missing, "vecchio");
            var messages = Dialogs.Run(() => macro.RefreshData(1), form =>
            {
                if (form is raldeVik.FormParameters)
                    Dialogs.Control<Button>(form, "buttonAnnulla").PerformClick();
            });
            Assert.Equal(new[] { "Esecuzione del WS annullata dall'utente" }, messages);
            Assert.Equal("vecchio", Cell("A2"));
        }

        [Fact]
        public void Filters_dash_on_a_service_with_a_number_parameter_fills_every_row()
        {
            // A second service file, named Procedure.WS like the HR one. With Filters "-", all
            // three rows must come back, in A2 to A4.
            File.WriteAllText(Path.Combine(portal.Folder, "PAY.pay_cedolini.csv"),
                "Id:4;?Sede:12;?Anno:4\n1;TORINO;2025\n2;BARI;2025\n3;TORINO;2026\n");
            sheet.CustomProperties.Add("Procedure", "PAY");
            sheet.CustomProperties.Add("WS", "pay_cedolini");
            sheet.CustomProperties.Add("Filters", "-");
            Dialogs.Run(() => macro.RefreshData(0));
            Assert.Equal(new[] { "1", "2", "3" }, new[] { "A2", "A3", "A4" }.Select(Cell));
        }

        [Fact]
        public void Refresh_failures_each_show_their_message()
        {
            // With no properties at all, the sheet is reported as not loaded from a service.
            Assert.Equal(new[] { "Questo foglio non è stato generato tramite la lettura di un WS HR Infinity" }, Dialogs.Run(() => macro.RefreshData(1)));

            sheet.CustomProperties.Add("Procedure", "HR");
            // This service name is not in the portal folder, so it is not in the user's catalog.
            sheet.CustomProperties.Add("WS", "hr_assente");
            Assert.Equal(new[] { "Questo foglio fa riferimento ad un WS di HR Infinity che non è nella Vs. disponibilità" }, Dialogs.Run(() => macro.RefreshData(1)));

            sheet.CustomProperties[2].Value = "hr_dipendenti";
            // Two filter values for a service with one parameter; the failure message is expected
            // to start with the phase label "Fase 4" followed by CRLF.
            sheet.CustomProperties.Add("Filters", "VENDITE|troppi");
            string[] messages = Dialogs.Run(() => macro.RefreshData(1)).ToArray();
            Assert.StartsWith("Fase 4\r\n", Assert.Single(messages));

            // A wrong password reaches the portal and fails, so the message only has to contain
            // "Login fallita".
            Cookie(new CookieLogin { User = "mrossi", Password = "sbagliata", Environment = "AZ01", PortalUrl = portal.Url });
            messages = Dialogs.Run(() => macro.RefreshData(1)).ToArray();
            Assert.Contains("Login fallita", Assert.Single(messages));

            // An empty password counts as missing login data, just like a cookie file that is not
            // there.
            Cookie(new CookieLogin { User = "mrossi", Password = "", Environment = "AZ01", PortalUrl = portal.Url });
            Assert.Equal(new[] { "I dati necessari per la Login non sono presenti - Impossibile procedere (anzichè effettuare il Refresh, effettuare il Load)" },
                Dialogs.Run(() => macro.RefreshData(1)));

            File.Delete(CookiePath);
            Assert.Equal(new[] { "I dati necessari per la Login non sono presenti - Impossibile procedere (anzichè effettuare il Refresh, effettuare il Load)" },
                Dialogs.Run(() => macro.RefreshData(1)));
        }

        [Fact]
        public void An_empty_catalog_says_the_service_is_not_available()
        {
            // The inner instance rewrites the shared cookie file to point at its own portal. Its
            // Dispose restores it-IT, which it captured from the outer instance, and the outer
            // Dispose then restores the original culture.
            using (var empty = new SolleDexTests(false))
            {
                empty.Loaded("-");
                Assert.Equal(new[] { "Questo foglio fa riferimento ad un WS di HR Infinity che non è nella Vs. disponibilità" }, Dialogs.Run(() => empty.macro.RefreshData(1)));
            }
        }
    }
}
