using System;
using System.Runtime.InteropServices;

namespace Synenor.Desktop
{
    internal static class SynenorRestartHelper
    {
        /// <summary>
        /// Returns an HRESULT as UInt32; zero means the restart registration succeeded.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling =true, EntryPoint = "RegisterApplicationRestart")]
        internal static extern global::System.UInt32 RegisterApplicationRestart(string commandLineArgs, uint flags);
    }
}
