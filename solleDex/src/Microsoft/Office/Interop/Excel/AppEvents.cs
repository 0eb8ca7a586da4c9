using Excel = Microsoft.Office.Interop.Excel;
namespace Microsoft.Office.Interop.Excel
{
}
