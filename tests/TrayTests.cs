/*
 * Tests the tray's menu, its single-instance check, its handling of the autostart Run value and
 * how the menu model follows Tormera's running state, all against the tray shared through
 * TrayFixture. ExePath, the tray's own executable, is the value compared with the Run entry.
 * AutoStartFlag reads the config flag that PrineVikUtils keeps together with that entry. The tests
 * write the registry and the shared model directly and poll wherever the tray reacts
 * asynchronously. Tests that change autostart leave it turned off again.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PrineVik.Tests.TrayFixture;

namespace PrineVik.Tests
{
    [Collection("tray")]
    public class TrayTests
    {
        /// <summary>
        /// The first test asserts that this path ends in PrineVik.exe.
        /// </summary>
        private static readonly string ExePath = PrineVikUtils.GetMainModuleFileName();

        private static bool AutoStartFlag()
        {
            return PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getStartPrineVikWithWindows();
        }

        [Fact]
        public void StartShowsTheMenuWhileTormeraIsNotRunning()
        {
            ContextMenuStrip menu = CreateMenu();

            Assert.True(Item(menu, "Start Tormera").Enabled);
            foreach (string text in new[] { "Play", "Stop", "Pause", "Next", "Previous", "Stop all", "Minimize behavior", "Minimize Tormera", "Close Tormera" })
            {
                Assert.False(Item(menu, text).Enabled, text);
            }
            Assert.True(Item(menu, "Close tray").Enabled);
            // Autostart is checked exactly when the Run value equals this executable's path.
            Assert.Equal(RunValue() == ExePath, Item(menu, "Autostart").Checked);
            Assert.Equal("PrineVik.exe", Path.GetFileName(ExePath));
        }

        [Fact]
        public void SecondStartOfTheSameMajorExitsAtOnce()
        {
            // Starts the "PrineVik" launcher in Bin with the quoted executable path, redirecting
            // output so the test can watch for the ready message.
            var start = new ProcessStartInfo(Path.Combine(Bin, "PrineVik"), "\"" + ExePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process first = Process.Start(start))
            {
                try
                {
                    // Past its own instance check once its window is created. (Asking Mono for the
                    // name of a child of this process can catch it before its exec, and Mono keeps
                    // that name.)
                    bool created = false;
                    // Set on the output thread and polled by Until; |= keeps it true, and the null
                    // line at the end of the stream cannot reset it.
                    first.OutputDataReceived += (sender, e) => created |= e.Data != null && e.Data.Contains("WM_PRINEVIK_READY");
                    first.BeginOutputReadLine();
                    Until(() => created);
                    using (Process second = Process.Start(new ProcessStartInfo(start.FileName, start.Arguments) { UseShellExecute = false }))
                    {
                        // The second instance must exit within 15 s with code 0 while the first
                        // instance keeps running.
                        Assert.True(second.WaitForExit(15000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    Assert.False(first.HasExited);
                }
                finally
                {
                    // Killed in finally so that a failed assertion does not leave the first
                    // instance running.
                    first.Kill();
                    first.WaitForExit();
                }
            }
        }

        [Fact]
        public void AutostartItemAndStartRules()
        {
            ToolStripMenuItem item = Item(CreateMenu(), "Autostart");
            // Starting with no value and an unchecked item means the first click turns autostart
            // on.
            SetRunValue(null);
            OnUi(() => item.Checked = false);

            // Each click on the UI thread switches both the Run value and the config flag.
            OnUi(item.PerformClick);
            Assert.Equal(ExePath, RunValue());
            Assert.True(AutoStartFlag());
            OnUi(item.PerformClick);
            Assert.Null(RunValue());
            Assert.False(AutoStartFlag());

            // A Run value of this executable turns the flag on and is backed up.
            SetRunValue(ExePath);
            PrineVikUtils.InitializeAutoStart();
            Assert.True(AutoStartFlag());
            Assert.Equal(ExePath, PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getPrineVikBackupValue());

            // With the flag set an empty value is written.
            SetRunValue(null);
            PrineVikUtils.CheckAutoStart();
            Assert.Equal(ExePath, RunValue());

            // A value of a newer major stays; one of an older major (no version: 0) is replaced.
            string newer = typeof(object).Assembly.Location;
            SetRunValue(newer);
            PrineVikUtils.CheckAutoStart();
            Assert.Equal(newer, RunValue());
            // The config file carries no version, so it counts as an older major.
            string older = Path.Combine(Bin, "PrineVik.exe.config");
            SetRunValue(older);
            PrineVikUtils.CheckAutoStart();
            Assert.Equal(ExePath, RunValue());

            // Leaves autostart off for the tests that follow.
            PrineVikUtils.DisableAutoStart();
        }

        [Fact]
        public void RegistryMonitorFollowsAValueChangedFromOutside()
        {
            PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;
            SetRunValue(null);
            // The registry is changed directly, and the tray's monitor updates the model
            // asynchronously, hence the polling.
            Until(() => !model.IsAutoStartEnabled);

            SetRunValue(ExePath);
            Until(() => model.IsAutoStartEnabled);
            // The monitor also updates the config flag, not only the model.
            Assert.True(AutoStartFlag());

            SetRunValue(null);
            Until(() => !model.IsAutoStartEnabled);
        }

        [Fact]
        public void MenuModelFollowsTormeraRunningState()
        {
            PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;
            var states = new[]
            {
                TormeraAppState.AppState.AppState_InStartup, TormeraAppState.AppState.AppState_Ready,
                TormeraAppState.AppState.AppState_InShutdown, TormeraAppState.AppState.AppState_NotRunning
            };
            foreach (TormeraAppState.AppState state in states)
            {
                // Re-enabled before each state change, so the asserts show that the change itself
                // disables them when the state is not Ready.
                model.PlayerState.PlayEnabled = true;
                model.PlayerState.NextEnabled = true;
                TormeraAppState.Instance.TormeraRunningState = state;

                bool ready = state == TormeraAppState.AppState.AppState_Ready;
                // Start or Show is available in Ready and NotRunning, but not in the startup or
                // shutdown states.
                Assert.Equal(ready || state == TormeraAppState.AppState.AppState_NotRunning, model.StartOrShowAvailable);
                // When only the state is set, the caption stays "Start Tormera" even in Ready,
                // unlike the messaging test that runs a real Tormera.
                Assert.Equal("Start Tormera", model.StartOrShowCaption);
                Assert.Equal(ready, model.MinimizeAvailable);
                Assert.Equal(ready, model.CloseAvailable);
                Assert.Equal(ready, model.MinimizeBehaviorAvailable);
                // Only a ready Tormera takes player commands.
                Assert.Equal(ready, model.PlayerState.PlayEnabled);
                Assert.Equal(ready, model.PlayerState.NextEnabled);
            }
        }
    }
}
