namespace PrineVik
{
    using System;
    using BelsaTra.Utils;

    /// <summary>
    /// Class that expose an API to retrieve the Tormera window handle
    /// </summary>
    public class TormeraMainWindow
    {
        /// <summary>
        /// callback for win32 EnumWindows method
        /// </summary>
        private User32.EnumWindowsProc enumWindowsProc;

        /// <summary>
        /// sync object to retrieve the handle
        /// </summary>
        private object syncObject = new object();

        /// <summary>
        /// tormera main window handle
        /// </summary>
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Initializes static members of the <see cref="TormeraMainWindow" /> class.
        /// </summary>
        static TormeraMainWindow()
        {
            // The instance is created once, on first access to the type. The constructor
            // subscribes to running-state changes, so the handle cache is cleared on close for the
            // rest of the process.
            TormeraMainWindow.Instance = new TormeraMainWindow();
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="TormeraMainWindow" /> class from being created.
        /// </summary>
        private TormeraMainWindow()
        {
            TormeraAppState.Instance.TormeraRunningStateChanged += TormeraRunningStateChanged;
        }

        /// <summary>
        /// Gets the current instance of TormeraMainWindow
        /// Singleton pattern 
        /// </summary>
        public static TormeraMainWindow Instance { get; private set; }

        /// <summary>
        /// Get the Tormera window handle if is already known, otherwise tokes the big hammer
        /// we know the exact process id that belongs to the Tormera process, so we are going to look for the window that belong to the same process id
        /// in nowadays world we cannot rely on a window title because the application might have different error strings
        /// or step by step server guided presentation that may change in the future
        /// </summary>
        /// <returns>the main window handle</returns>
        public IntPtr GetHandle()
        {
            var result = IntPtr.Zero;

            lock (this.syncObject)
            {
                // The cached handle is read under the lock. Zero means unknown.
                result = this.handle;
            }

            // Enumeration is only attempted when the cache is empty and the main application is
            // running. Otherwise zero is returned without searching.
            if (result == IntPtr.Zero && PrineVikUtils.IsTormeraRunning())
            {
                lock (this.syncObject)
                {
                    // Two threads that both saw zero may each run the enumeration. The last result
                    // stored wins, and a failed search stores zero so the next call retries.
                    result = this.handle = this.GetTormeraWindow();
                }
            }

            return result;
        }

        /// <summary>
        /// invalidates the handle
        /// </summary>
        private void InvalidateHandle()
        {
            lock (this.syncObject)
            {
                this.handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// handle Tormera running state changed
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void TormeraRunningStateChanged(object sender, EventArgs e)
        {
            // Only the not-running state, set when Tormera's process exits, clears the cache.
            // Startup and shutdown keep the handle known so far.
            if (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_NotRunning)
            {
                this.InvalidateHandle();
            }
        }

        /// <summary>
        /// enumerate top level windows, filter by proceess id and check the title
        /// </summary>
        /// <param name="hWnd">the window handle</param>
        /// <param name="lParam">result value</param>
        /// <returns>true if wanted to continue the enumeration</returns>
        private static bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam)
        {
            // The buffer holds the title length plus one for the terminating null, so
            // GetWindowText does not cut off the last character.
            System.Text.StringBuilder windowTitle = new System.Text.StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
            User32.GetWindowText(hWnd, windowTitle, windowTitle.Capacity);
            // The match is case-sensitive and the whole title must be equal. Windows with any
            // other title are skipped.
            if (windowTitle.ToString() == "Tormera")
            {
                uint processId = 0;
                // The process id stays 0 if it cannot be read, and such windows are rejected
                // below.
                User32.GetWindowThreadProcessId(hWnd, out processId);

                // make sure the windows found are from the process with the same major version
                // it is highly improbable to have multiple processes with the same major version running in parallel, because they will use the same config making IPC communication hard
                // by this we avoid that there is a conflict if the user kills is an tormera process
                if (processId != 0 &&
                    PrineVikUtils.GetProcessMajorVersion((int)processId) == PrineVikUtils.GetProcessMajorVersion(System.Diagnostics.Process.GetCurrentProcess().Id))
                {
                    // A match requires the window's process to have the same major version as this
                    // process. The window found is written back through lParam.
                    lParam = hWnd;
                    // Returning false stops EnumWindows at the first match. Returning true
                    // continues the search.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get Tormera window by execute Win32 EnumWindows
        /// </summary>
        /// <returns>Tormera window handle if found or 0</returns>
        private IntPtr GetTormeraWindow()
        {
            IntPtr result = IntPtr.Zero;
            // The delegate is kept in a field so it stays reachable while native code calls it
            // during enumeration.
            this.enumWindowsProc = new User32.EnumWindowsProc(EnumWindowsProc);
            // If no window matches, the result stays IntPtr.Zero.
            User32.EnumWindows(this.enumWindowsProc, ref result);
            return result;
        }
    }
}
