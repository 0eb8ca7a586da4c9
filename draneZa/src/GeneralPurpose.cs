using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using raldeVik;
using static draneZa.ZDOM;

namespace draneZa
{
    public class GeneralPurpose
    {
        /// <summary>
        /// The separator is added only when Message is non-empty. ("a", "b", " - ") gives "a - b",
        /// and ("", "b", " - ") gives "b".
        /// </summary>
        public static string MessageQueuing(string Message, string Queue, string Separator)
        {
            if (Message != null && Message != "" && Separator != "")
                Message += Separator;
            return Message + Queue;
        }

        /// <summary>
        /// Joins the exception message and one level of InnerException using the same separator
        /// rule. Deeper inner exceptions are not included, and a null ex throws.
        /// </summary>
        public static string ExceptionQueuing(string Message, Exception ex, string Separator)
        {
            if (Message != null && Message != "" && Separator != "")
                Message += Separator;
            string buffer = Message + ex.Message;
            if (ex.InnerException != null)
            {
                if (buffer != null && buffer != "" && Separator != "") buffer += Separator;
                buffer += ex.InnerException.Message;
            }
            return buffer;
        }

        /// <summary>
        /// Output is Base64 of a 4-byte prefix followed by the gzip data. The prefix is the UTF-8
        /// byte length of the input, written in the machine byte order as BitConverter produces it.
        /// For example, "abc" gets a prefix of 3.
        /// </summary>
        public static string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            MemoryStream ms = new MemoryStream();
            // leaveOpen is true so ms stays readable. Disposing the GZipStream writes the final
            // block, so ms is read only after the using block ends.
            using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }
            ms.Position = 0;
            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);
            byte[] gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }

        /// <summary>
        /// With dimUnknown false the input must carry the length prefix written by CompressString.
        /// With dimUnknown true the whole decoded input must be plain gzip. Empty input returns an
        /// empty string.
        /// </summary>
        public static string DecompressString(string compressedText, bool dimUnknown = false)
        {
            string buffer = "";
            if (compressedText.Length > 0)
            {
                byte[] gzBuffer = Convert.FromBase64String(compressedText);
                // When that folder exists, the decoded bytes are also written there. Otherwise
                // nothing is written to disk.
                if (Directory.Exists("C:\\TempXML")) File.WriteAllBytes("c:\\TempXML\\CompressedFromSOAP.zip", gzBuffer);
                using (MemoryStream ms = new MemoryStream())
                {
                    // 1 MiB is the read block size in the dimUnknown branch. The other branch
                    // overwrites it with the prefix.
                    int msgLength = 1024 * 1024;
                    if (!dimUnknown)
                    {
                        // The prefix caps how many decompressed bytes are kept. Reading stops at
                        // that count or at the end of the stream, whichever comes first.
                        msgLength = BitConverter.ToInt32(gzBuffer, 0);
                        ms.Write(gzBuffer, 4, gzBuffer.Length - 4);
                        ms.Position = 0;
                        using (MemoryStream output = new MemoryStream())
                        {
                            using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                            {
                                byte[] chunk = new byte[81920];
                                int remaining = msgLength;
                                int read;
                                while (remaining > 0 && (read = zip.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0)
                                {
                                    output.Write(chunk, 0, read);
                                    remaining -= read;
                                }
                            }
                            buffer = Encoding.UTF8.GetString(output.ToArray());
                        }
                    }
                    else
                    {
                        // The dimUnknown branch has no length prefix, so it reads from offset 0
                        // and keeps going until gzip returns no more bytes.
                        ms.Write(gzBuffer, 0, gzBuffer.Length);
                        byte[] buffer1 = new byte[msgLength];
                        ms.Position = 0;
                        using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                        {
                            int totalRead = zip.Read(buffer1, 0, msgLength);
                            while (totalRead > 0)
                            {
                                buffer += Encoding.UTF8.GetString(buffer1, 0, totalRead);
                                buffer1 = Enumerable.Repeat((byte)0x20, msgLength).ToArray();
                                totalRead = zip.Read(buffer1, 0, msgLength);
                            }
                        }
                    }
                }
            }
            // The result is also written to that folder when it exists, including an empty result.
            if (Directory.Exists("C:\\TempXML")) File.WriteAllText("C:\\TempXml\\ExecQuery_Temp.xml", buffer);
            return buffer;
        }

        public static void ShowAbout(string ProductName, string ProductVersion, string ProductDate)
        {
            FormAbout fAbout = new FormAbout();
            fAbout.Populate(ProductName, ProductVersion, ProductDate);
            fAbout.ShowDialog();
        }

        //Visio File
        public class VisioData
        {
            /// <summary>
            /// textRows stays null until ReadFile succeeds, and every method below reads it without
            /// checking.
            /// </summary>
            private string fileName;
            public string[] textRows;
            private short metadataRows;

            /// <summary>
            /// Returns false with a message when the file is missing or cannot be read. On failure
            /// textRows and fileName keep their previous values.
            /// </summary>
            public bool ReadFile(string FileName, out string returnMessage)
            {
                bool result = true;
                returnMessage = "";
                if (File.Exists(FileName))
                {
                    try
                    {
                        textRows = File.ReadAllLines(FileName);
                        fileName = FileName;
                    }
                    catch (Exception ex)
                    {
                        returnMessage = ExceptionQueuing(returnMessage, ex, " - ");
                        result = false;
                    }
                }
                else
                {
                    returnMessage = MessageQueuing(returnMessage, "File " + FileName + " non trovato", " - ");
                    result = false;
                }
                return result;
            }

            public string GetAllLines(bool dettaglioCollsIn, out bool dettaglioCollsOut)
            {
                // The flag starts from the caller's value and is only ever switched on, never off.
                dettaglioCollsOut = dettaglioCollsIn;
                string buffer = "";
                for (int i = 0; i < textRows.Length; i++)
                {
                    // Rows 0 and 1 are taken as headers. Any later row starting with C or c
                    // switches the flag on.
                    if (!dettaglioCollsOut && i > 1 && textRows[i].StartsWith("C", StringComparison.OrdinalIgnoreCase)) //Almeno 2 Header Rows
                        dettaglioCollsOut = true;
                    buffer = MessageQueuing(buffer, textRows[i], "\r\n");
                    // The loop stops after the row at index 501 is added, so at most 502 rows
                    // appear, followed by "...". Rows beyond that are not checked for the flag.
                    if (i > 500)
                    {
                        buffer = MessageQueuing(buffer, "...", "\r\n");
                        break;
                    }
                }
                return buffer;
            }

            /// <summary>
            /// Only the first row is inspected. An empty textRows returns an empty string.
            /// </summary>
            public string DelimiterDiscover()
            {
                string buffer = "";
                if (textRows.Length > 0)
                {
                    int countVcs = 0;
                    int countSemicolons = 0;
                    int countPipes = 0;
                    int countDashes = 0;
                    char[] sepsFirstRow = textRows[0].ToCharArray();
                    foreach (char sep in sepsFirstRow)
                        switch (sep)
                        {
                            case ',':
                                countVcs++;
                                break;
                            case ';':
                                countSemicolons++;
                                break;
                            case '|':
                                countPipes++;
                                break;
                            case '-':
                                countDashes++;
                                break;
                        }
                    // The highest count wins. On a tie, the earlier candidate in the order "," ";"
                    // "|" "-" is kept, so a row with none of them gives ",".
                    int count = countVcs;
                    buffer = ",";
                    if (count < countSemicolons)
                    {
                        count = countSemicolons;
                        buffer = ";";
                    }
                    if (count < countPipes)
                    {
                        count = countPipes;
                        buffer = "|";
                    }
                    if (count < countDashes)
                    {
                        count = countDashes;
                        buffer = "-";
                    }
                }
                return buffer;
            }

            /// <summary>
            /// Normalises textRows, then turns them into metadataColl (header rows) and dataColl
            /// (data rows). RespMult picks how a cell holding several values is handled: "Stessa
            /// Forma", "Forme Parallele", "Dettaglio Parziale" or "Dettaglio Collaboratori". A row
            /// whose first cell starts with C or R becomes a detail of the last main row read
            /// before it.
            /// </summary>
            public bool LoadDataCollection(string Delimiter, short HeaderRows, string RespMult, bool Refresh,
                    MetadataCollection origMetaDataColl)
            {
                bool result = true;
                if (!string.IsNullOrEmpty(RespMult))
                {
                    // The values inside one cell are split by a second separator that differs from
                    // the column delimiter: ";" when columns use ",", "," when columns use ";",
                    // and "%" for any other delimiter.
                    string newDelimiter = Delimiter == "," ? ";" : (Delimiter == ";" ? "," : "%");
                    List<string> listTextRows = textRows.ToList();
                    bool singleRouding = false;
                    // If any data row already starts with "R", the file is treated as already
                    // expanded, and only the prefix rewriting in the else branch runs.
                    for (int kOuter = HeaderRows; kOuter < listTextRows.Count; kOuter++)
                        if (listTextRows[kOuter].StartsWith("R"))
                        {
                            singleRouding = true;
                            break;
                        }
                    if (!singleRouding)
                    {
                        for (int kOuter = HeaderRows; kOuter < listTextRows.Count; kOuter++)
                        {
                            string[] itemsOuter = listTextRows[kOuter].Split(Delimiter.ToCharArray());
                            for (int kInner = 0; kInner < itemsOuter.Length; kInner++)
                                if (itemsOuter[kInner].Contains(newDelimiter))
                                {
                                    string[] itemsInner = itemsOuter[kInner].Split(newDelimiter.ToCharArray());
                                    // With "Stessa Forma" the multi-value cell is left as it is,
                                    // so each row keeps all its names in one place.
                                    if (RespMult == "Stessa Forma") { }
                                    else
                                    {
                                        int ix;
                                        // Every RespMult value that reaches this point must be at
                                        // least nine characters long, or Substring throws.
                                        if (RespMult.Substring(0, 9) == "Dettaglio")
                                        {
                                            string tmpBuffer = "";
                                            for (int kLineItems = 0; kLineItems < itemsOuter.Length; kLineItems++)
                                                if (kLineItems != kInner)
                                                    tmpBuffer = tmpBuffer + (kLineItems > 0 ? Delimiter : "") + itemsOuter[kLineItems];
                                                else
                                                {
                                                    // "Dettaglio Collaboratori" blanks the multi-value
                                                    // cell on the original row. The other "Dettaglio"
                                                    // modes keep only the first inner value there.
                                                    if (RespMult == "Dettaglio Collaboratori")
                                                        tmpBuffer = tmpBuffer + (kLineItems > 0 ? Delimiter : "");
                                                    else
                                                        tmpBuffer = tmpBuffer + (kLineItems > 0 ? Delimiter : "") + itemsInner[0];
                                                }
                                            listTextRows[kOuter] = tmpBuffer;
                                        }
                                        // Worked example with Delimiter "," and the row
                                        // "7,3,Ann;Bob". "Dettaglio Collaboratori" rewrites it as
                                        // "7,3," and inserts "R7_1,7,Ann" and "R7_2,7,Bob" after
                                        // it. "Forme Parallele" produces "7_1,3,Ann" in place of
                                        // the row and inserts "7_2,3,Bob".
                                        ix = 0;
                                        foreach (string itemInner in itemsInner)
                                        {
                                            ix++;
                                            // For "Dettaglio Parziale" the first inner value stays
                                            // on the original row, so it gets no R row of its own.
                                            if (RespMult == "Dettaglio Parziale" && ix == 1) continue;
                                            string sItem = "";
                                            for (int i = 0; i < itemsOuter.Length; i++)
                                            {
                                                // Column 0 becomes the original id plus "_" plus the
                                                // 1-based position of the value, with an "R" in
                                                // front in the "Dettaglio" modes. In those modes
                                                // column 1 holds the original id, so the new row
                                                // points back to the row it came from.
                                                if (i == 0)
                                                {
                                                    sItem = itemsOuter[0] + "_" + ix.ToString();
                                                    if (RespMult.Substring(0, 9) == "Dettaglio")
                                                        sItem = "R" + sItem;
                                                }
                                                else if (i == 1)
                                                {
                                                    if (RespMult.Substring(0, 9) == "Dettaglio")
                                                        sItem = sItem + Delimiter + itemsOuter[0];
                                                    else
                                                        sItem = sItem + Delimiter + itemsOuter[i];
                                                }
                                                else if (i == kInner)
                                                    sItem += Delimiter + itemInner;
                                                else
                                                    sItem += Delimiter + itemsOuter[i];
                                            }
                                            // Outside the "Dettaglio" modes the first value
                                            // replaces the original row instead of adding one, so
                                            // the row count grows by one less than the number of
                                            // values.
                                            if (ix == 1 && RespMult.Substring(0, 9) != "Dettaglio")
                                                listTextRows[kOuter] = sItem;
                                            else
                                            {
                                                try
                                                {
                                                    // The offset makes the new rows follow the original
                                                    // row in value order. "Dettaglio Collaboratori"
                                                    // starts at ix 1. The other modes reach this point
                                                    // only from ix 2, so both start at kOuter + 1. If
                                                    // the index lies past the end of the list, the row
                                                    // is appended instead.
                                                    listTextRows.Insert(kOuter + ix - (RespMult == "Dettaglio Collaboratori" ? 0 : 1),
                                                        sItem);
                                                }
                                                catch
                                                {
                                                    listTextRows.Add(sItem);
                                                }
                                            }
                                        }
                                    }
                                    // Only the first cell holding the second separator is expanded
                                    // on each row. The rows inserted here are visited again by the
                                    // outer loop.
                                    break;
                                }
                        }
                    }
                    else
                    {
                        bool oneFound = false;
                        for (int k = HeaderRows; k < listTextRows.Count; k++)
                        {
                            string[] items = listTextRows[k].Split(Delimiter.ToCharArray());
                            for (int i = 0; i < items.Length; i++)
                            {
                                // ", " is hidden as two spaces. With ";" as the column delimiter,
                                // a value such as "Surname, Name" would otherwise count as a list.
                                // The two spaces are turned back into ", " when data columns are
                                // built.
                                items[i] = items[i].Replace(", ", "  ");
                                if (items[i].Contains(newDelimiter))
                                {
                                    oneFound = true;
                                    string buffer = items[i];
                                    if (RespMult != "Stessa Forma")
                                    {
                                        items[i] = "";
                                        // items[0] must not be empty here, or Substring throws. A
                                        // first character that is not "R" marks a main row.
                                        if (items[0].Substring(0, 1) != "R")
                                        {
                                            if (RespMult == "Dettaglio Collaboratori")
                                            {
                                                string sItem = "";
                                                for (int kRow = 0; kRow < items.Length; kRow++)
                                                {
                                                    string sTemp = items[kRow];
                                                    // The copy inserted before the main row keeps only
                                                    // the cells longer than one character whose text
                                                    // does not already appear in the multi-value cell.
                                                    // That cell itself was already blanked.
                                                    if (kRow != i) if (sTemp.Length > 1) if (buffer.Contains(sTemp)) sTemp = "";
                                                    sItem += (kRow > 0 ? Delimiter : "") + sTemp;
                                                }
                                                // k is advanced so the loop continues on the
                                                // original row, now one place down. That row is then
                                                // rewritten with its first character replaced by
                                                // "c", which AddDettaglioCollaboratori reads as
                                                // Responsabile.
                                                listTextRows.Insert(k, sItem);
                                                k++;
                                                items[0] = "c" + items[0].Substring(1, items[0].Length - 1);
                                            }
                                        }
                                        else
                                        {
                                            // R rows lose the "R" under "Forme Parallele", so they
                                            // load as main rows. Under the other modes the "R" is
                                            // replaced by "c", so they load as details.
                                            if (RespMult == "Forme Parallele")
                                                items[0] = items[0].Substring(1, items[0].Length - 1);
                                            else
                                                items[0] = "c" + items[0].Substring(1, items[0].Length - 1);
                                        }
                                    }
                                }
                            }
                            // Every data row in this branch is rebuilt from items, so the ", "
                            // replacement applies to all of them, not only the changed ones.
                            listTextRows[k] = "";
                            for (int i = 0; i < items.Length; i++)
                                listTextRows[k] += (i > 0 ? Delimiter : "") + items[i];
                        }
                        // When no cell holds the second separator, the R rows are still rewritten
                        // with the same rule as above.
                        if (!oneFound && RespMult != "Stessa Forma")
                        {
                            for (int kOuter = HeaderRows; kOuter < listTextRows.Count; kOuter++)
                                if (listTextRows[kOuter].StartsWith("R"))
                                    if (RespMult == "Forme Parallele")
                                        listTextRows[kOuter] = listTextRows[kOuter].Substring(1, listTextRows[kOuter].Length - 1);
                                    else
                                        listTextRows[kOuter] = "c" + listTextRows[kOuter].Substring(1, listTextRows[kOuter].Length - 1);
                        }
                    }
                    textRows = listTextRows.ToArray();
                }

                // metadataRows takes HeaderRows even when RespMult is empty and no rows were
                // rewritten.
                metadataRows = HeaderRows;
                int id = 0;
                bool newMd = true;
                if (!Refresh)
                {
                    //Nuova lettura dei metadati
                    if (metadataColl.Count > 0)
                        if (metadataColl[0].metaColl.Count > 0)
                        {
                            // The stored metadata names include the four computed columns, so the
                            // existing metadata is kept only when the first text row is a prefix
                            // of the joined names. A first row longer than the joined names makes
                            // Substring throw, which leaves checkLength empty and forces a
                            // rebuild.
                            string csvHeadersFromMd = "";
                            foreach (MetadataStruct mds in metadataColl[0].metaColl)
                                csvHeadersFromMd += (csvHeadersFromMd != "" ? Delimiter : "") + mds.Name;
                            string checkLength = "";
                            try
                            {
                                checkLength = csvHeadersFromMd.Substring(0, textRows[0].Length);
                            }
                            catch { }
                            if (checkLength == textRows[0])
                                newMd = false;
                        }
                }
                else
                {
                    newMd = false;
                    // Only metadataColl[0] is read below, so the collection passed in takes effect
                    // only when the list was empty.
                    metadataColl.Add(origMetaDataColl);
                }
                if (newMd)
                    metadataColl.Clear();

                dataColl.Clear();
                for (int k = 0; k < textRows.Length; k++)
                {
                    // Rows made only of delimiters and whitespace are skipped, both as header rows
                    // and as data rows.
                    if (textRows[k].Replace(Delimiter, "").Trim() != "")
                    {
                        string[] items = textRows[k].Split(Delimiter.ToCharArray());
                        // Each non-blank header row adds its own MetadataCollection. Everything
                        // below reads only the first one.
                        if (k < HeaderRows)
                        {
                            if (newMd)
                            {
                                MetadataCollection metadata = new MetadataCollection();
                                for (short i = 0; i < items.Length; i++)
                                {
                                    MetadataStruct mds = new MetadataStruct
                                    {
                                        Index = i,
                                        Name = items[i],
                                        NameU = items[i]
                                    };
                                    metadata.metaColl.Add(mds);
                                }
                                // Three computed columns follow the file columns at positions n,
                                // n+1 and n+2. This is why the rest of the code uses
                                // metaColl.Count - 4 as the number of file columns.
                                MetadataStruct mdsDett = new MetadataStruct
                                {
                                    Index = (short)metadata.metaColl.Count,
                                    Name = "DETTAGLIO_COLLABORATORI",
                                    NameU = "DETTAGLIO_COLLABORATORI"
                                };
                                metadata.metaColl.Add(mdsDett);
                                MetadataStruct mdsStat = new MetadataStruct
                                {
                                    Index = (short)metadata.metaColl.Count,
                                    Name = "STATISTICA_COLLABORATORI",
                                    NameU = "STATISTICA_COLLABORATORI"
                                };
                                metadata.metaColl.Add(mdsStat);
                                MetadataStruct mdsKHead = new MetadataStruct
                                {
                                    Index = (short)metadata.metaColl.Count,
                                    Name = "HEADCOUNT_COLLABORATORI",
                                    NameU = "HEADCOUNT_COLLABORATORI"
                                };
                                metadata.metaColl.Add(mdsKHead);
                                // The FullName entry sits at list position n+3 but carries Index
                                // 99. Lookups by Index find it; lookups by position do not.
                                MetadataStruct mdsFn = new MetadataStruct
                                {
                                    Index = 99,
                                    Name = "FullName",
                                    NameU = "FullName"
                                };
                                metadata.metaColl.Add(mdsFn);
                                metadataColl.Add(metadata);
                            }
                        }
                        else
                        {
                            // Rows whose id starts with C or R (either case) become details of
                            // dataColl[id], the last main row added. A detail row seen before any
                            // main row indexes an empty collection.
                            if (id >= 0 && (items[0].Substring(0, 1).ToUpper() == "C" ||
                                            items[0].Substring(0, 1).ToUpper() == "R"))
                            {
                                //Dettaglio collaboratori
                                if (items.Length < metadataColl[0].metaColl.Count - 4)
                                {
                                    // Short rows are padded with empty cells up to the number of
                                    // file columns. For example, with 10 file columns a row of 7
                                    // cells gets 3 empty ones.
                                    string[] tmpItems = Enumerable.Repeat("", items.Length + (metadataColl[0].metaColl.Count - 4 - items.Length)).ToArray();
                                    items.CopyTo(tmpItems, 0);
                                    items = tmpItems;
                                }
                                DataRow dataRow = dataColl[id];
                                dataRow.AddDettaglioCollaboratori(items, metadataColl[0]);
                            }
                            else
                            {
                                if (items.Length < metadataColl[0].metaColl.Count - 4)
                                {
                                    string[] tmpItems = Enumerable.Repeat("", items.Length + (metadataColl[0].metaColl.Count - 4 - items.Length)).ToArray();
                                    items.CopyTo(tmpItems, 0);
                                    items = tmpItems;
                                }
                                int posTitle = -1;
                                DataRow dataRow = new DataRow();
                                for (short i = 0; i < items.Length; i++)
                                {
                                    DataColumn dataCol = new DataColumn
                                    {
                                        Index = i
                                    };
                                    try
                                    {
                                        // Content keeps the raw cell with the hidden commas
                                        // restored. Later rewrites of items[i] reach Content only
                                        // where it is set again, as for Ruolo.
                                        dataCol.Content = items[i].Replace("  ", ", ");
                                    }
                                    catch { }
                                    // "#" in these columns is turned into ",".
                                    if (metadataColl[0].metaColl[i].Type == "Id")
                                        dataRow.KeyId = items[i].Replace("#", ",").Replace("  ", ", ");
                                    else if (metadataColl[0].metaColl[i].Type == "FullName")
                                        dataRow.FullName = dataRow.FullName + (!string.IsNullOrEmpty(dataRow.FullName) ? " " : "") + items[i];
                                    else if (metadataColl[0].metaColl[i].Type == "Grade")
                                        dataRow.Grade = dataRow.Grade + (!string.IsNullOrEmpty(dataRow.Grade) ? " " : "") + items[i];
                                    else if (metadataColl[0].metaColl[i].Type == "Livello CCNL")
                                    {
                                        // "non utile" is cleared only for the LivelloCCNL field.
                                        // Content was set before this line and keeps the original
                                        // text.
                                        if (items[i].ToLower() == "non utile")
                                            items[i] = "";

                                        dataRow.LivelloCCNL = dataRow.LivelloCCNL + (!string.IsNullOrEmpty(dataRow.LivelloCCNL) ? " " : "")
                                            + items[i].Replace("?", "°");
                                    }
                                    else if (metadataColl[0].metaColl[i].Type == "Qualifica")
                                    {
                                        // A Qualifica value that contains the previous one
                                        // replaces it rather than being appended. For example,
                                        // "Impiegato" followed by "Impiegato Direttivo" gives
                                        // "Impiegato Direttivo".
                                        if (!string.IsNullOrEmpty(dataRow.Qualifica))
                                        {
                                            if (items[i].Contains(dataRow.Qualifica))
                                                dataRow.Qualifica = items[i];
                                            else
                                                dataRow.Qualifica =
                                                    (dataRow.Qualifica + (!string.IsNullOrEmpty(dataRow.Qualifica) ? " " : "") +
                                                     items[i]).Trim();
                                        }
                                        else
                                            dataRow.Qualifica = items[i];
                                    }
                                    else if (metadataColl[0].metaColl[i].Type == "TipoNatura")
                                    {
                                        if (!string.IsNullOrEmpty(dataRow.TipoNatura))
                                            dataRow.TipoNatura = dataRow.TipoNatura + (!string.IsNullOrEmpty(dataRow.TipoNatura) ? " " : "") + items[i];
                                        else
                                            dataRow.TipoNatura = items[i];
                                    }
                                    else if (metadataColl[0].metaColl[i].Type == "Ruolo")
                                    {
                                        items[i] = items[i].Replace("?", "à").Replace("(", "").Replace(")", "");
                                        dataCol.Content = items[i];
                                        dataRow.Ruolo = dataRow.Ruolo + (!string.IsNullOrEmpty(dataRow.Ruolo) ? " " : "")
                                            + items[i].Replace("#", ",").Replace("  ", ", ");
                                    }
                                    else if (metadataColl[0].metaColl[i].Type == "Posizione")
                                    {
                                        dataRow.PosName = items[i].Replace("#", ",").Replace("  ", ", ");
                                        if (metadataColl[0].metaColl[i].PageTitle == 1)
                                            posTitle = i;
                                    }
                                    else if (metadataColl[0].metaColl[i].Type == "UONome")
                                    {
                                        dataRow.UOName = items[i].Replace("#", ",").Replace("  ", ", ");
                                        if (metadataColl[0].metaColl[i].PageTitle == 1)
                                            posTitle = i;
                                    }
                                    dataRow.dataCol.Add(dataCol);
                                }

                                // LivelloCCNL is dropped when it only repeats Qualifica.
                                if (!string.IsNullOrEmpty(dataRow.Qualifica) && !string.IsNullOrEmpty(dataRow.LivelloCCNL))
                                    if (dataRow.Qualifica.Trim() == dataRow.LivelloCCNL.Trim())
                                        dataRow.LivelloCCNL = "";

                                if (!string.IsNullOrEmpty(dataRow.TipoNatura))
                                {
                                    // Matching ignores case and accepts both spellings shown. Any
                                    // other value is kept as read.
                                    if (dataRow.TipoNatura.ToLower() == "lavoro dipendente tempo indeterminato" ||
                                        dataRow.TipoNatura.ToLower() == "lavoro dipendente tempo intederminato")
                                        dataRow.TipoNatura = "TI Diretto";
                                    else if (dataRow.TipoNatura.ToLower() == "distaccato tempo indeterminato" ||
                                             dataRow.TipoNatura.ToLower() == "distaccato tempo intederminato")
                                        dataRow.TipoNatura = "TI Distaccato";
                                    else if (dataRow.TipoNatura.ToLower() == "somministrato tempo indeterminato" ||
                                             dataRow.TipoNatura.ToLower() == "somministrato tempo intederminato")
                                        dataRow.TipoNatura = "Staff Leasing";
                                    else if (dataRow.TipoNatura.ToLower() == "lavoro dipendente tempo determinato o contratto a termine")
                                        dataRow.TipoNatura = "TD Diretto";
                                    else if (dataRow.TipoNatura.ToLower() == "distaccato tempo determinato o contratto a termine")
                                        dataRow.TipoNatura = "TD Distaccato";
                                    else if (dataRow.TipoNatura.ToLower() == "somministrato tempo determinato o contratto a termine")
                                        dataRow.TipoNatura = "Somministrazione";
                                }

                                // The last Posizione or UONome column flagged with PageTitle 1
                                // decides which name goes first. When that name is empty, the
                                // other one is used.
                                if (posTitle >= 0)
                                {
                                    if (metadataColl[0].metaColl[posTitle].Type == "Posizione")
                                        dataRow.FullUOPosName = string.IsNullOrEmpty(dataRow.PosName) ? dataRow.UOName : dataRow.PosName;
                                    else if (metadataColl[0].metaColl[posTitle].Type == "UONome")
                                        dataRow.FullUOPosName = string.IsNullOrEmpty(dataRow.UOName) ? dataRow.PosName : dataRow.UOName;
                                }

                                // These four columns mirror the four computed metadata entries.
                                // The last one carries Index 99 to match the FullName entry.
                                dataRow.dataCol.Add(new DataColumn
                                {
                                    Index = (short)dataRow.dataCol.Count,
                                    Content = ""
                                });
                                dataRow.dataCol.Add(new DataColumn
                                {
                                    Index = (short)dataRow.dataCol.Count,
                                    Content = ""
                                });
                                dataRow.dataCol.Add(new DataColumn
                                {
                                    Index = (short)dataRow.dataCol.Count,
                                    Content = ""
                                });
                                dataRow.dataCol.Add(new DataColumn
                                {
                                    Index = 99,
                                    Content = ""
                                });
                                // Index equals the row's position in dataColl, which
                                // FindDataRowByIndex relies on.
                                id = dataColl.Count;
                                dataRow.Index = id;
                                dataColl.Add(dataRow);
                            }
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Matches on the cell at IdPos when IdPos is 0 or more, otherwise on KeyId. Returns
            /// the first position found, or -1.
            /// </summary>
            public int FindDataRowById(string Id, int IdPos)
            {
                int result = -1;
                for (int i = 0; i < dataColl.Count; i++)
                {
                    if (IdPos >= 0)
                    {
                        if (dataColl[i].dataCol[IdPos].Content.ToString() == Id)
                        {
                            result = i;
                            break;
                        }
                    }
                    else
                    {
                        if (dataColl[i].KeyId == Id)
                        {
                            result = i;
                            break;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Same as FindDataRowById, but rows with Show false are skipped.
            /// </summary>
            public int FindDataRowByIdShow(string Id, int IdPos)
            {
                int result = -1;
                for (int i = 0; i < dataColl.Count; i++)
                {
                    if (dataColl[i].Show)
                    {
                        if (IdPos >= 0)
                        {
                            if (dataColl[i].dataCol[IdPos].Content.ToString() == Id)
                            {
                                result = i;
                                break;
                            }
                        }
                        else
                        {
                            if (dataColl[i].KeyId == Id)
                            {
                                result = i;
                                break;
                            }
                        }
                    }
                }
                return result;
            }

            public int FindDataRowByIndex(int Index)
            {
                int result = -1;
                for (int i = 0; i < dataColl.Count; i++)
                    if (dataColl[i].Index == Index)
                    {
                        result = i;
                        break;
                    }

                return result;
            }

            public Collection<MetadataCollection> metadataColl = new Collection<MetadataCollection>();
            public Collection<DataRow> dataColl = new Collection<DataRow>();
            public Collection<DettFilter> dettFilterColl = new Collection<DettFilter>();
            public Collection<OccupFilter> occupFilterColl = new Collection<OccupFilter>();
            public Collection<RelationFilter> relationFilterColl = new Collection<RelationFilter>();

            /// <summary>
            /// Counts each key value of the dettaglio filter column across main rows and their
            /// details. New keys start as "Nessuna Visualizzazione". dettFilterColl is not cleared,
            /// so repeated calls keep adding to Stat.
            /// </summary>
            public bool PopulateDettFilter(string respMult)
            {
                bool result = true;
                int keyInd = FindMetaDataIndexForDettFilter(0);
                int idInd = FindMetaDataIndexByType(0, "Id");
                int fnInd = FindMetaDataIndexByType(0, "FullName");
                if (keyInd >= 0)
                    foreach (DataRow dataRow in dataColl)
                    {
                        // A main row with an empty key is counted as "Unknown" only if it has a
                        // FullName. This also needs a FullName column to exist. Rows with neither
                        // are not counted.
                        if (string.IsNullOrEmpty(dataRow.dataCol[keyInd].Content))
                            if (!string.IsNullOrEmpty(dataRow.dataCol[fnInd].Content))
                                dataRow.dataCol[keyInd].Content = "Unknown";
                        if (!string.IsNullOrEmpty(dataRow.dataCol[keyInd].Content))
                        {
                            int pos = FindDettFilter(dataRow.dataCol[keyInd].Content);
                            if (pos < 0)
                            {
                                DettFilter dettFilter = new DettFilter
                                {
                                    Name = dataRow.dataCol[keyInd].Content,
                                    Value = "Nessuna Visualizzazione",
                                    ColorR = -1,
                                    ColorG = -1,
                                    ColorB = -1,
                                    Stat = 1
                                };
                                dettFilterColl.Add(dettFilter);
                            }
                            else
                                dettFilterColl[pos].Stat++;
                        }
                        foreach (DataRow dataRowDett in dataRow.dataDett)
                        {
                            string sFilter = dataRowDett.dataCol[keyInd].Content;
                            // An empty key on a detail becomes "CoResponsabile" for R rows, except
                            // under "Dettaglio Collaboratori" and "Forme Parallele", and "Unknown"
                            // otherwise. The value is written back into the cell.
                            if (string.IsNullOrEmpty(sFilter))
                            {
                                if (idInd >= 0)
                                {
                                    if (dataRowDett.dataCol[idInd].Content.StartsWith("R"))
                                    {
                                        if (respMult != "Dettaglio Collaboratori" && respMult != "Forme Parallele")
                                            sFilter = "CoResponsabile";
                                        else
                                            sFilter = "Unknown";
                                    }
                                    else
                                        sFilter = "Unknown";
                                }
                                else
                                    sFilter = "Unknown";
                                dataRowDett.dataCol[keyInd].Content = sFilter;
                            }
                            int pos = FindDettFilter(sFilter);
                            if (pos < 0)
                            {
                                DettFilter dettFilter = new DettFilter
                                {
                                    Name = sFilter,
                                    Value = "Nessuna Visualizzazione",
                                    ColorR = -1,
                                    ColorG = -1,
                                    ColorB = -1,
                                    Stat = 1
                                };
                                dettFilterColl.Add(dettFilter);
                            }
                            else
                                dettFilterColl[pos].Stat++;
                        }
                    }
                // Only entries added elsewhere with Stat 0 can reach this point, since those
                // created here start at 1.
                foreach (DettFilter dFilter in dettFilterColl)
                    if (dFilter.Stat == 0)
                        dFilter.Value = "Nessuna Visualizzazione";
                return result;
            }

            /// <summary>
            /// Needs metadataColl[0]. An empty occupancy cell, in main or detail rows, is written
            /// back as "100.00".
            /// </summary>
            public bool PopulateOccupFilter()
            {
                bool result = true;
                int occupInd = -1;
                foreach (MetadataStruct md in metadataColl[0].metaColl)
                    if (md.Type == "Occupazione")
                    {
                        occupInd = md.Index.Value;
                        break;
                    }
                if (occupInd >= 0)
                    foreach (DataRow dataRow in dataColl)
                    {
                        string sfilter = dataRow.dataCol[occupInd].Content;
                        if (string.IsNullOrEmpty(sfilter))
                        {
                            sfilter = "100.00";
                            dataRow.dataCol[occupInd].Content = sfilter;
                        }
                        int pos = FindOccupFilter(sfilter);
                        if (pos < 0)
                        {
                            OccupFilter occupFilter = new OccupFilter
                            {
                                Name = sfilter,
                                Value = "",
                                Stat = 1,
                                Perc = 0f
                            };
                            // A failed parse leaves Perc at 0. TryParse uses the current culture.
                            float.TryParse(sfilter, out occupFilter.Perc);
                            // Values above 100 are divided by 100, so "7500" gives 75.
                            if (occupFilter.Perc > 100f)
                                occupFilter.Perc = occupFilter.Perc / 100;
                            occupFilterColl.Add(occupFilter);
                        }
                        else
                            occupFilterColl[pos].Stat++;
                        foreach (DataRow dataRowDett in dataRow.dataDett)
                        {
                            sfilter = dataRowDett.dataCol[occupInd].Content;
                            if (string.IsNullOrEmpty(sfilter))
                            {
                                sfilter = "100.00";
                                dataRowDett.dataCol[occupInd].Content = sfilter;
                            }
                            pos = FindOccupFilter(sfilter);
                            if (pos < 0)
                            {
                                OccupFilter occupFilter = new OccupFilter
                                {
                                    Name = sfilter,
                                    Value = "",
                                    Stat = 1
                                };
                                float.TryParse(sfilter, out occupFilter.Perc);
                                if (occupFilter.Perc > 100f)
                                    occupFilter.Perc = occupFilter.Perc / 100;
                                occupFilterColl.Add(occupFilter);
                            }
                            else
                                occupFilterColl[pos].Stat++;
                        }
                    }
                foreach (OccupFilter ptpFilter in occupFilterColl)
                    if (ptpFilter.Stat == 0)
                        ptpFilter.Value = "";
                return result;
            }

            /// <summary>
            /// Only main rows are counted here, not their details. An empty relation cell is
            /// written back as "L".
            /// </summary>
            public bool PopulateRelationFilter()
            {
                bool result = true;
                int relationInd = -1;
                foreach (MetadataStruct md in metadataColl[0].metaColl)
                    if (md.Type == "Relazione")
                    {
                        relationInd = md.Index.Value;
                        break;
                    }
                if (relationInd >= 0)
                    foreach (DataRow dataRow in dataColl)
                    {
                        string sfilter = dataRow.dataCol[relationInd].Content;
                        if (string.IsNullOrEmpty(sfilter))
                        {
                            sfilter = "L";
                            dataRow.dataCol[relationInd].Content = sfilter;
                        }
                        int pos = FindRelationFilter(sfilter);
                        if (pos < 0)
                        {
                            RelationFilter relationFilter = new RelationFilter
                            {
                                Name = sfilter,
                                LineColorR = -1,
                                LineColorG = -1,
                                LineColorB = -1,
                                LinePattern = 1,
                                LineStaff = 0,
                                Stat = 1
                            };
                            relationFilterColl.Add(relationFilter);
                        }
                        else
                            relationFilterColl[pos].Stat++;
                    }
                // Entries left at Stat 0 lose their Name, so FindRelationFilter no longer matches
                // them.
                foreach (RelationFilter relationFilter in relationFilterColl)
                    if (relationFilter.Stat == 0)
                        relationFilter.Name = "";
                return result;
            }

            /// <summary>
            /// Exact, case-sensitive match on Name. Returns the position of the first match, or -1.
            /// </summary>
            public int FindDettFilter(string sFilter)
            {
                int result = -1;
                int ind = -1;
                foreach (DettFilter dett in dettFilterColl)
                {
                    ind++;
                    if (dett.Name == sFilter)
                    {
                        result = ind;
                        break;
                    }
                }
                return result;
            }

            public int FindOccupFilter(string sFilter)
            {
                int result = -1;
                int ind = -1;
                foreach (OccupFilter ptp in occupFilterColl)
                {
                    ind++;
                    if (ptp.Name == sFilter)
                    {
                        result = ind;
                        break;
                    }
                }
                return result;
            }

            public int FindRelationFilter(string sFilter)
            {
                int result = -1;
                int ind = -1;
                foreach (RelationFilter relation in relationFilterColl)
                {
                    ind++;
                    if (relation.Name == sFilter)
                    {
                        result = ind;
                        break;
                    }
                }
                return result;
            }

            public int FindMetaDataIndexByName(int metadataIndex, string metadataName)
            {
                int result = -1;
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (short i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].Name == metadataName)
                        {
                            // Returns the entry's Index field, not its list position. The two
                            // agree for file columns but differ for FullName, whose Index is 99.
                            result = metadataColl[metadataIndex].metaColl[i].Index.Value;
                            break;
                        }
                return result;
            }

            public int FindMetaDataIndexByType(int metadataIndex, string metadataType)
            {
                int result = -1;
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (short i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].Type == metadataType)
                        {
                            result = metadataColl[metadataIndex].metaColl[i].Index.Value;
                            break;
                        }
                return result;
            }

            public int FindMetaDataIndexForPageTitle(int metadataIndex)
            {
                int result = -1;
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (short i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].PageTitle == 1)
                        {
                            result = metadataColl[metadataIndex].metaColl[i].Index.Value;
                            break;
                        }
                return result;
            }

            public int FindMetaDataIndexForDettFilter(int metadataIndex)
            {
                int result = -1;
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (short i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].DettFilter == 1)
                        {
                            result = metadataColl[metadataIndex].metaColl[i].Index.Value;
                            break;
                        }
                return result;
            }

            public int FindMetaDataIndexForFilterSubKey(int metadataIndex, string FilterSubKey)
            {
                int result = -1;
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    if (!string.IsNullOrEmpty(FilterSubKey))
                        for (short i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                            if (metadataColl[metadataIndex].metaColl[i].Type == FilterSubKey)
                            {
                                result = metadataColl[metadataIndex].metaColl[i].Index.Value;
                                break;
                            }
                return result;
            }

            /// <summary>
            /// FullName columns are returned as positive indexes and Occupazione columns as negated
            /// ones. An Occupazione column at index 0 gives 0, the same as a FullName column at 0.
            /// </summary>
            public List<int> FindMetaDataArrayForTypeFullname(int metadataIndex)
            {
                List<int> result = new List<int>();
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (int i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].Type == "FullName")
                            result.Add(metadataColl[metadataIndex].metaColl[i].Index.Value);
                        else if (metadataColl[metadataIndex].metaColl[i].Type == "Occupazione")
                            result.Add(metadataColl[metadataIndex].metaColl[i].Index.Value * -1);
                return result;
            }

            public List<int> FindMetaDataArrayForTypeFullgrade(int metadataIndex)
            {
                List<int> result = new List<int>();
                if (metadataIndex >= 0 && metadataIndex < metadataColl.Count)
                    for (int i = 0; i < metadataColl[metadataIndex].metaColl.Count; i++)
                        if (metadataColl[metadataIndex].metaColl[i].Type == "Grade")
                            result.Add(metadataColl[metadataIndex].metaColl[i].Index.Value);
                return result;
            }
        }

        //Definizione oggetti ed enumerazioni
        public class MetadataStruct
        {
            /// <summary>
            /// The fields are nullable so that Find can treat any unset field in a template as
            /// "match anything".
            /// </summary>
            public short? Index;
            public string Name;
            public string NameU;
            public int? Length;
            public string Type;
            public int? DettFilter;
            public string VisualColDett;
            public int? PageTitle;
        }
        public class MetadataCollection
        {
            public Collection<MetadataStruct> metaColl = new Collection<MetadataStruct>();
            /// <summary>
            /// Returns the position of the first entry that agrees with every template field that
            /// is non-null and does not render as an empty string. Values are compared through
            /// ToString. An entry with null in such a field does not match. For example, a template
            /// with only Type "Id" finds the first Id column.
            /// </summary>
            public int Find(MetadataStruct mdsTmpl)
            {
                int result = -1;
                int ind = -1;
                foreach (MetadataStruct mdsCheck in metaColl)
                {
                    ind++;
                    bool allSame = true;
                    System.Reflection.FieldInfo[] myField = typeof(MetadataStruct).GetFields();
                    foreach (System.Reflection.FieldInfo fi in myField)
                    {
                        if (fi.GetValue(mdsTmpl) != null)
                            if (!string.IsNullOrEmpty(fi.GetValue(mdsTmpl).ToString()))
                            {
                                if (fi.GetValue(mdsCheck) != null)
                                {
                                    if (fi.GetValue(mdsTmpl).ToString() != fi.GetValue(mdsCheck).ToString())
                                    {
                                        allSame = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    allSame = false;
                                    break;
                                }
                            }
                    }
                    if (allSame)
                    {
                        result = ind;
                        break;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// A main row lives in dataColl and its details in dataDett. dataCol holds the file columns
        /// followed by the four computed columns, the last with Index 99.
        /// </summary>
        public class DataRow
        {
            public bool Show;
            public int Index;
            public int Level;
            public string MasterNameU;
            public string MasterId;
            public string shapeMain;
            public string shapeLinked;
            public int pageMain;
            public int pageLinked;
            public float x;
            public float y;
            public int Childrens;
            public int FatherIndex = -1;
            public int KColHeadcount;
            public bool PageMaster;
            public int ShapeId;
            public int RefreshFlag;
            public string KeyId;
            public string FatherId;
            public string Relation;
            public string UOName;
            public int UOColor;
            public string PosName;
            public string Ambiente;
            public string Azienda;
            public string Soggetto;
            public int LivelloOrg;
            public string Qualifica;
            public string LivelloCCNL;
            public string Ruolo;
            public string Grade;
            public string TipoNatura;
            public float PercOccup;
            public float PercPTime;
            public string FullName;
            public string FullQual;
            public string FullUOPosName;
            public bool Responsabile = false;
            public Collection<DataColumn> dataCol = new Collection<DataColumn>();
            public List<string> dataRipDir = new List<string>();
            /// <summary>
            /// Appends a detail built from the raw cells. Item must not be longer than
            /// mdc.metaColl. Index equals the detail's position in dataDett.
            /// </summary>
            public void AddDettaglioCollaboratori(string[] Item, MetadataCollection mdc)
            {
                DataRow dataRow = new DataRow
                {
                    FullName = "",
                    Grade = "",
                    Ruolo = ""
                };
                for (short i = 0; i < Item.Length; i++)
                {
                    DataColumn dataCol = new DataColumn
                    {
                        Index = i
                    };
                    // The Id cell must not be empty. Only a lowercase "c" prefix, as written by
                    // LoadDataCollection, marks a Responsabile.
                    if (mdc.metaColl[i].Type == "Id")
                        if (Item[i].Substring(0, 1) == "c")
                            dataRow.Responsabile = true;
                    dataRow.dataCol.Add(dataCol);
                    if (mdc.metaColl[i].Type == "FullName")
                        dataRow.FullName = dataRow.FullName + (dataRow.FullName != "" ? " " : "") + Item[i];
                    else if (mdc.metaColl[i].Type == "Grade")
                        dataRow.Grade = dataRow.Grade + (dataRow.Grade != "" ? " " : "") + Item[i];
                    else if (mdc.metaColl[i].Type == "Ruolo")
                    {
                        Item[i] = Item[i].Replace("(", "").Replace(")", "");
                        dataRow.Ruolo = dataRow.Ruolo + (dataRow.Ruolo != "" ? " " : "") + Item[i];
                    }
                    dataCol.Content = Item[i];
                }
                // Three empty columns follow the file columns. The fourth, Index 99, holds
                // FullName, whereas on main rows that column starts empty.
                for (short i = 0; i < 4; i++)
                {
                    dataRow.dataCol.Add(new DataColumn
                    {
                        Index = (i < 3 ? (short)(Item.Length + i) : (short)99),
                        Content = (i < 3 ? "" : dataRow.FullName)
                    });
                }
                dataRow.Index = dataDett.Count;
                dataDett.Add(dataRow);
            }
            public Collection<DataRow> dataDett = new Collection<DataRow>();
            public List<DettStatistica> dataStat = new List<DettStatistica>();
            public List<HeadCount> headCountDirect = new List<HeadCount>();
            public List<HeadCount> headCountFull = new List<HeadCount>();
            /// <summary>
            /// Builds the text written into the three computed columns of this row: the detail
            /// list, the statistics and the head count. It also fills headCountDirect,
            /// headCountFull and dataStat from the detail rows.
            /// </summary>
            public void MakeDettaglioCollaboratori(List<int> datafull, List<int> dataind,
                int targetColumnDett, int targetColumnStat, int targetColumnHead,
                int keyColumn, int subkeyColumn, int occupColumn,
                Collection<DettFilter> dfColl, Collection<OccupFilter> ptpfColl, int IdIndex, int IdMultiResp,
                string multiColumnDelimiter, string MultiRespType, MetadataCollection mdc, bool hasChildrens, bool singleEmployee)
            {
                KColHeadcount = keyColumn;

                string sData = "";
                string sStat = "";
                // dataind is sorted in place, so the caller's list changes too. The order matters:
                // negative entries come first, then plain columns, then the 1000-wide bands in
                // rising order. The bracket merging below depends on that order.
                dataind.Sort();
                List<string> targetCols = new List<string>();
                dataStat.Clear();
                headCountDirect.Clear();
                headCountFull.Clear();

                // Turns the row's own person into its single detail, then clears the person fields
                // on the row itself.
                if (dataDett.Count == 0 && MultiRespType == "Dettaglio Collaboratori"
                        && !singleEmployee 
                        && !string.IsNullOrEmpty(dataCol[IdIndex].Content) 
                        && !string.IsNullOrEmpty(FullName) 
                        && !hasChildrens
                        )//Non dovrebbe avvenire mai
                {
                    DataRow dataRow = new DataRow
                    {
                        FullName = "",
                        Grade = "",
                        Ruolo = ""
                    };
                    for (short i = 0; i < mdc.metaColl.Count; i++)
                    {
                        DataColumn dataCol = new DataColumn
                        {
                            Index = i,
                            Content = this.dataCol[i].Content
                        };
                        dataRow.dataCol.Add(dataCol);
                        if (mdc.metaColl[i].Type == "FullName")
                            dataRow.FullName = dataRow.FullName + (dataRow.FullName != "" ? " " : "") + this.dataCol[i].Content;
                        else if (mdc.metaColl[i].Type == "Grade")
                            dataRow.Grade = dataRow.Grade + (dataRow.Grade != "" ? " " : "") + this.dataCol[i].Content;
                        else if (mdc.metaColl[i].Type == "Ruolo")
                            dataRow.Ruolo = dataRow.Ruolo + (dataRow.Ruolo != "" ? " " : "") + this.dataCol[i].Content.Replace("(", "").Replace(")", "");
                    }
                    dataRow.Index = dataDett.Count;
                    dataDett.Add(dataRow);
                    FullName = "";
                    Grade = "";
                    Ruolo = "";
                    // Only these column types are cleared. Id, key and the other columns stay on
                    // the main row.
                    for (short i = 0; i < mdc.metaColl.Count; i++)
                        if (mdc.metaColl[i].Type == "FullName" || mdc.metaColl[i].Type == "Occupazione"
                                || mdc.metaColl[i].Type == "Ambiente" || mdc.metaColl[i].Type == "Azienda"
                                || mdc.metaColl[i].Type == "Soggetto" || mdc.metaColl[i].Type == "Ruolo"
                                || mdc.metaColl[i].Type == "Grade")
                            this.dataCol[i].Content = "";
                }
                if (keyColumn >= 0)
                {
                    if (!string.IsNullOrEmpty(dataCol[keyColumn].Content))
                    {
                        bool analitica = true;
                        for (int i = 0; i < dfColl.Count; i++)
                            if (dfColl[i].Name == dataCol[keyColumn].Content)
                            {
                                // A key set to "Nessuna Visualizzazione" hides the person on the
                                // main row. Every column in datafull is cleared except Id and
                                // Padre. Entries in datafull may be negative, which marks
                                // Occupazione, so Math.Abs gives the column.
                                if (dfColl[i].Value == "Nessuna Visualizzazione")
                                {
                                    analitica = false;
                                    FullName = "";
                                    Grade = "";
                                    Ruolo = "";
                                    Responsabile = false;
                                    for (int kData = 0; kData < datafull.Count; kData++)
                                        if (mdc.metaColl[Math.Abs(datafull[kData])].Type != "Id"
                                                && mdc.metaColl[Math.Abs(datafull[kData])].Type != "Padre"
                                            )
                                            this.dataCol[Math.Abs(datafull[kData])].Content = "";
                                    if (IdMultiResp > 0)
                                        dataCol[IdMultiResp].Content = "";
                                }
                                break;
                            }

                        //Conteggio HeadCount
                        float head = 0;
                        // The row's own person counts as 100 (one full head) unless an occupancy
                        // filter with the same text supplies another percentage.
                        if (!string.IsNullOrEmpty(FullName) & analitica)
                        {
                            head = 100;
                            if (occupColumn >= 0)
                            {
                                foreach (OccupFilter ptp in ptpfColl)
                                    if (ptp.Name == dataCol[occupColumn].Content)
                                    {
                                        head = ptp.Perc;
                                        break;
                                    }
                            }
                        }
                        if (head > 0)
                            CountHeadCount(dfColl, headCountFull, dataCol[keyColumn].Content, head);

                        //Evidenzio Co-Responsabilità
                        if (IdMultiResp >= 0)
                            if (!string.IsNullOrEmpty(multiColumnDelimiter))
                                if (!string.IsNullOrEmpty(dataCol[IdMultiResp].Content))
                                {
                                    // Entry 0 of the multi-responsible list is skipped. Each
                                    // further name adds 100 to headCountFull.
                                    string[] multiItems = dataCol[IdMultiResp].Content.Split(multiColumnDelimiter.ToCharArray());
                                    if (MultiRespType == "Stessa Forma")
                                    {
                                        // Under "Stessa Forma", names already contained in
                                        // FullName are not counted again.
                                        for (int k = 1; k < multiItems.Count(); k++)
                                        {
                                            string fn = multiItems[k];
                                            if (!FullName.Contains(fn))
                                                CountHeadCount(dfColl, headCountFull, dataCol[keyColumn].Content, 100);
                                        }
                                    }
                                    else
                                    {
                                        for (int k = 1; k < multiItems.Count(); k++)
                                        {
                                            string fn = multiItems[k];
                                            // Otherwise each name is counted under the key of the
                                            // first R detail whose FullName contains it.
                                            foreach (DataRow dataRow in dataDett)
                                                if (dataRow.dataCol[IdIndex].Content.StartsWith("R"))
                                                    if (dataRow.FullName.Contains(fn))
                                                    {
                                                        CountHeadCount(dfColl, headCountFull, dataRow.dataCol[keyColumn].Content, 100);
                                                        break;
                                                    }
                                        }
                                    }
                                }
                    }
                }
                // Any exception inside this loop ends the building of detail lines. The lines
                // collected so far are still sorted and written.
                try
                {
                    for (int k = 0; k < dataDett.Count; k++)
                    {
                        // Under "Stessa Forma", co-responsible R rows are left out of both the
                        // list and the head counts.
                        bool include = true;
                        if (dataDett[k].dataCol[IdIndex].Content.StartsWith("R"))
                            if (MultiRespType == "Stessa Forma")
                                include = false;
                        if (include)
                        {
                            // Filtro
                            bool analitica = true;
                            if (keyColumn >= 0)
                            {
                                // When a key column exists, a detail is listed only if its key
                                // matches a filter whose Value is "Visualizzazione Analitica".
                                // Keys that match no filter are not listed.
                                analitica = false;
                                foreach (DettFilter dettFilter in dfColl)
                                {
                                    string sfiltro = dataDett[k].dataCol[keyColumn].Content;
                                    // An empty key is stored back into the detail as
                                    // "CoResponsabile" for R rows and as "Unknown" otherwise, so
                                    // later passes find it filled.
                                    if (string.IsNullOrEmpty(sfiltro))
                                    {
                                        if (dataDett[k].dataCol[IdIndex].Content.StartsWith("R"))
                                            sfiltro = "CoResponsabile";
                                        else
                                            sfiltro = "Unknown";
                                        dataDett[k].dataCol[keyColumn].Content = sfiltro;
                                    }
                                    if (dettFilter.Name == sfiltro)
                                    {
                                        float head = 100;
                                        if (occupColumn >= 0)
                                        {
                                            foreach (OccupFilter ptp in ptpfColl)
                                                if (ptp.Name == dataDett[k].dataCol[occupColumn].Content)
                                                {
                                                    head = ptp.Perc;
                                                    break;
                                                }
                                        }
                                        // Hidden keys add nothing to either head count. Occupancy
                                        // still changes the weight of keys that are shown.
                                        if (dettFilter.Value == "Nessuna Visualizzazione")
                                            head = 0;
                                        if (head > 0)
                                        {
                                            CountHeadCount(dfColl, headCountDirect, sfiltro, head);
                                            CountHeadCount(dfColl, headCountFull, sfiltro, head);
                                        }
                                        // "Visualizzazione Sintetica" counts the detail into
                                        // dataStat instead of listing it.
                                        if (dettFilter.Value == "Visualizzazione Analitica")
                                            analitica = true;
                                        else if (dettFilter.Value == "Visualizzazione Sintetica")
                                            StatisticaMake(dataStat, sfiltro,
                                                subkeyColumn >= 0 ? dataDett[k].dataCol[subkeyColumn].Content : "");
                                        break;
                                    }
                                }
                            }
                            if (analitica)
                            {
                                // Dettaglio
                                string sFor = "";
                                for (int d = 0; d < dataind.Count; d++)
                                {
                                    // Each dataind value encodes a column as Math.Abs(value) %
                                    // 1000. The sign and the thousands band choose the formatting.
                                    // For example, -1002 and 2002 both read column 2.
                                    string colContent = dataDett[k].dataCol[Math.Abs(dataind[d]) % 1000].Content;

                                    // Filtro
                                    if (dataind[d] < 0)
                                        if (Math.Abs(dataind[d]) % 1000 == keyColumn)
                                            for (int kFilter = 0; kFilter < dfColl.Count; kFilter++)
                                                if (dfColl[kFilter].Name == dataDett[k].dataCol[Math.Abs(dataind[d]) % 1000].Content)
                                                {
                                                    // A negative entry pointing at the key column gets
                                                    // the filter's Sort in front, as "Sort@value", so
                                                    // sorting groups lines by filter order. The prefix
                                                    // is removed again when the text is written.
                                                    colContent = dfColl[kFilter].Sort + "@" + colContent;
                                                    break;
                                                }

                                    //Occupazione
                                    if (Math.Abs(dataind[d]) % 1000 == occupColumn)
                                    {
                                        // The occupancy cell is replaced by the Value of the
                                        // matching occupancy filter, or by an empty string when
                                        // none matches.
                                        string sOccup = "";
                                        foreach (OccupFilter ptp in ptpfColl)
                                            if (ptp.Name == colContent)
                                            {
                                                sOccup = ptp.Value;
                                                break;
                                            }
                                        colContent = sOccup;
                                    }

                                    // <Natura> (Grade)
                                    if (dataind[d] >= 1000 && colContent != "")
                                    {
                                        // Band 1000 to 1999 wraps the value in parentheses.
                                        if (dataind[d] >= 1000 && dataind[d] < 2000)
                                            colContent = "(" + colContent + ")";
                                        else
                                            if (dataind[d] >= 2000 && dataind[d] < 3000)
                                            if (sFor.Contains("[") && sFor.Contains("]"))
                                            {
                                                // Band 2000 to 2999 merges with a bracket pair
                                                // already in sFor. "[A]" followed by "B" becomes "[A
                                                // B]", or "[B]" if B already contains A, and the
                                                // earlier "[A]" is removed.
                                                string sFull = sFor.Substring(sFor.IndexOf('[') + 1,
                                                    sFor.IndexOf(']') - sFor.IndexOf('[') - 1);
                                                if (!colContent.Contains(sFull))
                                                    colContent = "[" + sFull + " " + colContent + "]";
                                                else
                                                    colContent = "[" + colContent + "]";
                                                sFor = sFor.Replace("[" + sFull + "]", "");
                                            }
                                            else
                                                colContent = "[" + colContent + "]";
                                        else
                                                if (dataind[d] >= 3000 && dataind[d] < 4000)
                                            colContent = "{" + colContent.Replace("?", "°") + "}";
                                        else if (dataind[d] >= 4000 && dataind[d] < 5000)
                                            if (sFor.Contains("<") && sFor.Contains(">"))
                                            {
                                                // Band 4000 to 4999 merges the same way with angle
                                                // brackets, then maps the known contract
                                                // descriptions to their short codes.
                                                string sType = sFor.Substring(sFor.IndexOf('<') + 1,
                                                    sFor.IndexOf('>') - sFor.IndexOf('<') - 1);
                                                colContent = "<" + sType + " " + colContent + ">";
                                                sFor = sFor.Replace("<" + sType + ">", "");
                                                if (colContent.ToLower() == "<lavoro dipendente tempo indeterminato>" ||
                                                    colContent.ToLower() == "<lavoro dipendente tempo intederminato>")
                                                    colContent = "<TI Diretto>";
                                                else if (colContent.ToLower() == "<distaccato tempo indeterminato>" ||
                                                                colContent.ToLower() == "<distaccato tempo intederminato>")
                                                    colContent = "<TI Distaccato>";
                                                else if (colContent.ToLower() == "<somministrato tempo indeterminato>" ||
                                                                colContent.ToLower() == "<somministrato tempo intederminato>")
                                                    colContent = "<Staff Leasing>";
                                                else if (colContent.ToLower() == "<lavoro dipendente tempo determinato o contratto a termine>")
                                                    colContent = "<TD Diretto>";
                                                else if (colContent.ToLower() == "<distaccato tempo determinato o contratto a termine>")
                                                    colContent = "<TD Distaccato>";
                                                else if (colContent.ToLower() == "<somministrato tempo determinato o contratto a termine>")
                                                    colContent = "<Somministrazione>";
                                            }
                                            else
                                                colContent = "<" + colContent + ">";
                                        else if (dataind[d] >= 5000 && dataind[d] < 6000)
                                            if (sFor.Contains("(") && sFor.Contains(")"))
                                            {
                                                // Band 5000 to 5999 joins with " # " only once.
                                                // "(A)", then "B", then "C" gives "(A # B)" and then
                                                // "(A # B C)".
                                                string sFull = sFor.Substring(sFor.IndexOf('(') + 1,
                                                    sFor.IndexOf(')') - sFor.IndexOf('(') - 1);
                                                colContent = "(" + sFull + (!sFull.Contains(" # ") ? " # " : " ") + colContent + ")";
                                                sFor = sFor.Replace("(" + sFull + ")", "");
                                            }
                                            else
                                                colContent = "(" + colContent + ")";
                                    }

                                    // Fields are joined with "|". Fields emptied by the merging
                                    // above leave doubled pipes, which become doubled spaces in
                                    // the output.
                                    sFor += (sFor != "" ? "|" : "") + colContent;
                                }
                                // "[CoResponsabile]|" is 17 characters long. When a line starts
                                // with it, the rest of the line is replaced by the
                                // multi-responsible column of that detail.
                                if (sFor.Length >= 17)
                                    if (sFor.Substring(0, 17) == "[CoResponsabile]|")
                                        if (IdMultiResp >= 0)
                                            sFor = sFor.Substring(0, 17) + dataDett[k].dataCol[IdMultiResp].Content;
                                targetCols.Add(sFor);
                            }
                        }
                    }
                }
                catch { }
                //Ordinamento
                if (targetCols.Count > 0)
                {
                    // The lines are sorted as text, so a Sort prefix of "10@" comes before "2@".
                    targetCols.Sort();
                    // When the first encoded column is a negative entry, the text before the first
                    // "|" becomes a group title. It is printed once each time it changes, and the
                    // entries below it are title-cased. For example, "1@Dirigente|ROSSI MARIO"
                    // prints "Dirigente" and then " - Rossi Mario".
                    if (dataind[0] < 0)
                    {
                        string NextSubKey = "";
                        foreach (string sOneDett in targetCols)
                        {
                            int p = sOneDett.IndexOf("|");
                            if (p >= 0)
                            {
                                string sTitleDett = sOneDett.Substring(0, p);
                                string sDelimDett = sOneDett.Substring(p + 1, sOneDett.Length - (p + 1));
                                // Elimina Colonna Ordinamento
                                if (sTitleDett.Contains("@"))
                                    sTitleDett = sTitleDett.Substring(sTitleDett.IndexOf("@") + 1, sTitleDett.Length - (sTitleDett.IndexOf("@") + 1));
                                if (sTitleDett != NextSubKey)
                                {
                                    sData = sData + (sData != "" ? "\n" : "") + sTitleDett;
                                    NextSubKey = sTitleDett;
                                }
                                sData = sData + (sData != "" ? "\n" : "") + " - " + System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(sDelimDett.Replace("|", " ").ToLower());
                            }
                            else
                                sData = sData + (sData != "" ? "\n" : "") + sOneDett.Replace("|", " ");
                        }
                    }
                    else
                        foreach (string sOneDett in targetCols)
                            sData = sData + (sData != "" ? "\n" : "") + sOneDett.Replace("|", " ");
                }
                // The detail column is always overwritten, so a row without listed details ends up
                // with an empty cell.
                this.dataCol[targetColumnDett].Content = sData;

                //Scrittura Statistica
                if (dataStat.Count > 0 && targetColumnStat >= 0)
                {
                    string oldKey = "";
                    // The header line makes sStat non-empty from the start, so every later row is
                    // joined with a newline.
                    sStat = "----------------Statistics--------------------";
                    foreach (DettStatistica dett in dataStat)
                    {
                        string subKeyPrint = "";
                        string keyPrint = "";
                        // The text before "/" is the group line and the text after it is the row
                        // label. Keys without "/" are printed ungrouped.
                        if (dett.FullKey.IndexOf("/") >= 0)
                        {
                            subKeyPrint = dett.FullKey.Substring(0, dett.FullKey.IndexOf("/"));
                            keyPrint = dett.FullKey.Substring(dett.FullKey.IndexOf("/") + 1,
                                dett.FullKey.Length - (dett.FullKey.IndexOf("/") + 1));
                        }
                        else
                            keyPrint = dett.FullKey;
                        if (subKeyPrint != oldKey)
                        {
                            oldKey = subKeyPrint;
                            sStat = sStat + (sStat != "" ? "\n" : "") + oldKey;
                        }
                        // Labels are padded or cut to 30 characters (33 without a group), then
                        // followed by a tab and the count right-aligned in 4 characters.
                        string oneRow = (oldKey != "" ? " - " : "") + keyPrint.PadRight(oldKey != "" ? 30 : 33).Substring(0,
                            oldKey != "" ? 30 : 33) + "\t" + dett.Stat.ToString().PadLeft(4);
                        sStat = sStat + (sStat != "" ? "\n" : "") + oneRow;
                    }
                    this.dataCol[targetColumnStat].Content = sStat;
                }
            }

            /// <summary>
            /// Only entries with a positive Stat are printed. Nothing is written when
            /// targetColumnHead is negative or the list is empty.
            /// </summary>
            public void MakeRiepilogoDirectHeadCount(int targetColumnHead)
            {
                string sHead = "";
                if (headCountDirect.Count > 0 && targetColumnHead >= 0)
                {
                    sHead = "------------Direct Head Count------------";
                    foreach (HeadCount headC in headCountDirect)
                        if (headC.Stat > 0f)
                        {
                            string key = headC.Key;

                            int subKeyEnd = key.IndexOf('|');
                            if (subKeyEnd >= 0)
                            {
                                // Keys are stored as "Sort|name". The sort part is dropped for
                                // printing, and the name is padded or cut to 34 characters.
                                key = key.Substring(subKeyEnd + 1, key.Length - subKeyEnd - 1);
                            }

                            string stat = key.PadRight(34).Substring(0, 34) + "\t" + headC.Stat.ToString().PadLeft(4);
                            sHead = sHead + (sHead != "" ? "\n" : "") + stat;
                        }

                    this.dataCol[targetColumnHead].Content = sHead;
                }
            }
            /// <summary>
            /// Looks up by the Index field. This is needed for the FullName column, whose Index 99
            /// is not its position.
            /// </summary>
            public int FindDataColumnByIndex(short index)
            {
                int result = -1;
                int kOut = -1;
                foreach (DataColumn column in dataCol)
                {
                    kOut++;
                    if (column.Index == index)
                    {
                        result = kOut;
                        break;
                    }
                }
                return result;
            }
            /// <summary>
            /// Counts per FullKey, which is the key plus "/" and the lowercased subkey. The list is
            /// re-sorted after every call.
            /// </summary>
            private void StatisticaMake(List<DettStatistica> dsList, string key, string subkey)
            {
                bool found = false;
                foreach (DettStatistica ds in dsList)
                    if (ds.FullKey == key + (subkey != "" ? "/" + subkey.ToLower() : ""))
                    {
                        ds.Stat++;
                        found = true;
                        break;
                    }
                if (!found)
                {
                    DettStatistica ds = new DettStatistica
                    {
                        Key = key,
                        SubKey = subkey,
                        FullKey = key + (subkey != "" ? "/" + subkey.ToLower() : ""),
                        Stat = 1
                    };
                    dsList.Add(ds);
                }
                dsList.Sort();
            }
            /// <summary>
            /// Each key is prefixed with its filter's Sort value so that sorting follows filter
            /// order. head is a percentage, so two rows at 50 add up to 1.0. Keys with no matching
            /// filter are stored without a prefix.
            /// </summary>
            public void CountHeadCount(Collection<DettFilter> dfColl, List<HeadCount> hcList, string key, float head)
            {
                // Dettaglio
                string sKey = key;
                foreach (DettFilter dfil in dfColl)
                    if (dfil.Name == key)
                    {
                        sKey = dfil.Sort + "|" + sKey;
                        break;
                    }
                bool found = false;
                foreach (HeadCount hc in hcList)
                    if (hc.Key == sKey)
                    {
                        hc.Stat += (head / 100);
                        found = true;
                        break;
                    }
                if (!found)
                {
                    HeadCount hc = new HeadCount
                    {
                        Key = sKey,
                        Stat = (head / 100)
                    };
                    hcList.Add(hc);
                }
                hcList.Sort();
            }
        }
        public class DataColumn
        {
            public short Index;
            public string Content;
        }
        public class DettFilter
        {
            public string Name;
            public string Value;
            public int ColorR;
            public int ColorG;
            public int ColorB;
            public int Sort;
            public int Stat;
        }
        public class OccupFilter
        {
            public string Name;
            public string Value;
            public float Perc;
            public int Stat;
        }
        public class RelationFilter
        {
            public string Name;
            public int LineColorR;
            public int LineColorG;
            public int LineColorB;
            public int LinePattern;
            public int LineStaff;
            public int Stat;
        }
        public class DettStatistica : IComparable<DettStatistica>
        {
            public string Key;
            public string SubKey;
            public int Stat;
            public string FullKey;
            /// <summary>
            /// A null FullKey on the left-hand item throws during List.Sort.
            /// </summary>
            int IComparable<DettStatistica>.CompareTo(DettStatistica other)
            {
                return FullKey.CompareTo(other.FullKey);
            }
        }
        public class HeadCount : IComparable<HeadCount>
        {
            public string Key;
            public float Stat;
            /// <summary>
            /// Keys carry the Sort prefix as text, so "10|" orders before "2|".
            /// </summary>
            int IComparable<HeadCount>.CompareTo(HeadCount other)
            {
                return Key.CompareTo(other.Key);
            }
        }

        //Cookies login
        public class CookieLogin
        {
            /// <summary>
            /// User, Password, Environment and PortalUrl are stored as plain element text.
            /// </summary>
            public string User;
            public string Password;
            public string Environment;
            public string PortalUrl;
            public void Init()
            {
                User = "";
                Password = "";
                Environment = "";
                PortalUrl = "";
            }
            /// <summary>
            /// A missing file is first created with empty values. Always returns true. Read errors
            /// appear only in returnMessage.
            /// </summary>
            public bool Read(string fileName, out string returnMessage)
            {
                bool result = true;
                returnMessage = "";
                Init();
                if (!File.Exists(fileName))
                {
                    Write(fileName);
                }
                XmlReader reader = null;
                try
                {
                    reader = XmlReader.Create(fileName);
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "User":
                                    // The value is taken only when a text node comes right after
                                    // the element. An empty element leaves the value from Init.
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text)
                                        User = reader.Value;
                                    break;
                                case "Password":
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text)
                                        Password = reader.Value;
                                    break;
                                case "Environment":
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text)
                                        Environment = reader.Value;
                                    break;
                                case "PortalUrl":
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text)
                                        PortalUrl = reader.Value;
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    returnMessage = ex.Message + (ex.InnerException != null ? " - " + ex.InnerException.Message : "");
                }
                finally
                {
                    reader?.Close();
                }
                return result;
            }
            public void Write(string fileName)
            {
                XmlWriter xml = XmlWriter.Create(fileName);
                xml.WriteStartElement("Root");
                xml.WriteElementString("User", User);
                xml.WriteElementString("Password", Password);
                xml.WriteElementString("Environment", Environment);
                xml.WriteElementString("PortalUrl", PortalUrl);
                xml.WriteEndElement();
                xml.Flush();
                xml.Close();
            }
        }
        //Login
        public class BLogin
        {
            private Collection<ZMap> Login = new Collection<ZMap>();
            /// <summary>
            /// Each character of the two delimiter strings is a separator of its own. Only the
            /// first two parts of a pair are used, so "k=v=w" gives key "k" and value "v".
            /// </summary>
            public bool ReadLoginString(string source, string delimiterMaster, string delimiterSlave)
            {
                bool result = true;
                string[] arrMaster = source.Split(delimiterMaster.ToArray());
                if (arrMaster.Length > 0)
                {
                    for (int i = 0; i < arrMaster.Length; i++)
                    {
                        string[] arrSlave = arrMaster[i].Split(delimiterSlave.ToArray());
                        ZMap tmpMap = new ZMap
                        {
                            key = arrSlave[0]
                        };
                        if (arrSlave.Length > 1)
                            tmpMap.value = arrSlave[1] ?? "";
                        Login.Add(tmpMap);
                    }
                }
                else
                    result = false;
                return result;
            }
            /// <summary>
            /// The JSON is read as XML, with the top-level object as the "root" element and each
            /// property as a child element. Keys are stored upper-cased, so GetLoginValue must be
            /// called with upper-case keys here.
            /// </summary>
            public bool ReadLoginJSon(string source)
            {
                bool result = true;
                XmlDocument doc = new XmlDocument();
                try
                {
                    XDocument jsonXDoc = XDocument.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(source), new XmlDictionaryReaderQuotas()));
                    doc.Load(jsonXDoc.CreateReader());
                    XmlNode nodeRadice = doc.FirstChild;
                    while (nodeRadice != null)
                    {
                        if (nodeRadice.Name.ToLower() == "root")
                        {
                            foreach (XmlNode nodeLogin in nodeRadice.ChildNodes)
                            {
                                ZMap tmpMap = new ZMap
                                {
                                    key = nodeLogin.Name.ToUpper(),
                                    value = nodeLogin.InnerText
                                };
                                Login.Add(tmpMap);
                            }
                            break;
                        }
                    }
                }
                catch
                {
                    result = false;
                }
                return result;
            }
            /// <summary>
            /// Exact, case-sensitive key match. With duplicate keys the first one wins, and a
            /// missing key returns an empty string.
            /// </summary>
            public string GetLoginValue(string key)
            {
                string result = "";
                foreach (ZMap login in Login)
                    if (login.key == key)
                    {
                        result = login.value;
                        break;
                    }
                return result;
            }
        }
        //Catalogo Servizi
        public class WsCatalog
        {
            public List<WsDescription> collWsDescr = new List<WsDescription>();
            /// <summary>
            /// Entries are added to collWsDescr without clearing it, so repeated loads accumulate.
            /// The first top-level node named "services" is the root, and each of its children is
            /// one service.
            /// </summary>
            public string LoadCatalog(string xml)
            {
                string sError = "";
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xml);
                    XmlNode nodeRadice = doc.FirstChild;
                    while (nodeRadice != null)
                    {
                        if (nodeRadice.Name == "services")
                            break;
                        else
                            nodeRadice = nodeRadice.NextSibling;
                    }
                    if (nodeRadice != null)
                    {
                        for (XmlNode nodeService = nodeRadice.FirstChild; nodeService != null; nodeService = nodeService.NextSibling)
                        {
                            WsDescription nodeData = new WsDescription();
                            for (XmlNode nodeAttr = nodeService.FirstChild; nodeAttr != null; nodeAttr = nodeAttr.NextSibling)
                                switch (nodeAttr.Name)
                                {
                                    case "name":
                                        nodeData.wsName = nodeAttr.InnerText;
                                        break;
                                    case "idproced":
                                        // An empty idproced becomes "UNKNOWN". A missing idproced
                                        // leaves wsProcedure null.
                                        if (nodeAttr.InnerText != "")
                                            nodeData.wsProcedure = nodeAttr.InnerText;
                                        else
                                            nodeData.wsProcedure = "UNKNOWN";
                                        break;
                                    case "type":
                                        nodeData.wsType = nodeAttr.InnerText;
                                        break;
                                    case "description":
                                        nodeData.wsDescr = nodeAttr.InnerText;
                                        break;
                                    case "source":
                                        nodeData.wsSource = nodeAttr.InnerText;
                                        break;
                                    case "aggkey":
                                        nodeData.wsAggkey = nodeAttr.InnerText;
                                        break;
                                    case "tooltip":
                                        nodeData.wsTooltip = nodeAttr.InnerText;
                                        break;
                                    case "urlrel":
                                        nodeData.wsURLRelative = nodeAttr.InnerText;
                                        break;
                                    case "urlabs":
                                        nodeData.wsURLAbsolute = nodeAttr.InnerText;
                                        break;
                                }

                            // wsKey fixes the sort order: procedure first, then description.
                            nodeData.wsKey = nodeData.wsProcedure + " - " + nodeData.wsDescr;

                            // A source of "DISABLED", in any case, leaves the service out of the
                            // list.
                            if (nodeData.wsSource?.ToUpper() != "DISABLED")
                                collWsDescr.Add(nodeData);
                        }
                        collWsDescr.Sort();
                    }
                    else
                        sError = "Errore 02 - Nodo Radice non trovato";
                }
                catch { sError = "Errore 01 - Stringa XML non valida"; }
                return sError;
            }
            public WsDescription Find(string procedure, string name)
            {
                WsDescription nodeService = null;
                foreach (WsDescription node in collWsDescr)
                {
                    // The procedure must match exactly and the name is compared ignoring case.
                    // Every entry needs a name, since ToLower runs on it.
                    if (node.wsProcedure == procedure && node.wsName.ToLower() == name.ToLower())
                    {
                        nodeService = node;
                        break;
                    }
                }
                return nodeService;
            }
        }
        //Catalogo Query
        public class QueryCatalog
        {
            public List<QueryDescription> collQueryDescr = new List<QueryDescription>();
            /// <summary>
            /// Same layout as the service catalog. Entries are sorted by description, so every
            /// entry needs a desc element for Sort to compare.
            /// </summary>
            public string LoadCatalog(string xml)
            {
                string sError = "";
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xml);
                    XmlNode nodeRadice = doc.FirstChild;
                    while (nodeRadice != null)
                    {
                        if (nodeRadice.Name == "services")
                            break;
                        else
                            nodeRadice = nodeRadice.NextSibling;
                    }
                    if (nodeRadice != null)
                    {
                        for (XmlNode nodeService = nodeRadice.FirstChild; nodeService != null; nodeService = nodeService.NextSibling)
                        {
                            QueryDescription nodeData = new QueryDescription();
                            for (XmlNode nodeAttr = nodeService.FirstChild; nodeAttr != null; nodeAttr = nodeAttr.NextSibling)
                                switch (nodeAttr.Name)
                                {
                                    case "file":
                                        nodeData.queryName = nodeAttr.InnerText;
                                        break;
                                    case "desc":
                                        nodeData.queryDescr = nodeAttr.InnerText;
                                        break;
                                    case "params":
                                        nodeData.queryParams = nodeAttr.InnerText;
                                        break;
                                }
                            nodeData.wsKey = nodeData.queryDescr;
                            collQueryDescr.Add(nodeData);
                        }
                        collQueryDescr.Sort();
                    }
                    else
                        sError = "Errore 02 - Nodo Radice non trovato";
                }
                catch { sError = "Errore 01 - Stringa XML non valida"; }
                return sError;
            }
            /// <summary>
            /// Matches only the file name, exactly. The procedure argument is not used.
            /// </summary>
            public QueryDescription Find(string procedure, string name)
            {
                QueryDescription nodeService = null;
                foreach (QueryDescription node in collQueryDescr)
                {
                    if (node.queryName == name)
                    {
                        nodeService = node;
                        break;
                    }
                }
                return nodeService;
            }
        }
        public class WsDescription : IComparable<WsDescription>
        {
            public string wsName;
            public string wsProcedure;
            public string wsType;
            public string wsDescr;
            public string wsSource;
            public string wsAggkey;
            public string wsTooltip;
            public string wsURLRelative;
            public string wsURLAbsolute;
            public string wsURLComplete;
            public string wsKey;
            int IComparable<WsDescription>.CompareTo(WsDescription other)
            {
                return wsKey.CompareTo(other.wsKey);
            }
        }
        public class QueryDescription : IComparable<QueryDescription>
        {
            public string queryName;
            public string queryDescr;
            public string queryParams;
            public string wsKey;
            int IComparable<QueryDescription>.CompareTo(QueryDescription other)
            {
                return wsKey.CompareTo(other.wsKey);
            }
        }
    }
}
