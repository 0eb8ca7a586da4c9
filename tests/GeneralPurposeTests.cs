/*
 * Checks the GeneralPurpose helpers: key-based string encryption, gzip compression to Base64,
 * joining of messages and exception chains, login stores, and the XML service and query catalogs.
 * Most tests work on VisioData, which reads delimited org-chart rows and builds metadata with four
 * extra columns plus a collection of rows. It splits several managers held in one field according
 * to a mode string, and builds role, occupation and relation filters, collaborator detail,
 * statistics and direct head count. The Typed helper supplies ready-made metadata, so that
 * LoadDataCollection reads columns by the given types. Tests share no state, and files go to
 * uniquely named temporary paths.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using draneZa;
using Xunit;
using static draneZa.GeneralPurpose;

namespace Tests
{
    public class GeneralPurposeTests
    {
        [Fact]
        public void Encrypt_then_Decrypt_gives_the_text_back_and_a_wrong_key_gives_empty()
        {
            // Decrypt with a different key returns an empty string rather than throwing.
            string cipher = EncryptionHelper.Encrypt("Segreta1", "chiave");
            Assert.NotEqual("Segreta1", cipher);
            Assert.Equal("Segreta1", EncryptionHelper.Decrypt(cipher, "chiave"));
            Assert.Equal("", EncryptionHelper.Decrypt(cipher, "altra chiave"));
        }

        [Fact]
        public void CompressString_then_DecompressString_gives_the_text_back()
        {
            // Repeats a line with accented characters 500 times, so the round trip covers a long,
            // highly repetitive text and UTF-8 bytes beyond ASCII.
            string text = string.Concat(Enumerable.Repeat("<row>Rossi;Mario;àèì</row>", 500));
            Assert.Equal(text, DecompressString(CompressString(text)));
        }

        [Fact]
        public void DecompressString_without_length_prefix_reads_a_plain_gzip()
        {
            var ms = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the gzip stream is disposed.
            // Disposing the gzip stream writes its trailer, so ToArray must come after the using
            // block.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes("Elenco sedi: Torino, Bari, Udine");
                zip.Write(bytes, 0, bytes.Length);
            }
            // With true as the second argument, plain gzip bytes in Base64 are read back; an empty
            // input gives an empty string.
            Assert.Equal("Elenco sedi: Torino, Bari, Udine", DecompressString(Convert.ToBase64String(ms.ToArray()), true));
            Assert.Equal("", DecompressString(""));
        }

        [Fact]
        public void Queuing_joins_messages_and_inner_exceptions()
        {
            // An empty first message yields only the second; otherwise the separator joins the
            // two. ExceptionQueuing appends the outer message and then each inner one.
            Assert.Equal("uno", MessageQueuing("", "uno", " - "));
            Assert.Equal("uno - due", MessageQueuing("uno", "due", " - "));
            Assert.Equal("uno - esterna - interna", ExceptionQueuing("uno", new Exception("esterna", new Exception("interna")), " - "));
        }

        private static string OrgChart(params string[] lines)
        {
            // A GUID-named file in the temp folder keeps tests from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void VisioData_reads_a_file_into_metadata_and_rows()
        {
            var vd = new VisioData();
            string message;
            Assert.True(vd.ReadFile(OrgChart("Id,Padre,Nome,Ruolo", "U1,,Rossi,Direttore", "U2,U1,Verdi,Impiegato", "U3,U1,Neri,Impiegato"), out message));
            Assert.Equal(",", vd.DelimiterDiscover());
            bool dettaglio;
            // GetAllLines returns the rows joined with CRLF and sets the out flag to false for
            // these rows.
            Assert.Equal("Id,Padre,Nome,Ruolo\r\nU1,,Rossi,Direttore\r\nU2,U1,Verdi,Impiegato\r\nU3,U1,Neri,Impiegato", vd.GetAllLines(false, out dettaglio));
            Assert.False(dettaglio);

            // With an empty mode and no given metadata, the metadata comes from the header plus
            // four appended columns, so each row has eight cells. The header is not a data row,
            // which leaves three rows.
            Assert.True(vd.LoadDataCollection(",", 1, "", false, null));
            Assert.Equal(new[] { "Id", "Padre", "Nome", "Ruolo", "DETTAGLIO_COLLABORATORI", "STATISTICA_COLLABORATORI", "HEADCOUNT_COLLABORATORI", "FullName" },
                vd.metadataColl[0].metaColl.Select(m => m.Name));
            Assert.Equal(3, vd.dataColl.Count);
            Assert.Equal(8, vd.dataColl[1].dataCol.Count);
            // Lookups return positions in dataColl, or -1 when absent. The first argument of
            // FindMetaDataIndexByName picks a metadata set, and only set 0 exists here.
            Assert.Equal(1, vd.FindDataRowById("U2", 0));
            Assert.Equal(-1, vd.FindDataRowById("U9", 0));
            Assert.Equal(2, vd.FindDataRowByIndex(2));
            Assert.Equal(2, vd.FindMetaDataIndexByName(0, "Nome"));
            Assert.Equal(-1, vd.FindMetaDataIndexByName(1, "Nome"));
        }

        [Fact]
        public void VisioData_missing_file_gives_its_message()
        {
            string message;
            Assert.False(new VisioData().ReadFile("/nessuna/cartella/org.csv", out message));
            // The missing path gives false and an Italian message that names the path.
            Assert.Equal("File /nessuna/cartella/org.csv non trovato", message);
        }

        [Fact]
        public void VisioData_GetAllLines_finds_collaborator_rows_and_delimiters_follow_the_first_row()
        {
            var vd = new VisioData { textRows = new[] { "Id;Padre;Nome", "Id;Padre;Nome", "U1;;Rossi", "C1;U1;Verdi" } };
            bool dettaglio;
            // For these rows, which repeat the header and include a C1 row, the out flag comes
            // back true, unlike the file read above.
            vd.GetAllLines(false, out dettaglio);
            Assert.True(dettaglio);
            Assert.Equal(";", vd.DelimiterDiscover());
            // Replacing textRows changes the answer, so the delimiter is worked out from the
            // current first row each time: two bars beat one comma.
            vd.textRows = new[] { "a|b|c,d" };
            Assert.Equal("|", vd.DelimiterDiscover());
        }

        [Fact]
        public void VisioData_RespMult_modes_split_multiple_managers()
        {
            // The Nome field of U1 holds two names split by a semicolon, which is not the field
            // delimiter.
            string[] rows = { "Id,Padre,Nome", "U1,,Rossi;Verdi", "U2,U1,Neri" };

            var collaboratori = new VisioData { textRows = rows };
            // Dettaglio Collaboratori moves every name into detail rows and leaves the row's own
            // field empty; the row count stays at two.
            collaboratori.LoadDataCollection(",", 1, "Dettaglio Collaboratori", false, null);
            Assert.Equal(2, collaboratori.dataColl.Count);
            Assert.Equal(new[] { "Rossi", "Verdi" }, collaboratori.dataColl[0].dataDett.Select(d => d.dataCol[2].Content));
            Assert.Equal("", collaboratori.dataColl[0].dataCol[2].Content);

            var parziale = new VisioData { textRows = rows };
            // Dettaglio Parziale keeps the first name on the row and moves only the remaining
            // names into detail rows.
            parziale.LoadDataCollection(",", 1, "Dettaglio Parziale", false, null);
            Assert.Equal("Rossi", parziale.dataColl[0].dataCol[2].Content);
            Assert.Equal(new[] { "Verdi" }, parziale.dataColl[0].dataDett.Select(d => d.dataCol[2].Content));

            var stessa = new VisioData { textRows = rows };
            // Stessa Forma leaves the text rows unchanged.
            stessa.LoadDataCollection(",", 1, "Stessa Forma", false, null);
            Assert.Equal(new[] { "U1,,Rossi;Verdi", "U2,U1,Neri" }, stessa.textRows.Skip(1));

            var parallele = new VisioData { textRows = rows };
            // Forme Parallele rewrites the text rows: U1 becomes U1_1 and U1_2 with one name each,
            // and the child row still names U1 as its parent.
            parallele.LoadDataCollection(",", 1, "Forme Parallele", false, null);
            Assert.Equal(new[] { "U1_1,,Rossi", "U1_2,,Verdi", "U2,U1,Neri" }, parallele.textRows.Skip(1));

            // A blank line is skipped.
            var blank = new VisioData { textRows = new[] { "Id,Padre,Nome", "U1,,Rossi;Verdi", "", "U2,U1,Neri" } };
            Assert.True(blank.LoadDataCollection(",", 1, "Dettaglio Parziale", false, null));
            // The blank line adds no row, so only U1 and U2 remain.
            Assert.Equal(2, blank.dataColl.Count);
            var blankR = new VisioData { textRows = new[] { "Id,Padre,Nome", "R1,,Rossi", "", "U2,R1,Neri" } };
            Assert.True(blankR.LoadDataCollection(",", 1, "Forme Parallele", false, null));
            Assert.Equal("1,,Rossi", blankR.textRows[1]);
        }

        /// <summary>
        /// Builds metadata with one column per given type, named C0, C1 and so on, and sets
        /// DettFilter to 1 only on Ruolo columns. It then adds three extra columns at the next
        /// indexes and FullName at index 99. Example: Typed("Id", "Padre", "FullName") gives C0 to
        /// C2, extras at 3 to 5 and FullName at 99.
        /// </summary>
        private static MetadataCollection Typed(params string[] types)
        {
            var mc = new MetadataCollection();
            for (short i = 0; i < types.Length; i++)
                mc.metaColl.Add(new MetadataStruct { Index = i, Name = "C" + i, Type = types[i], DettFilter = types[i] == "Ruolo" ? 1 : 0 });
            foreach (string extra in new[] { "DETTAGLIO_COLLABORATORI", "STATISTICA_COLLABORATORI", "HEADCOUNT_COLLABORATORI" })
                mc.metaColl.Add(new MetadataStruct { Index = (short)mc.metaColl.Count, Name = extra });
            mc.metaColl.Add(new MetadataStruct { Index = 99, Name = "FullName" });
            return mc;
        }

        [Fact]
        public void VisioData_Refresh_keeps_the_given_metadata_and_reads_typed_columns()
        {
            var vd = new VisioData { textRows = new[] { "Id,Padre,Nome,Cognome,Ruolo", "U1,,Mario,Rossi,(Direttore)", "U2,U1,Acquisti", "c3,U2,Bianchi" } };
            // With true and the given metadata, columns are read by type and not by header name.
            // The second row has three of five fields, and the c3 row ends up as its single detail
            // row.
            Assert.True(vd.LoadDataCollection(",", 1, "", true, Typed("Id", "Padre", "FullName", "FullName", "Ruolo")));
            // Short rows are padded with empty fields.
            Assert.Equal("", vd.dataColl[1].Ruolo);
            Assert.Equal("", vd.dataColl[1].dataDett.Single().dataCol[4].Content);
            DataRow row = vd.dataColl[0];
            Assert.Equal("U1", row.KeyId);
            // The two FullName-type columns are joined with a space, and the parentheses around
            // the role are dropped.
            Assert.Equal("Mario Rossi", row.FullName);
            Assert.Equal("Direttore", row.Ruolo);
            Assert.Equal(0, vd.FindMetaDataIndexByType(0, "Id"));
            // Index 4 is the Ruolo column, the only one Typed marks with DettFilter; 2 and 3 are
            // the two FullName-type columns.
            Assert.Equal(4, vd.FindMetaDataIndexForDettFilter(0));
            Assert.Equal(new[] { 2, 3 }, vd.FindMetaDataArrayForTypeFullname(0));
            Assert.Equal(-1, vd.FindMetaDataIndexForFilterSubKey(0, ""));
            // FindDataRowByIdShow finds only rows whose Show flag is set.
            Assert.Equal(-1, vd.FindDataRowByIdShow("U1", -1));
            row.Show = true;
            Assert.Equal(0, vd.FindDataRowByIdShow("U1", -1));
        }

        [Fact]
        public void VisioData_filters_count_roles_occupation_and_relations()
        {
            var vd = new VisioData
            {
                textRows = new[] { "Id,Padre,Nome,Ruolo,Occ,Rel", "U1,,Rossi,Direttore,,", "U2,U1,Verdi,Impiegato,50,S", "U3,U1,Neri,Impiegato,,", "U4,U1,,,," }
            };
            vd.LoadDataCollection(",", 1, "", true, Typed("Id", "Padre", "FullName", "Ruolo", "Occupazione", "Relazione"));

            // Counts rows per role. The row with an empty role adds no entry, and every filter
            // starts as Nessuna Visualizzazione.
            vd.PopulateDettFilter("");
            Assert.Equal(new[] { "Direttore:1", "Impiegato:2" }, vd.dettFilterColl.Select(f => f.Name + ":" + f.Stat));
            Assert.All(vd.dettFilterColl, f => Assert.Equal("Nessuna Visualizzazione", f.Value));

            vd.PopulateOccupFilter();
            // An empty occupation counts as 100.00, so three rows fall there and one at 50; Perc
            // holds the numeric value, 50f.
            Assert.Equal(new[] { "100.00:3", "50:1" }, vd.occupFilterColl.Select(f => f.Name + ":" + f.Stat));
            Assert.Equal(50f, vd.occupFilterColl[1].Perc);
            Assert.Equal(1, vd.FindOccupFilter("50"));

            vd.PopulateRelationFilter();
            // An empty relation counts as L, giving three rows against one S, and an unknown name
            // gives -1.
            Assert.Equal(new[] { "L:3", "S:1" }, vd.relationFilterColl.Select(f => f.Name + ":" + f.Stat));
            Assert.Equal(-1, vd.FindRelationFilter("X"));
        }

        [Fact]
        public void DataRow_collaborators_detail_and_direct_head_count()
        {
            MetadataCollection md = Typed("Id", "Padre", "FullName", "Ruolo");
            var manager = new DataRow { FullName = "Rossi" };
            // Four fields followed by four empty cells, the width that LoadDataCollection gives a
            // row for this metadata.
            foreach (string value in new[] { "U1", "", "Rossi", "Direttore", "", "", "", "" })
                manager.dataCol.Add(new DataColumn { Index = (short)manager.dataCol.Count, Content = value });
            manager.AddDettaglioCollaboratori(new[] { "c1", "U1", "Verdi", "Impiegato" }, md);
            manager.AddDettaglioCollaboratori(new[] { "c2", "U1", "Bianchi", "Impiegato" }, md);
            manager.AddDettaglioCollaboratori(new[] { "c3", "U1", "Neri", "Quadro" }, md);
            var filters = new Collection<DettFilter>
            {
                new DettFilter { Name = "Direttore", Value = "Visualizzazione Analitica", Sort = 1 },
                new DettFilter { Name = "Impiegato", Value = "Visualizzazione Analitica", Sort = 2 },
                new DettFilter { Name = "Quadro", Value = "Visualizzazione Sintetica", Sort = 3 }
            };

            // Roles set to Visualizzazione Analitica are listed by name in column 4, in an order
            // different from the order they were added, and roles set to Visualizzazione Sintetica
            // are counted in column 5. Each role also enters the direct head count under its Sort
            // value and name, for example Impiegato twice as "2|Impiegato".
            manager.MakeDettaglioCollaboratori(new System.Collections.Generic.List<int> { 2 }, new System.Collections.Generic.List<int> { 2 },
                4, 5, 6, 3, -1, -1, filters, new Collection<OccupFilter>(), 0, -1, "", "Dettaglio Collaboratori", md, false, false);
            Assert.Equal("Bianchi\nVerdi", manager.dataCol[4].Content);
            // Each statistics line pads the role to 33 characters, then adds a tab and the count
            // right-aligned in four places.
            Assert.Equal("----------------Statistics--------------------\n" + "Quadro".PadRight(33) + "\t   1", manager.dataCol[5].Content);
            Assert.Equal(new[] { "2|Impiegato:2", "3|Quadro:1" }, manager.headCountDirect.Select(h => h.Key + ":" + h.Stat));

            manager.MakeRiepilogoDirectHeadCount(6);
            // The summary written into column 6 pads role names to 34 characters instead, one line
            // per head count entry.
            Assert.Equal("------------Direct Head Count------------\n" + "Impiegato".PadRight(34) + "\t   2\n" + "Quadro".PadRight(34) + "\t   1", manager.dataCol[6].Content);
        }

        [Fact]
        public void Direct_head_count_weighs_collaborators_by_their_own_occupation()
        {
            var vd = new VisioData { textRows = new[] { "Id,Padre,Nome,Ruolo,Occ", "U1,,Rossi,Impiegato,50.00", "c1,U1,Verdi,Impiegato,50.00", "c2,U1,Bianchi,Impiegato,80.00" } };
            MetadataCollection md = Typed("Id", "Padre", "FullName", "Ruolo", "Occupazione");
            vd.LoadDataCollection(",", 1, "", true, md);
            vd.PopulateDettFilter("");
            vd.dettFilterColl[0].Value = "Visualizzazione Analitica";
            vd.PopulateOccupFilter();
            Assert.Equal(new[] { 50f, 80f }, vd.occupFilterColl.Select(f => f.Perc));

            DataRow unit = vd.dataColl[0];
            // Here the argument after the role column is 4, the occupation column, and the extras
            // sit at 5 to 7 because this metadata has five typed columns.
            unit.MakeDettaglioCollaboratori(new System.Collections.Generic.List<int> { 2 }, new System.Collections.Generic.List<int> { 2 },
                5, 6, 7, 3, -1, 4, vd.dettFilterColl, vd.occupFilterColl, 0, -1, "", "", md, false, false);
            // Each collaborator weighs in with its own occupation over 100: 50 gives 0.5 and 80
            // gives 0.8, which sum to 1.3. The unit's own 50 is not added.
            Assert.Equal(1.3, unit.headCountDirect.Single().Stat, 3);
        }

        [Fact]
        public void MetadataCollection_Find_matches_the_template_fields_that_are_set()
        {
            MetadataCollection md = Typed("Id", "Padre", "FullName");
            // Only the template fields that are set must match: Type alone finds index 2, Name
            // with Type finds 1, and a Name with the wrong Type finds nothing.
            Assert.Equal(2, md.Find(new MetadataStruct { Type = "FullName" }));
            Assert.Equal(1, md.Find(new MetadataStruct { Name = "C1", Type = "Padre" }));
            Assert.Equal(-1, md.Find(new MetadataStruct { Name = "C1", Type = "Id" }));
        }

        [Fact]
        public void CookieLogin_writes_and_reads_back_and_a_missing_file_is_created_empty()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            string message;
            var missing = new CookieLogin();
            // Reading a missing file still succeeds: it creates the file and leaves all four
            // values empty.
            Assert.True(missing.Read(file, out message));
            Assert.True(File.Exists(file));
            Assert.Equal(new[] { "", "", "", "" }, new[] { missing.User, missing.Password, missing.Environment, missing.PortalUrl });

            // Write followed by Read round-trips all four values and leaves an empty message.
            new CookieLogin { User = "mrossi", Password = "Segreta1", Environment = "AZ01", PortalUrl = "http://127.0.0.1/servlet" }.Write(file);
            var read = new CookieLogin();
            Assert.True(read.Read(file, out message));
            Assert.Equal("", message);
            Assert.Equal(new[] { "mrossi", "Segreta1", "AZ01", "http://127.0.0.1/servlet" }, new[] { read.User, read.Password, read.Environment, read.PortalUrl });
        }

        [Fact]
        public void BLogin_reads_pairs_and_json()
        {
            var pairs = new BLogin();
            // Pairs are split on the bar and then on the colon. A key with no value reads as null,
            // and an unknown key as an empty string.
            Assert.True(pairs.ReadLoginString("USER:mrossi|COMPANY:AZ01|FLAG", "|", ":"));
            Assert.Equal("AZ01", pairs.GetLoginValue("COMPANY"));
            Assert.Null(pairs.GetLoginValue("FLAG"));
            Assert.Equal("", pairs.GetLoginValue("NESSUNO"));

            var json = new BLogin();
            // Upper-case lookups find the lower-case JSON keys and accented text survives; text
            // that is not JSON makes ReadLoginJSon return false.
            Assert.True(json.ReadLoginJSon("{\"user\":\"Niccolò Fabrè\",\"token\":\"abc\"}"));
            Assert.Equal("abc", json.GetLoginValue("TOKEN"));
            Assert.Equal("Niccolò Fabrè", json.GetLoginValue("USER"));
            Assert.False(new BLogin().ReadLoginJSon("non json"));
        }

        [Fact]
        public void WsCatalog_loads_enabled_services_sorted_and_finds_them()
        {
            var catalog = new WsCatalog();
            // The disabled service is dropped, the one with no source is kept, and an empty
            // idproced becomes UNKNOWN. Each key is the idproced, a dash and the description.
            Assert.Equal("", catalog.LoadCatalog("<?xml version=\"1.0\"?><services>" +
                "<service><name>hr_ore</name><idproced>HR</idproced><description>Ore</description><source>P</source></service>" +
                "<service><name>hr_vecchio</name><idproced>HR</idproced><description>Vecchio</description><source>disabled</source></service>" +
                "<service><name>hr_turni</name><idproced>HR</idproced><description>Turni</description></service>" +
                "<service><name>hr_anag</name><idproced></idproced><description>Anagrafica</description><source>P</source><urlabs>http://127.0.0.1/x</urlabs></service>" +
                "</services>"));
            Assert.Equal(new[] { "HR - Ore", "HR - Turni", "UNKNOWN - Anagrafica" }, catalog.collWsDescr.Select(w => w.wsKey));
            // Find matches the name regardless of case and exposes the urlabs value, and the
            // disabled service is not found.
            Assert.Equal("http://127.0.0.1/x", catalog.Find("UNKNOWN", "HR_ANAG").wsURLAbsolute);
            Assert.Null(catalog.Find("HR", "hr_vecchio"));
        }

        [Fact]
        public void Catalogs_report_invalid_xml_and_a_missing_root()
        {
            // In both catalogs malformed XML gives error 01 and a wrong root gives error 02; both
            // expect a services root.
            Assert.Equal("Errore 01 - Stringa XML non valida", new WsCatalog().LoadCatalog("<services>"));
            Assert.Equal("Errore 02 - Nodo Radice non trovato", new WsCatalog().LoadCatalog("<catalogo/>"));
            Assert.Equal("Errore 01 - Stringa XML non valida", new QueryCatalog().LoadCatalog("x"));
            Assert.Equal("Errore 02 - Nodo Radice non trovato", new QueryCatalog().LoadCatalog("<catalogo/>"));
        }

        [Fact]
        public void QueryCatalog_loads_queries_sorted_and_finds_them_by_file()
        {
            var catalog = new QueryCatalog();
            Assert.Equal("", catalog.LoadCatalog("<services><query><file>q2.sql</file><desc>Z ore</desc><params>a</params></query>" +
                "<query><file>q1.sql</file><desc>A presenze</desc></query></services>"));
            // Entries come out ordered by file name, q1 before q2, although the XML lists q2
            // first.
            Assert.Equal(new[] { "q1.sql", "q2.sql" }, catalog.collQueryDescr.Select(q => q.queryName));
            // Find goes by file name, here with an empty first argument, and returns null for an
            // unknown file; queryParams comes from the params element.
            Assert.Equal("a", catalog.Find("", "q2.sql").queryParams);
            Assert.Null(catalog.Find("", "q3.sql"));
        }
    }
}
