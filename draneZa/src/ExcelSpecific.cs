/*
 * Fills the given worksheet with tabular data taken from a text response, then can build a table,
 * a workbook connection or a VBA macro that recreates the data as a Power Query over a SOAP web
 * service. With no BI parameters the text is tried as a webRowSet XML document, then as JSON, then
 * as delimited lines, each attempt reached only when the previous one throws. With BI parameters
 * it is read as a SOAP envelope holding Type metadata and Records. Every path writes header names
 * to row 1 and values from row 2, mapping 1-based column numbers to Excel letters by the same
 * two-letter arithmetic. A separate pair of helpers pads a user name and password with random
 * text, encrypts them with AES and returns Base64.
 */
namespace draneZa {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Linq;
    using System.Text;
    using Microsoft.Office.Interop.Excel;
    using System.Security.Cryptography;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// Stateless container of static helpers; every call works only on the worksheet, workbook and
    /// strings passed in.
    /// </summary>
    public class ExcelSpecific {

        /// <summary>
        /// Returns an empty string on success or a short error text; dataSwitch 1 buffers rows into
        /// one array written at once, any other value writes cell by cell; fv, when not null,
        /// receives progress calls; wsName names the table, query and connection; PPMTable and
        /// PowerQ choose what is built after loading.
        /// </summary>
        public static string TransferXMLToSheet(string xml, Microsoft.Office.Tools.Excel.Worksheet activeWorkSheet, raldeVik.FormVisualizer fv, int dataSwitch=1
                , Microsoft.Office.Tools.Excel.Workbook activeWorkBook = null, string wsName = "", string wsDescr = "", string wsURL = "", bool PPMTable = false
                , bool PowerQ = false, string loginUser = "", string loginPwd = "", string loginEnv = "", string BIParams = "", string BIToken = "") {
            // Stays empty unless a branch assigns a message, so callers test for an empty result;
            // some unexpected shapes, such as a null first node, also return empty.
            string sError = "";
            string sFinal;
            // delete da foglio attivo tutto ciò che è oltre la prima riga
            sFinal = "2:" + activeWorkSheet.Rows.Count.ToString();
            // A failed delete is ignored and loading goes on over whatever the sheet still holds.
            try {
                ((Range)activeWorkSheet.Rows[sFinal, Type.Missing]).Delete(XlDeleteShiftDirection.xlShiftUp);
            } catch {
            }
            // An empty BIParams selects the webRowSet, JSON and delimited-text chain; any other
            // value selects the SOAP envelope path.
            if (string.IsNullOrEmpty(BIParams)) {
                XmlDocument XMLDoc = new XmlDocument();
                try {
                    // Any exception anywhere in this try block, not only a parse failure, drops
                    // into the catch below and restarts the load as JSON and then as delimited
                    // text.
                    XMLDoc.LoadXml(xml);
                    // FirstChild can be the XML declaration, whose node name is "xml", so the real
                    // root is then its next sibling.
                    XmlNode rootNode = XMLDoc.FirstChild;
                    if (rootNode != null) {
                        if (rootNode.Name == "xml") {
                            rootNode = rootNode.NextSibling;
                        }
                        // Only a root named webRowSet is read here; any other root sets an error
                        // and nothing is written.
                        if (rootNode != null && rootNode.Name == "webRowSet") {
                            if (rootNode.HasChildNodes) {
                                // Holds one numeric type per column-type element, in metadata
                                // order, and is later indexed by column position, so each data row
                                // must have no more values than there are column definitions.
                                System.Collections.Generic.List<Int32> columnType = new System.Collections.Generic.List<Int32>();
                                for (XmlNode child = rootNode.FirstChild; child != null; child = child.NextSibling) {
                                    if (child.Name == "metadata") {
                                        for (XmlNode child2 = child.FirstChild; child2 != null; child2 = child2.NextSibling) {
                                            if (child2.Name == "column-definition") {
                                                // Index stays 0 when a definition lacks
                                                // column-index, and then no header is written for
                                                // it.
                                                Int32 indexHH = 0;
                                                String labelHH = "";
                                                Int32 typeHH = 0;
                                                for (XmlNode child3 = child2.FirstChild; child3 != null; child3 = child3.NextSibling) {
                                                    if (child3.Name == "column-index") {
                                                        indexHH = Int32.Parse(child3.InnerText);
                                                    } else if (child3.Name == "column-label") {
                                                        labelHH = child3.InnerText;
                                                    } else if (child3.Name == "column-type") {
                                                        columnType.Add(Int32.Parse(child3.InnerText));
                                                    }
                                                }
                                                // In Power Query mode headers are not written, since
                                                // the query produces the sheet data itself.
                                                if (indexHH > 0 && !PowerQ) {
                                                    // Converts the 1-based index to letters: 1 gives A,
                                                    // 26 gives Z, 27 gives col1 1 and col2 1, so "AA",
                                                    // and 28 gives "AB"; the two-letter scheme reaches
                                                    // up to 702, which is "ZZ".
                                                    Int32 col1 = (indexHH - 1) / 26;
                                                    Int32 col2 = (indexHH - 1) % 26 + 1;
                                                    String strHH = "";
                                                    if (col1 > 0) {
                                                        strHH += ((char)(col1 + 64)).ToString();
                                                    }
                                                    strHH += ((char)(col2 + 64)).ToString();
                                                    strHH += "1"; // Occhio che non è detto siano sempre tutti di prima riga....
                                                    Microsoft.Office.Interop.Excel.Range rng2HH = activeWorkSheet.Range[strHH, Type.Missing];
                                                    rng2HH.set_Value(Type.Missing, labelHH);
                                                }
                                            }
                                        }
                                    } else if (child.Name == "data") {
                                        if (fv != null) {
                                            // Progress is sized by the number of child nodes under
                                            // data, which is also the row count of the buffer
                                            // below.
                                            fv.Populate(1, child.ChildNodes.Count);
                                        }
                                        // Buffer rows follow data's children and columns follow
                                        // the collected types; a child that is not currentRow
                                        // leaves its row null in the buffer.
                                        object[,] inputArrayHH = new object[child.ChildNodes.Count, columnType.Count];
                                        // Starts at 1 and is incremented before use, so the first
                                        // currentRow is sheet row 2 and buffer row 0.
                                        Int32 iHH = 1;
                                        for (XmlNode child3 = child.FirstChild; child3 != null; child3 = child3.NextSibling) {
                                            if (child3.Name == "currentRow") {
                                                // Collects the row's final values joined by ";" to
                                                // show in the progress window.
                                                string flagSpiHH = "";
                                                iHH++;
                                                Int32 jHH = 0;
                                                for (XmlNode child4 = child3.FirstChild; child4 != null; child4 = child4.NextSibling) {
                                                    if (child4.Name == "columnValue") {
                                                        jHH++;
                                                        string valoreHH = child4.InnerText;
                                                        // Record mode fills the buffer only; the other mode
                                                        // formats and writes each cell immediately.
                                                        if (dataSwitch == 1) {
                                                            #region Record

                                                            // Date and time types hold epoch milliseconds:
                                                            // 86400000 becomes 86400 seconds after 1970-01-01,
                                                            // that is 1970-01-02 treated as UTC, then shifted to
                                                            // local time and cut to the short date of the
                                                            // current culture.
                                                            if (columnType[jHH - 1] == 91 || columnType[jHH - 1] == 92 || columnType[jHH - 1] == 93) { // 91 DATE 92 TIME 93 TIMESTAMP
                                                                double dblHH = 0;
                                                                if (Double.TryParse(valoreHH.Trim(), out dblHH)) {
                                                                    try {
                                                                        DateTime dtHH = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                                                        dtHH = dtHH.AddSeconds(Math.Round(dblHH / 1000));
                                                                        valoreHH = dtHH.ToLocalTime().ToShortDateString();
                                                                    } catch {
                                                                        // When AddSeconds overflows, the leading ten
                                                                        // characters of the number's text are used instead;
                                                                        // text that does not parse as a number becomes an
                                                                        // empty cell.
                                                                        valoreHH = dblHH.ToString().Substring(0, 10);
                                                                    }
                                                                } else {
                                                                    valoreHH = "";
                                                                }
                                                            }
                                                            // Stored as text, with dates already converted, for
                                                            // the single bulk write after the loop.
                                                            inputArrayHH[iHH - 2, jHH - 1] = valoreHH;

                                                            #endregion Record
                                                        } else {
                                                            #region Columns

                                                            // Cell address from column and row, e.g. jHH 3 with
                                                            // iHH 2 gives "C2".
                                                            Int32 col1 = (jHH - 1) / 26;
                                                            Int32 col2 = (jHH - 1) % 26 + 1;
                                                            string strHH = "";
                                                            if (col1 > 0) {
                                                                strHH += ((char)(col1 + 64)).ToString();
                                                            }
                                                            strHH += ((char)(col2 + 64)).ToString();
                                                            strHH += iHH.ToString();
                                                            Microsoft.Office.Interop.Excel.Range rng2HH = activeWorkSheet.Range[strHH.Trim(), Type.Missing];
                                                            // Types 1 and 12 get the "@" text format before the
                                                            // value is set, so Excel keeps numeric-looking
                                                            // strings such as leading-zero codes as text.
                                                            if (columnType[jHH - 1] == 1 || columnType[jHH - 1] == 12) {
                                                                rng2HH.NumberFormat = "@";
                                                            } else if (columnType[jHH - 1] == 91 || columnType[jHH - 1] == 92 || columnType[jHH - 1] == 93) {// 91 DATE 92 TIME 93 TIMESTAMP
                                                                double dblHH = 0;
                                                                if (double.TryParse(valoreHH.Trim(), out dblHH)) {
                                                                    try {
                                                                        DateTime dtHH = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                                                        dtHH = dtHH.AddSeconds(Math.Round(dblHH / 1000));
                                                                        // Column mode keeps the full local date and time
                                                                        // string and marks the cell as text, unlike record
                                                                        // mode, which keeps only the date.
                                                                        valoreHH = dtHH.ToLocalTime().ToString();
                                                                        rng2HH.NumberFormat = "@";
                                                                    } catch {
                                                                        // On overflow the plain number text is written
                                                                        // unformatted.
                                                                        valoreHH = dblHH.ToString();
                                                                    }
                                                                } else {
                                                                    valoreHH = "";
                                                                }
                                                            }
                                                            rng2HH.set_Value(Type.Missing, valoreHH.Trim());

                                                            #endregion Columns
                                                        }
                                                        // Uses the converted value, so the progress text
                                                        // shows dates as they appear in the sheet.
                                                        flagSpiHH = flagSpiHH + (flagSpiHH != "" ? ";" : "") + valoreHH.Trim();
                                                    }
                                                }

                                                if (fv != null) {
                                                    // Passes the row text with its 1-based data row
                                                    // number, e.g. 1 for the first currentRow.
                                                    fv.Refresh(flagSpiHH, iHH - 1);
                                                }
                                            }
                                        }
                                        // Bulk writing, table creation and Power Query generation
                                        // happen only in record mode; column mode has already
                                        // written every cell.
                                        if (dataSwitch == 1) {
                                            // Defaults to a one-row range so Resize never gets a
                                            // zero row count when the data node is empty.
                                            Microsoft.Office.Interop.Excel.Range rngHH = activeWorkSheet.Range["A2", Type.Missing].get_Resize(1, columnType.Count);
                                            if (child.ChildNodes.Count > 0) {
                                                rngHH = activeWorkSheet.Range["A2", Type.Missing].get_Resize(child.ChildNodes.Count, columnType.Count);
                                            }
                                            // In Power Query mode the buffered rows are not
                                            // written to the sheet.
                                            if (!PowerQ) {
                                                // Text formatting is applied only when a name is
                                                // given; for string and date types the whole column
                                                // from row 2 to the last data row becomes "@" before
                                                // the values arrive.
                                                if (wsName.Length > 0) {
                                                    // Num/Stringa
                                                    for (Int32 i = 0; i < columnType.Count; i++) {
                                                        if (columnType[i] == 1 || columnType[i] == 12 || columnType[i] == 91 || columnType[i] == 92 || columnType[i] == 93) {// 91 DATE 92 TIME 93 TIMESTAMP
                                                            Int32 col1 = i / 26;
                                                            Int32 col2 = i % 26 + 1;
                                                            string str = "";
                                                            if (col1 > 0) {
                                                                str += ((char)(col1 + 64)).ToString();
                                                            }
                                                            str += ((char)(col2 + 64)).ToString();
                                                            // For column index 0 with 5 data children this is
                                                            // A2:A6.
                                                            Microsoft.Office.Interop.Excel.Range rng2 = activeWorkSheet.get_Range(str + "2", str + (child.ChildNodes.Count + 1).ToString());
                                                            rng2.NumberFormat = "@";
                                                        }
                                                    }
                                                }
                                                // A single Value2 assignment of the 2-D array writes
                                                // every cell in one interop call instead of one call
                                                // per cell.
                                                rngHH.Value2 = inputArrayHH;
                                                // Drops the buffer reference once its contents are
                                                // in the sheet.
                                                inputArrayHH = null;
                                            }
                                            // Table, connection and query steps need the workbook;
                                            // without it the load ends here.
                                            if (activeWorkBook != null) {
                                                if (PPMTable) {
                                                    // The table spans header row 1 plus all data rows;
                                                    // xlYes marks the first row as headers and the table
                                                    // takes wsName as its name.
                                                    Microsoft.Office.Interop.Excel.Range rng2HH = activeWorkSheet.Range["A1", Type.Missing].get_Resize(child.ChildNodes.Count + 1, columnType.Count);
                                                    activeWorkSheet.ListObjects.AddEx(XlListObjectSourceType.xlSrcRange, rng2HH, Type.Missing, XlYesNoGuess.xlYes, Type.Missing, Type.Missing).Name = wsName;
                                                    // Connection text names the workbook with a trailing
                                                    // NUL character, and the command points at the table
                                                    // as "workbook!table".
                                                    string connDetails = "WORKSHEET;" + activeWorkBook.Name + "\0";
                                                    string connCommand = activeWorkBook.Name + "!" + wsName;
                                                    try {
                                                        // Command type 7 and both flags are passed as given;
                                                        // an exception here is shown to the user and the
                                                        // load still returns normally.
                                                        activeWorkBook.Connections.Add2(wsName, wsDescr, connDetails, connCommand, 7, true, true);
                                                    } catch (Exception ex) {
                                                        MessageBox.Show(ex.Message);
                                                    }
                                                }

                                                if (PowerQ) {
                                                    // An empty Path means the workbook has never been
                                                    // saved; it is then saved as a macro-enabled file
                                                    // under the user's application data folder, named
                                                    // after the workbook.
                                                    if (string.IsNullOrEmpty(activeWorkBook.Path)) {
                                                        string baseFilePathI = System.Windows.Forms.Application.UserAppDataPath + "\\" + activeWorkBook.Name;
                                                        // Removes an earlier file of the same name first, so
                                                        // SaveAs does not meet an existing file.
                                                        if (System.IO.File.Exists(baseFilePathI + ".xlsm")) {
                                                            System.IO.File.Delete(baseFilePathI + ".xlsm");
                                                        }

                                                        activeWorkBook.SaveAs(
                                                            baseFilePathI
                                                            , XlFileFormat.xlOpenXMLWorkbookMacroEnabled
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , XlSaveAsAccessMode.xlNoChange
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , Type.Missing
                                                            , Type.Missing
                                                            );
                                                    }
                                                    // Request body for the wsName_TabularQuery
                                                    // operation, carrying user, password and company as
                                                    // element text in a namespace built from wsName.
                                                    string soapHH = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<SOAP-ENV:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<SOAP-ENV:Body><tns:" + wsName + "_TabularQuery xmlns:tns=\"http://" + wsName + ".ws.localhost/\"" +
                    " xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                    "<tns:m_UserName>" + loginUser + "</tns:m_UserName>" +
                    "<tns:m_Password>" + loginPwd + "</tns:m_Password>" +
                    "<tns:m_Company>" + loginEnv + "</tns:m_Company>" +
                    "</tns:" + wsName + "_TabularQuery>" +
                    "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                                    // Adds a new standard module to the workbook's VBA
                                                    // project; Excel must allow programmatic access to
                                                    // the VBA project for this call to succeed.
                                                    var newVbaModule = activeWorkBook.VBProject.VBComponents.Add(Microsoft.Vbe.Interop.vbext_ComponentType.vbext_ct_StdModule);
                                                    var codeModule = newVbaModule.CodeModule;
                                                    // lineNum is bumped once per generated line, but the
                                                    // whole macro text is inserted with one InsertLines
                                                    // call at its final value.
                                                    int lineNum = codeModule.CountOfLines + 1;
                                                    var macroName = "PowerQueryAdd_" + wsName;
                                                    lineNum++;
                                                    var vbaCode = "Public Sub " + macroName + "()" + "\r\n";
                                                    lineNum++;
                                                    vbaCode = vbaCode + "' " + macroName + " Macro" + "\r\n";
                                                    lineNum++;
                                                    vbaCode = vbaCode + "' " + macroName + "\r\n";
                                                    lineNum++;
                                                    var sHHv = "\"";
                                                    // Each double quote in the SOAP text is quadrupled
                                                    // because it passes through two quoting layers:
                                                    // inside the M string literal it must become "", and
                                                    // each of those quotes doubles again inside the VBA
                                                    // string literal.
                                                    var sHHv2 = "\"\"\"\"";
                                                    var bodyHH = soapHH.Replace(sHHv, sHHv2);
                                                    // The generated macro calls Queries.Add with an M
                                                    // formula assembled from VBA string pieces joined by
                                                    // Chr(10) and VBA line continuations.
                                                    vbaCode = vbaCode + "ActiveWorkbook.Queries.Add Name:=\"" + wsName + "\", Formula:= _" + "\r\n";
                                                    // The M formula posts body to url through
                                                    // Web.Contents with the Content option, parses the
                                                    // reply with Xml.Tables and takes the first nested
                                                    // table four times to reach Table4, which it
                                                    // returns.
                                                    vbaCode = vbaCode +
                                                    "\"let\" _" + "\r\n" +
                                                    " & Chr(10) & \"    url = \"\"" + wsURL + "\"\"\"" + " & \",\" _" + "\r\n" +
                                                    " & Chr(10) & \"    body = \"\"" + bodyHH + "\"\"\"" + " & \",\" _" + "\r\n" +
                                                    " & Chr(10) & \"    Source = Xml.Tables(Web.Contents(url, \" & Chr(10) & " +
                                                    "\"             [Content=Text.ToBinary(body),Headers=[#\"\"Accept-Encoding\"\"=\"\"gzip,deflate\"\", SOAPAction=\"\"\"\"" +
                                                    ", #\"\"Content-Type\"\"=\"\"text/xml;charset=UTF-8\"\"]])),\" & Chr(10) & " +
                                                    "\"    Table = Source{0}[Table],\" & Chr(10) & " +
                                                    "\"    Table1 = Table{0}[Table],\" & Chr(10) & " +
                                                    "\"    Table2 = Table1{0}[Table],\" & Chr(10) & " +
                                                    "\"    Table3 = Table2{0}[Table],\" & Chr(10) & " +
                                                    "\"    Table4 = Table3{0}[Table]\"" + " & Chr(10) & " + "\"in\"" + " & Chr(10) & " + "\"    #\"\"Table4\"\"\"" + "\r\n";
                                                    lineNum++;
                                                    // The macro then adds a connection through the
                                                    // Mashup OLE DB provider whose location and command
                                                    // text are the query name, so the query's result can
                                                    // be loaded.
                                                    vbaCode = vbaCode + "ActiveWorkbook.Connections.Add2 \"" + wsName + "\", \"Connessione alla query '" + wsName +
                                                        "' nella cartella di lavoro.\", \"OLEDB;Provider=Microsoft.Mashup.OleDb.1;Data Source=$Workbook$;Location=" + wsName +
                                                        ";Extended Properties=\", \"\"\"" + wsName + "\"\"\", 6, True, False" + "\r\n";
                                                    lineNum++;
                                                    vbaCode = vbaCode + "End Sub";
                                                    codeModule.InsertLines(lineNum, vbaCode);
                                                    // Nothing is queried at this point; the message
                                                    // tells the user the generated macro must be run by
                                                    // hand to create the Power Query.
                                                    MessageBox.Show("E' stata generata una macro dal nome '" + macroName + "' che deve essere eseguita manualmente per generare la Power Query che utilizza il corrispondente WS!!",
                                                        "ATTENZIONE!!");
                                                }
                                            }
                                        }
                                    }
                                }
                            } else {
                                // Raised when the webRowSet root has no children at all.
                                sError = "Root node has no childrens!!";
                            }
                        } else {
                            sError = "XML not is webRowSet!!";
                        }
                    }
                } catch {
                    // Reached after any failure in the webRowSet attempt; a null or empty input
                    // skips both fallbacks and reports a load error.
                    if (!String.IsNullOrEmpty(xml)) {
                        try {
                            // JsonReaderWriterFactory maps JSON to XML with a root element whose
                            // children carry a "type" attribute such as object, array or string,
                            // and whose array elements are named item; the result replaces
                            // XMLDoc's content.
                            XDocument xmlToConvert = XDocument.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(xml), new System.Xml.XmlDictionaryReaderQuotas()));
                            XMLDoc.Load(xmlToConvert.CreateReader());
                            // The root's children are the top-level JSON properties.
                            XmlNode rootNode = XMLDoc.FirstChild;
                            if (rootNode != null) {
                                // An optional top-level property named colpos, matched in any
                                // case, lists column names in the wanted order; only the first
                                // such property is read.
                                ArrayList colsHeaders = new ArrayList();
                                XmlNode cRow = rootNode.FirstChild;
                                XmlNodeList xmlNod = rootNode.ChildNodes;
                                if (xmlNod != null) {
                                    for (Int32 z = 0; z < xmlNod.Count; z++) {
                                        if (xmlNod[z] != null && xmlNod[z].Name.ToLower() == "colpos") {
                                            XmlNode child = xmlNod[z];
                                            for (Int32 s = 0; s < child.ChildNodes.Count; s++) {
                                                XmlNode childStr = child.ChildNodes[s];
                                                colsHeaders.Add(childStr.InnerText);
                                            }
                                            break;
                                        }
                                    }
                                }
                                // Every top-level property is visited; only those of type array
                                // are treated as record lists, and each is expected to carry a
                                // type attribute.
                                while (cRow != null) {
                                    string typeRecord = cRow.Attributes["type"].Value;
                                    if (typeRecord.ToLower() == "array") {
                                        // Row counter and column map restart for each array, so
                                        // every array writes from sheet row 2 onward and later
                                        // arrays overwrite the same rows.
                                        int iHH = 1;
                                        int jjLow = 0;
                                        Dictionary<string, int> fComposJJ = new Dictionary<string, int>();
                                        for (int i = 0; i < cRow.ChildNodes.Count; i++) {
                                            XmlNode childN = cRow.ChildNodes[i];
                                            // Only item elements of type object become rows; items
                                            // of other types, such as the strings inside colpos,
                                            // are skipped.
                                            if (childN.Name.ToLower() == "item") {
                                                string typeRecordD = childN.Attributes["type"].Value;
                                                if (typeRecordD.ToLower() == "object") {
                                                    iHH++;
                                                    foreach (XmlNode childN1 in childN.ChildNodes) {
                                                        string colName = childN1.Name;
                                                        string typeRecordDD = childN1.Attributes["type"].Value;
                                                        string valoreHH = childN1.InnerText;
                                                        int jHH;
                                                        // The first time a property name appears in this
                                                        // array its column is fixed: its colpos position
                                                        // plus 1 when listed, e.g. "name" second in colpos
                                                        // gives column 2 (B), otherwise the next value of a
                                                        // counter starting at 1.
                                                        if (!fComposJJ.TryGetValue(colName, out jHH)) {
                                                            Int32 hhpos = colsHeaders.IndexOf(colName);
                                                            if (colsHeaders.Count > 0 && hhpos != -1) {
                                                                jHH = hhpos + 1;
                                                            } else {
                                                                jHH = ++jjLow;
                                                            }
                                                            fComposJJ.Add(colName, jHH);
                                                            Int32 col1 = (jHH - 1) / 26;
                                                            Int32 col2 = (jHH - 1) % 26 + 1;
                                                            string strHH = "";
                                                            if (col1 > 0) {
                                                                strHH += ((char)(col1 + 64)).ToString();
                                                            }
                                                            strHH += ((char)(col2 + 64)).ToString();
                                                            strHH += "1";
                                                            Microsoft.Office.Interop.Excel.Range rngHH = activeWorkSheet.Range[strHH.Trim(), Type.Missing];
                                                            // The header is written to row 1 only once, when the
                                                            // column is first assigned.
                                                            rngHH.set_Value(Type.Missing, colName);
                                                        }
                                                        // Cell address from the fixed column and the current
                                                        // row, e.g. column 2 on the first object gives "B2".
                                                        Int32 col1JJ = (jHH - 1) / 26;
                                                        Int32 col2JJ = (jHH - 1) % 26 + 1;
                                                        string strHHjj = "";
                                                        if (col1JJ > 0) {
                                                            strHHjj += ((char)(col1JJ + 64)).ToString();
                                                        }
                                                        strHHjj += ((char)(col2JJ + 64)).ToString();
                                                        strHHjj += iHH.ToString();
                                                        Microsoft.Office.Interop.Excel.Range rngJJ = activeWorkSheet.Range[strHHjj.Trim(), Type.Missing];
                                                        // JSON strings get the text format so Excel keeps
                                                        // them as typed; numbers and other types are left to
                                                        // Excel's own conversion.
                                                        if (typeRecordDD.ToLower() == "string") {
                                                            rngJJ.NumberFormat = "@";
                                                        }
                                                        rngJJ.set_Value(Type.Missing, valoreHH.Trim());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    cRow = cRow.NextSibling;
                                }
                            }
                        } catch {
                            // Last fallback: the text is split on line feeds and the delimiter is
                            // guessed from the first line; a trailing carriage return is removed
                            // by the per-value Trim.
                            string[] lines = xml.Split('\n');
                            string delimit = DelimiterDiscover(lines);
                            if (delimit != "") {
                                // Line i goes to sheet row i+1, keeping row 1 free for headers.
                                for (int i = 1; i <= lines.Length; i++) {
                                    string[] words = lines[i - 1].Split(delimit.ToCharArray());
                                    for (int j = 0; j < words.Length; j++) {
                                        Int32 col1 = j / 26;
                                        Int32 col2 = j % 26 + 1;
                                        string str = "";
                                        string str2 = "";
                                        string value = words[j].Trim();
                                        string fluss = "";
                                        if (col1 > 0) {
                                            str += ((char)(col1 + 64)).ToString();
                                        }
                                        str = str + ((char)(col2 + 64)).ToString() + (i + 1).ToString();
                                        Microsoft.Office.Interop.Excel.Range rng = activeWorkSheet.Range[str.Trim(), Type.Missing];
                                        // Only on the first line, a value such as "Qty:5" is split
                                        // at its first colon: "Qty" becomes the row 1 header of
                                        // that column and "5" stays in row 2.
                                        if (i == 1 && value.Contains(":")) {
                                            fluss = value.Substring(0, value.IndexOf(":"));
                                            value = value.Replace(fluss + ":", "");
                                            // The first line always lands on row 2, a single
                                            // digit, so dropping the last character and appending
                                            // "1" gives the same column's header cell.
                                            str2 = str.Substring(0, str.Length - 1) + "1";
                                            Microsoft.Office.Interop.Excel.Range rng2 = activeWorkSheet.Range[str2.Trim(), Type.Missing];
                                            rng2.set_Value(Type.Missing, fluss);
                                        }
                                        rng.set_Value(Type.Missing, value);
                                    }
                                }
                            } else {
                                sError = "Impossible find delimiter character!!";
                            }
                        }
                    } else {
                        sError = "Error Loading XML string!!";
                    }
                }
            } else {
                // BI path: any exception while parsing or writing reports a load error.
                XmlDocument BIDoc = new XmlDocument();
                try {
                    BIDoc.LoadXml(xml);
                    XmlNode rootNode = BIDoc.FirstChild;
                    if (rootNode != null) {
                        if (rootNode.Name == "xml") {
                            rootNode = rootNode.NextSibling;
                        }
                        // Accepts only a SOAP response whose root is S:Envelope; the error text
                        // reused here is the same as for the webRowSet path.
                        if (rootNode != null && rootNode.Name == "S:Envelope") {
                            if (!PowerQ) {
                                List<string> columnName = new List<string>();
                                List<Int32> columnType = new List<Int32>();
                                if (rootNode.HasChildNodes) {
                                    // Descends S:Body, then the element whose name contains
                                    // TabularQueryResponse, then Type, each step taken only when
                                    // that node is present.
                                    XmlNode nodeBI = rootNode.FirstChild;
                                    if (nodeBI.Name == "S:Body") {
                                        nodeBI = nodeBI.FirstChild;
                                    }
                                    if (nodeBI.Name.Contains("TabularQueryResponse")) {
                                        nodeBI = nodeBI.FirstChild;
                                    }
                                    if (nodeBI.Name == "Type") {
                                        XmlNode metaBI = nodeBI.FirstChild;
                                        if (metaBI.Name == "metadata") {
                                            // Each metadata child's element name is a column name
                                            // and its text the numeric type; text that does not
                                            // parse leaves the type 0.
                                            for (XmlNode colBI = metaBI.FirstChild; colBI != null; colBI = colBI.NextSibling) {
                                                Int32 typeBI;
                                                Int32.TryParse(colBI.InnerText, out typeBI);
                                                columnName.Add(colBI.Name);
                                                columnType.Add(typeBI);
                                            }
                                        }
                                        // Records is expected as the sibling right after Type.
                                        nodeBI = nodeBI.NextSibling;
                                    }
                                    if (nodeBI.Name == "Records") {
                                        bool csvRecords = false;
                                        if (fv != null) {
                                            fv.Populate(1, nodeBI.ChildNodes.Count);
                                        }
                                        // One Records child whose text contains ';' is read as CSV
                                        // with one sheet row per line; otherwise rows are the
                                        // record count plus one header row, e.g. 3 records give 4
                                        // rows.
                                        Int32 rowsBI = nodeBI.ChildNodes.Count;
                                        if (rowsBI == 1) {
                                            string recordsText = nodeBI.InnerText;
                                            string[] fieldsBI = recordsText.Split(';');
                                            if (fieldsBI.Length > 1) {
                                                csvRecords = true;
                                                rowsBI = recordsText.Split('\n').Length;
                                            } else {
                                                rowsBI++;
                                            }
                                        } else {
                                            rowsBI++;
                                        }
                                        // Column count comes from metadata, so each CSV line or
                                        // record must have no more fields than there are metadata
                                        // columns.
                                        object[,] inputArrayBI = new object[rowsBI, columnName.Count];
                                        if (csvRecords) {
                                            string[] linesBI = nodeBI.InnerText.Split('\n');
                                            for (Int32 rowIdx = 0; rowIdx < linesBI.Length; rowIdx++) {
                                                string[] valuesBI = linesBI[rowIdx].Split(';');
                                                for (Int32 colIdx = 0; colIdx < valuesBI.Length; colIdx++) {
                                                    inputArrayBI[rowIdx, colIdx] = valuesBI[colIdx];
                                                }
                                            }
                                        } else {
                                            // Non-CSV output puts the metadata names in array row
                                            // 0 so the headers go out in the same bulk write.
                                            for (Int32 colIdx = 0; colIdx < columnName.Count; colIdx++) {
                                                inputArrayBI[0, colIdx] = columnName[colIdx];
                                            }
                                            Int32 rowBI = 1;
                                            // Fields are placed by their order within each record,
                                            // not by their element names.
                                            for (XmlNode recordBI = nodeBI.FirstChild; recordBI != null; recordBI = recordBI.NextSibling) {
                                                Int32 fieldIdx = 0;
                                                for (XmlNode fieldBI = recordBI.FirstChild; fieldBI != null; fieldBI = fieldBI.NextSibling) {
                                                    inputArrayBI[rowBI, fieldIdx++] = fieldBI.InnerText;
                                                }
                                                rowBI++;
                                            }
                                        }
                                        // Written from A1, since the headers are part of the
                                        // array.
                                        Microsoft.Office.Interop.Excel.Range rngBI = activeWorkSheet.Range["A1", Type.Missing].get_Resize(rowsBI, columnName.Count);
                                        // Num/Stringa
                                        for (Int32 i = 0; i < columnName.Count; i++) {
                                            if (columnType[i] == 1 || columnType[i] == 12 || columnType[i] == 91 || columnType[i] == 92 || columnType[i] == 93) {// 91 DATE 92 TIME 93 TIMESTAMP
                                                Int32 col1 = i / 26;
                                                Int32 col2 = i % 26 + 1;
                                                string str = "";
                                                if (col1 > 0) {
                                                    str += ((char)(col1 + 64)).ToString();
                                                }
                                                str += ((char)(col2 + 64)).ToString();
                                                // Text format covers rows 2 through rowsBI, e.g.
                                                // column index 1 with 4 rows gives B2:B4.
                                                Microsoft.Office.Interop.Excel.Range rng2 = activeWorkSheet.get_Range(str + "2", str + rowsBI.ToString());
                                                rng2.NumberFormat = "@";
                                            }
                                        }
                                        rngBI.Value2 = inputArrayBI;
                                        inputArrayBI = null;
                                        // This step uses activeWorkBook without a null check, so
                                        // callers must pass it whenever PPMTable is set.
                                        if (PPMTable) {
                                            Microsoft.Office.Interop.Excel.Range rng2BI = activeWorkSheet.Range["A1", Type.Missing].get_Resize(rowsBI, columnName.Count);
                                            activeWorkSheet.ListObjects.AddEx(XlListObjectSourceType.xlSrcRange, rng2BI, Type.Missing, XlYesNoGuess.xlYes, Type.Missing, Type.Missing).Name = wsName;
                                            string connDetails = "WORKSHEET;" + activeWorkBook.Name + "\0";
                                            string connCommand = activeWorkBook.Name + "!" + wsName;
                                            try {
                                                activeWorkBook.Connections.Add2(wsName, wsDescr, connDetails, connCommand, 7, true, true);
                                            } catch (Exception ex) {
                                                MessageBox.Show(ex.Message);
                                            }
                                        }
                                    }
                                }
                            } else {
                                // The Power Query branch likewise requires activeWorkBook; an
                                // unsaved workbook is first saved as an .xlsm file under the
                                // application data folder.
                                if (string.IsNullOrEmpty(activeWorkBook.Path)) {
                                    string baseFilePathI = System.Windows.Forms.Application.UserAppDataPath + "\\" + activeWorkBook.Name;
                                    if (System.IO.File.Exists(baseFilePathI + ".xlsm")) {
                                        System.IO.File.Delete(baseFilePathI + ".xlsm");
                                    }

                                    activeWorkBook.SaveAs(
                                        baseFilePathI
                                        , XlFileFormat.xlOpenXMLWorkbookMacroEnabled
                                        , Type.Missing
                                        , Type.Missing
                                        , Type.Missing
                                        , Type.Missing
                                        , XlSaveAsAccessMode.xlNoChange
                                        , Type.Missing
                                        , Type.Missing
                                        , Type.Missing
                                        , Type.Missing
                                        , Type.Missing
                                        );
                                }
                                // Walks down the first-child chain from the envelope; on meeting
                                // Type it moves to the Records sibling and flags CSV content when
                                // Records has one child with ';' in its text, which picks the M
                                // code branch below.
                                bool csvRecords = false;
                                for (XmlNode nodeBI = rootNode.FirstChild; nodeBI != null; nodeBI = nodeBI.FirstChild) {
                                    if (nodeBI.Name == "Type") {
                                        nodeBI = nodeBI.NextSibling;
                                        if (nodeBI.Name == "Records") {
                                            if (nodeBI.ChildNodes.Count == 1) {
                                                string recordsText = nodeBI.InnerText;
                                                string[] fieldsBI = recordsText.Split(';');
                                                if (fieldsBI.Length > 1) {
                                                    csvRecords = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // "big", in any case, selects one service name and, further down,
                                // the Records column for the encoded payload; any other value
                                // selects the other service and the return column.
                                string serviceBI = BIParams.ToLower() == "big" ? "usws_execquery_gzip" : "zplg_execquery_main";
                                // Run request carrying the credentials, wsName as the query to
                                // execute, BIParams as its parameters and the token.
                                string soapBI = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<SOAP-ENV:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<SOAP-ENV:Body><tns:" + serviceBI + "_Run xmlns:tns = \"http://" + serviceBI + ".ws.localhost/\"" +
                " xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                "<tns:m_UserName>" + loginUser + "</tns:m_UserName>" +
                "<tns:m_Password>" + loginPwd + "</tns:m_Password>" +
                "<tns:m_Company>" + loginEnv + "</tns:m_Company>" +
                "<tns:queryToEx>" + wsName + "</tns:queryToEx>" +
                "<tns:queryParams>" + BIParams + "</tns:queryParams>" +
                "<tns:token>" + BIToken + "</tns:token>" +
                "</tns:" + serviceBI + "_Run>" +
                "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                var newVbaModule = activeWorkBook.VBProject.VBComponents.Add(Microsoft.Vbe.Interop.vbext_ComponentType.vbext_ct_StdModule);
                                var codeModule = newVbaModule.CodeModule;
                                int lineNum = codeModule.CountOfLines + 1;
                                var macroName = "PowerQueryAdd_ExecQuery_" + wsName;
                                lineNum++;
                                var vbaCode = "Public Sub " + macroName + "()" + "\r\n";
                                lineNum++;
                                vbaCode = vbaCode + "' " + macroName + " Macro" + "\r\n";
                                lineNum++;
                                vbaCode = vbaCode + "' " + macroName + "\r\n";
                                lineNum++;
                                var sHHv = "\"";
                                var sHHv2 = "\"\"\"\"";
                                var bodyBI = soapBI.Replace(sHHv, sHHv2);
                                // Everything before the first "/servlet" becomes the base url and
                                // the remainder the relative path; a URL without "/servlet" makes
                                // Substring throw and returns the load error.
                                string urlBase = wsURL.Substring(0, wsURL.IndexOf("/servlet"));
                                string urlPath = wsURL.Replace(urlBase, "");
                                vbaCode = vbaCode + "ActiveWorkbook.Queries.Add Name:=\"ExecQuery_" + wsName + "\", Formula:= _" + "\r\n";
                                // The generated M code joins the payload column's text, decodes it
                                // from Base64, decompresses it with GZip, parses the XML and takes
                                // the first nested table three times to reach Table6.
                                vbaCode = vbaCode +
                                "\"let\" _" + "\r\n" +
                                "& Chr(10) & \"    url = \"\"" + urlBase + "\"\"\"" + " & \",\" _" + "\r\n" +
                                "& Chr(10) & \"    body = \"\"" + bodyBI + "\"\"\"" + " & \",\" _" + "\r\n" +
                                "& Chr(10) & \"    Source = Xml.Tables(Web.Contents(url, \" & Chr(10) & " +
                                "\"             [Content=Text.ToBinary(body),Headers=[#\"\"Accept-Encoding\"\"=\"\"gzip,deflate\"\", SOAPAction=\"\"\"\"" +
                                ", #\"\"Content-Type\"\"=\"\"text/xml;charset=UTF-8\"\"],RelativePath=\"\"" + urlPath + "\"\"])),\"& Chr(10) & " +
                                "\"    Table = Source{0}[Table],\" _" + "\r\n" +
                                "& Chr(10) & \"    Table1 = Table{0}[Table], \" _" + "\r\n" +
                                "& Chr(10) & \"    Table2 = Table1{0}[Table], \" _" + "\r\n" +
                                "& Chr(10) & \"    base64 = Text.Combine(Table.Column(Table2, \"\"" + (BIParams.ToLower() == "big" ? "Records" : "return") + "\"\")), \" _" + "\r\n" +
                                "& Chr(10) & \"    gzip = Binary.FromText(base64, BinaryEncoding.Base64), \" _" + "\r\n" +
                                "& Chr(10) & \"    xmlbin = Binary.Decompress(gzip, Compression.GZip), \" _" + "\r\n" +
                                "& Chr(10) & \"    xml = Text.FromBinary(xmlbin), \" _" + "\r\n" +
                                "& Chr(10) & \"    Table3 = Xml.Tables(xml), \" _" + "\r\n" +
                                "& Chr(10) & \"    Table4 = Table3{0}[Table], \" _" + "\r\n" +
                                "& Chr(10) & \"    Table5 = Table4{0}[Table], \" _" + "\r\n" +
                                "& Chr(10) & \"    Table6 = Table5{0}[Table], \" _" + "\r\n";
                                // CSV payloads are joined with carriage returns, parsed as
                                // ';'-separated text in code page 1252 and given their first row
                                // as headers.
                                if (csvRecords) {
                                    vbaCode = vbaCode +
                                    "& Chr(10) & \"    EstraiCSV = Table.Column(Table6,\"\"Records\"\"), \" _" + "\r\n" +
                                    "& Chr(10) & \"    ToText = Text.Combine(EstraiCSV, \"\"#(cr)\"\"), \" _" + "\r\n" +
                                    "& Chr(10) & \"    Origine = Csv.Document(ToText ,[Delimiter=\"\";\"\", Encoding=1252, QuoteStyle=QuoteStyle.None]), \" _" + "\r\n" +
                                    "& Chr(10) & \"    #\"\"UsaPrimaRigaComeIntestazione\"\"= Table.PromoteHeaders(Origine , [PromoteAllScalars=true]) \" _" + "\r\n" +
                                    "& Chr(10) & \"in \" _" + "\r\n" +
                                    "& Chr(10) & \"    #\"\"UsaPrimaRigaComeIntestazione\"\"\"" + "\r\n";
                                } else {
                                    // Otherwise the rows are taken from the second table of
                                    // Table6, then its first nested table.
                                    vbaCode = vbaCode +
                                    "& Chr(10) & \"    Table7 = Table6{1}[Table], \" _" + "\r\n" +
                                    "& Chr(10) & \"    Table8 = Table7{0}[Table] \" _" + "\r\n" +
                                    "& Chr(10) & \"in \" _" + "\r\n" +
                                    "& Chr(10) & \"    #\"\"Table8\"\"\"" + "\r\n";
                                }
                                lineNum++;
                                // The connection uses the same ExecQuery_ prefixed name as the
                                // query it loads.
                                vbaCode = vbaCode + "ActiveWorkbook.Connections.Add2 \"ExecQuery_" + wsName + "\", \"Connessione alla query 'ExecQuery_" + wsName +
                                    "' nella cartella di lavoro.\", \"OLEDB;Provider=Microsoft.Mashup.OleDb.1;Data Source=$Workbook$;Location=ExecQuery_" + wsName +
                                    ";Extended Properties=\", \"\"\"ExecQuery_" + wsName + "\"\"\", 6, True, False" + "\r\n";
                                lineNum++;
                                vbaCode = vbaCode + "End Sub";
                                codeModule.InsertLines(lineNum, vbaCode);
                                MessageBox.Show("E' stata generata una macro dal nome '" + macroName + "' che deve essere eseguita manualmente per generare la Power Query che utilizza il corrispondente WS!!",
                                    "ATTENZIONE!!");
                            }
                        } else {
                            sError = "XML not is webRowSet!!";
                        }
                    }
                } catch {
                    sError = "Error Loading XML string!!";
                }
            }
            // Empty unless some branch recorded an error.
            return sError;
        }

        /// <summary>
        /// Counts ',', ';', '|' and '-' in the first line only and returns the most frequent; ties
        /// go to the earlier one in that order because only a strictly larger count wins, e.g.
        /// "a;b|c;d" gives ';'. A first line with none of them still yields ",", and an empty array
        /// yields "".
        /// </summary>
        public static string DelimiterDiscover(string[] text) {
            string delimiter = "";
            if (text.Length > 0) {
                int comma = 0;
                int semiColon = 0;
                int pipe = 0;
                int minus = 0;
                char[] charsFirstRow = text[0].ToCharArray();
                foreach (char character in charsFirstRow) {
                    switch (character) {
                        case ',': comma++; break;
                        case ';': semiColon++; break;
                        case '|': pipe++; break;
                        case '-': minus++; break;
                    }
                }
                int count = comma;
                delimiter = ",";
                if (count < semiColon) {
                    count = semiColon;
                    delimiter = ";";
                }
                if (count < pipe) {
                    count = pipe;
                    delimiter = "|";
                }
                if (count < minus) {
                    count = minus;
                    delimiter = "-";
                }
            }
            return delimiter;
        }

        /// <summary>
        /// The GUID text is 110 characters, and all padding pieces are cut from its start;
        /// randomSep is 0 to 19 and new GUIDs are drawn on each call, so the same credentials give
        /// a different result each time.
        /// </summary>
        public static string EncryptCredentials(string user, string password) {
            string userCode = "<user>" + user + "</user>";
            string pwdCode = "<pwd>" + password + "</pwd>";
            string arbitraryString = System.Guid.NewGuid().ToString() + "-" + System.Guid.NewGuid().ToString() + "-" + System.Guid.NewGuid().ToString();
            Random rnd = new Random();
            int randomSep = rnd.Next(20);
            // Example with a 5-character user name and randomSep 5: 60 padding characters, the
            // user tag, 5 characters, then 40 - password length - 5 characters before the password
            // tag and 5 after; Math.Max keeps a long user name or password from asking for a
            // negative length.
            string safeCred = arbitraryString.Substring(0, Math.Max(0, 70 - user.Length - randomSep)) + userCode +
                arbitraryString.Substring(0, randomSep) + arbitraryString.Substring(0, Math.Max(0, 40 - password.Length - randomSep)) + pwdCode + arbitraryString.Substring(0, randomSep);
            return AEScryptBytes(safeCred, "YOUR_AES_KEY_16B");
        }

        /// <summary>
        /// AesManaged accepts only 16, 24 or 32 key bytes, so the UTF-8 key string must have one of
        /// those byte lengths or setting Key throws.
        /// </summary>
        private static string AEScryptBytes(string sToken, string Key) {
            var aes = new AesManaged();
            aes.Key = Encoding.UTF8.GetBytes(Key);
            // ECB encrypts each 16-byte block on its own and uses no IV, so only the key is needed
            // to reverse it.
            aes.Mode = CipherMode.ECB;
            // PKCS7 pads to the next multiple of 16 bytes, always adding at least one byte: 100
            // bytes of input give 112 bytes of output, which become 152 Base64 characters.
            aes.Padding = PaddingMode.PKCS7;
            var enc = aes.CreateEncryptor();

            var tokenBytes = Encoding.UTF8.GetBytes(sToken);
            byte[] cryptBytes = enc.TransformFinalBlock(tokenBytes, 0, tokenBytes.Length);
            return Convert.ToBase64String(cryptBytes);
        }
    }
}
