using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GenericHid
{
    /// <summary>
    /// Describes the result of the last Windows API call for the debug output.
    /// </summary>
    class Debugging
    {
        public string ResultOfAPICall(string functionName)
        {
            int resultCode = Marshal.GetLastWin32Error();
            return functionName + " result: " + new Win32Exception(resultCode).Message;
        }
    }
}
