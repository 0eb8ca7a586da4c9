// Stand-in for Microsoft Word's object model (Microsoft.Office.Interop.Word): plain in-memory documents
// made of text, merge fields, bookmarks and tables, with headers and footers. SaveAs and
// ExportAsFixedFormat write the visible text to the file; InsertFile reads such a file back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldMergeField = 59 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1 }
    public enum WdRowHeightRule { wdRowHeightAuto = 0, wdRowHeightAtLeast = 1, wdRowHeightExactly = 2 }
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdSaveFormat { wdFormatDocument = 0, wdFormatDocumentDefault = 16 }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdPromptToSaveChanges = -2, wdSaveChanges = -1 }
    public enum WdBreakType { wdPageBreak = 7 }

    /// <summary>A collection that enumerates a copy, so its items can be deleted while it is walked.</summary>
    public class Items<T> : IEnumerable
    {
        private readonly Func<List<T>> items;

        internal Items(Func<List<T>> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items().Count; }
        }

        public T this[int Index]
        {
            get { return items()[Index - 1]; }
        }

        public T First
        {
            get { return items()[0]; }
        }

        public IEnumerator GetEnumerator()
        {
            return items().ToList().GetEnumerator();
        }
    }

    public class Application
    {
        public Documents Documents;
        public Selection Selection;
        internal Document ActiveDocument;
        internal readonly Dictionary<string, Document> Saved = new Dictionary<string, Document>();

        public Application()
        {
            Documents = new Documents(this);
            Selection = new Selection(this);
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application application;
        private readonly List<Document> open = new List<Document>();
        private int created;

        internal Documents(Application application)
        {
            this.application = application;
        }

        /// <summary>A new document, a copy of the template (an open or saved document) when one is named.</summary>
        public Document Add(object Template = null)
        {
            Document document = Template == null ? new Document() : Find(Template.ToString()).Clone();
            document.FullName = "Documento" + (++created);
            return Opened(document);
        }

        public Document Open(object FileName)
        {
            string name = FileName.ToString();
            Document document;
            if (application.Saved.ContainsKey(name))
                document = application.Saved[name].Clone();
            else
            {
                document = new Document();
                // A file that was not saved through SaveAs is read as plain text into the body,
                // unlike Word, which opens it in its own document format.
                document.Content.InsertAfter(File.ReadAllText(name));
            }
            document.FullName = name;
            return Opened(document);
        }

        private Document Find(string name)
        {
            Document document = open.LastOrDefault(d => d.FullName == name);
            if (document == null && application.Saved.ContainsKey(name))
                document = application.Saved[name];
            if (document == null)
                throw new FileNotFoundException("Documento non trovato", name);
            return document;
        }

        private Document Opened(Document document)
        {
            document.Application = application;
            open.Add(document);
            application.ActiveDocument = document;
            return document;
        }

        internal void Closed(Document document)
        {
            open.Remove(document);
            if (application.ActiveDocument == document)
                application.ActiveDocument = open.LastOrDefault();
        }

        public IEnumerator GetEnumerator()
        {
            return open.ToList().GetEnumerator();
        }
    }

    public class Selection
    {
        private readonly Application application;

        internal Selection(Application application)
        {
            this.application = application;
        }

        public void InsertFile(string FileName)
        {
            // The file's text goes to the end of the active document's body, unlike Word, which
            // inserts the file at the selection.
            application.ActiveDocument.Content.InsertAfter(File.ReadAllText(FileName));
        }

        public void InsertBreak(object Type)
        {
            // Type is ignored: a form feed is always appended to the end of the body, unlike Word,
            // which inserts the given kind of break at the selection.
            application.ActiveDocument.Content.InsertAfter("\f");
        }
    }

    public class Document
    {
        public string FullName = "";
        public Range Content;
        public Sections Sections;
        public dynamic CustomDocumentProperties = new DocumentProperties();
        /// <summary>
        /// Only Keywords exists as a built-in property here, unlike Word, which supplies the full
        /// built-in set.
        /// </summary>
        public dynamic BuiltInDocumentProperties = new DocumentProperties("Keywords");
        internal Application Application;
        internal Range Header, Footer;

        public Document()
        {
            Content = new Range(this);
            Header = new Range(this);
            Footer = new Range(this);
            // A document always has exactly one section here, unlike Word, where section breaks
            // add more.
            Sections = new Sections(new List<Section> { new Section(this) });
        }

        public Fields Fields
        {
            get { return Content.Fields; }
        }

        public Bookmarks Bookmarks
        {
            get { return Content.Bookmarks; }
        }

        public Tables Tables
        {
            get { return Content.Tables; }
        }

        internal Document Clone()
        {
            var document = new Document();
            document.Content.CopyFrom(Content);
            document.Header.CopyFrom(Header);
            document.Footer.CopyFrom(Footer);
            document.CustomDocumentProperties = ((DocumentProperties)CustomDocumentProperties).Clone();
            document.BuiltInDocumentProperties = ((DocumentProperties)BuiltInDocumentProperties).Clone();
            return document;
        }

        /// <summary>What a reader sees: header, body and footer.</summary>
        internal string VisibleText
        {
            get { return string.Join("\n", new[] { Header.Text, Content.Text, Footer.Text }.Where(t => t != "")); }
        }

        public void SaveAs(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null, object AddToRecentFiles = null)
        {
            FullName = FileName.ToString();
            // FileFormat and the other options are ignored and only the visible text is written,
            // unlike Word, which saves in the requested format.
            File.WriteAllText(FullName, VisibleText);
            if (Application != null)
                Application.Saved[FullName] = Clone();
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            // Plain visible text is written whatever ExportFormat says, unlike Word, which writes
            // a PDF or XPS file.
            File.WriteAllText(OutputFileName, VisibleText);
        }

        public void Close(object SaveChanges = null)
        {
            // SaveChanges is ignored and nothing is saved, unlike Word, which saves first when
            // given wdSaveChanges.
            if (Application != null)
                Application.Documents.Closed(this);
        }

        public void Activate()
        {
            if (Application != null)
                Application.ActiveDocument = this;
        }
    }

    public class Sections : Items<Section>
    {
        internal Sections(List<Section> sections) : base(() => sections)
        {
        }
    }

    public class Section
    {
        public HeadersFooters Headers, Footers;

        internal Section(Document document)
        {
            Headers = new HeadersFooters(() => new List<HeaderFooter> { new HeaderFooter { Range = document.Header } });
            Footers = new HeadersFooters(() => new List<HeaderFooter> { new HeaderFooter { Range = document.Footer } });
        }
    }

    public class HeadersFooters : Items<HeaderFooter>
    {
        internal HeadersFooters(Func<List<HeaderFooter>> items) : base(items)
        {
        }
    }

    public class HeaderFooter
    {
        public Range Range;
    }

    public class TextRetrievalMode
    {
        public bool IncludeFieldCodes;
        public bool IncludeHiddenText;
    }

    /// <summary>A stretch of a document: an ordered list of parts, each a string, a Field, a Bookmark or a Table.</summary>
    public class Range
    {
        internal readonly List<object> Parts = new List<object>();
        internal readonly Document Document;
        internal Bookmark Owner;
        public TextRetrievalMode TextRetrievalMode = new TextRetrievalMode();

        internal Range(Document document)
        {
            Document = document;
        }

        public string Text
        {
            get
            {
                var text = new StringBuilder();
                foreach (object part in Parts)
                {
                    if (part is Field)
                        text.Append(((Field)part).Result.Text);
                    else if (part is Bookmark)
                        text.Append(((Bookmark)part).Range.Text);
                    else if (part is Table)
                        text.Append(((Table)part).VisibleText);
                    else
                        text.Append(part);
                }
                return text.ToString();
            }
            set
            {
                Parts.Clear();
                Parts.Add(value);
                // Writing over a bookmark's text removes the bookmark and leaves the text in its place.
                if (Owner != null)
                    Owner.Remove();
            }
        }

        public Range FormattedText
        {
            get { return this; }
            set
            {
                Parts.Clear();
                CopyFrom(value);
            }
        }

        public void InsertAfter(string Text)
        {
            Parts.Add(Text);
        }

        public Fields Fields
        {
            get { return new Fields(this); }
        }

        public Bookmarks Bookmarks
        {
            get { return new Bookmarks(this); }
        }

        public Tables Tables
        {
            get { return new Tables(this); }
        }

        public Items<Paragraph> Paragraphs
        {
            // The whole range counts as one paragraph, unlike Word, which splits it at paragraph
            // marks.
            get { return new Items<Paragraph>(() => new List<Paragraph> { new Paragraph { Range = this } }); }
        }

        public Find Find
        {
            get { return new Find(this); }
        }

        internal void CopyFrom(Range source)
        {
            foreach (object part in source.Parts)
            {
                if (part is Field)
                    Parts.Add(((Field)part).Clone(Document));
                else if (part is Bookmark)
                    Parts.Add(((Bookmark)part).Clone(this));
                else if (part is Table)
                    Parts.Add(((Table)part).Clone(Document));
                else
                    Parts.Add(part);
            }
        }

        /// <summary>Parts of type T in this range and, when deep, in its bookmarks and table cells.</summary>
        internal List<T> All<T>(bool deep)
        {
            var found = new List<T>();
            foreach (object part in Parts)
            {
                if (part is T)
                    found.Add((T)part);
                if (!deep)
                    continue;
                if (part is Bookmark)
                    found.AddRange(((Bookmark)part).Range.All<T>(true));
                else if (part is Table)
                    foreach (Row row in ((Table)part).RowList)
                        foreach (Cell cell in row.CellList)
                            found.AddRange(cell.Range.All<T>(true));
            }
            return found;
        }
    }

    public class Paragraph
    {
        public Range Range;
    }

    public class Find
    {
        private readonly Range range;
        public string Text = "";
        public Replacement Replacement = new Replacement();

        internal Find(Range range)
        {
            this.range = range;
        }

        public void ClearFormatting()
        {
        }

        /// <summary>Finds Text in the range's text parts; with wdReplaceOne the first match becomes Replacement.Text.</summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards, ref object MatchSoundsLike,
            ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format, ref object ReplaceWith, ref object Replace,
            ref object MatchKashida, ref object MatchDiacritics, ref object MatchAlefHamza, ref object MatchControl)
        {
            // MatchCase, MatchWholeWord, Wrap and the other options are ignored. The match is
            // ordinal and case-sensitive, and only plain text parts of this range are searched,
            // never fields, bookmarks or tables. This differs from Word, which honours those
            // options.
            string find = FindText is string ? (string)FindText : Text;
            string with = ReplaceWith is string ? (string)ReplaceWith : Replacement.Text;
            for (int i = 0; i < range.Parts.Count; i++)
            {
                var text = range.Parts[i] as string;
                int at = text == null || find == "" ? -1 : text.IndexOf(find, StringComparison.Ordinal);
                if (at < 0)
                    continue;
                if (Replace is WdReplace && (WdReplace)Replace != WdReplace.wdReplaceNone)
                    range.Parts[i] = text.Substring(0, at) + with + text.Substring(at + find.Length);
                return true;
            }
            return false;
        }
    }

    public class Replacement
    {
        public string Text = "";

        public void ClearFormatting()
        {
        }
    }

    public class Field
    {
        public WdFieldType Type;
        public Range Code, Result;
        public bool Locked;

        internal Field(Document document, WdFieldType type, string code, string result)
        {
            Type = type;
            Code = new Range(document);
            Code.InsertAfter(code);
            Result = new Range(document);
            Result.InsertAfter(result);
        }

        public void Select()
        {
        }

        internal Field Clone(Document document)
        {
            return new Field(document, Type, Code.Text, Result.Text) { Locked = Locked };
        }
    }

    public class Fields : Items<Field>
    {
        private readonly Range range;

        internal Fields(Range range) : base(() => range.All<Field>(true))
        {
            this.range = range;
        }

        /// <summary>Adds a merge field named Text at the end of Range.</summary>
        public Field Add(Range Range, object Type, object Text)
        {
            string name = Convert.ToString(Text);
            // Type is cast but a MERGEFIELD code is built whatever it says, and the field is
            // appended to Range. Word uses the given type and puts the field in place of a
            // non-collapsed range.
            var field = new Field(Range.Document, (WdFieldType)Type, " MERGEFIELD " + name + " ", "«" + name + "»");
            Range.Parts.Add(field);
            return field;
        }
    }

    public class Bookmark
    {
        public string Name;
        public Range Range;
        internal Range Container;

        internal Bookmark Clone(Range container)
        {
            var bookmark = new Bookmark { Name = Name, Container = container };
            bookmark.Range = new Range(container.Document) { Owner = bookmark };
            bookmark.Range.CopyFrom(Range);
            return bookmark;
        }

        internal void Remove()
        {
            int at = Container.Parts.IndexOf(this);
            if (at >= 0)
                Container.Parts[at] = Range.Text;
        }
    }

    public class Bookmarks : Items<Bookmark>
    {
        internal Bookmarks(Range range) : base(() => range.All<Bookmark>(true))
        {
            this.range = range;
        }

        private readonly Range range;

        /// <summary>Adds a bookmark at the end of Range, holding the given text (none by default).</summary>
        public Bookmark Add(string Name, object Range = null)
        {
            Range container = Range as Range ?? range;
            // A bookmark with an existing name is added again rather than moved, unlike Word,
            // where the name is reassigned to the new place.
            var bookmark = new Bookmark { Name = Name, Container = container };
            bookmark.Range = new Range(container.Document) { Owner = bookmark };
            container.Parts.Add(bookmark);
            return bookmark;
        }
    }

    public class Table
    {
        public string Title = "";
        public string Descr = "";
        internal readonly List<Row> RowList = new List<Row>();
        private readonly Document document;

        internal Table(Document document, int rows, int columns)
        {
            this.document = document;
            for (int r = 0; r < rows; r++)
                RowList.Add(new Row(document, columns));
        }

        public Rows Rows
        {
            get { return new Rows(this); }
        }

        internal Row AddRow()
        {
            var row = new Row(document, RowList.Count > 0 ? RowList[0].CellList.Count : 1);
            RowList.Add(row);
            return row;
        }

        /// <summary>A line a row, cells separated by tabs; a row shrunk to 1 point does not show.</summary>
        internal string VisibleText
        {
            get
            {
                return string.Join("", RowList.Where(r => !(r.HeightRule == WdRowHeightRule.wdRowHeightExactly && r.Height <= 1))
                    .Select(r => string.Join("\t", r.CellList.Select(c => c.Range.Text)) + "\n"));
            }
        }

        internal Table Clone(Document target)
        {
            var table = new Table(target, 0, 0) { Title = Title, Descr = Descr };
            foreach (Row row in RowList)
            {
                var copy = new Row(target, row.CellList.Count) { Height = row.Height, HeightRule = row.HeightRule };
                for (int c = 0; c < row.CellList.Count; c++)
                    copy.CellList[c].Range.CopyFrom(row.CellList[c].Range);
                table.RowList.Add(copy);
            }
            return table;
        }
    }

    public class Tables : Items<Table>
    {
        private readonly Range range;

        internal Tables(Range range) : base(() => range.All<Table>(false))
        {
            this.range = range;
        }

        public Table Add(Range Range, int NumRows, int NumColumns)
        {
            // The table is appended after Range's content, unlike Word, which puts the table in
            // place of the range.
            var table = new Table(Range.Document, NumRows, NumColumns);
            Range.Parts.Add(table);
            return table;
        }
    }

    public class Rows : Items<Row>
    {
        private readonly Table table;

        internal Rows(Table table) : base(() => table.RowList)
        {
            this.table = table;
        }

        public Row Add(object BeforeRow = null)
        {
            // BeforeRow is ignored and the row always goes last, unlike Word, which inserts it
            // before the given row.
            return table.AddRow();
        }
    }

    public class Row
    {
        internal readonly List<Cell> CellList = new List<Cell>();
        internal float Height;
        internal WdRowHeightRule HeightRule;
        private readonly List<Border> borders = new List<Border> { new Border(), new Border(), new Border(), new Border() };

        internal Row(Document document, int columns)
        {
            for (int c = 0; c < columns; c++)
                CellList.Add(new Cell(document));
        }

        public Items<Cell> Cells
        {
            get { return new Items<Cell>(() => CellList); }
        }

        public Items<Border> Borders
        {
            get { return new Items<Border>(() => borders); }
        }

        public void SetHeight(float RowHeight, WdRowHeightRule HeightRule)
        {
            Height = RowHeight;
            this.HeightRule = HeightRule;
        }
    }

    public class Cell
    {
        public Range Range;

        internal Cell(Document document)
        {
            Range = new Range(document);
        }

        public Tables Tables
        {
            get { return Range.Tables; }
        }
    }

    public class Border
    {
        public bool Visible = true;
    }

    public class DocumentProperty
    {
        public string Name;
        public object Value;
        internal DocumentProperties Parent;

        public void Delete()
        {
            Parent.List.Remove(this);
        }
    }

    /// <summary>Custom or built-in document properties; a missing name throws, as in Word.</summary>
    public class DocumentProperties : IEnumerable
    {
        internal readonly List<DocumentProperty> List = new List<DocumentProperty>();

        public DocumentProperties(params string[] builtIn)
        {
            foreach (string name in builtIn)
                Add(name, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, "");
        }

        public DocumentProperty this[string Name]
        {
            get
            {
                DocumentProperty property = List.FirstOrDefault(p => p.Name == Name);
                if (property == null)
                    throw new ArgumentException("Proprietà non trovata: " + Name);
                return property;
            }
        }

        public DocumentProperty Add(string Name, bool LinkToContent, Microsoft.Office.Core.MsoDocProperties Type, object Value)
        {
            var property = new DocumentProperty { Name = Name, Value = Value, Parent = this };
            List.Add(property);
            return property;
        }

        internal DocumentProperties Clone()
        {
            var copy = new DocumentProperties();
            foreach (DocumentProperty p in List)
                copy.Add(p.Name, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, p.Value);
            return copy;
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }
}
