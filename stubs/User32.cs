// Stand-in for the parts of Windows' user32 that the tray and Tormera use to find each other's
// windows and send messages. The processes of this machine share a "desktop": a folder (under the
// temp folder, or USER32_DESKTOP) where each process that loads this class leaves its loopback port,
// and answers there for its top-level windows and for messages sent to them.
namespace BelsaTra.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public static class User32
    {
        public delegate bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam);

        private const byte RequestList = 1;
        private const byte RequestSend = 2;

        private class WindowEntry
        {
            public IntPtr Handle;
            public string Title;
            public int ProcessId;
            public int Port;
        }

        private static readonly string desktop = Environment.GetEnvironmentVariable("USER32_DESKTOP") ??
            Path.Combine(Path.GetTempPath(), "user32-desktop");

        private static readonly int processId = System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// The windows EnumWindows walked, by handle, for the questions asked about them after.
        /// </summary>
        private static readonly Dictionary<IntPtr, WindowEntry> walked = new Dictionary<IntPtr, WindowEntry>();

        private static readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        static User32()
        {
            Directory.CreateDirectory(desktop);
            listener.Start();
            File.WriteAllText(Path.Combine(desktop, processId + ".port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The same id for the same name in every process: an FNV-1a hash of the name folded into
        /// 0xC000-0xFFFF.
        /// </summary>
        public static uint RegisterWindowMessage(string name)
        {
            // The id comes from the name alone, so it is the same across runs and sessions, unlike
            // Windows, where ids are handed out from a session-wide table and can differ from one
            // session to the next.
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return 0xC000 + (hash % 0x4000);
        }

        public static IntPtr GetDesktopWindow()
        {
            // GetDesktopWindow gives IntPtr.Zero in this stub, unlike Windows, where it returns
            // the desktop window's handle, which is never zero.
            return IntPtr.Zero;
        }

        public static bool EnumWindows(EnumWindowsProc enumProc, ref IntPtr lParam)
        {
            // Only the open Windows Forms forms of processes that loaded this class and left a
            // port file on the shared folder are walked here, unlike Windows, where EnumWindows
            // walks every top-level window on the desktop.
            foreach (WindowEntry window in WalkWindows())
            {
                lock (walked)
                {
                    walked[window.Handle] = window;
                }
                if (!enumProc(window.Handle, ref lParam))
                {
                    return false;
                }
            }
            return true;
        }

        public static int GetWindowTextLength(IntPtr hWnd)
        {
            // A window of another process is known here only after EnumWindows has walked it;
            // until then its length is 0 and its text empty, unlike Windows, where any valid
            // handle answers.
            WindowEntry window = Find(hWnd);
            return window == null ? 0 : window.Title.Length;
        }

        public static int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount)
        {
            WindowEntry window = Find(hWnd);
            text.Length = 0;
            if (window == null || maxCount <= 0)
            {
                return 0;
            }
            text.Append(window.Title.Length < maxCount ? window.Title : window.Title.Substring(0, maxCount - 1));
            return text.Length;
        }

        /// <summary>
        /// Returns a thread id (the window's process id stands for it), or 0 for an unknown window.
        /// </summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId)
        {
            WindowEntry window = Find(hWnd);
            lpdwProcessId = window == null ? 0 : (uint)window.ProcessId;
            return lpdwProcessId;
        }

        /// <summary>
        /// Delivers the message on the target window's UI thread and returns its result. For
        /// WM_COPYDATA to another process the structure and its data are rebuilt over there.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Control target = Control.FromHandle(hWnd);
            if (target != null)
            {
                return Deliver(target, msg, wParam, lParam);
            }

            WindowEntry window = Find(hWnd);
            if (window == null || !IsAlive(window.ProcessId))
            {
                return IntPtr.Zero;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, window.Port);
                    var writer = new BinaryWriter(client.GetStream());
                    var reader = new BinaryReader(client.GetStream());
                    writer.Write(RequestSend);
                    writer.Write(hWnd.ToInt64());
                    writer.Write(msg);
                    writer.Write(wParam.ToInt64());
                    if (msg == Win32Structures.WM_COPYDATA)
                    {
                        var data = (Win32Structures.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32Structures.COPYDATASTRUCT));
                        if (data.lpData == IntPtr.Zero && data.cbData != 0)
                        {
                            // cbData bytes are copied from lpData: with no data there the message fails.
                            return IntPtr.Zero;
                        }
                        byte[] bytes = new byte[data.cbData];
                        if (bytes.Length > 0)
                        {
                            Marshal.Copy(data.lpData, bytes, 0, bytes.Length);
                        }
                        writer.Write(data.dwData.ToInt64());
                        writer.Write(data.cbData);
                        writer.Write(data.lpData != IntPtr.Zero);
                        writer.Write(bytes);
                    }
                    else
                    {
                        writer.Write(lParam.ToInt64());
                    }
                    writer.Flush();
                    return new IntPtr(reader.ReadInt64());
                }
            }
            catch (IOException)
            {
                return IntPtr.Zero;
            }
            catch (SocketException)
            {
                return IntPtr.Zero;
            }
        }

        private static IntPtr Deliver(Control target, int msg, IntPtr wParam, IntPtr lParam)
        {
            IntPtr result = IntPtr.Zero;
            MethodInvoker call = () =>
            {
                Message message = Message.Create(target.Handle, msg, wParam, lParam);
                target.WindowTarget.OnMessage(ref message);
                result = message.Result;
            };
            if (target.InvokeRequired)
            {
                target.Invoke(call);
            }
            else
            {
                call();
            }
            return result;
        }

        private static WindowEntry Find(IntPtr hWnd)
        {
            lock (walked)
            {
                WindowEntry window;
                if (walked.TryGetValue(hWnd, out window))
                {
                    return window;
                }
            }
            return LocalWindows().FirstOrDefault(w => w.Handle == hWnd);
        }

        private static bool IsAlive(int pid)
        {
            return Directory.Exists("/proc/" + pid);
        }

        /// <summary>
        /// The windows of this process, then those of every live process registered on the desktop.
        /// </summary>
        private static List<WindowEntry> WalkWindows()
        {
            List<WindowEntry> windows = LocalWindows();
            foreach (string file in Directory.GetFiles(desktop, "*.port"))
            {
                int pid;
                int port;
                if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out pid) || pid == processId || !IsAlive(pid))
                {
                    continue;
                }
                try
                {
                    port = int.Parse(File.ReadAllText(file));
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        var writer = new BinaryWriter(client.GetStream());
                        var reader = new BinaryReader(client.GetStream());
                        writer.Write(RequestList);
                        writer.Flush();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            windows.Add(new WindowEntry { Handle = new IntPtr(reader.ReadInt64()), Title = reader.ReadString(), ProcessId = pid, Port = port });
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is SocketException || e is FormatException))
                    {
                        throw;
                    }
                }
            }
            return windows;
        }

        private static List<WindowEntry> LocalWindows()
        {
            var windows = new List<WindowEntry>();
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return windows;
            }
            foreach (Form form in forms)
            {
                if (form.IsHandleCreated && !form.IsDisposed)
                {
                    windows.Add(new WindowEntry { Handle = form.Handle, Title = form.Text ?? string.Empty, ProcessId = processId });
                }
            }
            return windows;
        }

        private static void Listen()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        private static void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var reader = new BinaryReader(client.GetStream());
                    var writer = new BinaryWriter(client.GetStream());
                    if (reader.ReadByte() == RequestList)
                    {
                        List<WindowEntry> windows = LocalWindows();
                        writer.Write(windows.Count);
                        foreach (WindowEntry window in windows)
                        {
                            writer.Write(window.Handle.ToInt64());
                            writer.Write(window.Title);
                        }
                    }
                    else
                    {
                        writer.Write(ReceiveMessage(reader).ToInt64());
                    }
                    writer.Flush();
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Rebuilds a message sent by another process in this process's memory and delivers it.
        /// </summary>
        private static IntPtr ReceiveMessage(BinaryReader reader)
        {
            IntPtr hWnd = new IntPtr(reader.ReadInt64());
            int msg = reader.ReadInt32();
            IntPtr wParam = new IntPtr(reader.ReadInt64());
            Control target = Control.FromHandle(hWnd);
            if (msg != Win32Structures.WM_COPYDATA)
            {
                IntPtr lParam = new IntPtr(reader.ReadInt64());
                return target == null ? IntPtr.Zero : Deliver(target, msg, wParam, lParam);
            }

            Win32Structures.COPYDATASTRUCT data;
            data.dwData = new IntPtr(reader.ReadInt64());
            data.cbData = reader.ReadInt32();
            bool hasData = reader.ReadBoolean();
            byte[] bytes = reader.ReadBytes(data.cbData);
            data.lpData = hasData ? Marshal.AllocHGlobal(Math.Max(bytes.Length, 1)) : IntPtr.Zero;
            if (bytes.Length > 0)
            {
                Marshal.Copy(bytes, 0, data.lpData, bytes.Length);
            }
            IntPtr copy = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32Structures.COPYDATASTRUCT)));
            Marshal.StructureToPtr(data, copy, false);
            try
            {
                return target == null ? IntPtr.Zero : Deliver(target, msg, wParam, copy);
            }
            finally
            {
                Marshal.FreeHGlobal(copy);
                if (hasData)
                {
                    Marshal.FreeHGlobal(data.lpData);
                }
            }
        }
    }
}
