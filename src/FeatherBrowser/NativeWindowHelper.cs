/*
 * Two Windows helpers. One asks the Desktop Window Manager for a dark or light title bar and
 * rounded corners on a window. The other measures memory: the working set of a process plus that
 * of every msedgewebview2 process descended from it. Both call native functions directly and fail
 * quietly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FeatherBrowser
{
    public static class NativeWindowHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Best effort: DwmSetWindowAttribute's returned HRESULT is ignored. A missing dwmapi.dll
        /// or export is swallowed, so on such systems the window just keeps its default frame.
        /// </summary>
        public static void ApplyModernWindowChrome(IntPtr handle, bool dark)
        {
            try
            {
                int useDark = dark ? 1 : 0;
                int corners = DWMWCP_ROUND;
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
                DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }

    public static class ProcessTreeMemory
    {
        /// <summary>
        /// Mirrors PROCESS_BASIC_INFORMATION; IntPtr fields keep the layout right in both 32- and
        /// 64-bit processes, and InheritedFromUniqueProcessId holds the parent's process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref ProcessBasicInformation info, int size, out int returned);

        // Working set of the process and of the WebView2 browser processes below it.
        public static long SampleWorkingSetBytes(int pid)
        {
            long total;
            try
            {
                // GetProcessById throws ArgumentException when no such process is running, so an
                // exited pid yields 0.
                using (var self = Process.GetProcessById(pid)) total = self.WorkingSet64;
            }
            catch (ArgumentException)
            {
                return 0;
            }

            var parents = new Dictionary<int, int>();
            var sizes = new Dictionary<int, long>();
            // Info class 0 asks for the basic information holding the parent id. Processes that
            // exit or refuse access while being read are simply skipped.
            foreach (var p in Process.GetProcessesByName("msedgewebview2"))
            {
                using (p)
                {
                    try
                    {
                        var info = new ProcessBasicInformation();
                        NtQueryInformationProcess(p.Handle, 0, ref info, Marshal.SizeOf(info), out _);
                        parents[p.Id] = info.InheritedFromUniqueProcessId.ToInt32();
                        sizes[p.Id] = p.WorkingSet64;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The pass is repeated until nothing is added, so grandchildren are found whatever
            // order the dictionary yields. For example, with pid 100, 200 a child of 100 and 300 a
            // child of 200, a pass that sees 300 before 200 adds only 200; the next pass adds 300,
            // and a third pass adds nothing. Only msedgewebview2 processes are ever added.
            var tree = new HashSet<int> { pid };
            for (var grew = true; grew;)
            {
                grew = false;
                foreach (var child in parents)
                {
                    if (!tree.Contains(child.Key) && tree.Contains(child.Value))
                    {
                        tree.Add(child.Key);
                        total += sizes[child.Key];
                        grew = true;
                    }
                }
            }
            return total;
        }
    }
}
