/*
 * Sends commands from this process to the Tormera main window as WM_COPYDATA messages. Each
 * notifier fills a COPYDATASTRUCT whose dwData is a registered message ID naming the command,
 * optionally points lpData at an int payload, and passes the struct to SendMessage. SendMessage
 * copies the struct to unmanaged memory, sends it synchronously with this app's main window handle
 * as wParam, and then frees it. The single Instance captures Program.mainForm's handle when the
 * class is first used, so the main form must exist by then. Each result is what the receiving
 * window returned, or zero when no Tormera window handle is found.
 */
using System;
using System.Runtime.InteropServices;
using BelsaTra.Utils;
using System.Windows.Interop;

namespace PrineVik
{
    /// <summary>
    /// Each command is sent as its int value, Play 0 through Previous 4, so reordering the members
    /// changes what is sent.
    /// </summary>
    public enum PlayerCommand
    {
        PlayerCommand_Play,
        PlayerCommand_Stop,
        PlayerCommand_Pause,
        PlayerCommand_Next,
        PlayerCommand_Previous
    }

    public enum MinimizeBehavior
    {
        MinimizeBehavior_MinimizeInTaskBar,
        MinimizeBehavior_MinimizeInTray
    }

    public class TormeraAppNotifier
    {
        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process of the
        /// session, which lets both sides agree on these tags. Here they are carried in dwData
        /// rather than sent as messages.
        /// </summary>
        private static uint WM_PRINEVIK_READY = User32.RegisterWindowMessage("WM_PRINEVIK_READY");
        private static uint WM_SHOW_TORMERA = User32.RegisterWindowMessage("WM_SHOW_TORMERA");
        private static uint WM_SHOW_BUY_NOW_DIALOG = User32.RegisterWindowMessage("WM_SHOW_BUY_NOW_DIALOG");
        private static uint WM_SHOW_UPDATE_DIALOG = User32.RegisterWindowMessage("WM_SHOW_UPDATE_DIALOG");
        private static uint WM_PLAYER_COMMAND = User32.RegisterWindowMessage("WM_PLAYER_COMMAND");
        private static uint WM_STOP_ALL = User32.RegisterWindowMessage("WM_STOP_ALL");
        private static uint WM_CHANGE_MINIMIZE_BEHAVIOR = User32.RegisterWindowMessage("WM_CHANGE_MINIMIZE_BEHAVIOR");
        private static uint WM_MINIMIZE_TORMERA = User32.RegisterWindowMessage("WM_MINIMIZE_TORMERA");
        private static uint WM_SHUTDOWN_TORMERA = User32.RegisterWindowMessage("WM_SHUTDOWN_TORMERA");

        public static TormeraAppNotifier Instance { get; private set; }

        static TormeraAppNotifier()
        {
            Instance = new TormeraAppNotifier();
        }

        /// <summary>
        /// Read once, when the static constructor creates the instance.
        /// </summary>
        IntPtr mainWindowHandle = Program.mainForm.Handle;

        /// <summary>
        /// Notifiers without a payload set cbData to 0 and leave lpData zero, and never pass lpData
        /// to IntPtrFree, which throws on a zero pointer.
        /// </summary>
        public IntPtr NotifyPrineVikReady()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_PRINEVIK_READY;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_PRINEVIK_READY message to Tormera");
            return SendMessage(s);
        }

        public IntPtr NotifyShowTormera()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_SHOW_TORMERA;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_SHOW_TORMERA message to Tormera");
            return SendMessage(s);
        }

        public IntPtr NotifyShowBuyNowDialog()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_SHOW_BUY_NOW_DIALOG;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_SHOW_BUY_NOW_DIALOG message to Tormera");
            return SendMessage(s);
        }

        public IntPtr NotifyShowUpdateDialog()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_SHOW_UPDATE_DIALOG;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_SHOW_UPDATE_DIALOG message to Tormera");
            return SendMessage(s);
        }

        /// <summary>
        /// The command value is carried as an int that lpData points to, and cbData is its size.
        /// </summary>
        public IntPtr NotifyPlayerCommand(PlayerCommand playerCommand)
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_PLAYER_COMMAND;
            s.cbData = sizeof(int);
            s.lpData = IntPtrAlloc((int)playerCommand);
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_PLAYER_COMMAND message to Tormera: " + playerCommand);
            IntPtr result = SendMessage(s);
            IntPtrFree(s.lpData);
            return result;
        }

        public IntPtr NotifyStopAll()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_STOP_ALL;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_STOP_ALL message to Tormera");
            return SendMessage(s);
        }

        /// <summary>
        /// As with player commands, the enum value travels as an int that lpData points to: 0
        /// means taskbar, 1 means tray.
        /// </summary>
        public IntPtr NotifyChangeMinimizeBehavior(MinimizeBehavior minimizeBehavior)
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_CHANGE_MINIMIZE_BEHAVIOR;
            s.cbData = sizeof(int);
            s.lpData = IntPtrAlloc((int)minimizeBehavior);
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_CHANGE_MINIMIZE_BEHAVIOR message to Tormera");
            IntPtr result = SendMessage(s);
            IntPtrFree(s.lpData);
            return result;
        }

        public IntPtr NotifyMinimizeTormera()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_MINIMIZE_TORMERA;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_MINIMIZE_TORMERA message to Tormera");
            return SendMessage(s);
        }

        public IntPtr NotifyShutdownTormera()
        {
            Win32Structures.COPYDATASTRUCT s;
            s.dwData = (IntPtr)WM_SHUTDOWN_TORMERA;
            s.cbData = 0;
            s.lpData = IntPtr.Zero;
            Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_DEBUG,
                                                 "Sending WM_SHUTDOWN_TORMERA message to Tormera");
            return SendMessage(s);
        }

        /// <summary>
        /// The struct is marshaled to its own block, which is freed after the send and also when no
        /// window is found. lpData remains the caller's to free. Returns zero when the window
        /// handle lookup yields zero.
        /// </summary>
        private IntPtr SendMessage(Win32Structures.COPYDATASTRUCT copyDataStruct)
        {
            IntPtr result = IntPtr.Zero;
            IntPtr dataToSend = IntPtrAlloc(copyDataStruct);
            IntPtr tormeraWindowHandle = TormeraMainWindow.Instance.GetHandle();
            if (tormeraWindowHandle != IntPtr.Zero)
            {
                result = User32.SendMessage(tormeraWindowHandle, Win32Structures.WM_COPYDATA, mainWindowHandle, dataToSend);
            }
            else
            {
                Logger.Instance().PrineVikLog(LogLevels.LOG_LEVEL_ERROR,
                                                     "Tormera main window handle is NULL");
            }
            IntPtrFree(dataToSend);
            return result;
        }

        /// <summary>
        /// Allocates HGlobal memory sized from the boxed value and copies the value in; the caller
        /// must release it with IntPtrFree. Example: an int payload gets a 4-byte block.
        /// </summary>
        public static IntPtr IntPtrAlloc<T>(T param)
        {
            IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf((object)param));
            Marshal.StructureToPtr(param, retval, false);
            return retval;
        }

        /// <summary>
        /// Throws a plain Exception for a zero pointer instead of ignoring it, so only pointers
        /// returned by IntPtrAlloc should be passed.
        /// </summary>
        public static void IntPtrFree(IntPtr preAllocated)
        {
            if (IntPtr.Zero == preAllocated) throw (new Exception("Go Home"));
            Marshal.FreeHGlobal(preAllocated);
        }
    }
}
