// Stand-in for the maker's IPCWrapper: the few kernel32 and psapi calls the tray makes, answered
// from /proc. A process handle here is the process id.
namespace IPCWrapper
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class Kernel32
    {
        [Flags]
        public enum ProcessAccessFlags : uint
        {
            VMRead = 0x0010,
            QueryInformation = 0x0400
        }

        public static IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId)
        {
            return Directory.Exists("/proc/" + dwProcessId) ? new IntPtr(dwProcessId) : IntPtr.Zero;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            return true;
        }

        /// <summary>
        /// True only for a 32-bit process on a 64-bit system. It answers for the process it runs
        /// in, the only one the tray asks about.
        /// </summary>
        public static bool IsWow64Process(IntPtr hProcess, out bool wow64Process)
        {
            wow64Process = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem;
            return true;
        }
    }

    public static class Psapi
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// The process's module file: for a program run by the mono runtime, the assembly named on
        /// its command line (relative to its working folder); else the process's executable.
        /// </summary>
        public static uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpBaseName, ref uint nSize)
        {
            string proc = "/proc/" + hProcess.ToInt64();
            string path = null;
            try
            {
                string[] args = File.ReadAllText(proc + "/cmdline").Split('\0');
                for (int i = 1; i < args.Length && path == null; i++)
                {
                    if (!args[i].StartsWith("-") && args[i].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        string assembly = Path.Combine(ReadLink(proc + "/cwd") ?? string.Empty, args[i]);
                        path = File.Exists(assembly) ? assembly : null;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            path = path ?? ReadLink(proc + "/exe");
            if (path == null || nSize == 0)
            {
                return 0;
            }
            lpBaseName.Length = 0;
            lpBaseName.Append(path.Length < nSize ? path : path.Substring(0, (int)nSize - 1));
            return (uint)lpBaseName.Length;
        }

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }
    }
}
