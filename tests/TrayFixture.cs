/*
 * Starts one tray for every test in the "tray" collection, and test parallelization is turned off
 * for the whole assembly. The constructor clears the answers file, the Tormera config and the Run
 * value, and points TORMERA_SERVER_ANSWERS at that file. It then runs Program.Main on a background
 * STA thread, waits for the main form handle and the dispatcher, and sets up licensing with no
 * server. The static helpers poll with Until, run code on the tray's UI thread with OnUi, read and
 * write the Run value, and send commands the way Tormera does. Dispose ends the tray while a poll
 * is still pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelsaTra.Utils;
using LicenseNotifier;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineVik.Tests
{
    /// <summary>
    /// Starts the tray once, as Program.Main does, on a UI thread of its own. The test command gives
    /// the run its own HOME (registry and config) and USER32_DESKTOP.
    /// </summary>
    public class TrayFixture : IDisposable
    {
        /// <summary>
        /// The "PrineVik" value under this HKCU key is the autostart entry that the tests read and
        /// write.
        /// </summary>
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Passed to the tray through TORMERA_SERVER_ANSWERS; the constructor deletes it, so the
        /// first setup gets no answer.
        /// </summary>
        public static readonly string Answers = Path.Combine(Bin, "test-server-answers.txt");
        private readonly Thread ui;

        public TrayFixture()
        {
            File.Delete(Answers);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormera", "Tormera.config"));
            Environment.SetEnvironmentVariable("TORMERA_SERVER_ANSWERS", Answers);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.DeleteValue("PrineVik", false);
            }

            // A background thread cannot keep the test process alive if the tray hangs, and
            // WinForms needs STA.
            ui = new Thread(Program.Main) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // OnUi and SendToTray use mainForm, so its handle must exist before any test runs.
            Until(() => Program.mainForm != null && Program.mainForm.IsHandleCreated && UIDispatcher.Dispatcher != null);
            // The first setup finds no server.
            DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
            Until(() => InternetStatus.Instance.NoInternetAvailable);
        }

        /// <summary>
        /// Closes the tray while a forced poll waits for its UI thread to merge the server's menu
        /// items: the tray still ends.
        /// </summary>
        public void Dispose()
        {
            // Gives the forced poll an answer and clears the no-internet flag so that the poll
            // goes past its offline check.
            File.WriteAllLines(Answers, new[] { "update=true||" });
            InternetStatus.Instance.NoInternetAvailable = false;
            Program.mainForm.BeginInvoke((Action)(() =>
            {
                DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
                // Keeps the UI thread busy, so the poll's merge of menu items is still waiting
                // when Application.Exit runs.
                Thread.Sleep(3000);
                Application.Exit();
            }));
            // The fixture fails if the UI thread has not ended within 20 seconds.
            Assert.True(ui.Join(20000), "the tray did not close");
        }

        /// <summary>
        /// Checks every 50 ms until the limit, 15 s by default, then checks once more and asserts;
        /// a condition that becomes true at 120 ms is seen at the 150 ms check.
        /// </summary>
        public static void Until(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "condition not met in time");
        }

        public static void OnUi(Action action)
        {
            // Invoke blocks until the action has run on the tray's UI thread, so controls created
            // inside it belong to that thread.
            Program.mainForm.Invoke(action);
        }

        public static ContextMenuStrip CreateMenu()
        {
            ContextMenuStrip menu = null;
            // The menu is built on the UI thread; the closure passes the result back out.
            OnUi(() => menu = new PrineVikMenu().Create());
            return menu;
        }

        public static ToolStripMenuItem Item(ContextMenuStrip menu, string text)
        {
            // Single throws when no item, or more than one item, has this text.
            return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        public static string RunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // Returns null when the value is absent or is not a string.
                return run.GetValue("PrineVik") as string;
            }
        }

        public static void SetRunValue(string value)
        {
            // Opened writable; DeleteValue with false does not throw when the value is already
            // gone.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (value == null)
                {
                    run.DeleteValue("PrineVik", false);
                }
                else
                {
                    run.SetValue("PrineVik", value);
                }
            }
        }

        /// <summary>
        /// Sends a command to the tray's window as Tormera does: registered name in dwData, value as
        /// an int that lpData points to.
        /// </summary>
        public static IntPtr SendToTray(string name, int value)
        {
            Win32Structures.COPYDATASTRUCT data;
            // dwData holds the id registered for the name, and the same name gives the same id in
            // every process.
            data.dwData = new IntPtr(User32.RegisterWindowMessage(name));
            // The payload is a single int of four bytes.
            data.cbData = sizeof(int);
            data.lpData = TormeraAppNotifier.IntPtrAlloc(value);
            IntPtr copy = TormeraAppNotifier.IntPtrAlloc(data);
            IntPtr result = User32.SendMessage(Program.mainForm.Handle, Win32Structures.WM_COPYDATA, IntPtr.Zero, copy);
            // SendMessage is synchronous, so the tray has finished reading both blocks before they
            // are freed.
            TormeraAppNotifier.IntPtrFree(copy);
            TormeraAppNotifier.IntPtrFree(data.lpData);
            return result;
        }

        /// <summary>
        /// Standard output of what runs while the action runs.
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            // Synchronized, so writes from other threads during the action do not interleave; the
            // original writer is restored even if the action throws.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        public static void CloseTormera()
        {
            // If Tormera runs, waits for its window and then asks it to shut down; either way,
            // returns only once the state is NotRunning.
            if (PrineVikUtils.IsTormeraRunning())
            {
                Until(() => TormeraMainWindow.Instance.GetHandle() != IntPtr.Zero);
                TormeraAppNotifier.Instance.NotifyShutdownTormera();
            }
            Until(() => TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_NotRunning);
        }
    }

    [CollectionDefinition("tray")]
    public class TrayCollection : ICollectionFixture<TrayFixture>
    {
    }
}
