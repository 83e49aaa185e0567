/*
 * Wraps three Win32 calls: getting a shell folder path, trimming the process working set and
 * setting DPI awareness.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WelbeVio
{
    internal static class NativeMethods
    {
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        [DllImport("kernel32.dll")]
        public static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        /// <summary>
        /// On success the shell's string is copied and its buffer freed; on a nonzero result the
        /// path falls back to UserProfile\Downloads.
        /// </summary>
        public static string Downloads()
        {
            IntPtr p;
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
            {
                string s = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
                return s;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Collects garbage and then asks Windows to trim this process's working set; any failure
        /// is ignored.
        /// </summary>
        public static void Trim()
        {
            try
            {
                GC.Collect();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
            }
            catch (Exception) { }
        }
    }
}
