// Stand-in for Visual Studio Tools for Office (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel):
// the VSTO views of Excel's sheet and workbook and the add-in base class that Office loads.
using System;
using System.Collections.Generic;
using XlInterop = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Tools
{
    /// <summary>Base of an add-in: the Office host starts it and asks it for its automation object.</summary>
    public class AddInBase
    {
        private readonly object hostApplication;

        public AddInBase(object application)
        {
            hostApplication = application;
        }

        protected T GetHostItem<T>()
        {
            return (T)hostApplication;
        }

        protected virtual void Initialize()
        {
        }

        protected virtual object RequestComAddInAutomationService()
        {
            return null;
        }

        /// <summary>What the host does when it loads the add-in.</summary>
        public void HostStartup()
        {
            Initialize();
        }

        /// <summary>What a macro gets from COMAddIns(...).Object.</summary>
        public object ComAddInObject
        {
            get { return RequestComAddInAutomationService(); }
        }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        public Worksheet GetVstoObject(XlInterop.Worksheet worksheet)
        {
            return new Worksheet(worksheet);
        }
    }

    public class RangeIndexer
    {
        private readonly XlInterop.Worksheet sheet;

        internal RangeIndexer(XlInterop.Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public XlInterop.Range this[object Cell1, object Cell2]
        {
            get { return sheet.Range(Cell1, Cell2); }
        }
    }

    /// <summary>VSTO view of a sheet; its state lives in the Excel sheet it wraps.</summary>
    public class Worksheet
    {
        private readonly XlInterop.Worksheet sheet;

        public Worksheet(XlInterop.Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public XlInterop.Range Rows
        {
            get { return new XlInterop.Range(sheet, 1, 1, XlInterop.Worksheet.RowsCount, XlInterop.Worksheet.ColumnsCount); }
        }

        public RangeIndexer Range
        {
            get { return new RangeIndexer(sheet); }
        }

        public XlInterop.Range get_Range(object Cell1, object Cell2)
        {
            return sheet.Range(Cell1, Cell2);
        }

        public ListObjectCollection ListObjects
        {
            get { return sheet.ListObjects; }
        }

        public CustomProperties CustomProperties
        {
            get { return sheet.CustomProperties; }
        }
    }

    public class ListObjectCollection : List<XlInterop.ListObject>
    {
        public XlInterop.ListObject AddEx(XlInterop.XlListObjectSourceType SourceType, object Source, object LinkSource, XlInterop.XlYesNoGuess XlListObjectHasHeaders, object Destination, object TableStyleName)
        {
            // Only Source is kept, as the table's range. The other arguments are ignored and Name
            // stays null, whereas Excel gives a new table a name of its own.
            var listObject = new XlInterop.ListObject { Range = (XlInterop.Range)Source };
            Add(listObject);
            return listObject;
        }
    }

    public class CustomProperty
    {
        public string Name;
        public string Value;
    }

    /// <summary>A sheet's custom properties, indexed from 1.</summary>
    public class CustomProperties
    {
        private readonly List<CustomProperty> properties = new List<CustomProperty>();

        public int Count
        {
            get { return properties.Count; }
        }

        public CustomProperty this[object Index]
        {
            get { return properties[Convert.ToInt32(Index) - 1]; }
        }

        public CustomProperty Add(string Name, object Value)
        {
            // The value is kept as text, so a number comes back as a string, whereas Excel keeps
            // the value's type.
            var property = new CustomProperty { Name = Name, Value = Convert.ToString(Value) };
            properties.Add(property);
            return property;
        }
    }

    public class Connections : List<XlInterop.WorkbookConnection>
    {
        public XlInterop.WorkbookConnection Add2(string Name, string Description, object ConnectionString, object CommandText, object lCmdtype, object CreateModelConnection, object ImportRelationships)
        {
            // lCmdtype, CreateModelConnection and ImportRelationships are ignored in this stub.
            var connection = new XlInterop.WorkbookConnection
            {
                Name = Name,
                Description = Description,
                ConnectionString = Convert.ToString(ConnectionString),
                CommandText = Convert.ToString(CommandText)
            };
            Add(connection);
            return connection;
        }
    }

    public class Workbook
    {
        public string Name;
        public string Path = "";
        public Connections Connections = new Connections();
        public Microsoft.Vbe.Interop.VBProject VBProject = new Microsoft.Vbe.Interop.VBProject();

        public Workbook(string name)
        {
            Name = name;
        }

        /// <summary>Gives the workbook the file's name and folder, the extension that the format implies.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlInterop.XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            // No file is written here, only Name and Path change, whereas Excel saves the workbook
            // to disk.
            string fileName = Filename.ToString().Replace('\\', System.IO.Path.DirectorySeparatorChar);
            if (Equals(FileFormat, XlInterop.XlFileFormat.xlOpenXMLWorkbookMacroEnabled) && System.IO.Path.GetExtension(fileName) != ".xlsm")
                fileName += ".xlsm";
            Path = System.IO.Path.GetDirectoryName(fileName);
            Name = System.IO.Path.GetFileName(fileName);
        }
    }
}
