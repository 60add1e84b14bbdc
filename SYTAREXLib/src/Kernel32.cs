using System;
using System.Runtime.InteropServices;

namespace SYTAREXLib
{
    /// <summary>
    /// Loads a vendor DLL from its path and gives its exported functions as delegates, as a
    /// Windows program does through kernel32.
    /// </summary>
    internal static class Kernel32
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        public static IntPtr Load(string dllpath)
        {
            IntPtr module = LoadLibrary(dllpath);
            if (module == IntPtr.Zero)
            {
                throw new DllNotFoundException(dllpath);
            }
            return module;
        }

        public static T GetFunction<T>(IntPtr module, string name) where T : Delegate
        {
            IntPtr function = GetProcAddress(module, name);
            if (function == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(name);
            }
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }
    }
}
