/*
 * P/Invoke binding to Win32 RegisterApplicationRestart, which asks Windows to relaunch the app
 * with the given arguments after a crash or hang.
 */
using System;
using System.Runtime.InteropServices;

namespace Synenor.Desktop
{
    internal static class SynenorRestartHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "RegisterApplicationRestart")]
        internal static extern uint RegisterApplicationRestart(string commandLineArgs, uint flags);
    }
}
