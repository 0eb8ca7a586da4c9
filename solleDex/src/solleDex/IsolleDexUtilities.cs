using System.Runtime.InteropServices;

namespace solleDex
{
    /// <summary>
    /// The macros' interface to the add-in.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IsolleDexUtilities
    {
        void RefreshData(int ShowEsito);
        void SetParams(int iParam, string sParam);
    }
}
