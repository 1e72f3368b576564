namespace PrineVik
{
    using System;
    using System.Runtime.InteropServices;
    using BelsaTra.Utils;

    /// <summary>
    /// Handles the commands Tormera sends to the tray's window, in the form TormeraAppNotifier sends
    /// its own: the registered message id in dwData, the value as an int that lpData points to.
    /// </summary>
    public class TormeraAppCommandDispatcher
    {
        /// <summary>
        /// Value: a TormeraAppState.AppState other than NotRunning.
        /// </summary>
        private static uint WM_TORMERA_RUNNING_STATE = User32.RegisterWindowMessage("WM_TORMERA_RUNNING_STATE");

        /// <summary>
        /// Value: the PlayerStateFlags of the enabled player commands, and Paused.
        /// </summary>
        private static uint WM_TORMERA_PLAYER_STATE = User32.RegisterWindowMessage("WM_TORMERA_PLAYER_STATE");

        /// <summary>
        /// Value: 1 when stop all is available, 0 otherwise.
        /// </summary>
        private static uint WM_TORMERA_STOP_ALL_AVAILABLE = User32.RegisterWindowMessage("WM_TORMERA_STOP_ALL_AVAILABLE");

        /// <summary>
        /// Value: a MinimizeBehavior.
        /// </summary>
        private static uint WM_TORMERA_MINIMIZE_BEHAVIOR = User32.RegisterWindowMessage("WM_TORMERA_MINIMIZE_BEHAVIOR");

        private static uint WM_TORMERA_ACCOUNT_CHANGED = User32.RegisterWindowMessage("WM_TORMERA_ACCOUNT_CHANGED");
        private static uint WM_TORMERA_LICENSE_CHANGED = User32.RegisterWindowMessage("WM_TORMERA_LICENSE_CHANGED");

        [Flags]
        public enum PlayerStateFlags
        {
            Play = 1,
            Stop = 2,
            Pause = 4,
            Next = 8,
            Previous = 16,
            Paused = 32
        }

        /// <summary>
        /// Returns true when the command was handled; any other id is left to default processing.
        /// </summary>
        public bool DispatchCommand(uint dwData, int cbData, IntPtr lpData)
        {
            PrineVikMenuDataModel dataModel = PrineVikMenuDataModel.Instance;
            int value = lpData == IntPtr.Zero || cbData < sizeof(int) ? 0 : Marshal.ReadInt32(lpData);
            if (dwData == WM_TORMERA_RUNNING_STATE)
            {
                // NotRunning is set only when Tormera's process exits.
                if (value < (int)TormeraAppState.AppState.AppState_InStartup || value > (int)TormeraAppState.AppState.AppState_InShutdown)
                {
                    return false;
                }
                TormeraAppState.Instance.TormeraRunningState = (TormeraAppState.AppState)value;
            }
            else if (dwData == WM_TORMERA_PLAYER_STATE)
            {
                PlayerStateFlags flags = (PlayerStateFlags)value;
                dataModel.PlayerState.PlayEnabled = flags.HasFlag(PlayerStateFlags.Play);
                dataModel.PlayerState.StopEnabled = flags.HasFlag(PlayerStateFlags.Stop);
                dataModel.PlayerState.PauseEnabled = flags.HasFlag(PlayerStateFlags.Pause);
                dataModel.PlayerState.NextEnabled = flags.HasFlag(PlayerStateFlags.Next);
                dataModel.PlayerState.PreviousEnabled = flags.HasFlag(PlayerStateFlags.Previous);
                dataModel.PlayerState.IsPaused = flags.HasFlag(PlayerStateFlags.Paused);
            }
            else if (dwData == WM_TORMERA_STOP_ALL_AVAILABLE)
            {
                dataModel.StopAllAvailable = value != 0;
            }
            else if (dwData == WM_TORMERA_MINIMIZE_BEHAVIOR)
            {
                dataModel.TormeraMinimizeBehavior = (MinimizeBehavior)value;
            }
            else if (dwData == WM_TORMERA_ACCOUNT_CHANGED)
            {
                DialogAPIDelayedInitializer.Instance.OnTormeraAccountChanged();
            }
            else if (dwData == WM_TORMERA_LICENSE_CHANGED)
            {
                DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
            }
            else
            {
                return false;
            }

            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG, "Command from Tormera handled: " + dwData + " " + value);
            return true;
        }
    }
}
