// Example of the libraries: reads the employees (hr_dipendenti) and their shifts (hr_turni) from the
// portal through ZProxy.ServiceCall, builds a letter template on the Word stand-in (merge fields, a
// bookmark, a shifts table joined on Matricola), maps the template's names to the services' columns
// of the same name with WordMaster's grids and writes one document per employee with PrepareDocuments.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using draneZa;
using Word = Microsoft.Office.Interop.Word;

namespace WordMerge
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Uso: WordMerge.exe URL_PORTALE UTENTE PASSWORD AZIENDA CARTELLA_USCITA");
                return 1;
            }
            // Mono's web client resumes on the caller's synchronization context; a WinForms one would
            // wait for the thread that waits for the portal's reply, so this program keeps none.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            string[] services = { "hr_dipendenti", "hr_turni" };
            var results = new string[services.Length];
            for (int i = 0; i < services.Length; i++)
            {
                object result;
                string message, filters;
                if (!ZProxy.ServiceCall(args[0] + "/" + services[i] + "?WSDL", services[i] + "WS", args[1], args[2], args[3], new[] { "-" }, null, out result, out message, out filters, 0))
                {
                    Console.WriteLine(message);
                    return 2;
                }
                results[i] = (string)result;
            }

            var wa = new Word.Application();
            Word.Document wd = wa.Documents.Add();
            wd.Fields.Add(wd.Sections.First.Headers.First.Range, Word.WdFieldType.wdFieldMergeField, "Reparto");
            wd.Content.InsertAfter("Gentile ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Nome");
            wd.Content.InsertAfter(" ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Cognome");
            wd.Content.InsertAfter(" (reparto ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Reparto");
            wd.Content.InsertAfter(", matricola ");
            wd.Bookmarks.Add("Matricola", wd.Content);
            wd.Content.InsertAfter("), i suoi turni:\n");
            Word.Table shifts = wd.Tables.Add(wd.Content, 1, 2);
            shifts.Title = "Turni";
            shifts.Descr = "JOIN(hr_dipendenti.Matricola = Turni.Matricola)";
            wd.Bookmarks.Add("Giorno", shifts.Rows[1].Cells[1].Range);
            wd.Bookmarks.Add("Turno", shifts.Rows[1].Cells[2].Range);
            Directory.CreateDirectory(args[4]);
            wd.SaveAs(Path.Combine(args[4], "Lettera.dotx"));

            var master = new WordSpecific.WordMaster();
            foreach (int i in new[] { 0, 1 })
                master.MetadataGet(services[i], results[i]);
            var fields = new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false };
            master.MailMergeFieldsDatasetGet(wd, fields);
            var bookmarks = new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false };
            master.BookmarksDatasetGet(wd, bookmarks);
            foreach (DataGridView grid in new[] { fields, bookmarks })
                foreach (DataGridViewRow row in grid.Rows)
                    row.Cells[1].Value = master.mdList.FirstOrDefault(c => c.EndsWith("." + row.Cells[0].Value)) ?? "";
            var serviceGrid = new DataGridView { AllowUserToAddRows = false };
            for (int c = 0; c < 5; c++)
                serviceGrid.Columns.Add("C" + c, "C" + c);
            serviceGrid.Rows.Add("1", services[0], "", "", "_main");
            serviceGrid.Rows.Add("2", services[1], "", "", "Turni");

            master.PrepareDocuments(wa, wd, serviceGrid, fields, bookmarks, services, results,
                Path.Combine(args[4], "Lettera_<hr_dipendenti.Matricola>.pdf"), "", false);

            foreach (string file in Directory.GetFiles(args[4], "Lettera_*.pdf").OrderBy(f => f))
            {
                Console.WriteLine("== " + file);
                Console.WriteLine(File.ReadAllText(file));
            }
            return 0;
        }
    }
}
