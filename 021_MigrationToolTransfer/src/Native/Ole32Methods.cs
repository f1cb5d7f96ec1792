/*
 * Declares a P/Invoke binding to ole32's CoCreateInstance, which creates a COM object from a class
 * ID and interface ID and returns it through the out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace MigrationTool.Transfer.Native
{
    public class Ole32Methods
    {
        /// <summary>
        /// Passed as the context argument to ask for an in-process server.
        /// </summary>
        public static uint CLSCTX_INPROC_SERVER = 1U;

        [DllImport("ole32.Dll")]
        public static extern int CoCreateInstance(
          ref Guid clsid,
          [MarshalAs(UnmanagedType.IUnknown)] object inner,
          uint context,
          ref Guid uuid,
          [MarshalAs(UnmanagedType.IUnknown)] out object rReturnedComObject);
    }
}
