/*
 * Maps Word template merge fields and bookmarks to columns of XML results returned by web service
 * calls, then fills copies of the template with that data, one copy per main result row.
 * WordMaster holds the shared state: mdList supplies the choices of the mapping grids' combo
 * columns and is built by MetadataGet, while the two maps are loaded from and saved to the
 * template's custom document properties. PrepareDocuments turns the main result into a DataSet
 * with DataFromWsGet and fills fields through UpdateField and bookmarks through UpdateBookmark. It
 * then appends child rows from the other service results into titled tables, keeping only rows
 * that pass WsJoin. Mapping preferences persist in a per-template, per-user XML file.
 * ReadParamAnte sets child targets in the services grid, while ReadParamPost sets combo values
 * that rely on mdList being filled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Word = Microsoft.Office.Interop.Word ;
using System.Xml;
using System.Reflection;

namespace draneZa
{
    /// <summary>Class for 'virtually mapping' WS fields to Word fields and bookmarks</summary>
    public class WordSpecific
    {
        ///<summary>Construction</summary>
        public WordSpecific()
        {
        }

        ///<summary>Class for all the management of word template</summary>
        public class WordMaster
        {
            ///<summary>drareLor express string</summary>
            public string drareLor_MasterApplication = "" ;
            ///<summary>drareLor express password string</summary>
            public string drareLor_MasterPwd = "" ;
            ///<summary>drareLor express main service string</summary>
            public string drareLor_WSMain = "" ;
            ///<summary>drareLor metadata list service string</summary>
            public List <string > mdList = new List <string > () { "" };
            ///<summary>drareLor metadata collection from WS service string</summary>
            public Collection <Metadata > mdColl ;
            ///<summary>drareLor WS main fields map string</summary>
            public Dictionary <string , string > drareLor_WSMainFieldsMap = new Dictionary <string , string >();
            ///<summary>drareLor WS main bookmarks map string</summary>
            public Dictionary <string , string > drareLor_WSMainBookmsMap = new Dictionary <string , string >();

            ///<summary>Construction</summary>
            public WordMaster ()
            {
            }

            ///<summary>Gather all the bookmarks in a template</summary>
            ///<param name="wd">Word interop document object</param>
            ///<param name="dgv">DataGridView object to be filled</param>
            public void BookmarksDatasetGet(Word.Document wd, DataGridView dgv)
            {
                // These column names are also the DataPropertyName values of the grid columns
                // below. Because AutoGenerateColumns is off, a mismatch would leave a grid column
                // unbound.
                var d = new DataSet();
                d.Tables.Add("FieldMapping");
                d.Tables[0].Columns.Add("Word Bookmark");
                d.Tables[0].Columns.Add("WebService Field");

                // One row per bookmark, in the order Word enumerates them. The target starts as
                // the empty string, so the combo cell shows the blank entry of mdList.
                foreach (Word.Bookmark bm in wd.Bookmarks)
                {
                    d.Tables[0].Rows.Add(new object[] { bm.Name, "" });
                }

                // With auto generation off, the grid shows only c1 and c2 and does not add its own
                // text column per table column.
                dgv.AutoGenerateColumns = false;
                var c1 = new DataGridViewTextBoxColumn()
                {
                    HeaderText = "Word Bookmark"
                    ,
                    DataPropertyName = "Word Bookmark"
                    ,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                };
                // Choices come from mdList, so MetadataGet should have run first; otherwise only
                // the blank entry is offered. Both mapping grids bind to the same list instance.
                var c2 = new DataGridViewComboBoxColumn()
                {
                    DataSource = mdList
                    ,
                    HeaderText = "WebService Field"
                    ,
                    DataPropertyName = "WebService Field"
                    ,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                };

                // The table is selected by its name "FieldMapping" through DataMember after the
                // columns are in place. The bound rows then fill the two columns by property name.
                dgv.DataSource = d;
                dgv.Columns.AddRange(c1, c2);
                dgv.DataMember = "FieldMapping";
            }

            ///<summary>Build a DataSet from a WS service</summary>
            ///<param name="wsName">WS string</param>
            ///<param name="wsResult">WS XML result string</param>
            ///<returns>The DataSet object</returns>
            public DataSet DataFromWsGet(string wsName, string wsResult)
            {
                // Returns one table named WSData whose columns are named "wsName.label". For
                // example, service "Orders" with label "Date" gives column "Orders.Date", the same
                // form MetadataListGet puts in the combo choices. An empty or whitespace result
                // returns the table with no columns and no rows, and PrepareDocuments treats that
                // as no data.
                var ds = new DataSet();
                var dt = ds.Tables.Add("WSData");
                // Holds the numeric column-type of each column in creation order. int.TryParse
                // sets its out value to 0 on failure, so an unparsable type is recorded as 0 and
                // its values are stored as plain text.
                var columnTypes = new List<int>();

                if (!string.IsNullOrWhiteSpace(wsResult))
                {
                    var doc = new XmlDocument();
                    // A null resolver stops LoadXml from fetching external DTDs or entities
                    // referenced by the text.
                    doc.XmlResolver = null;
                    // Malformed XML throws here, and nothing in this method catches it, so the
                    // exception reaches the caller. MetadataCollectionFromWsGet, by contrast,
                    // swallows parse errors.
                    doc.LoadXml(wsResult);
                    // LastChild skips a leading XML declaration or comment and takes the final
                    // top-level node as the root.
                    var root = doc.LastChild;

                    foreach (XmlNode nC in root.ChildNodes)
                    {
                        // Element names are compared lower-cased, so "Metadata" and "METADATA"
                        // both match. Sections are handled in document order, so the metadata
                        // section must come before data for the columns to exist when rows are
                        // read.
                        if (nC.Name.ToLower() == "metadata")
                        {
                            foreach (XmlNode nM in nC.ChildNodes)
                            {
                                if (nM.Name.ToLower() == "column-definition")
                                {
                                    DataColumn dc = null;
                                    foreach (XmlNode nM2 in nM.ChildNodes)
                                    {
                                        if (nM2.Name.ToLower() == "column-label")
                                        {
                                            // DataColumnCollection.Add throws
                                            // DuplicateNameException when two labels produce the
                                            // same column name. dc stays set for the rest of this
                                            // column-definition, so the type tag that follows
                                            // attaches to this column.
                                            dc = dt.Columns.Add(string.Format("{0}.{1}", wsName, nM2.InnerText));
                                        }
                                        else if (nM2.Name.ToLower() == "column-type")
                                        {
                                            // A type is recorded only after a label in the same
                                            // definition has created a column. A type tag that
                                            // precedes its label is therefore ignored.
                                            if (dc != null)
                                            {
                                                var i = 1;
                                                int.TryParse(nM2.InnerText, out i);
                                                columnTypes.Add(i);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (nC.Name.ToLower() == "data")
                        {
                            foreach (XmlNode nD in nC.ChildNodes)
                            {
                                if (nD.Name.ToLower() == "currentrow")
                                {
                                    // Each currentrow element becomes one DataRow, filled by
                                    // position rather than by name. If a row has fewer values than
                                    // there are columns, the remaining columns stay DBNull, which
                                    // later reads back as an empty string.
                                    var k = 0;
                                    var dr = dt.NewRow();
                                    foreach (XmlNode nM in nD.ChildNodes)
                                    {
                                        if (nM.Name.ToLower() == "columnvalue")
                                        {
                                            string sv = nM.InnerText;
                                            // Column types 91, 92 and 93 are converted from a numeric
                                            // milliseconds value to a short date string. Any other
                                            // type is stored exactly as received. columnTypes has one
                                            // entry per column-type tag that followed a
                                            // column-label, so k indexes both columnTypes and the row's
                                            // columns in document order.
                                            if (columnTypes[k] == 91 || columnTypes[k] == 92 || columnTypes[k] == 93)
                                            {
                                                double m = 0;
                                                // Worked example: a value of 86400000 gives 86400
                                                // seconds after the epoch, which is 2 Jan 1970
                                                // 00:00. ToLocalTime treats this Unspecified-kind
                                                // DateTime as UTC, shifts it to local time and
                                                // formats it with the current culture's short date
                                                // pattern.
                                                if (double.TryParse(sv.Trim(), out m))
                                                {
                                                    try
                                                    {
                                                        DateTime o = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                                        // Math.Round uses banker's rounding to whole
                                                        // seconds. For example, 1500 ms gives 1.5 and rounds
                                                        // to 2, while 2500 ms gives 2.5 and also rounds to
                                                        // 2.
                                                        o = o.AddSeconds(Math.Round(m / 1000));
                                                        sv = o.ToLocalTime().ToShortDateString();
                                                    }
                                                    catch
                                                    {
                                                        // AddSeconds throws ArgumentOutOfRangeException when
                                                        // the result falls outside DateTime's range. In that
                                                        // case the parsed number is written back as text
                                                        // instead of a date.
                                                        sv = m.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    // A date value that is not numeric, including empty
                                                    // text, becomes an empty string.
                                                    sv = "";
                                                }
                                            }
                                            dr[k++] = sv;
                                        }
                                    }
                                    // The row is added even when it has no columnvalue children,
                                    // giving a row whose columns are all null.
                                    dt.Rows.Add(dr);
                                }
                            }
                        }
                    }
                }
                return (ds);
            }

            ///<summary>Decode a filename template with result of webservice</summary>
            ///<param name="InFileName">string template filename</param>
            ///<param name="ds">WS returned Dataset</param>
            ///<param name="dr">Current row of Dataset</param>
            ///<returns>Output string filename</returns>
            public string DecodeFileName(string InFileName, DataSet ds, DataRow dr)
            {
                // Replaces each <column> token with the trimmed value of that column in dr. For
                // example, "C:\out\<Orders.Id>.pdf" with Orders.Id equal to " 42 " gives
                // "C:\out\42.pdf". Tokens naming no column become empty. Each pass takes the first
                // '<' and the first '>', and Replace removes every copy of that token at once.
                var sRet = InFileName;

                while (sRet.IndexOf('<') >= 0 && sRet.IndexOf('>') >= 0)
                {
                    var f = sRet.Substring(sRet.IndexOf('<') + 1, sRet.IndexOf('>') - sRet.IndexOf('<') - 1);
                    var i = -1;
                    // Column names are compared exactly and case-sensitively against the qualified
                    // names built by DataFromWsGet. Only the first table of the DataSet is
                    // searched.
                    foreach (DataColumn c in ds.Tables[0].Columns)
                    {
                        if (c.ColumnName == f)
                        {
                            i = c.Ordinal;
                            break;
                        }
                    }
                    // A DBNull cell converts to an empty string, so an empty column leaves nothing
                    // in the file name.
                    sRet = sRet.Replace("<" + f + ">", (i >= 0) ? dr[i].ToString().Trim() : "");
                }

                return (sRet);
            }

            ///<summary>Gather all the metadata field in a Word mail merge template</summary>
            ///<param name="wd">Word interop document object</param>
            ///<param name="dgv">DataGridView object to be filled</param>
            public void MailMergeFieldsDatasetGet(Word.Document wd, DataGridView dgv)
            {
                // Builds the same two-column mapping table as BookmarksDatasetGet, but lists the
                // names of the merge fields in the body instead of bookmarks.
                var d = new DataSet();
                d.Tables.Add("FieldMapping");
                d.Tables[0].Columns.Add("Word Field");
                d.Tables[0].Columns.Add("WebService Field");

                foreach (Word.Field f in wd.Fields)
                {
                    // Only MERGEFIELD fields are listed. Other field types, such as page numbers,
                    // are ignored.
                    if (f.Type == Word.WdFieldType.wdFieldMergeField)
                    {
                        f.Select();
                        // Field codes must be included in the retrieved text, or Code.Text would
                        // not contain the MERGEFIELD keyword and name that the parsing below
                        // relies on.
                        f.Code.TextRetrievalMode.IncludeFieldCodes = true;
                        f.Code.TextRetrievalMode.IncludeHiddenText = false;
                        var sWord = f.Code.Text;
                        // Worked example: the code " MERGEFIELD Customer \* MERGEFORMAT " loses
                        // its keyword, is trimmed, and is then cut at the first space, leaving
                        // "Customer". UpdateField parses field codes the same way, so the names
                        // listed here match the ones it looks up.
                        sWord = sWord.Replace("MERGEFIELD", "").Trim();
                        if (sWord.IndexOf(' ') >= 0)
                        {
                            sWord = sWord.Substring(0, sWord.IndexOf(' '));
                        }

                        // A field used in several places is listed once.
                        if (!d.Tables[0].Rows.Cast<DataRow>().Any(r => r[0].ToString() == sWord))
                            d.Tables[0].Rows.Add(new object[] { sWord, "" });
                    }
                }

                dgv.AutoGenerateColumns = false;
                var c1 = new DataGridViewTextBoxColumn()
                {
                    HeaderText = "Word Field"
                    ,
                    DataPropertyName = "Word Field"
                    ,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                };
                // Uses the same mdList binding as BookmarksDatasetGet, so the fields grid and the
                // bookmarks grid offer identical choices.
                var c2 = new DataGridViewComboBoxColumn()
                {
                    DataSource = mdList
                    ,
                    HeaderText = "WebService Field"
                    ,
                    DataPropertyName = "WebService Field"
                    ,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                };

                dgv.DataSource = d;
                dgv.Columns.AddRange(c1, c2);
                dgv.DataMember = "FieldMapping";
            }

            ///<summary>Build a collection of metadata from a WS string result</summary>
            ///<param name="wsResult">WS XML result string</param>
            ///<returns>The Metadata collection</returns>
            public Collection<Metadata> MetadataCollectionFromWsGet(string wsResult)
            {
                // Reads only the first metadata element of the result. Each column-definition
                // inside it becomes one Metadata, kept in document order.
                var MdC = new Collection<Metadata>();

                var doc = new XmlDocument();
                doc.XmlResolver = null;
                // Any parse or read error is swallowed, and the method returns whatever was
                // collected before the error, which may be an empty collection.
                try
                {
                    doc.LoadXml(wsResult);
                    var root = doc.LastChild;
                    foreach (XmlNode nC in root.ChildNodes)
                    {
                        if (nC.Name.ToLower() == "metadata")
                        {
                            // ci is the 1-based position of the current column-definition and
                            // serves as the fallback index.
                            var ci = 0;
                            foreach (XmlNode nD in nC.ChildNodes)
                            {
                                if (nD.Name.ToLower() == "column-definition")
                                {
                                    ci++;
                                    var md = new Metadata();
                                    foreach (XmlNode nM in nD.ChildNodes)
                                    {
                                        if (nM.Name.ToLower() == "column-index")
                                        {
                                            // TryParse writes 0 into md.index on failure, and the
                                            // position ci then replaces it. If the column-index
                                            // tag is absent altogether, index keeps its default of
                                            // 0.
                                            if (!int.TryParse(nM.InnerText, out md.index))
                                            {
                                                md.index = ci;
                                            }
                                        }
                                        else if (nM.Name.ToLower() == "column-label")
                                        {
                                            md.label = nM.InnerText;
                                        }
                                        else if (nM.Name.ToLower() == "column-name")
                                        {
                                            md.name = nM.InnerText;
                                        }
                                        else if (nM.Name.ToLower() == "column-type-name")
                                        {
                                            md.type = nM.InnerText;
                                        }
                                    }

                                    // The entry is added even when it has no label tag. A null
                                    // label then produces "ws." in MetadataListGet, because
                                    // concatenating null adds nothing.
                                    MdC.Add(md);
                                }
                            }
                            // Stops after the first metadata element. Later metadata elements and
                            // the data section are never read here.
                            break;
                        }
                    }
                }
                catch
                {
                }

                return (MdC);
            }

            ///<summary>Get the 'virtual' metadata collections from a WS string</summary>
            ///<param name="ws">WS string</param>
            ///<param name="wsResult">WS XML result string</param>
            public void MetadataGet(string ws, string wsResult)
            {
                // Replaces mdColl but appends to mdList: the existing list is passed in and the
                // same instance comes back. Calling this for services A and B gives the blank
                // entry followed by "A.…" and then "B.…" entries.
                mdColl = MetadataCollectionFromWsGet(wsResult);
                mdList = MetadataListGet(mdList, ws, mdColl);
            }
            ///<summary>Get the 'virtual' metadata list</summary>
            ///<param name="mdL">List of strings</param>
            ///<param name="ws">WS string</param>
            ///<param name="mdc">Metadata collection</param>
            ///<returns>A list of virtual 'WS.Metadata' strings</returns>
            public List<string> MetadataListGet(List<string> mdL, string ws, Collection<Metadata> mdc)
            {
                // Labels keep their order. For example, service "Orders" with labels "Id" and
                // "Date" adds "Orders.Id" and then "Orders.Date". These are built from
                // column-label exactly as DataFromWsGet names its columns, so a chosen entry
                // always names a real column.
                foreach (var md in mdc)
                {
                    mdL.Add(ws + "." + md.label);
                }

                return (mdL);
            }

            ///<summary>Prepare and create the reports from Word template and WS data - main generating code</summary>
            /// <param name="wa">Word Application object</param>
            /// <param name="wd">Word Document object</param>
            /// <param name="dgvWS">DataGridView dataset containing the WS calls and results</param>
            /// <param name="dgvf">DataGridView dataset containing manual/preview configuration for Word template fields</param>
            /// <param name="dgvb">DataGridView dataset containing manual/preview configuration for Word template bookmarks</param>
            /// <param name="wsName">List of WS names, the main one first</param>
            /// <param name="wsResult">List of XML string results from WS calls</param>
            /// <param name="IndividualFileName">Individual filename template</param>
            /// <param name="AdditiveFileName">Additive filename template</param>
            /// <param name="Autoexec">True to activate just 1 output document at the end of the process</param>
            public void PrepareDocuments(Word.Application wa, Word.Document wd, DataGridView dgvWS, DataGridView dgvf, DataGridView dgvb, string[] wsName, string[] wsResult, string IndividualFileName, string AdditiveFileName, bool Autoexec)
            {
                // The template path is captured here because the template is closed after
                // generation and reopened from this path at the end.
                var sDoc = wd.FullName;
                // Only the first service decides how many documents are produced. wsName and
                // wsResult are parallel arrays with the main service at index 0.
                var ds = DataFromWsGet(wsName[0], wsResult[0]);

                if (ds.Tables[0].Rows.Count == 0)
                {
                    // With no rows, nothing is generated and the template is not closed.
                    MessageBox.Show("No Data!!", "Warning");
                }
                else
                {
                    // Holds one output path per main row, by row position, for use when the
                    // additive document is assembled.
                    var sFilePrint = new string[ds.Tables[0].Rows.Count];
                    var iPrint = 0;

                    // The progress form spans 0 to the row count and is refreshed after each
                    // document.
                    var fv = new raldeVik.FormVisualizer();
                    fv.Populate(0, ds.Tables[0].Rows.Count);

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Documents.Add with the template's path creates a new document based on
                        // it, so the template itself is never changed.
                        Word.Document wdOut = wa.Documents.Add(wd.FullName);

                        // Body merge fields are filled from the main row. UpdateField locks every
                        // field it fills, and the later child-row passes skip locked fields, so
                        // these values survive.
                        foreach (Word.Field wf in wdOut.Fields)
                        {
                            if (wf.Type == Word.WdFieldType.wdFieldMergeField)
                            {
                                UpdateField(dgvf, wf, ds, dr);
                            }
                        }

                        // Document.Fields covers only the main text, so header and footer fields
                        // are reached through each section. UpdateField acts only on fields whose
                        // parsed name has a row in the fields grid.
                        foreach (Word.Section ws in wdOut.Sections)
                        {
                            foreach (Word.HeaderFooter hw in ws.Headers)
                            {
                                foreach (Word.Field wf in hw.Range.Fields)
                                {
                                    UpdateField(dgvf, wf, ds, dr);
                                }
                            }
                            foreach (Word.HeaderFooter hw in ws.Footers)
                            {
                                foreach (Word.Field wf in hw.Range.Fields)
                                {
                                    UpdateField(dgvf, wf, ds, dr);
                                }
                            }
                        }

                        // Main-row bookmarks are filled before the table markers are created, so
                        // bookmarks inside tables are overwritten here first and then replaced by
                        // markers. Filling a bookmark deletes it, so a copy of the list is walked.
                        foreach (Word.Bookmark wb in wdOut.Bookmarks.Cast<Word.Bookmark>().ToList())
                        {
                            UpdateBookmark(dgvb, wdOut.Bookmarks, wb, ds, dr);
                        }

                        if (wdOut.Tables.Count > 0)
                        {
                            // Turns the remaining bookmarks in each table's first row, including
                            // nested tables, into <<name>> text markers. The child-row loop below
                            // looks for these markers in each copied row.
                            SubstituteBookmarksInTables(wdOut.Tables);
                        }

                        {
                            // Loop of the inner ws lists
                            for (var ics = 1; ics < wsName.Length; ics++)
                            {
                                // Child services are indexes 1 and above. An empty name skips that
                                // slot.
                                if (!string.IsNullOrEmpty(wsName[ics]))
                                {
                                    var sChild = "";
                                    // In the services grid, column 1 holds the service name and
                                    // column 4 holds the target table title or "_main". The first
                                    // matching row wins.
                                    foreach (DataGridViewRow _dr in dgvWS.Rows)
                                    {
                                        if (_dr.Cells[1].Value.ToString() == wsName[ics])
                                        {
                                            sChild = _dr.Cells[4].Value.ToString();
                                            break;
                                        }
                                    }
                                    // The child result is parsed again for every main row, because
                                    // this loop sits inside the per-document loop.
                                    var dsInner = DataFromWsGet(wsName[ics], wsResult[ics]);

                                    Word.Table wTable = null;
                                    if (dsInner.Tables[0].Rows.Count != 0)
                                    {

                                        // Search main document table
                                        if (sChild != "_main")
                                        {
                                            foreach (Word.Table wT in wdOut.Tables)
                                            {
                                                if (wT.Title == sChild)
                                                {
                                                    wTable = wT;
                                                    break;
                                                }
                                            }
                                        }

                                        // Search inner document table
                                        var bInner = false;
                                        // Falls back to tables nested in the first-row cells of
                                        // top-level tables. bInner is set even when nothing is
                                        // found, and it stops marker replacement in the table's
                                        // new rows.
                                        if (wTable == null)
                                        {
                                            SearchInnerTables(wdOut.Tables, sChild, out wTable);
                                            bInner = true;
                                            MessageBox.Show("Inner Table: " + sChild);
                                        }

                                        if (wTable != null)
                                        {
                                            // Descr is the table's alt-text description. A value
                                            // starting with JOIN holds the filter clauses.
                                            var sDescrTable = wTable.Descr;
                                            // Removing line feeds lets a description typed over
                                            // several lines parse as one line.
                                            sDescrTable = sDescrTable.Replace("\n", "");
                                            var sWsClauses = new string[0];
                                            if (!string.IsNullOrEmpty(sDescrTable))
                                            {
                                                if (sDescrTable.Length >= 4 && sDescrTable.Substring(0, 4).ToUpper() == "JOIN")
                                                {
                                                    // Worked example: "JOIN
                                                    // (L.OrderId=Lines.Id;L.Year=Lines.Year)" becomes,
                                                    // after removal and Trim, the text between the first
                                                    // '(' and the last ')', which is then split on ';'
                                                    // into two clauses. The prefix check ignores case,
                                                    // but Replace removes only the upper-case "JOIN".
                                                    sDescrTable = sDescrTable.Replace("JOIN", "").Trim();
                                                    var iS = sDescrTable.IndexOf('(');
                                                    var iE = sDescrTable.LastIndexOf(')');
                                                    sDescrTable = sDescrTable.Substring(iS + 1, iE - iS - 1);
                                                    sWsClauses = sDescrTable.Split(';');
                                                    // lRep holds each row's target title and lWs its
                                                    // service name. Clause prefixes written with a table
                                                    // title or "_main" are rewritten to service names,
                                                    // so they match the column names of DataFromWsGet.
                                                    // For example, target "Lines" for service
                                                    // "OrderLines" turns "Lines.Qty" into
                                                    // "OrderLines.Qty".
                                                    var lWs = new List<string>();
                                                    var lRep = new List<string>();
                                                    foreach (DataGridViewRow _r in dgvWS.Rows)
                                                    {
                                                        if (_r.Cells[4].Value != null)
                                                        {
                                                            lRep.Add(_r.Cells[4].Value.ToString());
                                                            lWs.Add(_r.Cells[1].Value.ToString());
                                                        }
                                                    }

                                                    for (int ics2 = 0; ics2 < sWsClauses.Length; ics2++)
                                                    {
                                                        for (int ils = 0; ils < lRep.Count; ils++)
                                                        {
                                                            // This is a plain text Replace of "title." anywhere
                                                            // in the clause, applied in grid-row order.
                                                            sWsClauses[ics2] = sWsClauses[ics2].Replace(lRep[ils] + ".", lWs[ils] + ".");
                                                        }
                                                    }
                                                }
                                            }

                                            // The first row of the table is the template row. Its
                                            // content is copied into every appended row, and
                                            // afterwards it is shrunk and its borders are hidden.
                                            var wr = wTable.Rows[1];

                                            foreach (DataRow drInner in dsInner.Tables[0].Rows)
                                            {
                                                bool bWsOk = true;
                                                // Clauses are ANDed, and the first failing clause
                                                // stops the check. With no clauses, every child row
                                                // is added.
                                                for (int ics2 = 0; ics2 < sWsClauses.Length; ics2++)
                                                {
                                                    bWsOk = WsJoin(ds, dr, dsInner, drInner, sWsClauses[ics2]);
                                                    if (!bWsOk) break;
                                                }

                                                if (bWsOk)
                                                {
                                                    // The new row is appended at the end of the table,
                                                    // and its borders are hidden.
                                                    var wrI = wTable.Rows.Add();
                                                    foreach (Word.Border w in wrI.Borders)
                                                    {
                                                        w.Visible = false;
                                                    }

                                                    // Merge fields of the whole document are refreshed
                                                    // with the child row. Fields already locked by an
                                                    // earlier pass are skipped, so they keep the value
                                                    // they were given.
                                                    foreach (Word.Field wInF in wdOut.Fields)
                                                    {
                                                        if (wInF.Type == Word.WdFieldType.wdFieldMergeField && !wInF.Locked)
                                                        {
                                                            UpdateField(dgvf, wInF, dsInner, drInner);
                                                        }
                                                    }

                                                    foreach (Word.Section ws in wdOut.Sections)
                                                    {
                                                        foreach (Word.HeaderFooter hw in ws.Headers)
                                                        {
                                                            foreach (Word.Field wf in hw.Range.Fields)
                                                            {
                                                                if (!wf.Locked)
                                                                    UpdateField(dgvf, wf, dsInner, drInner);
                                                            }
                                                        }
                                                        foreach (Word.HeaderFooter hw in ws.Footers)
                                                        {
                                                            foreach (Word.Field wf in hw.Range.Fields)
                                                            {
                                                                if (!wf.Locked)
                                                                    UpdateField(dgvf, wf, dsInner, drInner);
                                                            }
                                                        }
                                                    }

                                                    // Copies the template row cell by cell, including
                                                    // its formatting, so any <<name>> markers arrive in
                                                    // the new row. They are then replaced with the child
                                                    // row's values.
                                                    for (int ir = 1; ir <= wr.Cells.Count; ir++)
                                                    {
                                                        var rc = wrI.Cells[ir];
                                                        var _rc = wr.Cells[ir];
                                                        rc.Range.FormattedText = _rc.Range.FormattedText;

                                                        var sRang = _rc.Range.Text;

                                                        // Only the first <<…>> marker in a cell is handled.
                                                        // For example, a cell reading "<<Qty>> pcs" yields
                                                        // the name "Qty".
                                                        var i1 = sRang.IndexOf("<<");
                                                        var i2 = sRang.IndexOf(">>");
                                                        var sBmInCell = "";

                                                        if (i1 >= 0 && i2 >= 0)
                                                        {
                                                            sBmInCell = sRang.Substring(i1 + 2, i2 - i1 - 2);
                                                        }

                                                        if (!bInner)
                                                        {
                                                            // The marker name is looked up in column 0 of the
                                                            // bookmarks grid. Its value is read from the child
                                                            // row by GetBookmarkValue, so the mapping must name
                                                            // a child-service column, since a main-service
                                                            // column is not found in dsInner and gives "".
                                                            foreach (DataGridViewRow _dr in dgvb.Rows)
                                                            {
                                                                if (_dr.Cells[0].Value.ToString() == sBmInCell)
                                                                {
                                                                    var sVal = GetBookmarkValue(dgvb, _dr.Cells[0].Value.ToString(), dsInner, drInner);
                                                                    foreach (Word.Paragraph p in wrI.Cells[ir].Range.Paragraphs)
                                                                    {
                                                                        // Find.Execute takes fifteen optional by-reference
                                                                        // arguments. Missing.Value leaves each at its
                                                                        // default, and only Replace is set, to wdReplaceOne.
                                                                        // Each paragraph of the cell gets at most one
                                                                        // replacement, and paragraphs without the marker
                                                                        // stay unchanged.
                                                                        object missing = System.Reflection.Missing.Value;
                                                                        var fA = p.Range.Find;
                                                                        fA.ClearFormatting();
                                                                        fA.Text = "<<" + sBmInCell + ">>";
                                                                        fA.Replacement.ClearFormatting();
                                                                        fA.Replacement.Text = sVal;
                                                                        object rep = Word.WdReplace.wdReplaceOne;

                                                                        fA.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref rep, ref missing, ref missing, ref missing, ref missing);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                            }

                                            // Runs once all child rows are appended. The template
                                            // row stays in the table, but at an exact height of 1
                                            // point and with hidden borders.
                                            wr.SetHeight(1, Word.WdRowHeightRule.wdRowHeightExactly);
                                            foreach (Word.Border w in wr.Borders)
                                            {
                                                w.Visible = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    
                        // Actual document output
                        if (!string.IsNullOrEmpty(IndividualFileName) || !string.IsNullOrEmpty(AdditiveFileName))
                        {
                            // When both names are given, the individual name wins and each
                            // document is written to disk and closed. With only the additive name,
                            // the row position is inserted before the last dot. For example,
                            // "C:\out\all.docx" at position 3 gives "C:\out\all3.docx".
                            var sOut = "";
                            if (!string.IsNullOrEmpty(IndividualFileName))
                            {
                                sOut = DecodeFileName(IndividualFileName, ds, dr);
                            }
                            else
                            {
                                sOut = AdditiveFileName.Insert(AdditiveFileName.LastIndexOf('.'), iPrint.ToString());
                            }

                            // The path is recorded by row position so the additive step can insert
                            // the files in row order.
                            sFilePrint[iPrint] = sOut;

                            // A name ending in ".pdf", in any case, is exported as PDF; any other
                            // name is saved in Word's default document format.
                            if (sOut.Substring(sOut.Length - 4, 4).ToUpper() == ".PDF")
                            {
                                wdOut.ExportAsFixedFormat(sOut, Word.WdExportFormat.wdExportFormatPDF);
                            }
                            else
                            {
                                // The positional arguments are the file name, the format,
                                // LockComments false, an empty password and AddToRecentFiles
                                // false.
                                wdOut.SaveAs(sOut, Word.WdSaveFormat.wdFormatDocumentDefault, false, "", false);
                            }

                            // Closing with false discards any changes made after the save or
                            // export.
                            wdOut.Close(false);
                        }
                        else
                        {
                            // With no output names, documents stay open. Under Autoexec, each one
                            // loses its custom properties, including the encrypted drareLor
                            // values, gets the Keywords marker, and is activated in turn, so the
                            // last document ends up active.
                            if (Autoexec)
                            {
                                foreach (dynamic dp in wdOut.CustomDocumentProperties)
                                {
                                    dp.Delete();
                                }
                                foreach (dynamic dp in wdOut.BuiltInDocumentProperties)
                                {
                                    if (dp.Name == "Keywords")
                                    {
                                        dp.Value = "drareLor Generated";
                                        break;
                                    }
                                }

                                wdOut.Activate();
                            }
                        }

                        // The counter advances for every row, even when nothing is saved, so the
                        // positions in sFilePrint stay aligned with the rows.
                        iPrint++;
                        fv.Refresh("Generazione Documento ...", iPrint);

                    }
                    fv.Close();

                    // The template is closed without saving once every row has been processed.
                    wd.Close(Word.WdSaveOptions.wdDoNotSaveChanges);

                    // If producing a unique doc, unify all the printed docs
                    if (!string.IsNullOrEmpty(AdditiveFileName))
                    {
                        // Builds one combined document: each saved file is inserted in row order,
                        // followed by a page break, so a break also follows the last file.
                        var fvU = new raldeVik.FormVisualizer();
                        fvU.Populate(0, sFilePrint.Length);

                        Word.Document wdOut = wa.Documents.Add();
                        // Documents.Add makes the new document active, so the application
                        // Selection points into it for the insertions.
                        var wsl = wa.Selection;

                        var ii = 0;
                        foreach (var sFile in sFilePrint)
                        {
                            ii++;
                            fvU.Refresh(sFile, ii);
                            wsl.InsertFile(sFile);
                            wsl.InsertBreak(Word.WdBreakType.wdPageBreak);
                        }

                        wdOut.SaveAs(AdditiveFileName);
                        wdOut.Close();
                        fvU.Close();

                        // With only the additive name set, the numbered per-row files are
                        // intermediates and are deleted after merging. When an individual name is
                        // also set, they are kept.
                        if (string.IsNullOrEmpty(IndividualFileName))
                        {
                            foreach (var sFile in sFilePrint)
                            {
                                System.IO.File.Delete(sFile);
                            }
                        }
                    }
                }

                // The template is reopened for further editing unless Autoexec is set. The path
                // captured at the start is used because the template was closed above.
                if (sDoc != "" && !Autoexec)
                {
                    wa.Documents.Open(sDoc);
                }
            }

            /// <summary>Subnested routine to go into the table's cells in word</summary>
            /// <param name="Tables">Word Tables object</param>
            /// <param name="tableName">string name of the table to search (Word.Title property)</param>
            /// <param name="wRet">Word.Table object returned</param>
            public void SearchInnerTables(Word.Tables Tables, string tableName, out Word.Table wRet)
            {
                // Searches one level deep, and only among tables nested in the cells of each
                // top-level table's first row. wRet stays null when no nested table has the
                // requested title.
                wRet = null;
                foreach (Word.Table wT in Tables)
                {
                    if (wT.Rows.Count > 0)
                    {
                        var rT = wT.Rows[1];
                        if (rT.Cells.Count > 0)
                        {

                            foreach (Word.Cell wCl in rT.Cells)
                            {
                                if (wCl.Tables.Count > 0)
                                {
                                    foreach (Word.Table wCT in wCl.Tables)
                                    {
                                        if (wCT.Title == tableName)
                                        {
                                            wRet = wCT;
                                            // This break leaves only the innermost loop. The cell
                                            // loop continues, so a later cell of the same row with
                                            // a matching table replaces the result, and the check
                                            // after the cell loop stops at the table level.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (wRet != null) break;
                }
            }

            /// <summary>Subnested routine for inner tables processing</summary>
            /// <param name="wTables">Word Tables object</param>
            public void SubstituteBookmarksInTables(Word.Tables wTables)
            {
                // Walks the first row of every table and recurses into tables nested in those
                // cells, at any depth.
                foreach (Word.Table wT in wTables)
                {
                    if (wT.Rows.Count > 0)
                    {
                        var rT = wT.Rows[1];
                        if (rT.Cells.Count > 0)
                        {

                            foreach (Word.Cell wCl in rT.Cells)
                            {
                                if (wCl.Range.Bookmarks.Count > 0)
                                {
                                    // Setting a bookmark's Range.Text removes the bookmark, so a
                                    // copied list is walked instead of the live collection.
                                    foreach (Word.Bookmark wbk in wCl.Range.Bookmarks.Cast<Word.Bookmark>().ToList())
                                    {
                                        // For example, bookmark "Qty" becomes the text "<<Qty>>",
                                        // the marker form that PrepareDocuments looks for in
                                        // copied rows.
                                        wbk.Range.Text = "<<" + wbk.Name + ">>";
                                    }
                                }
                                if (wCl.Tables.Count > 0)
                                {
                                    SubstituteBookmarksInTables(wCl.Tables);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>Read 'cookies' to populate mappings preferences - to be called BEFORE metadata retrieve</summary>
            /// <param name="Template">string description of the template in use</param>
            /// <param name="dgvWS">DataGridView object where the mappings arrives</param>
            public void ReadParamAnte(string Template, DataGridView dgvWS)
            {
                var sLocalDir = Application.LocalUserAppDataPath + "\\zTOcookieWord_" + Template.Replace(".", "_") + "_" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml";

                XmlReader xmlRead = null;
                // A missing file, as on first use, or malformed XML is swallowed, and the grid
                // keeps its current values.
                try
                {
                    xmlRead = XmlReader.Create(sLocalDir);
                    while (xmlRead.Read())
                    {
                        if (xmlRead.NodeType == XmlNodeType.Element)
                        {
                            switch (xmlRead.Name)
                            {
                                case "Main":
                                    // Read moves to the element's text, which is the main service
                                    // name. The grid row with that name in column 1 gets "_main"
                                    // in column 4.
                                    xmlRead.Read();
                                    foreach (DataGridViewRow dr in dgvWS.Rows)
                                    {
                                        if (dr.Cells[1].Value.ToString() == xmlRead.Value)
                                        {
                                            dr.Cells[4].Value = "_main";
                                            break;
                                        }
                                    }
                                    break;

                                case "ChildTable":
                                    xmlRead.Read();
                                    if (xmlRead.NodeType == XmlNodeType.Text)
                                    {
                                        var sVal = xmlRead.Value;
                                        // Parses the "title - col0/col1" form that SaveParam
                                        // writes. For example, "Lines - X/OrderLines" gives sCh
                                        // "Lines", sCol "X" and sRow "OrderLines". A title that
                                        // contains '-' is cut at its first hyphen.
                                        var slVal = sVal.Split('-');
                                        string sCh = slVal[0].Trim();
                                        if (slVal.Length > 1)
                                        {
                                            var s2 = slVal[1].Trim().Split('/');
                                            string sCol = s2[0];
                                            string sRow = "";
                                            if (s2.Length > 1)
                                            {
                                                sRow = s2[1];
                                                foreach (DataGridViewRow dr in dgvWS.Rows)
                                                {
                                                    // The target is applied only to the first row
                                                    // matching both column 0 and column 1.
                                                    if (dr.Cells[0].Value.ToString() == sCol && dr.Cells[1].Value.ToString() == sRow)
                                                    {
                                                        dr.Cells[4].Value = sCh;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    break;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    xmlRead?.Close();
                }
            }

            /// <summary>Read 'cookies' to populate mappings preferences - to be called AFTER metadata retrieve</summary>
            /// <param name="Template">string description of the template in use</param>
            /// <param name="dgvFields">DataGridView object where the document fields mappings arrives</param>
            /// <param name="dgvBookmarks">DataGridView object where the document bookmarks mappings arrives</param>
            /// <param name="IndividualFileName">Name of output files - each document produced separately</param>
            /// <param name="AdditiveFileName">Name of output files - one document containing all the documents produced</param>
            public void ReadParamPost(string Template, DataGridView dgvFields, DataGridView dgvBookmarks, out string IndividualFileName, out string AdditiveFileName)
            {
                // Both outputs are reset first, so a missing or unreadable file yields empty
                // names.
                IndividualFileName = "";
                AdditiveFileName = "";
                var sLocalDir = Application.LocalUserAppDataPath + "\\zTOcookieWord_" + Template.Replace(".", "_") + "_" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml";

                XmlReader xmlRead = null;
                try
                {
                    xmlRead = XmlReader.Create(sLocalDir);
                    while (xmlRead.Read())
                    {
                        if (xmlRead.NodeType == XmlNodeType.Element)
                        {
                            switch (xmlRead.Name)
                            {
                                case "Field":
                                    xmlRead.Read();
                                    if (xmlRead.NodeType == XmlNodeType.Text)
                                    {
                                        var sVal = xmlRead.Value;
                                        // The text has the form "name/Service.Label". Only the
                                        // first two parts after the split on '/' are used.
                                        var s2 = sVal.Split('/');
                                        if (s2.Length > 1)
                                        {
                                            foreach (DataGridViewRow dr in dgvFields.Rows)
                                            {
                                                // There is no break, so every grid row with this
                                                // name receives the value.
                                                if (dr.Cells[0].Value.ToString() == s2[0])
                                                {
                                                    // Any exception raised while setting the cell is
                                                    // ignored, and that row keeps its previous value.
                                                    try
                                                    {
                                                        dr.Cells[1].Value = s2[1];
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case "Bookmark":
                                    xmlRead.Read();
                                    if (xmlRead.NodeType == XmlNodeType.Text)
                                    {
                                        var sVal = xmlRead.Value;
                                        var s2 = sVal.Split('/');
                                        if (s2.Length > 1)
                                        {
                                            foreach (DataGridViewRow dr in dgvBookmarks.Rows)
                                            {
                                                if (dr.Cells[0].Value.ToString() == s2[0])
                                                {
                                                    try
                                                    {
                                                        dr.Cells[1].Value = s2[1];
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                    break;

                                case "Individual":
                                    // For an empty element, Read would move past it to the next
                                    // element, so the check avoids reading that element's text.
                                    // For Additive, the node after an empty element is not Text,
                                    // so the name stays "".
                                    if (!xmlRead.IsEmptyElement)
                                    {
                                        xmlRead.Read();
                                        if (xmlRead.NodeType == XmlNodeType.Text)
                                        {
                                            IndividualFileName = xmlRead.Value;
                                        }
                                    }
                                    break;
                                case "Additive":
                                    xmlRead.Read();
                                    if (xmlRead.NodeType == XmlNodeType.Text)
                                    {
                                        AdditiveFileName = xmlRead.Value;
                                    }
                                    break;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    xmlRead?.Close();
                }
            }

            /// <summary>Save the current 'cookies' for later retrieval</summary>
            /// <param name="Template">Word template description</param>
            /// <param name="wsName">Main WS</param>
            /// <param name="wsChildrens">Childrens WSs</param>
            /// <param name="dgvFields">DGV mapping Word fields</param>
            /// <param name="dgvBookmarks">DGV mapping Word bookmarks</param>
            public void SaveParam(string Template, string wsName, List<DataGridViewRow> wsChildrens, DataGridView dgvFields, DataGridView dgvBookmarks, string IndividualFileName, string AdditiveFileName)
            {
                // XmlWriter.Create with a path creates or overwrites the file, so each save
                // replaces all earlier preferences for this template and user.
                var sLocalDir = Application.LocalUserAppDataPath + "\\zTOcookieWord_" + Template.Replace(".", "_") + "_" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("\\", "_") + ".xml";

                var xmlWrite = XmlWriter.Create(sLocalDir);

                xmlWrite.WriteStartElement("Root");
                xmlWrite.WriteElementString("Main", wsName);
                foreach(DataGridViewRow dr in wsChildrens)
                {
                    // Only child rows with a target are written, in the "title - col0/col1" form
                    // that ReadParamAnte splits on '-' and '/'.
                    if (!string.IsNullOrEmpty(dr.Cells[4].Value?.ToString()))
                    {
                        xmlWrite.WriteElementString("ChildTable", dr.Cells[4].Value.ToString() + " - " + dr.Cells[0].Value.ToString() + "/" + dr.Cells[1].Value.ToString());
                    }
                }

                foreach (DataGridViewRow dr in dgvFields.Rows)
                {
                    // Only mapped rows are saved. Rows left blank are not written and stay blank
                    // after a reload.
                    if (!string.IsNullOrEmpty(dr.Cells[1].Value.ToString()))
                    {
                        xmlWrite.WriteElementString("Field", dr.Cells[0].Value.ToString() + "/" + dr.Cells[1].Value.ToString());
                    }
                }

                foreach (DataGridViewRow dr in dgvBookmarks.Rows)
                {
                    if (!string.IsNullOrEmpty(dr.Cells[1].Value.ToString()))
                    {
                        xmlWrite.WriteElementString("Bookmark", dr.Cells[0].Value.ToString() + "/" + dr.Cells[1].Value.ToString());
                    }
                }

                // Both names are written even when empty, which ReadParamPost reads back as "".
                xmlWrite.WriteElementString("Individual", IndividualFileName);
                xmlWrite.WriteElementString("Additive", AdditiveFileName);

                xmlWrite.WriteEndElement();

                xmlWrite.Flush();
                xmlWrite.Close();
            }

            /// <summary>Update a single bookmark on the WD object</summary>
            /// <param name="dgv">DataGridView having mappings for fields</param>
            /// <param name="wbs">collection of all the bookmarks in doc</param>
            /// <param name="wb">single Word bookmark</param>
            /// <param name="ds">DataSet of the WS Calls</param>
            /// <param name="dr">DataRow of the current output</param>
            public void UpdateBookmark(DataGridView dgv, Word.Bookmarks wbs, Word.Bookmark wb, DataSet ds, DataRow dr)
            {
                // Finds the grid row whose column 0 equals the bookmark name and writes the
                // trimmed value of the mapped column into the bookmark's range. Rows with a blank
                // mapping are passed over and the search continues. A mapping to an unknown column
                // leaves the bookmark untouched.
                foreach (DataGridViewRow _dr in dgv.Rows)
                {
                    if (_dr.Cells[0].Value.ToString() == wb.Name)
                    {
                        if (!string.IsNullOrWhiteSpace(_dr.Cells[1].Value.ToString()))
                        {
                            var j = -1;
                            foreach (DataColumn c in ds.Tables[0].Columns)
                            {
                                if (c.ColumnName == _dr.Cells[1].Value.ToString())
                                {
                                    j = c.Ordinal;
                                    break;
                                }
                            }
                            if (j >= 0)
                            {
                                wb.Range.Text = dr[j].ToString().Trim();
                            }
                            // The search stops at the first row with a non-blank mapping, whether
                            // or not its column was found.
                            break;
                        }
                    }
                }
            }

            /// <summary>Get a string from bookmark</summary>
            /// <param name="dgv">DataGridView having mappings for fields</param>
            /// <param name="wbName">name of the Word bookmark</param>
            /// <param name="ds">DataSet of the WS Calls</param>
            /// <param name="dr">DataRow of the current output</param>
            public string GetBookmarkValue(DataGridView dgv, string wbName, DataSet ds, DataRow dr)
            {
                // Uses the same lookup as UpdateBookmark but returns the text instead of writing
                // it. It returns "" when there is no row, the mapping is blank or the column is
                // unknown, and any exception, such as a null cell, is swallowed.
                string sRet = "";
                try
                {
                    foreach (DataGridViewRow _dr in dgv.Rows)
                    {
                        if (_dr.Cells[0].Value.ToString() == wbName)
                        {
                            if (!string.IsNullOrWhiteSpace(_dr.Cells[1].Value.ToString()))
                            {
                                var j = -1;
                                foreach (DataColumn c in ds.Tables[0].Columns)
                                {
                                    if (c.ColumnName == _dr.Cells[1].Value.ToString())
                                    {
                                        j = c.Ordinal;
                                        break;
                                    }
                                }
                                if (j >= 0)
                                {
                                    sRet = dr[j].ToString().Trim();
                                }
                                break;
                            }
                        }
                    }
                }
                catch { }

                return (sRet);
            }

            ///<summary>Execute the enforced ws join syntax - true if join condition is OK</summary>
            /// <param name="ds">First dataset to be joined</param>
            /// <param name="dr">First row to be joined</param>
            /// <param name="dsInner">Second dataset to be joined</param>
            /// <param name="drInner">Second row to be joined</param>
            /// <param name="sJoinClause">Condition string</param>
            public bool WsJoin(DataSet ds, DataRow dr, DataSet dsInner, DataRow drInner, string sJoinClause)
            {
                // A clause has the form "left = right": the left name is read from the main row
                // and the right name from the child row. The trimmed strings are compared for
                // exact equality. For example, " 7" and "7" match, but "10" and "10.0" do not. An
                // empty clause always passes.
                var bRet = true;

                if (!string.IsNullOrEmpty(sJoinClause))
                {
                    var s2 = sJoinClause.Split('=');
                    var s1 = GetValueFromDataSet(s2[0].Trim(), ds, dr);
                    // An unknown column reads as "" on its side, so a clause naming two unknown
                    // columns compares "" with "" and passes.
                    var sInner = GetValueFromDataSet(s2[1].Trim(), dsInner, drInner);

                    if (s1 != sInner)
                    {
                        bRet = false;
                    }
                }

                return (bRet);
            }

            /// <summary>Gather a string value from ds and row</summary>
            /// <param name="Field">string value to look for</param>
            /// <param name="ds">The DataSet where looking for</param>
            /// <param name="dr">The DataRow where looking for</param>
            public string GetValueFromDataSet(string Field, DataSet ds, DataRow dr)
            {
                // Looks up the column by exact name in the first table and returns the trimmed
                // text of dr. It returns "" when the name is not found or the cell is DBNull.
                string sRet = "";
                var i = -1;
                foreach (DataColumn c in ds.Tables[0].Columns)
                {
                    if (c.ColumnName == Field)
                    {
                        i = c.Ordinal;
                        break;
                    }
                }
                if (i >= 0)
                {
                    sRet = dr[i].ToString().Trim();
                }

                return (sRet);
            }

            /// <summary>Update a Word field with DataRow data</summary>
            /// <param name="dgv">DataGridView having mappings for fields</param>
            /// <param name="wf">Single Word field</param>
            /// <param name="ds">DataSet of the WS Calls</param>
            /// <param name="dr">DataRow of the current output</param>
            public void UpdateField(DataGridView dgv, Word.Field wf, DataSet ds, DataRow dr)
            {
                wf.Select();
                // Parses the field name exactly as MailMergeFieldsDatasetGet does, so the names
                // match those listed in the fields grid.
                wf.Code.TextRetrievalMode.IncludeFieldCodes = true;
                wf.Code.TextRetrievalMode.IncludeHiddenText = false;
                var sWord = wf.Code.Text;
                sWord = sWord.Replace("MERGEFIELD", "").Trim();
                if (sWord.IndexOf(' ') >= 0)
                {
                    sWord = sWord.Substring(0, sWord.IndexOf(' '));
                }

                // There is no break, so every grid row with this name is applied. A field with no
                // grid row is left unlocked, and later child-row passes can still fill it.
                foreach (DataGridViewRow _dr in dgv.Rows)
                {
                    if (_dr.Cells[0].Value.ToString() == sWord)
                    {
                        if (!string.IsNullOrWhiteSpace(_dr.Cells[1].Value.ToString()))
                        {
                            var j = -1;
                            foreach (DataColumn c in ds.Tables[0].Columns)
                            {
                                if (c.ColumnName == _dr.Cells[1].Value.ToString())
                                {
                                    j = c.Ordinal;
                                    break;
                                }
                            }
                            // A mapped but unknown column gives an empty result. Locking the field
                            // keeps Word from recalculating it, so the inserted text survives and
                            // the child-row passes skip it.
                            wf.Result.Text = (j >= 0) ? dr[j].ToString().Trim() : "";
                            wf.Locked = true;
                        }
                        else
                        {
                            // A blank mapping empties and locks the field on the first pass, so
                            // child rows never fill it.
                            wf.Result.Text = "";
                            wf.Locked = true;
                        }
                    }
                }
            }

            /// <summary>Load default drareLor parameters from Word template</summary>
            /// <param name="wd">Word document</param>
            public bool LoadTemplateAsDRARELOR(Word.Document wd)
            {
                bool bOK = true;

                var CDP = wd.CustomDocumentProperties;
                var BIDP = wd.BuiltInDocumentProperties;

                var s1 = "";
                // Properties are handled in enumeration order. The password is decrypted with
                // whatever drareLor_MasterApplication holds when that property is reached, so
                // drareLor_MasterApp must come earlier or already be set.
                foreach (dynamic cp in CDP)
                {
                    if (cp.Name == "drareLor_MasterApp")
                    {
                        drareLor_MasterApplication = cp.Value;
                        s1 = drareLor_MasterApplication;
                    }
                    else if (cp.Name == "drareLor_MasterPwd")
                    {
                        drareLor_MasterPwd = EncryptionHelper.Decrypt(cp.Value, drareLor_MasterApplication);
                    }
                    else if (cp.Name == "drareLor_WSMain")
                    {
                        drareLor_WSMain = cp.Value;
                        s1 = s1 + "|" + drareLor_WSMain;
                    }
                    else if (cp.Name.Length >= 20)
                    {
                        // Twenty characters cover the "drareLor_WSMainField" or
                        // "drareLor_WSMainBookm" prefix of numbered names such as
                        // "drareLor_WSMainField_001". A value like "Customer/Orders.Name" becomes
                        // the entry Customer → Orders.Name.
                        if (cp.Name.Substring(0, 20) == "drareLor_WSMainField")
                        {
                            s1 = s1 + "|" + cp.Value;
                            var s2 = cp.Value.Split('/');
                            drareLor_WSMainFieldsMap.Add(s2[0], s2[1]);
                        }
                        else if (cp.Name.Substring(0, 20) == "drareLor_WSMainBookm")
                        {
                            s1 = s1 + "|" + cp.Value;
                            var s2 = cp.Value.Split('/');
                            // Bookmark targets lacking a service prefix get WSMain's, so they
                            // match the qualified column names.
                            if (s2[1].Contains("."))
                            {
                                drareLor_WSMainBookmsMap.Add(s2[0], s2[1]);
                            }
                            else
                            {
                                // For example, the value "Total/Amount" with WSMain "Orders"
                                // stores Total → Orders.Amount.
                                drareLor_WSMainBookmsMap.Add(s2[0], drareLor_WSMain + "." + s2[1]);
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(s1))
                {
                    foreach (dynamic bp in BIDP)
                    {
                        if (bp.Name == "Keywords")
                        {
                            int i;
                            int.TryParse(bp.Value, out i);
                            break;
                        }
                    }
                }

                return (bOK);
            }

            /// <summary>Storage partial application parameters to word template in drareLor form</summary>
            /// <param name="wd">Word document</param>
            /// <param name="dgvf">Mappings for fields</param>
            /// <param name="dgvb">Mappings for bookmarks</param>
            public void SaveTemplateAsDRARELOR(Word.Document wd, DataGridView dgvf, DataGridView dgvb)
            {
                // Indexing CustomDocumentProperties by a name that does not exist throws. Each try
                // block therefore updates an existing property, and its catch creates the property
                // instead.
                var CDP = wd.CustomDocumentProperties;
                var BIDP = wd.BuiltInDocumentProperties;

                // Joins the master application, the main service and every mapping. The hash of
                // this string is written into the Keywords property.
                var s1 = drareLor_MasterApplication + "|" + drareLor_WSMain;

                try
                {
                    var _cdp = CDP["drareLor_MasterApp"];
                    _cdp.Value = drareLor_MasterApplication;
                }
                catch
                {
                    CDP.Add("drareLor_MasterApp", false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, drareLor_MasterApplication);
                }

                try
                {
                    var _cdp = CDP["drareLor_MasterPwd"];
                    // The password is stored encrypted with the master application string as key.
                    // LoadTemplateAsDRARELOR decrypts it with the same value.
                    _cdp.Value = EncryptionHelper.Encrypt(drareLor_MasterPwd, drareLor_MasterApplication);
                }
                catch
                {
                    CDP.Add("drareLor_MasterPwd", false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, EncryptionHelper.Encrypt(drareLor_MasterPwd, drareLor_MasterApplication));
                }
                try
                {
                    var _cdp = CDP["drareLor_WSMain"];
                    _cdp.Value = drareLor_WSMain;
                }
                catch
                {
                    CDP.Add("drareLor_WSMain", false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, drareLor_WSMain);
                }

                // Both maps are rebuilt from the grids, keeping only rows with both cells
                // non-empty. Duplicate names would make Add throw, but the grid builders list each
                // field once and Word bookmark names are unique.
                drareLor_WSMainFieldsMap.Clear();
                foreach (DataGridViewRow dr in dgvf.Rows)
                {
                    if (!string.IsNullOrEmpty(dr.Cells[0].Value.ToString())
                        &&
                        !string.IsNullOrEmpty(dr.Cells[1].Value.ToString()))
                    {
                        drareLor_WSMainFieldsMap.Add(dr.Cells[0].Value.ToString(), dr.Cells[1].Value.ToString());
                        s1 = s1 + "|" + dr.Cells[0].Value.ToString() + "/" + dr.Cells[1].Value.ToString();
                    }
                }
                drareLor_WSMainBookmsMap.Clear();
                foreach (DataGridViewRow dr in dgvb.Rows)
                {
                    if (!string.IsNullOrEmpty(dr.Cells[0].Value.ToString())
                        &&
                        !string.IsNullOrEmpty(dr.Cells[1].Value.ToString()))
                    {
                        drareLor_WSMainBookmsMap.Add(dr.Cells[0].Value.ToString(), dr.Cells[1].Value.ToString());
                        s1 = s1 + "|" + dr.Cells[0].Value.ToString() + "/" + dr.Cells[1].Value.ToString();
                    }
                }

                foreach (dynamic bp in BIDP)
                {
                    if (bp.Name == "Keywords")
                    {
                        bp.Value = s1.GetHashCode().ToString();
                        break;
                    }
                }

                // Numbering follows map order and starts at 001. For example, three field mappings
                // are written as drareLor_WSMainField_001 to _003. nFields keeps that count for
                // the cleanup at the end.
                var i = 0;
                foreach (var sk in drareLor_WSMainFieldsMap)
                {
                    if (!string.IsNullOrEmpty(sk.Key))
                    {
                        i++;
                        try
                        {
                            // Properties are numbered from 001 in map order.
                            var _cdp = CDP["drareLor_WSMainField_" + i.ToString().PadLeft(3, '0')];
                            _cdp.Value = sk.Key + "/" + sk.Value;
                        }
                        catch
                        {
                            CDP.Add("drareLor_WSMainField_" + i.ToString().PadLeft(3, '0'), false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, sk.Key + "/" + sk.Value);
                        }
                    }
                }

                var nFields = i;
                i = 0;
                foreach (var sk in drareLor_WSMainBookmsMap)
                {
                    if (!string.IsNullOrEmpty(sk.Key))
                    {
                        i++;
                        try
                        {
                            var _cdp = CDP["drareLor_WSMainBookm_" + i.ToString().PadLeft(3, '0')];
                            _cdp.Value = sk.Key + "/" + sk.Value;
                        }
                        catch
                        {
                            CDP.Add("drareLor_WSMainBookm_" + i.ToString().PadLeft(3, '0'), false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, sk.Key + "/" + sk.Value);
                        }
                    }
                }

                // Properties with higher numbers, left from an earlier, longer save, are removed.
                foreach (dynamic cp in CDP)
                {
                    string sName = cp.Name;
                    // Both prefixes are 21 characters long, so Substring(21) is the number part.
                    // For example, if an earlier save had five fields and this one has three, _004
                    // and _005 are deleted.
                    if (sName.Length > 21 && int.TryParse(sName.Substring(21), out int n)
                        && ((sName.StartsWith("drareLor_WSMainField_") && n > nFields) || (sName.StartsWith("drareLor_WSMainBookm_") && n > i)))
                        cp.Delete();
                }
            }
        }

        /// <summary>Internal strings to pass metadata</summary>
        public class Metadata
        {
            ///<summary>Described index</summary>
            public int index;
            ///<summary>Described label</summary>
            public string label;
            ///<summary>Described name</summary>
            public string name;
            ///<summary>Described type</summary>
            public string type;
        }
    }
}
