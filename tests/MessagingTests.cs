/*
 * Tests the messages exchanged between the tray, which TrayFixture starts, and Tormera. One test
 * launches a real Tormera process, sends it player commands and minimize settings through
 * TormeraAppNotifier, and waits for the shared menu data model to show the state Tormera reports
 * back. The other test sends WM_COPYDATA commands straight to the tray's form with SendToTray,
 * then checks the model and a newly built menu. Both tests change singletons that the other tests
 * in the "tray" collection also use, so each one puts the running state back before it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static PrineVik.Tests.TrayFixture;

namespace PrineVik.Tests
{
    [Collection("tray")]
    public class MessagingTests
    {
        /// <summary>
        /// This is the process-wide singleton, so changes made here are visible to TrayTests as
        /// well; the shared collection keeps the tests from running at the same time.
        /// </summary>
        private readonly PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;

        [Fact]
        public void PlayerCommandReachesTormeraAndItsStateComesBack()
        {
            var output = new StringBuilder();
            var start = new ProcessStartInfo(Path.Combine(Bin, "Tormera.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process tormera = Process.Start(start))
            {
                // OutputDataReceived runs on another thread, so the appends and the later read
                // lock the same builder.
                tormera.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                tormera.BeginOutputReadLine();

                // No command is sent until Tormera has reported Ready and the model has play
                // enabled.
                Until(() => TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready && model.PlayerState.PlayEnabled);
                Assert.True(PrineVikUtils.IsTormeraRunning());
                Assert.Equal("Show Tormera", model.StartOrShowCaption);
                // Commands are sent only once the tray knows the handle of Tormera's main window.
                Until(() => TormeraMainWindow.Instance.GetHandle() != IntPtr.Zero);

                // A result of 1 means Tormera handled the message; Play arrives as value 0, which
                // Tormera echoes to its standard output.
                Assert.Equal(new IntPtr(1), TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Play));
                // The state that comes back after Play: stop enabled, play disabled, stop-all
                // available.
                Until(() => model.PlayerState.StopEnabled && !model.PlayerState.PlayEnabled && model.StopAllAvailable);
                lock (output)
                {
                    Assert.Contains("received WM_PLAYER_COMMAND 0", output.ToString());
                }

                // A command or setting with a value other than 0 reaches Tormera too.
                Assert.Equal(new IntPtr(1), TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Pause));
                Until(() => model.PlayerState.IsPaused);
                // Switching to the taskbar and then back to the tray shows that each value
                // arrives, not only the current one.
                Assert.Equal(new IntPtr(1), TormeraAppNotifier.Instance.NotifyChangeMinimizeBehavior(MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar));
                Until(() => model.TormeraMinimizeBehavior == MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar);
                Assert.Equal(new IntPtr(1), TormeraAppNotifier.Instance.NotifyChangeMinimizeBehavior(MinimizeBehavior.MinimizeBehavior_MinimizeInTray));
                Until(() => model.TormeraMinimizeBehavior == MinimizeBehavior.MinimizeBehavior_MinimizeInTray);

                // After shutdown, the tray clears the window handle, disables the player items and
                // shows the Start caption again.
                CloseTormera();
                Assert.Equal(IntPtr.Zero, TormeraMainWindow.Instance.GetHandle());
                Assert.False(model.PlayerState.StopEnabled);
                Assert.False(model.PlayerState.PauseEnabled);
                Assert.Equal("Start Tormera", model.StartOrShowCaption);
            }
        }

        [Fact]
        public void TormeraCommandsThroughTheFormReachTheMenu()
        {
            ContextMenuStrip menu = CreateMenu();
            try
            {
                // The value is the enum cast to int; a result of 1 means the tray handled the
                // command.
                Assert.Equal(new IntPtr(1), SendToTray("WM_TORMERA_RUNNING_STATE", (int)TormeraAppState.AppState.AppState_Ready));
                Assert.Equal(TormeraAppState.AppState.AppState_Ready, TormeraAppState.Instance.TormeraRunningState);

                // Play, Stop, Pause, Next, Previous enabled, paused
                Assert.Equal(new IntPtr(1), SendToTray("WM_TORMERA_PLAYER_STATE", 1 | 2 | 4 | 8 | 16 | 32));
                Assert.True(model.PlayerState.IsPaused && model.PlayerState.PreviousEnabled);
                // Polled because the menu reflects the model on the UI thread; when paused, the
                // menu shows a "Resume" item.
                Until(() => menu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text == "Resume" && i.Enabled));

                Assert.Equal(new IntPtr(1), SendToTray("WM_TORMERA_STOP_ALL_AVAILABLE", 1));
                Assert.Equal(new IntPtr(1), SendToTray("WM_TORMERA_MINIMIZE_BEHAVIOR", (int)MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar));
                // MinimizeInTaskBar leaves "Minimize behavior" unchecked, so a check mark stands
                // for minimizing to the tray.
                Until(() => Item(menu, "Stop all").Enabled && !Item(menu, "Minimize behavior").Checked);

                // Not running is the process exit's, and an unknown command is not handled.
                Assert.Equal(IntPtr.Zero, SendToTray("WM_TORMERA_RUNNING_STATE", (int)TormeraAppState.AppState.AppState_NotRunning));
                Assert.Equal(IntPtr.Zero, SendToTray("WM_TORMERA_NO_SUCH_COMMAND", 1));
                // The refused NotRunning message has left the state at Ready.
                Assert.Equal(TormeraAppState.AppState.AppState_Ready, TormeraAppState.Instance.TormeraRunningState);

                // A first handler that is removed is no longer called.
                var playerState = new TormeraPlayerState();
                int calls = 0;
                EventHandler handler = (sender, e) => calls++;
                playerState.PlayerStateChanged += handler;
                playerState.PlayerStateChanged -= handler;
                // Setting a property raises PlayerStateChanged; the removed handler must not count
                // it.
                playerState.PlayEnabled = true;
                Assert.Equal(0, calls);
            }
            finally
            {
                // Restores the values the other tests start from; NotRunning is set directly
                // because the message for it is refused.
                SendToTray("WM_TORMERA_MINIMIZE_BEHAVIOR", (int)MinimizeBehavior.MinimizeBehavior_MinimizeInTray);
                SendToTray("WM_TORMERA_STOP_ALL_AVAILABLE", 0);
                TormeraAppState.Instance.TormeraRunningState = TormeraAppState.AppState.AppState_NotRunning;
            }
        }
    }
}
