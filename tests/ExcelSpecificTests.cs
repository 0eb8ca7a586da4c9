/*
 * Drives ExcelSpecific.TransferXMLToSheet against a worksheet with webRowSet XML, JSON, delimited
 * text and SOAP replies that carry Record elements or CSV. It checks cells, number formats, list
 * objects, workbook connections, generated macro modules and error strings. Each test instance
 * owns a fresh sheet and FormVisualizer. The constructor switches the thread to it-IT and seeds
 * two cells, and Dispose restores the culture and closes the visualizer. The Cell and Row helpers
 * read back Value2, so assertions see raw cell contents, while EncryptCredentials and
 * DelimiterDiscover are called directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using draneZa;
using raldeVik;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Tools = Microsoft.Office.Tools.Excel;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and calls Dispose after it, so the culture
    /// switch, the seeded cells and the visualizer never carry over from one test into the next.
    /// </summary>
    public class ExcelSpecificTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the culture in force
        /// before the switch to it-IT, which Dispose puts back.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        private readonly Tools.Worksheet sheet = new Tools.Worksheet(new Excel.Worksheet());
        /// <summary>
        /// Passed as the third argument to some transfers and as null to others, so both cases are
        /// exercised; Dispose closes it.
        /// </summary>
        private readonly FormVisualizer fv = new FormVisualizer();

        // 2015-03-01 and 2018-09-15 at noon UTC, in milliseconds.
        private const string WebRowSet = "<?xml version=\"1.0\"?><webRowSet><metadata>" +
            "<column-definition><column-index>1</column-index><column-label>Matricola</column-label><column-type>12</column-type></column-definition>" +
            "<column-definition><column-index>2</column-index><column-label>Assunzione</column-label><column-type>91</column-type></column-definition>" +
            "<column-definition><column-index>3</column-index><column-label>Ore</column-label><column-type>4</column-type></column-definition>" +
            "</metadata><data>" +
            "<currentRow><columnValue>1001</columnValue><columnValue>1425211200000</columnValue><columnValue>40</columnValue></currentRow>" +
            "<currentRow><columnValue>1002</columnValue><columnValue></columnValue><columnValue>30</columnValue></currentRow>" +
            "</data></webRowSet>";

        public ExcelSpecificTests()
        {
            // Fixes the culture so that the expected date text and local date-time string come out
            // in the day-first Italian form on any machine.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
            // Old content in A1 and A5 shows what a transfer overwrites, clears or leaves alone: a
            // filling transfer replaces A1 with a header and empties A5, while the
            // macro-generating path keeps A1.
            sheet.Range["A1", Type.Missing].set_Value(Type.Missing, "vecchio titolo");
            sheet.Range["A5", Type.Missing].set_Value(Type.Missing, "vecchio dato");
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
            fv.Close();
        }

        /// <summary>
        /// Value2 returns the raw value without date or currency conversion, and null for an empty
        /// cell, which the Assert.Null checks rely on.
        /// </summary>
        private object Cell(string address)
        {
            return sheet.Range[address, Type.Missing].Value2;
        }

        /// <summary>
        /// Reads the cells of one row from column A onward as strings, and Convert.ToString turns
        /// an empty cell's null into an empty string. Example: Row(2, 3) reads A2, B2 and C2.
        /// Letters are built one character at a time, so only the first 26 columns can be read this
        /// way, which is why the test past Z uses Cell.
        /// </summary>
        private string[] Row(int row, int columns)
        {
            return Enumerable.Range(0, columns).Select(c => Convert.ToString(Cell((char)('A' + c) + row.ToString()))).ToArray();
        }

        [Fact]
        public void WebRowSet_records_fill_header_and_rows_after_clearing_old_rows()
        {
            // An empty string means success. The fourth argument is 1 here and 0 in the next test,
            // and the two tests expect different text for the same date column.
            Assert.Equal("", ExcelSpecific.TransferXMLToSheet(WebRowSet, sheet, fv, 1, null, "hr_dipendenti"));
            Assert.Equal(new[] { "Matricola", "Assunzione", "Ore" }, Row(1, 3));
            // The millisecond value in the second column is written as a date only, day first
            // under it-IT, and the empty columnValue of the next row gives an empty cell.
            Assert.Equal(new[] { "1001", "01/03/2015", "40" }, Row(2, 3));
            Assert.Equal(new[] { "1002", "", "30" }, Row(3, 3));
            // A5 lies below the two new data rows, so the transfer must clear old rows beyond the
            // new data and not only overwrite.
            Assert.Null(Cell("A5"));
            // The text format covers whole data columns, including the second data row, and also
            // the date column; only the column with type code 4 keeps General.
            Assert.Equal("@", sheet.Range["A3", Type.Missing].NumberFormat);
            Assert.Equal("@", sheet.Range["B2", Type.Missing].NumberFormat);
            Assert.Equal("General", sheet.Range["C2", Type.Missing].NumberFormat);
        }

        [Fact]
        public void WebRowSet_columns_mode_writes_each_cell_and_full_dates()
        {
            Assert.Equal("", ExcelSpecific.TransferXMLToSheet(WebRowSet, sheet, null, 0));
            // The expected text converts the same instant from UTC to local time and formats it
            // with the current it-IT culture, so the check holds in any time zone.
            Assert.Equal(new[] { "1001", new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString(), "40" }, Row(2, 3));
            Assert.Equal("@", sheet.Range["A2", Type.Missing].NumberFormat);
            Assert.Equal("@", sheet.Range["B2", Type.Missing].NumberFormat);
            Assert.Equal("General", sheet.Range["C2", Type.Missing].NumberFormat);
        }

        [Fact]
        public void Column_letters_go_past_Z()
        {
            // Builds twenty-eight numeric columns labelled C1 to C28; the document has no XML
            // declaration, and the transfer accepts it anyway.
            string columns = string.Concat(Enumerable.Range(1, 28).Select(i =>
                "<column-definition><column-index>" + i + "</column-index><column-label>C" + i + "</column-label><column-type>4</column-type></column-definition>"));
            string values = string.Concat(Enumerable.Range(1, 28).Select(i => "<columnValue>" + i + "</columnValue>"));
            ExcelSpecific.TransferXMLToSheet("<webRowSet><metadata>" + columns + "</metadata><data><currentRow>" + values + "</currentRow></data></webRowSet>", sheet, null, 1);
            // Column letters must roll past Z: column 27 is AA and column 28 is AB, so the label
            // and the value land in AB1 and AB2. The value is compared with the string "28", so it
            // is stored as text.
            Assert.Equal("C28", Cell("AB1"));
            Assert.Equal("28", Cell("AB2"));
        }

        [Fact]
        public void Json_array_of_objects_fills_columns_in_order_of_appearance_or_colpos()
        {
            // Headers come from the keys of the row objects in the order they first appear, and
            // the non-ASCII name is kept.
            ExcelSpecific.TransferXMLToSheet("{\"righe\":[{\"Nome\":\"Mario\",\"Ore\":40},{\"Nome\":\"Niccolò\",\"Ore\":30}]}", sheet, null);
            Assert.Equal(new[] { "Nome", "Ore" }, Row(1, 2));
            Assert.Equal(new[] { "Niccolò", "30" }, Row(3, 2));
            // The string column gets the text format, and the numeric column keeps General.
            Assert.Equal("@", sheet.Range["A2", Type.Missing].NumberFormat);
            Assert.Equal("General", sheet.Range["B2", Type.Missing].NumberFormat);

            // A colpos array overrides the key order, so the same keys come out as Ore then Nome,
            // and this second call overwrites the header left by the first.
            ExcelSpecific.TransferXMLToSheet("{\"colpos\":[\"Ore\",\"Nome\"],\"righe\":[{\"Nome\":\"Mario\",\"Ore\":40}]}", sheet, null);
            Assert.Equal(new[] { "Ore", "Nome" }, Row(1, 2));
            Assert.Equal(new[] { "40", "Mario" }, Row(2, 2));
        }

        [Fact]
        public void Delimited_text_fills_rows_from_the_second_and_headers_from_prefixes()
        {
            // A header field with a colon is split into its prefix, written to row 1, and its
            // name, written to row 2. Data therefore starts in row 3 and the third line lands in
            // row 4. Example: "HR:Nome" gives A1 "HR" and A2 "Nome".
            ExcelSpecific.TransferXMLToSheet("HR:Nome;HR:Ore\nMario;40\nAnna;30", sheet, null);
            Assert.Equal(new[] { "HR", "HR" }, Row(1, 2));
            Assert.Equal(new[] { "Nome", "Ore" }, Row(2, 2));
            Assert.Equal(new[] { "Anna", "30" }, Row(4, 2));
        }

        [Fact]
        public void Error_messages_for_unusable_input()
        {
            // Each of these inputs maps to a fixed message and not to an exception: XML with
            // another root, a webRowSet root with no children, and an empty string, which is not
            // read as delimited text.
            Assert.Equal("XML not is webRowSet!!", ExcelSpecific.TransferXMLToSheet("<risultato/>", sheet, null));
            Assert.Equal("Root node has no childrens!!", ExcelSpecific.TransferXMLToSheet("<webRowSet/>", sheet, null));
            Assert.Equal("Error Loading XML string!!", ExcelSpecific.TransferXMLToSheet("", sheet, null));
            // With BIParams set to small the input must be XML, so delimited text that the plain
            // path accepts fails to load here, while XML with the wrong root still gets the
            // webRowSet message.
            Assert.Equal("Error Loading XML string!!", ExcelSpecific.TransferXMLToSheet("Nome;Ore", sheet, null, BIParams: "small"));
            Assert.Equal("XML not is webRowSet!!", ExcelSpecific.TransferXMLToSheet("<risultato/>", sheet, null, BIParams: "small"));
        }

        /// <summary>
        /// Wraps a records payload in a SOAP envelope whose metadata element names each field with
        /// a type code. The payload is inserted unescaped, so callers can pass either Record
        /// elements or CSV text.
        /// </summary>
        private static string BIReply(string records)
        {
            return "<?xml version=\"1.0\"?><S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body>" +
                "<ns2:zplg_TabularQueryResponse xmlns:ns2=\"http://zplg.ws.localhost/\"><Type><metadata><Nome>12</Nome><Ore>4</Ore></metadata></Type>" +
                "<Records>" + records + "</Records></ns2:zplg_TabularQueryResponse></S:Body></S:Envelope>";
        }

        [Fact]
        public void BI_reply_fills_records_as_fields_or_as_one_csv_record()
        {
            // Each Record element becomes a row and its child elements become the fields, with the
            // metadata element names as headers.
            Assert.Equal("", ExcelSpecific.TransferXMLToSheet(BIReply("<Record><Nome>Mario</Nome><Ore>40</Ore></Record><Record><Nome>Anna</Nome><Ore>30</Ore></Record>"),
                sheet, fv, BIParams: "small"));
            Assert.Equal(new[] { "Nome", "Ore" }, Row(1, 2));
            Assert.Equal(new[] { "Anna", "30" }, Row(3, 2));
            Assert.Equal("@", sheet.Range["A2", Type.Missing].NumberFormat);

            // CSV text inside Records is read as one delimited block: the first line gives the
            // headers, and data follows.
            Assert.Equal("", ExcelSpecific.TransferXMLToSheet(BIReply("Nome;Ore\nLuca;20"), sheet, null, BIParams: "small"));
            Assert.Equal(new[] { "Nome", "Ore" }, Row(1, 2));
            Assert.Equal(new[] { "Luca", "20" }, Row(2, 2));
            // Only one data row comes in this time, so the second row left by the previous call
            // must be cleared.
            Assert.Null(Cell("A3"));
        }

        [Fact]
        public void PPMTable_adds_a_list_object_and_a_workbook_connection()
        {
            var book = new Tools.Workbook("Cartel1");
            // Passing a workbook, a table name, a description, an empty URL and true makes the
            // transfer wrap the filled range in a list object and register a connection on the
            // workbook.
            Assert.Equal("", ExcelSpecific.TransferXMLToSheet(WebRowSet, sheet, fv, 1, book, "hr_dipendenti", "Dipendenti", "", true));
            Excel.ListObject table = sheet.ListObjects.Single();
            Assert.Equal("hr_dipendenti", table.Name);
            // Row, column, last row and last column of 1, 1, 3, 3 mean A1:C3: one header row, two
            // data rows and three columns.
            Assert.Equal(new[] { 1, 1, 3, 3 }, new[] { table.Range.Row, table.Range.Column, table.Range.LastRow, table.Range.LastColumn });
            Excel.WorkbookConnection connection = book.Connections.Single();
            // The connection takes the table name and the description, a worksheet connection
            // string that ends in a NUL character after the workbook name, and a command text made
            // of the workbook name, an exclamation mark and the table name.
            Assert.Equal(new[] { "hr_dipendenti", "Dipendenti", "WORKSHEET;Cartel1\0", "Cartel1!hr_dipendenti" },
                new[] { connection.Name, connection.Description, connection.ConnectionString, connection.CommandText });
            Assert.Equal("1001", Cell("A2"));

            var biBook = new Tools.Workbook("Cartel2");
            // A BI reply on the same sheet adds a second list object, hence Last, and its
            // connection goes to the workbook passed in this call.
            ExcelSpecific.TransferXMLToSheet(BIReply("<Record><Nome>Mario</Nome><Ore>40</Ore></Record>"), sheet, null, 1, biBook, "ore", "Ore", "", true, BIParams: "small");
            Assert.Equal("ore", sheet.ListObjects.Last().Name);
            Assert.Equal("Cartel2!ore", biBook.Connections.Single().CommandText);
        }

        [Fact]
        public void PowerQ_saves_a_new_workbook_and_writes_the_query_macro_in_a_new_module()
        {
            var book = new Tools.Workbook("Cartel1");
            string result = null;
            // With a URL, then false and true, and credentials, the transfer writes a macro
            // instead of filling the sheet; the test compares the result of Dialogs.Run with the
            // expected dialog text.
            var messages = Dialogs.Run(() => result = ExcelSpecific.TransferXMLToSheet(WebRowSet, sheet, null, 1, book, "hr_dipendenti", "Dipendenti",
                "http://127.0.0.1:8080/servlet/hr_dipendenti", false, true, "mrossi", "Segreta1", "AZ01"));
            Assert.Equal("", result);
            // The workbook gets a macro-enabled extension and a non-empty path, so it has been
            // saved.
            Assert.Equal("Cartel1.xlsm", book.Name);
            Assert.NotEqual("", book.Path);
            // The sheet stays as it was: the seeded title remains and no data appears.
            Assert.Equal("vecchio titolo", Cell("A1"));
            Assert.Null(Cell("A2"));
            var module = book.VBProject.VBComponents.Single().CodeModule;
            string code = module.get_Lines(1, module.CountOfLines);
            Assert.StartsWith("Public Sub PowerQueryAdd_hr_dipendenti()", code);
            // The generated code must carry the URL wrapped in doubled quotes, and the user name
            // inside a SOAP element of the request it builds.
            Assert.Contains("url = \"\"http://127.0.0.1:8080/servlet/hr_dipendenti\"\"", code);
            Assert.Contains("<tns:m_UserName>mrossi</tns:m_UserName>", code);
            Assert.EndsWith("End Sub", code);
            Assert.Equal(new[] { "E' stata generata una macro dal nome 'PowerQueryAdd_hr_dipendenti' che deve essere eseguita manualmente per generare la Power Query che utilizza il corrispondente WS!!" }, messages);

            // This workbook already has a path, and the assertion below expects that path
            // unchanged.
            var biBook = new Tools.Workbook("Cartel2") { Path = "/dati" };
            // With BIParams big and a further argument, the macro gets an ExecQuery prefix, calls
            // the gzip exec-query service, takes the Records column of the reply and applies
            // EstraiCSV to it.
            Dialogs.Run(() => ExcelSpecific.TransferXMLToSheet(BIReply("Nome;Ore\nLuca;20"), sheet, null, 1, biBook, "q1", "", "http://127.0.0.1:8080/servlet/zplg_execquery_main",
                false, true, "mrossi", "Segreta1", "AZ01", "big", "tk"));
            Assert.Equal("/dati", biBook.Path);
            var biModule = biBook.VBProject.VBComponents.Single().CodeModule;
            string biCode = biModule.get_Lines(1, biModule.CountOfLines);
            Assert.StartsWith("Public Sub PowerQueryAdd_ExecQuery_q1()", biCode);
            Assert.Contains("tns:usws_execquery_gzip_Run", biCode);
            Assert.Contains("http://usws_execquery_gzip.ws.localhost/", biCode);
            Assert.Contains("Table.Column(Table2, \"\"Records\"\")", biCode);
            Assert.Contains("EstraiCSV", biCode);
        }

        [Fact]
        public void EncryptCredentials_hides_user_and_password_under_the_aes_key()
        {
            // The result is Base64 text. The test decrypts it with AES in ECB mode with PKCS7
            // padding, using a 16-character key taken as UTF-8 bytes, which makes a 128-bit key,
            // and looks for the user and pwd elements in the plain text.
            string safe = ExcelSpecific.EncryptCredentials("mrossi", "Segreta1");
            var aes = new AesManaged { Key = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B"), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            byte[] bytes = Convert.FromBase64String(safe);
            string clear = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            Assert.Contains("<user>mrossi</user>", clear);
            Assert.Contains("<pwd>Segreta1</pwd>", clear);
            Assert.DoesNotContain("mrossi", safe);

            // A long password still fits.
            string longPassword = "La mia password è lunga quarantacinque caratteri";
            // PKCS7 pads to whole 16-byte blocks, so a text longer than one block that also
            // contains a two-byte UTF-8 character still decrypts back intact.
            bytes = Convert.FromBase64String(ExcelSpecific.EncryptCredentials("mrossi", longPassword));
            Assert.Contains("<pwd>" + longPassword + "</pwd>", Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length)));
        }

        [Fact]
        public void DelimiterDiscover_picks_the_most_frequent_separator_of_the_first_line()
        {
            // Only the first line is counted. It has two semicolons and one comma, so ';' wins
            // even though the second line has four commas.
            Assert.Equal(";", ExcelSpecific.DelimiterDiscover(new[] { "a;b;c,d", "x,y,z,w,v" }));
            // Two hyphens beat one bar. A line with no separator gives a comma, and an empty array
            // gives an empty string.
            Assert.Equal("-", ExcelSpecific.DelimiterDiscover(new[] { "a-b-c|d" }));
            Assert.Equal(",", ExcelSpecific.DelimiterDiscover(new[] { "abc" }));
            Assert.Equal("", ExcelSpecific.DelimiterDiscover(new string[0]));
        }
    }
}
