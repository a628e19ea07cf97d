namespace CaltaTix
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A WinExe on Windows starts with no console, so the command-line modes get one for their
    /// output and free it when done. Elsewhere (Mono) the process already has one, and nothing
    /// is done.
    /// </summary>
    public static class ConsoleHelper
    {
        static readonly bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        public static void CreateConsole()
        {
            if (isWindows)
            {
                AllocConsole();
            }
        }

        public static void DestroyConsole()
        {
            if (isWindows)
            {
                FreeConsole();
            }
        }
    }
}
