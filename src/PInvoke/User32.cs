using System;
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.PInvoke
{
    internal static class User32
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetFocus();
    }
}
