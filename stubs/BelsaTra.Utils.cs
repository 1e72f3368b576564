// Stand-in for the maker's BelsaTra.Utils library: the logger, the Win32 structures, file hashes,
// the UI dispatcher and the message box enums that the tray calls. User32 is in User32.cs.
namespace BelsaTra.Utils
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Windows.Forms;

    public enum LogLevels
    {
        logERROR,
        logCRASH,
        logDEBUG,
        LOG_LEVEL_DEBUG,
        LOG_LEVEL_ERROR
    }

    /// <summary>
    /// Writes each line with its level to standard output.
    /// </summary>
    public class Logger
    {
        private static readonly Logger instance = new Logger();

        public static Logger Instance()
        {
            return instance;
        }

        public void PrineVikLog(LogLevels level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    public static class Win32Structures
    {
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }

    public static class GenUtils
    {
        /// <summary>
        /// SHA-256 of the file as hex, or an empty string when the file cannot be read.
        /// </summary>
        public static string GetFileHash(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// A control created on the UI thread; delegates given to it run on that thread.
    /// </summary>
    public class WinDispatchControl : Control
    {
        public void Invoke(Action action)
        {
            if (InvokeRequired)
            {
                base.Invoke((Delegate)action);
            }
            else
            {
                action();
            }
        }
    }

    public static class UIDispatcher
    {
        public static WinDispatchControl Dispatcher { get; private set; }

        /// <summary>
        /// Must run on the UI thread, which then owns the dispatcher.
        /// </summary>
        public static void Initialize()
        {
            if (Dispatcher == null)
            {
                var control = new WinDispatchControl();
                IntPtr handle = control.Handle;
                Dispatcher = control;
            }
        }

        public static void Invoke(Action action)
        {
            Dispatcher.Invoke(action);
        }
    }

    public class MessageBoxXEnums
    {
        public enum BuyNowParam
        {
            BuyNowParam_Demo
        }
    }
}
