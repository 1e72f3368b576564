// Host stand-in for Tormera, the player the tray belongs to: one window titled "Tormera" that
// writes each message it gets (registered name and value) to standard output and to its list,
// acts as a player would, and reports its state back to the tray's window ("PrineVikForm" + major).
// A line on standard input, "NAME VALUE", is sent to the tray as it is.
namespace TormeraStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using BelsaTra.Utils;

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The tray finds Tormera by process name, and Mono names a process after its runtime
            // binary (and a child after what it was started as): start again under the runtime
            // link named Tormera that the build leaves here, and leave. The new process waits for
            // this one to end, so that the tray never takes this one for Tormera.
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tormera");
            if (File.Exists(runtime) && Process.GetCurrentProcess().MainModule.FileName != runtime)
            {
                string arguments = "\"" + Assembly.GetEntryAssembly().Location + "\" " + string.Join(" ", args);
                var start = new ProcessStartInfo(runtime, arguments) { UseShellExecute = false };
                start.EnvironmentVariables["TORMERA_LAUNCHER"] = Process.GetCurrentProcess().Id.ToString();
                Process.Start(start);
                return;
            }
            // Mono's WaitForExit does not wait for a process that is not its child: /proc tells
            // (an ended process that is not yet reaped has an empty command line).
            string launcher = Environment.GetEnvironmentVariable("TORMERA_LAUNCHER");
            while (launcher != null && IsRunning(launcher))
            {
                Thread.Sleep(20);
            }
            Application.Run(new PlayerWindow());
        }

        private static bool IsRunning(string pid)
        {
            try
            {
                return File.ReadAllText("/proc/" + pid + "/cmdline").Length > 0;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public class PlayerWindow : Form
    {
        private enum Playback { Stopped, Playing, Paused }

        // TormeraAppState.AppState of the tray
        private const int InStartup = 1;
        private const int Ready = 2;
        private const int InShutdown = 3;

        private static readonly string[] Names =
        {
            "WM_PRINEVIK_READY", "WM_SHOW_TORMERA", "WM_SHOW_BUY_NOW_DIALOG", "WM_SHOW_UPDATE_DIALOG",
            "WM_PLAYER_COMMAND", "WM_STOP_ALL", "WM_CHANGE_MINIMIZE_BEHAVIOR", "WM_MINIMIZE_TORMERA",
            "WM_SHUTDOWN_TORMERA"
        };

        private static readonly string TrayTitle = "PrineVikForm" + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileMajorPart;

        private readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
        private readonly ListBox log = new ListBox { Dock = DockStyle.Fill };
        private Playback playback = Playback.Stopped;
        private int minimizeBehavior = 1;

        public PlayerWindow()
        {
            Text = "Tormera";
            Controls.Add(log);
            foreach (string name in Names)
            {
                names[User32.RegisterWindowMessage(name)] = name;
            }
            Load += (sender, e) =>
            {
                Report("WM_TORMERA_RUNNING_STATE", InStartup);
                ReportState();
                new Thread(ReadInput) { IsBackground = true }.Start();
            };
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32Structures.WM_COPYDATA)
            {
                var data = (Win32Structures.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Win32Structures.COPYDATASTRUCT));
                string name;
                if (!names.TryGetValue((uint)data.dwData.ToInt64(), out name))
                {
                    name = "unknown " + data.dwData;
                }
                int value = data.lpData == IntPtr.Zero ? 0 : Marshal.ReadInt32(data.lpData);
                Write("received " + name + " " + value);
                m.Result = new IntPtr(1);
                // Acts and reports after this message has returned: the tray may still be waiting.
                BeginInvoke((MethodInvoker)(() => Act(name, value)));
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Report("WM_TORMERA_STOP_ALL_AVAILABLE", 0);
            Report("WM_TORMERA_RUNNING_STATE", InShutdown);
            base.OnFormClosing(e);
        }

        private void Act(string name, int value)
        {
            switch (name)
            {
                case "WM_PRINEVIK_READY":
                    ReportState();
                    break;
                case "WM_SHOW_TORMERA":
                    WindowState = FormWindowState.Normal;
                    Activate();
                    break;
                case "WM_MINIMIZE_TORMERA":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "WM_SHUTDOWN_TORMERA":
                    Close();
                    break;
                case "WM_PLAYER_COMMAND":
                    // PlayerCommand: Play, Stop, Pause, Next, Previous
                    if (value == 0)
                    {
                        playback = Playback.Playing;
                    }
                    else if (value == 1)
                    {
                        playback = Playback.Stopped;
                    }
                    else if (value == 2 && playback != Playback.Stopped)
                    {
                        playback = playback == Playback.Paused ? Playback.Playing : Playback.Paused;
                    }
                    ReportPlayback();
                    break;
                case "WM_STOP_ALL":
                    playback = Playback.Stopped;
                    ReportPlayback();
                    break;
                case "WM_CHANGE_MINIMIZE_BEHAVIOR":
                    minimizeBehavior = value;
                    Report("WM_TORMERA_MINIMIZE_BEHAVIOR", minimizeBehavior);
                    break;
            }
        }

        private void ReportState()
        {
            Report("WM_TORMERA_RUNNING_STATE", Ready);
            ReportPlayback();
            Report("WM_TORMERA_MINIMIZE_BEHAVIOR", minimizeBehavior);
        }

        /// <summary>
        /// The tray's PlayerStateFlags: Play 1, Stop 2, Pause 4, Next 8, Previous 16, Paused 32.
        /// </summary>
        private void ReportPlayback()
        {
            int flags = playback == Playback.Stopped ? 1 : playback == Playback.Playing ? 2 | 4 | 8 | 16 : 1 | 2 | 4 | 8 | 16 | 32;
            Report("WM_TORMERA_PLAYER_STATE", flags);
            Report("WM_TORMERA_STOP_ALL_AVAILABLE", playback == Playback.Stopped ? 0 : 1);
        }

        private void Report(string name, int value)
        {
            IntPtr tray = IntPtr.Zero;
            User32.EnumWindows((IntPtr hWnd, ref IntPtr found) =>
            {
                var text = new System.Text.StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
                User32.GetWindowText(hWnd, text, text.Capacity);
                found = text.ToString() == TrayTitle ? hWnd : IntPtr.Zero;
                return found == IntPtr.Zero;
            }, ref tray);
            if (tray == IntPtr.Zero)
            {
                Write("no tray window for " + name + " " + value);
                return;
            }

            Win32Structures.COPYDATASTRUCT data;
            data.dwData = new IntPtr(User32.RegisterWindowMessage(name));
            data.cbData = sizeof(int);
            data.lpData = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(data.lpData, value);
            IntPtr copy = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32Structures.COPYDATASTRUCT)));
            Marshal.StructureToPtr(data, copy, false);
            IntPtr result = User32.SendMessage(tray, Win32Structures.WM_COPYDATA, Handle, copy);
            Marshal.FreeHGlobal(copy);
            Marshal.FreeHGlobal(data.lpData);
            Write("sent " + name + " " + value + " -> " + result);
        }

        private void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int value;
                if (parts.Length == 2 && int.TryParse(parts[1], out value))
                {
                    BeginInvoke((MethodInvoker)(() => Report(parts[0], value)));
                }
            }
        }

        private void Write(string line)
        {
            Console.WriteLine(line);
            log.Items.Add(line);
        }
    }
}
