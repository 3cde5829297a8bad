/*
 * P/Invoke binding to the Windows App Runtime export that makes sure the runtime library is loaded
 * before its APIs are used.
 */
using System.Runtime.InteropServices;
using Microsoft.Windows.ApplicationModel.DynamicDependency;


namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling means the runtime looks up exactly this export name. The int result is a
        /// native status code.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
