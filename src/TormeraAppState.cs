/*
 * Tracks Tormera's lifecycle as a four-value state and notifies subscribers on every change. The
 * single instance starts as Ready or NotRunning from a process check, subscribes to its own change
 * event and hooks the Tormera process's Exited event. Other states arrive through the public
 * setter. Entering InStartup hooks Exited on the process found at that moment, and an exit sets
 * NotRunning. Because the static constructor subscribes first, the internal handler runs before
 * any outside subscriber.
 */
using System;
using System.Diagnostics;
using BelsaTra.Utils;

namespace PrineVik
{
    public class TormeraAppState
    {
        public enum AppState
        {
            AppState_NotRunning,
            AppState_InStartup,
            AppState_Ready,
            AppState_InShutdown
        }

        /// <summary>
        /// InStartup and InShutdown are never chosen here; they come only from the setter.
        /// </summary>
        private AppState tormeraRunningState = (PrineVikUtils.IsTormeraRunning() ? AppState.AppState_Ready : AppState.AppState_NotRunning);
        public AppState TormeraRunningState
        {
            get { return tormeraRunningState; }
            set
            {
                if (tormeraRunningState != value)
                {
                    tormeraRunningState = value;
                    raiseAppStateChangedEvent();
                }
            }
        }

        public static TormeraAppState Instance { get; private set; }

        static TormeraAppState()
        {
            Instance = new TormeraAppState();
            Instance.Initialize();
        }

        private void Initialize()
        {
            TormeraRunningStateChangedEvent += new EventHandler(TormeraAppState_TormeraRunningStateChangedEvent);
            AddExitedEventHandlerToTormeraProcess();
        }

        /// <summary>
        /// Hooking again on InStartup lets a restarted Tormera process report its exit, since the
        /// earlier hook was on the old process.
        /// </summary>
        void TormeraAppState_TormeraRunningStateChangedEvent(object sender, EventArgs e)
        {
            if (TormeraRunningState == AppState.AppState_InStartup)
            {
                AddExitedEventHandlerToTormeraProcess();
            }
        }

        /// <summary>
        /// Does nothing if no process is found. Any exception from enabling events or subscribing
        /// is swallowed, which leaves the state without an exit hook until the next InStartup.
        /// </summary>
        private void AddExitedEventHandlerToTormeraProcess()
        {
            Process tormeraProcess = PrineVikUtils.GetTormeraProcess();
            if (tormeraProcess != null)
            {
                try
                {
                    tormeraProcess.EnableRaisingEvents = true;
                    tormeraProcess.Exited += new EventHandler(tormeraProcess_Exited);
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// With no SynchronizingObject set here, Process raises Exited on a thread-pool thread, so
        /// the state change and every subscriber run on that thread.
        /// </summary>
        void tormeraProcess_Exited(object sender, EventArgs e)
        {
            TormeraRunningState = AppState.AppState_NotRunning;
        }

        private event EventHandler TormeraRunningStateChangedEvent;
        public event EventHandler TormeraRunningStateChanged
        {
            add
            {
                if (TormeraRunningStateChangedEvent == null)
                {
                    TormeraRunningStateChangedEvent = value;
                }
                else
                {
                    lock (TormeraRunningStateChangedEvent)
                    {
                        TormeraRunningStateChangedEvent += value;
                    }
                }
            }
            remove
            {
                if (TormeraRunningStateChangedEvent != null)
                {
                    lock (TormeraRunningStateChangedEvent)
                    {
                        TormeraRunningStateChangedEvent -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Called only from the setter when the value differs, so assigning the same state again
        /// raises nothing.
        /// </summary>
        private void raiseAppStateChangedEvent()
        {
            if (TormeraRunningStateChangedEvent != null)
            {
                TormeraRunningStateChangedEvent(this, new EventArgs());
            }
        }
    }
}
