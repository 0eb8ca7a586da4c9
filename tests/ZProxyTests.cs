/*
 * Runs ZProxy.ServiceCall end to end against a PortalRun created and disposed with each test class
 * instance. A shared Call helper builds the WSDL address and the service name from one service key
 * and fixes the user and the company, so each test varies only the parameters, proxyAuth, password
 * and visualizer. The tests check the returned result XML, the message and the filter text, the
 * parameter dialog shown when no parameters are given, and the numbered phase reported on failure.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using draneZa;
using raldeVik;
using Xunit;

namespace Tests
{
    public class ZProxyTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own portal,
        /// released in Dispose.
        /// </summary>
        private readonly PortalRun portal = new PortalRun();

        public void Dispose()
        {
            portal.Dispose();
        }

        private bool Call(string service, string[] extraParams, out object result, out string message, out string outFilters, int proxyAuth = 0, string password = "Segreta1", FormVisualizer fv = null)
        {
            // For "hr_dipendenti" this asks for "<Url>/hr_dipendenti?WSDL" and the service
            // "hr_dipendentiWS"; the out values come straight from ServiceCall.
            return ZProxy.ServiceCall(portal.Url + "/" + service + "?WSDL", service + "WS", "mrossi", password, "AZ01", extraParams, fv, out result, out message, out outFilters, proxyAuth);
        }

        [Fact]
        public void ServiceCall_runs_the_service_with_the_given_parameters()
        {
            object result;
            string message, filters;
            using (var fv = new FormVisualizer())
                Assert.True(Call("hr_dipendenti", new[] { "VENDITE" }, out result, out message, out filters, 0, "Segreta1", fv));
            Assert.Equal("", message);
            // With proxyAuth 0 the filter text is the raw value; the next test shows -1 prefixing
            // the parameter name instead.
            Assert.Equal("VENDITE", filters);
            Assert.Contains("<columnValue>1001</columnValue>", (string)result);
            Assert.Contains("<columnValue>1003</columnValue>", (string)result);
            // Only matching rows come back: 1001 and 1003 pass under VENDITE, 1002 does not.
            Assert.DoesNotContain("<columnValue>1002</columnValue>", (string)result);
        }

        [Fact]
        public void ServiceCall_with_a_dash_sends_all_parameters_empty_and_a_negative_proxyAuth_names_the_filters()
        {
            object result;
            string message, filters;
            Assert.True(Call("hr_dipendenti", new[] { "-" }, out result, out message, out filters));
            // Splitting on "<currentRow>" yields one more piece than there are tags, so 4 pieces
            // minus 1 means three rows came back with every parameter sent empty.
            Assert.Equal(3, ((string)result).Split(new[] { "<currentRow>" }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal("", filters);

            Assert.True(Call("hr_dipendenti", new[] { "ACQUISTI" }, out result, out message, out filters, -1));
            Assert.Equal("Reparto=ACQUISTI", filters);
        }

        [Fact]
        public void ServiceCall_converts_date_number_and_boolean_parameters()
        {
            // Writes a second service's data file into the portal folder before calling it; rows
            // T1 to T4 are what the assertions below look for.
            File.WriteAllText(Path.Combine(portal.Folder, "HR.hr_turni.csv"),
                "Turno:12;?Giorno:91;?Ore:4;?Notturno:16\nT1;2020-01-10;8;false\nT2;2020-01-10;6;true\nT3;2020-01-11;8;true\nT4;2020-01-12;7.5;false\n");
            object result;
            string message, filters;
            // The day/month/year date selects 2020-01-10, "8" the hours and "0" a false flag,
            // leaving only T1; the filter text joins the raw values with "|".
            Assert.True(Call("hr_turni", new[] { "10/01/2020", "8", "0" }, out result, out message, out filters), message);
            Assert.Contains("T1", (string)result);
            Assert.DoesNotContain("T2", (string)result);
            Assert.Equal("10/01/2020|8|0", filters);

            // With the date empty, 8 hours and a true flag match T3 on 2020-01-11, while T1 fails
            // on the flag.
            Assert.True(Call("hr_turni", new[] { "", "8", "true" }, out result, out message, out filters), message);
            Assert.Contains("T3", (string)result);
            Assert.DoesNotContain("T1", (string)result);

            // A number with decimals is sent as it is.
            Assert.True(Call("hr_turni", new[] { "", 7.5.ToString(), "" }, out result, out message, out filters), message);
            Assert.Contains("T4", (string)result);
            Assert.DoesNotContain("T1", (string)result);
        }

        [Fact]
        public void ServiceCall_asks_for_missing_parameters_in_FormParameters()
        {
            object result;
            string message = null, filters = null;
            bool ok = false;
            string[] asked = null;
            // Dialogs.Run performs the call while the second delegate reads and fills the form
            // that an empty parameter array brings up.
            Dialogs.Run(() => ok = Call("hr_dipendenti", new string[0], out result, out message, out filters), form =>
            {
                var grid = Dialogs.Control<DataGridView>(form, "dataGridView1");
                // The grid holds one row per parameter: name in column 0 (read only), value in
                // column 1 (editable), type in column 2.
                asked = new[] { Dialogs.Control<Label>(form, "labelMethod").Text, (string)grid.Rows[0].Cells[0].Value, (string)grid.Rows[0].Cells[2].Value, grid.Rows.Count.ToString() };
                Assert.True(grid.Rows[0].Cells[0].ReadOnly);
                Assert.False(grid.Rows[0].Cells[1].ReadOnly);
                grid.Rows[0].Cells[1].Value = "ACQUISTI";
                Dialogs.Control<Button>(form, "buttonOK").PerformClick();
            });
            Assert.True(ok, message);
            Assert.Equal(new[] { "hr_dipendenti_Query", "Reparto", "String", "1" }, asked);
            Assert.Equal("ACQUISTI", filters);

            object aborted = "";
            // Cancelling still returns true but leaves the result null, which is why aborted
            // starts out non-null; no form may stay visible afterwards.
            Dialogs.Run(() => ok = Call("hr_dipendenti", new string[0], out aborted, out message, out filters),
                form => Dialogs.Control<Button>(form, "buttonAnnulla").PerformClick());
            Assert.True(ok);
            Assert.Null(aborted);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
        }

        [Fact]
        public void ServiceCall_reports_the_phase_that_failed()
        {
            object result;
            string message, filters;
            // An unknown service fails in phase 1, a wrong WS name in phase 2, an extra parameter
            // in phase 4 and a wrong password in phase 5; each message starts with "Fase n" and a
            // CRLF.
            Assert.False(Call("hr_nessuno", new[] { "-" }, out result, out message, out filters));
            Assert.StartsWith("Fase 1\r\n", message);
            Assert.False(ZProxy.ServiceCall(portal.Url + "/hr_dipendenti?WSDL", "altroWS", "mrossi", "Segreta1", "AZ01", new[] { "-" }, null, out result, out message, out filters, 0));
            Assert.StartsWith("Fase 2\r\n", message);
            Assert.False(Call("hr_dipendenti", new[] { "VENDITE", "troppi" }, out result, out message, out filters));
            Assert.StartsWith("Fase 4\r\n", message);
            Assert.False(Call("hr_dipendenti", new[] { "VENDITE" }, out result, out message, out filters, 0, "sbagliata"));
            Assert.StartsWith("Fase 5\r\n", message);
            Assert.Contains("Login fallita: utente, password o azienda non validi", message);
        }
    }
}
