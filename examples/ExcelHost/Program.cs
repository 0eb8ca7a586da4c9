// Plays Excel for the solleDex add-in: writes the login cookie as the Load wizard would, makes a
// workbook whose active sheet carries Procedure, WS and Filters, starts ThisAddIn on it, calls the
// macro API (SetParams, RefreshData) on its COM object and prints the sheet. Messages the add-in
// shows are printed and closed, as a user would click OK.
using System;
using System.Security.Principal;
using System.Windows.Forms;
using draneZa;
using solleDex;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools.Excel;

namespace ExcelHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("Uso: ExcelHost.exe URL_PORTALE UTENTE PASSWORD AZIENDA PROCEDURA SERVIZIO [FILTERS] [i=valore ...]");
                return 1;
            }
            // Mono's web client resumes on the caller's synchronization context; a WinForms one would
            // wait for the UI thread that waits for the portal's reply, so this host keeps none.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var cookie = new GeneralPurpose.CookieLogin { PortalUrl = args[0], User = args[1], Password = args[2], Environment = args[3] };
            cookie.Write(Application.LocalUserAppDataPath + "\\zTOcookieLogin_" + WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml");

            var excel = new Excel.Application { ActiveWorkbook = new Excel.Workbook() };
            var sheet = new Tools.ApplicationFactory().GetVstoObject(excel.ActiveWorkbook.ActiveSheet);
            sheet.CustomProperties.Add("Procedure", args[4]);
            sheet.CustomProperties.Add("WS", args[5]);
            int next = 6;
            // Without a Filters argument every parameter starts empty ("-"), which SetParams can then fill.
            sheet.CustomProperties.Add("Filters", args.Length > 6 && !args[6].Contains("=") ? args[next++] : "-");

            var messages = new Timer { Interval = 200 };
            messages.Tick += (sender, e) => CloseMessages();
            messages.Start();

            var addIn = new ThisAddIn(excel);
            addIn.HostStartup();
            var macro = (IsolleDexUtilities)addIn.ComAddInObject;
            for (; next < args.Length; next++)
            {
                string[] param = args[next].Split(new[] { '=' }, 2);
                macro.SetParams(int.Parse(param[0]), param[1]);
            }
            macro.RefreshData(1);
            messages.Stop();

            Console.WriteLine("Foglio:");
            int columns = 0;
            while (sheet.Range[Cell(1, columns + 1), Type.Missing].Value2 != null)
                columns++;
            for (int row = 1; sheet.Range[Cell(row, 1), Type.Missing].Value2 != null; row++)
            {
                var values = new string[columns];
                for (int column = 1; column <= columns; column++)
                    values[column - 1] = Convert.ToString(sheet.Range[Cell(row, column), Type.Missing].Value2);
                Console.WriteLine(row + ": " + string.Join(" | ", values));
            }
            Console.WriteLine("Proprietà:");
            for (int i = 1; i <= sheet.CustomProperties.Count; i++)
                Console.WriteLine(sheet.CustomProperties[i].Name + " = " + sheet.CustomProperties[i].Value);
            return 0;
        }

        private static string Cell(int row, int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters + row;
        }

        private static void CloseMessages()
        {
            foreach (Form form in new System.Collections.ArrayList(Application.OpenForms))
            {
                if (!form.GetType().FullName.Contains("MessageBox"))
                    continue;
                // Mono's message box keeps its text in this field.
                var field = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Console.WriteLine("Messaggio [" + form.Text + "]: " + (field != null ? field.GetValue(form) : ""));
                form.Close();
            }
        }
    }
}
