/*
 * Exercises WordMaster against an Interop Word application. Each test builds a small letter
 * template and feeds two row-set XML strings: a main employee service and a child shift service.
 * The tests check the mapping grids, the parsed data sets, the generated documents, and the
 * settings saved in the template or under a template name. Grids mimics the mapping window:
 * MetadataGet runs for both services before the field and bookmark grids are filled and mapped.
 * PrepareDocuments then takes those grids plus parallel arrays of service names and XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static draneZa.WordSpecific;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>
    /// Each test gets its own Word application, WordMaster and temp folder. The culture is set to
    /// it-IT for the date checks and restored in Dispose along with deleting the folder.
    /// </summary>
    public class WordSpecificTests : IDisposable
    {
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "word_" + Guid.NewGuid().ToString("N"));
        private readonly Word.Application wa = new Word.Application();
        private readonly WordMaster master = new WordMaster();

        // Main service: two employees; child service: their shifts (2015-03-01 noon UTC in milliseconds).
        private const string Employees = "<webRowSet><metadata>" +
            "<column-definition><column-index>1</column-index><column-label>Matricola</column-label><column-type>12</column-type></column-definition>" +
            "<column-definition><column-index>2</column-index><column-label>Nome</column-label><column-type>12</column-type></column-definition>" +
            "<column-definition><column-index>3</column-index><column-label>Reparto</column-label><column-type>12</column-type></column-definition>" +
            "<column-definition><column-index>4</column-index><column-label>Assunzione</column-label><column-type>91</column-type></column-definition>" +
            "</metadata><data>" +
            "<currentRow><columnValue>1001</columnValue><columnValue>Mario Rossi</columnValue><columnValue>VENDITE</columnValue><columnValue>1425211200000</columnValue></currentRow>" +
            "<currentRow><columnValue>1002</columnValue><columnValue>Anna Verdi</columnValue><columnValue>ACQUISTI</columnValue><columnValue></columnValue></currentRow>" +
            "</data></webRowSet>";
        /// <summary>
        /// The first column carries the optional column-name and column-type-name elements. The
        /// second has a non-numeric column-index and lacks both, yet the metadata list reports it
        /// as index 2 with empty name and type.
        /// </summary>
        private const string Shifts = "<webRowSet><metadata>" +
            "<column-definition><column-index>1</column-index><column-label>Matricola</column-label><column-name>MATR</column-name><column-type>12</column-type><column-type-name>VARCHAR</column-type-name></column-definition>" +
            "<column-definition><column-index>x</column-index><column-label>Turno</column-label><column-type>12</column-type></column-definition>" +
            "</metadata><data>" +
            "<currentRow><columnValue>1001</columnValue><columnValue>Mattino</columnValue></currentRow>" +
            "<currentRow><columnValue>1002</columnValue><columnValue>Sera</columnValue></currentRow>" +
            "<currentRow><columnValue>1001</columnValue><columnValue>Notte</columnValue></currentRow>" +
            "</data></webRowSet>";

        public WordSpecificTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
            Directory.Delete(folder, true);
        }

        /// <summary>A letter: merge fields in body and header, a bookmark, a footer field and a shifts table joined on Matricola.</summary>
        private Word.Document Template()
        {
            // The pieces are appended in order: a header merge field, body text with three merge
            // fields and a Matricola bookmark, a one-cell table, then a footer merge field. The
            // expected output of the PrepareDocuments tests follows this order.
            Word.Document wd = wa.Documents.Add();
            Word.Range header = wd.Sections.First.Headers.First.Range;
            header.InsertAfter("Reparto ");
            wd.Fields.Add(header, Word.WdFieldType.wdFieldMergeField, "Reparto");
            wd.Content.InsertAfter("Gentile ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Nome");
            wd.Content.InsertAfter(" del reparto ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Reparto");
            wd.Content.InsertAfter(", matricola ");
            wd.Bookmarks.Add("Matricola", wd.Content);
            wd.Content.InsertAfter(", assunzione ");
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Assunzione");
            wd.Content.InsertAfter("\n");
            // The table title Turni matches the alias in column 4 of the services grid, and its
            // description holds the JOIN condition that picks the child rows for each main row.
            Word.Table table = wd.Tables.Add(wd.Content, 1, 1);
            table.Title = "Turni";
            table.Descr = "JOIN(hr_dipendenti.Matricola = Turni.Matricola)";
            // The bookmark fills the single cell, which receives one line per joined child row, so
            // employee 1001 gets Mattino and then Notte.
            wd.Bookmarks.Add("Turno", table.Rows[1].Cells[1].Range);
            wd.Fields.Add(wd.Sections.First.Footers.First.Range, Word.WdFieldType.wdFieldMergeField, "Nome");
            // Saving gives the template a FullName, which later tests compare against the document
            // left open.
            wd.SaveAs(Path.Combine(folder, "Lettera.dotx"));
            return wd;
        }

        /// <summary>
        /// Turning off the new-row line keeps Rows to only the rows a test adds. The BindingContext
        /// lets binding work while the grid is on no form.
        /// </summary>
        private static DataGridView Grid(int columns)
        {
            var grid = new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false };
            for (int i = 0; i < columns; i++)
                grid.Columns.Add("C" + i, "C" + i);
            return grid;
        }

        /// <summary>
        /// The pairs alternate name and value. A row whose first cell equals a name at an even
        /// position gets the following value, and every other row is blanked. For example,
        /// Map(grid, "Nome", "x") sets the Nome row to "x" and the Reparto row to "".
        /// </summary>
        private static void Map(DataGridView grid, params string[] pairs)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                int at = Array.IndexOf(pairs, (string)row.Cells[0].Value);
                row.Cells[1].Value = at >= 0 && at % 2 == 0 ? pairs[at + 1] : "";
            }
        }

        /// <summary>The three grids as the mapping window fills them from the template and the services.</summary>
        private void Grids(Word.Document wd, out DataGridView services, out DataGridView fields, out DataGridView bookmarks)
        {
            // The first call builds the list of qualified column names. The order of calls fixes
            // the order of that list, while the per-column details end up as those of the shift
            // service.
            master.MetadataGet("hr_dipendenti", Employees);
            master.MetadataGet("hr_turni", Shifts);
            fields = new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false };
            // The template has Reparto twice and Nome in the body and footer, yet the grid gets
            // one row per distinct field name.
            master.MailMergeFieldsDatasetGet(wd, fields);
            Map(fields, "Nome", "hr_dipendenti.Nome", "Reparto", "hr_dipendenti.Reparto", "Assunzione", "hr_dipendenti.Assunzione");
            bookmarks = new DataGridView { BindingContext = new BindingContext(), AllowUserToAddRows = false };
            master.BookmarksDatasetGet(wd, bookmarks);
            Map(bookmarks, "Matricola", "hr_dipendenti.Matricola", "Turno", "hr_turni.Turno");
            // Five columns, as in the mapping window: number, service name, two unused cells, and
            // alias. "_main" marks the main service, and "Turni" links the second service to the
            // table with that title.
            services = Grid(5);
            services.Rows.Add("1", "hr_dipendenti", "", "", "_main");
            services.Rows.Add("2", "hr_turni", "", "", "Turni");
        }

        [Fact]
        public void Mapping_grids_list_the_template_fields_bookmarks_and_service_columns()
        {
            Word.Document wd = Template();
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            // The list starts with an empty entry, then each service's columns prefixed with the
            // service name.
            Assert.Equal(new[] { "", "hr_dipendenti.Matricola", "hr_dipendenti.Nome", "hr_dipendenti.Reparto", "hr_dipendenti.Assunzione", "hr_turni.Matricola", "hr_turni.Turno" }, master.mdList);
            Assert.Equal(new[] { "1:Matricola:MATR:VARCHAR", "2:Turno::" }, master.mdColl.Select(m => m.index + ":" + m.label + ":" + m.name + ":" + m.type));
            Assert.Equal(new[] { "Nome", "Reparto", "Assunzione" }, fields.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
            Assert.Equal(new[] { "Matricola", "Turno" }, bookmarks.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
            Assert.Equal(new[] { "Word Bookmark", "WebService Field" }, bookmarks.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
        }

        [Fact]
        public void Service_data_gives_qualified_columns_dates_file_names_and_join_checks()
        {
            // Column names are prefixed with the service name. The type-91 column turns epoch
            // milliseconds into a local short date, and an empty value stays "".
            DataSet ds = master.DataFromWsGet("hr_dipendenti", Employees);
            DataSet inner = master.DataFromWsGet("hr_turni", Shifts);
            Assert.Equal("hr_dipendenti.Assunzione", ds.Tables[0].Columns[3].ColumnName);
            Assert.Equal(new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToShortDateString(), ds.Tables[0].Rows[0][3]);
            Assert.Equal("", ds.Tables[0].Rows[1][3]);
            // Input that is only a blank yields a table with no columns.
            Assert.Empty(master.DataFromWsGet("x", " ").Tables[0].Columns.Cast<DataColumn>());

            System.Data.DataRow dr = ds.Tables[0].Rows[0];
            // Each placeholder in angle brackets is replaced by the row's value; an unknown one
            // becomes empty, hence the trailing underscore before ".pdf".
            Assert.Equal("Out_1001_VENDITE_.pdf", master.DecodeFileName("Out_<hr_dipendenti.Matricola>_<hr_dipendenti.Reparto>_<nessuno>.pdf", ds, dr));
            // Shift row 2 has Matricola 1001 like the main row, so the join holds; shift row 1 has
            // 1002, so it fails.
            Assert.True(master.WsJoin(ds, dr, inner, inner.Tables[0].Rows[2], "hr_dipendenti.Matricola = hr_turni.Matricola"));
            Assert.False(master.WsJoin(ds, dr, inner, inner.Tables[0].Rows[1], "hr_dipendenti.Matricola = hr_turni.Matricola"));
            // A condition that names neither service, or an empty one, does not restrict the rows
            // and returns true.
            Assert.True(master.WsJoin(ds, dr, inner, inner.Tables[0].Rows[1], "a.x = b.y"));
            Assert.True(master.WsJoin(ds, dr, inner, inner.Tables[0].Rows[1], ""));

            DataGridView bookmarks = Grid(2);
            bookmarks.Rows.Add("Codice", "hr_dipendenti.Matricola");
            bookmarks.Rows.Add("Perso", "hr_dipendenti.Manca");
            Assert.Equal("1001", master.GetBookmarkValue(bookmarks, "Codice", ds, dr));
            // A mapping to a missing column and a bookmark with no mapping both give "".
            Assert.Equal("", master.GetBookmarkValue(bookmarks, "Perso", ds, dr));
            Assert.Equal("", master.GetBookmarkValue(bookmarks, "Assente", ds, dr));
        }

        [Fact]
        public void PrepareDocuments_writes_a_document_per_main_row_with_its_child_rows()
        {
            Word.Document wd = Template();
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            // A path with a placeholder makes one output file per main row, named from that row.
            string individual = Path.Combine(folder, "Out_<hr_dipendenti.Matricola>.pdf");
            // Service names and XML strings are matched by position. The additive path is empty
            // and the final flag is false.
            master.PrepareDocuments(wa, wd, services, fields, bookmarks, new[] { "hr_dipendenti", "hr_turni" }, new[] { Employees, Shifts }, individual, "", false);

            string date = new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToShortDateString();
            // The file holds the header, the body with the joined shifts for 1001 only, then the
            // footer. The second letter's hire date is blank because its source value was empty.
            Assert.Equal("Reparto VENDITE\nGentile Mario Rossi del reparto VENDITE, matricola 1001, assunzione " + date + "\nMattino\nNotte\n\nMario Rossi",
                File.ReadAllText(Path.Combine(folder, "Out_1001.pdf")));
            Assert.Equal("Reparto ACQUISTI\nGentile Anna Verdi del reparto ACQUISTI, matricola 1002, assunzione \nSera\n\nAnna Verdi",
                File.ReadAllText(Path.Combine(folder, "Out_1002.pdf")));
            // Once the run is over, only the template is open, and its merge fields still show
            // their «Nome» placeholders.
            Word.Document reopened = wa.Documents.Cast<Word.Document>().Single();
            Assert.Equal(wd.FullName, reopened.FullName);
            Assert.Contains("«Nome»", reopened.Content.Text);
        }

        [Fact]
        public void PrepareDocuments_joins_the_rows_into_an_additive_file()
        {
            Word.Document wd = Template();
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            // An empty second service and an empty individual path give only the additive file.
            // Its letters are separated by a page break, shown as \f, and no numbered intermediate
            // files remain.
            string additive = Path.Combine(folder, "Tutte.docx");
            Dialogs.Run(() => master.PrepareDocuments(wa, wd, services, fields, bookmarks, new[] { "hr_dipendenti", "" }, new[] { Employees, "" }, "", additive, false));
            string all = File.ReadAllText(additive);
            Assert.Contains("Gentile Mario Rossi", all);
            Assert.Contains("\f", all);
            Assert.Contains("Gentile Anna Verdi", all);
            Assert.False(File.Exists(Path.Combine(folder, "Tutte0.docx")));
            Assert.False(File.Exists(Path.Combine(folder, "Tutte1.docx")));

            Word.Document again = wa.Documents.Cast<Word.Document>().Single();
            // The second run writes both an individual file and the additive one, which must still
            // hold the second employee's letter.
            Dialogs.Run(() => master.PrepareDocuments(wa, again, services, fields, bookmarks, new[] { "hr_dipendenti" }, new[] { Employees },
                Path.Combine(folder, "Uno_<hr_dipendenti.Matricola>.docx"), additive, false));
            Assert.True(File.Exists(Path.Combine(folder, "Uno_1001.docx")));
            Assert.Contains("Gentile Anna Verdi", File.ReadAllText(additive));
        }

        [Fact]
        public void PrepareDocuments_with_Autoexec_leaves_documents_open_without_stored_settings()
        {
            Word.Document wd = Template();
            // A stored main-service property on the template must not be carried into the
            // generated documents.
            wd.CustomDocumentProperties.Add("drareLor_WSMain", false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, "hr_dipendenti");
            wd.SaveAs(wd.FullName);
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            master.PrepareDocuments(wa, wd, services, fields, bookmarks, new[] { "hr_dipendenti" }, new[] { Employees }, "", "", true);
            Word.Document[] open = wa.Documents.Cast<Word.Document>().ToArray();
            // With the final flag true, the two generated documents stay open and the template is
            // not among them. Both lose every custom property and get the keyword marking them as
            // generated.
            Assert.Equal(2, open.Length);
            Assert.All(open, d => Assert.Empty((System.Collections.IEnumerable)d.CustomDocumentProperties));
            Assert.All(open, d => Assert.Equal("drareLor Generated", d.BuiltInDocumentProperties["Keywords"].Value));
            Assert.Contains("Gentile Anna Verdi", open[1].Content.Text);
        }

        [Fact]
        public void PrepareDocuments_says_No_Data_on_an_empty_result_and_blank_mappings_empty_fields()
        {
            Word.Document wd = Template();
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            // The metadata is kept but the data element is emptied, so there are no rows and the
            // message box reads No Data!!.
            string empty = Employees.Substring(0, Employees.IndexOf("<data>")) + "<data></data></webRowSet>";
            Assert.Equal(new[] { "No Data!!" }, Dialogs.Run(() => master.PrepareDocuments(wa, wd, services, fields, bookmarks, new[] { "hr_dipendenti" }, new[] { empty }, "", "", true)));

            // Nome now points to a column that does not exist, and Map blanks every other mapping,
            // so both body fields get empty text and end up locked.
            Map(fields, "Nome", "hr_dipendenti.Manca");
            DataSet ds = master.DataFromWsGet("hr_dipendenti", Employees);
            Word.Field[] body = wd.Fields.Cast<Word.Field>().Take(2).ToArray();
            master.UpdateField(fields, body[0], ds, ds.Tables[0].Rows[0]);
            master.UpdateField(fields, body[1], ds, ds.Tables[0].Rows[0]);
            Assert.Equal(new[] { "", "" }, body.Select(f => f.Result.Text));
            Assert.All(body, f => Assert.True(f.Locked));
        }

        [Fact]
        public void Template_settings_saved_in_the_template_load_back()
        {
            Word.Document wd = Template();
            DataGridView fields = Grid(2);
            fields.Rows.Add("Nome", "hr_dipendenti.Nome");
            fields.Rows.Add("Reparto", "");
            DataGridView bookmarks = Grid(2);
            bookmarks.Rows.Add("Matricola", "hr_dipendenti.Matricola");
            // A bookmark value without a service prefix loads back qualified with the main service
            // name. The row with an empty mapping is not stored.
            bookmarks.Rows.Add("Codice", "Matricola");
            master.drareLor_MasterApplication = "solleDex";
            master.drareLor_MasterPwd = "Segreta1";
            master.drareLor_WSMain = "hr_dipendenti";
            master.SaveTemplateAsDRARELOR(wd, fields, bookmarks);
            Assert.NotEqual("", wd.BuiltInDocumentProperties["Keywords"].Value);
            // The stored password differs from the plain text, yet it loads back equal to it.
            Assert.NotEqual("Segreta1", wd.CustomDocumentProperties["drareLor_MasterPwd"].Value);

            var loaded = new WordMaster();
            Assert.True(loaded.LoadTemplateAsDRARELOR(wd));
            Assert.Equal(new[] { "solleDex", "Segreta1", "hr_dipendenti" }, new[] { loaded.drareLor_MasterApplication, loaded.drareLor_MasterPwd, loaded.drareLor_WSMain });
            Assert.Equal(new Dictionary<string, string> { { "Nome", "hr_dipendenti.Nome" } }, loaded.drareLor_WSMainFieldsMap);
            Assert.Equal(new Dictionary<string, string> { { "Matricola", "hr_dipendenti.Matricola" }, { "Codice", "hr_dipendenti.Matricola" } }, loaded.drareLor_WSMainBookmsMap);

            // A second save with fewer mappings leaves none of the first behind.
            fields.Rows[0].Cells[1].Value = "";
            bookmarks.Rows[1].Cells[1].Value = "";
            master.SaveTemplateAsDRARELOR(wd, fields, bookmarks);
            // A fresh instance is used so nothing from the first load can leak into the second.
            var again = new WordMaster();
            again.LoadTemplateAsDRARELOR(wd);
            Assert.Empty(again.drareLor_WSMainFieldsMap);
            Assert.Equal(new Dictionary<string, string> { { "Matricola", "hr_dipendenti.Matricola" } }, again.drareLor_WSMainBookmsMap);
        }

        [Fact]
        public void Template_settings_from_the_mapping_grids_load_back_with_a_field_used_twice_and_a_child_service_bookmark()
        {
            Word.Document wd = Template();
            // A second Nome merge field still gives a single Nome entry. The child-service
            // bookmark keeps its hr_turni prefix rather than taking the main service's.
            wd.Fields.Add(wd.Content, Word.WdFieldType.wdFieldMergeField, "Nome");
            DataGridView services, fields, bookmarks;
            Grids(wd, out services, out fields, out bookmarks);
            master.drareLor_MasterApplication = "solleDex";
            master.drareLor_WSMain = "hr_dipendenti";
            master.SaveTemplateAsDRARELOR(wd, fields, bookmarks);

            var loaded = new WordMaster();
            loaded.LoadTemplateAsDRARELOR(wd);
            Assert.Equal(new Dictionary<string, string> { { "Nome", "hr_dipendenti.Nome" }, { "Reparto", "hr_dipendenti.Reparto" }, { "Assunzione", "hr_dipendenti.Assunzione" } }, loaded.drareLor_WSMainFieldsMap);
            Assert.Equal(new Dictionary<string, string> { { "Matricola", "hr_dipendenti.Matricola" }, { "Turno", "hr_turni.Turno" } }, loaded.drareLor_WSMainBookmsMap);
        }

        [Fact]
        public void Settings_per_template_and_user_save_and_read_back()
        {
            DataGridView services = Grid(5);
            services.Rows.Add("1", "hr_dipendenti", "", "", "");
            services.Rows.Add("2", "hr_turni", "", "", "Turni");
            // The third row sets only two cells, so its other cells stay null.
            services.Rows.Add("3", "hr_ferie");
            DataGridView fields = Grid(2);
            fields.Rows.Add("Nome", "hr_dipendenti.Nome");
            fields.Rows.Add("Vuoto", "");
            DataGridView bookmarks = Grid(2);
            bookmarks.Rows.Add("Matricola", "hr_dipendenti.Matricola");
            master.SaveParam("Lettera.dotx", "hr_dipendenti", services.Rows.Cast<DataGridViewRow>().ToList(), fields, bookmarks, "Out_<hr_dipendenti.Matricola>.pdf", "Tutte.docx");

            DataGridView services2 = Grid(5);
            services2.Rows.Add("1", "hr_dipendenti", "", "", "");
            services2.Rows.Add("2", "hr_turni", "", "", "");
            // Aliases are read back by template name. The main service, saved with an empty alias,
            // comes back as "_main", and Turni is restored.
            master.ReadParamAnte("Lettera.dotx", services2);
            Assert.Equal(new[] { "_main", "Turni" }, services2.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[4].Value));

            DataGridView fields2 = Grid(2);
            fields2.Rows.Add("Nome", "");
            fields2.Rows.Add("Vuoto", "");
            DataGridView bookmarks2 = Grid(2);
            bookmarks2.Rows.Add("Matricola", "");
            string individual, additive;
            // Mappings are restored into the rows with matching names, and an empty mapping stays
            // empty. The two output paths come back through the out parameters.
            master.ReadParamPost("Lettera.dotx", fields2, bookmarks2, out individual, out additive);
            Assert.Equal(new[] { "hr_dipendenti.Nome", "" }, fields2.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
            Assert.Equal("hr_dipendenti.Matricola", bookmarks2.Rows[0].Cells[1].Value);
            Assert.Equal(new[] { "Out_<hr_dipendenti.Matricola>.pdf", "Tutte.docx" }, new[] { individual, additive });

            // A template name with nothing saved gives empty strings for both paths.
            master.ReadParamPost("Nessuno.dotx", fields2, bookmarks2, out individual, out additive);
            Assert.Equal(new[] { "", "" }, new[] { individual, additive });
        }
    }
}
