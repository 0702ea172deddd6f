/*
 * Keeps one running instance per assembly title by means of a named mutex. A later launch writes
 * its arguments, joined by '&', to a temp file named after the title, then broadcasts a registered
 * message so the first instance can read them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace AssinadorWF.Utils
{
    public static class SingleInstance
    {
        public static readonly int WM_SHOWFIRSTINSTANCE = WinApi.RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|" + ProgramInfo.AssemblyTitle);
        private static Mutex mutex;

        public static bool Start()
        {
            bool primeiraInstancia;
            // Initially owned, so the first instance holds the mutex until Stop, which must run on
            // the same thread as Start.
            mutex = new Mutex(true, ProgramInfo.AssemblyTitle, out primeiraInstancia);
            return primeiraInstancia;
        }

        public static void ShowFirstInstance()
        {
            var link = string.Join("&", Environment.GetCommandLineArgs().Skip(1));
            File.WriteAllText(Path.Combine(Path.GetTempPath(), ProgramInfo.AssemblyTitle), link);
            WinApi.PostMessage(WinApi.HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
        }

        public static void Stop()
        {
            mutex.ReleaseMutex();
        }
    }
}
