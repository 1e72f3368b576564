/*
 * Holds the state behind a tray context menu: which commands are enabled, their captions, the
 * minimize mode, the auto-start flag and a list of items supplied by a server. The static
 * constructor creates the single instance. Its field initializers read the current Tormera process
 * state, configuration and resource strings, and its constructor subscribes to running-state and
 * registry-change events so those values are recomputed later. A setter raises DataModelChanged
 * only when its value really changes, so a view can subscribe once and re-read the properties on
 * each event. Server items go through MergeMenuItemsFromServer on the UI dispatcher, and
 * ItemClicked runs an item's action and clears its bold flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BelsaTra.Utils;
using Dialog_API;
using ManagedConfig;

namespace PrineVik
{
    class PrineVikMenuDataModel
    {
        /// <summary>
        /// Runs before the first access to Instance. The constructor it calls subscribes to
        /// app-state and registry events and starts the registry monitor, so those side effects
        /// happen once per process unless other code also calls the public constructor.
        /// </summary>
        static PrineVikMenuDataModel()
        {
            Instance = new PrineVikMenuDataModel();
        }

        public static PrineVikMenuDataModel Instance { get; private set; }

        private TormeraPlayerState playerState = new TormeraPlayerState();
        public TormeraPlayerState PlayerState
        {
            get { return playerState; }
        }

        /// <summary>
        /// Enabled when Tormera is fully stopped or fully ready, and disabled while it is starting
        /// up or shutting down. The running-state handler applies the same rule.
        /// </summary>
        private bool startOrShowAvailable = (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_NotRunning) ||
                            (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready);
        public bool StartOrShowAvailable
        {
            get { return startOrShowAvailable; }
            set 
            {
                if (startOrShowAvailable != value)
                {
                    startOrShowAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// Picks the show caption when a Tormera process exists and the start caption otherwise.
        /// The resource key is resolved here once and again on each running-state change.
        /// </summary>
        private string startOrShowCaption = (PrineVikUtils.IsTormeraRunning() ?
                                PrineVikResourceManager.Instance.GetString("IDS_SHOW_TORMERA") :
                                PrineVikResourceManager.Instance.GetString("IDS_START_TORMERA"));
        public string StartOrShowCaption
        {
            get { return startOrShowCaption; }
            set
            {
                if (startOrShowCaption != value)
                {
                    startOrShowCaption = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// Starts false, and no code in this class recomputes it; only its setter changes it.
        /// </summary>
        private bool stopAllAvailable;
        public bool StopAllAvailable
        {
            get { return stopAllAvailable; }
            set 
            {
                if (stopAllAvailable != value)
                {
                    stopAllAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// At construction these follow the process check, which matches AppState_Ready, because
        /// TormeraAppState starts as Ready exactly when that same check succeeds. Later updates in
        /// the running-state handler require the Ready state.
        /// </summary>
        private bool minimizeBehaviorAvailable = PrineVikUtils.IsTormeraRunning();
        public bool MinimizeBehaviorAvailable
        {
            get { return minimizeBehaviorAvailable; }
            set
            {
                if (minimizeBehaviorAvailable != value)
                {
                    minimizeBehaviorAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// Read from the common config at construction: a true minimize-to-tray setting maps to the
        /// tray value and false maps to the taskbar value. The setter updates only this model and
        /// raises the event.
        /// </summary>
        private MinimizeBehavior minimizeBehavior = (PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getMinimizeToTray()? 
                    MinimizeBehavior.MinimizeBehavior_MinimizeInTray : MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar);
        public MinimizeBehavior TormeraMinimizeBehavior
        {
            get { return minimizeBehavior; }
            set
            {
                if (minimizeBehavior != value)
                {
                    minimizeBehavior = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private bool minimizeAvailable = PrineVikUtils.IsTormeraRunning();
        public bool MinimizeAvailable
        {
            get { return minimizeAvailable; }
            set
            {
                if (minimizeAvailable != value)
                {
                    minimizeAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private bool closeAvailable = PrineVikUtils.IsTormeraRunning();
        public bool CloseAvailable
        {
            get { return closeAvailable; }
            set
            {
                if (closeAvailable != value)
                {
                    closeAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// The update and buy-now buttons start hidden, with default captions and null tool tips,
        /// and change only through their setters.
        /// </summary>
        private bool updateButtonAvailable;
        public bool UpdateButtonAvailable
        {
            get { return updateButtonAvailable; }
            set
            {
                if (updateButtonAvailable != value)
                {
                    updateButtonAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private string updateButtonCaption = PrineVikResourceManager.Instance.GetString("IDS_UPDATE_AVAILABLE");
        public string UpdateButtonCaption
        {
            get { return updateButtonCaption; }
            set
            {
                if (updateButtonCaption != value)
                {
                    updateButtonCaption = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private string updateButtonToolTip;
        public string UpdateButtonToolTip
        {
            get { return updateButtonToolTip; }
            set
            {
                if (updateButtonToolTip != value)
                {
                    updateButtonToolTip = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private bool buyNowButtonAvailable;
        public bool BuyNowButtonAvailable
        {
            get { return buyNowButtonAvailable; }
            set
            {
                if (buyNowButtonAvailable != value)
                {
                    buyNowButtonAvailable = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private string buyNowButtonCaption = PrineVikResourceManager.Instance.GetString("IDS_BUY_NOW");
        public string BuyNowButtonCaption
        {
            get { return buyNowButtonCaption; }
            set
            {
                if (buyNowButtonCaption != value)
                {
                    buyNowButtonCaption = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        private string buyNowButtonToolTip;
        public string BuyNowButtonToolTip
        {
            get { return buyNowButtonToolTip; }
            set
            {
                if (buyNowButtonToolTip != value)
                {
                    buyNowButtonToolTip = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// Seeded from the same check that RegistryValueChanged repeats.
        /// </summary>
        private bool isAutoStartEnabled = PrineVikUtils.IsAutoStartEnabled();
        public bool IsAutoStartEnabled
        {
            get { return isAutoStartEnabled; }
            set
            {
                if (isAutoStartEnabled != value)
                {
                    isAutoStartEnabled = value;
                    raiseDataModelChangedEvent();
                }
            }
        }

        /// <summary>
        /// Working list that MergeMenuItemsFromServer refills and ItemClicked searches. The public
        /// MenuItemsFromServer property holds a separate list instance that is published to
        /// listeners.
        /// </summary>
        private List<UpdateBlockContextMenu> menuItemsFromServer = new List<UpdateBlockContextMenu>();

        /// <summary>
        /// Subscribes before starting the registry monitor, so a change reported right after Start
        /// reaches RegistryValueChanged. MenuItemsFromServer starts empty, so the first merge of a
        /// non-empty list counts as a change.
        /// </summary>
        public PrineVikMenuDataModel()
        {
            TormeraAppState.Instance.TormeraRunningStateChanged +=
                new EventHandler(TormeraAppState_TormeraRunningStateChanged);
            PrineVikRegistryMonitor.Instance.RegistryValueChanged += new EventHandler(RegistryValueChanged);
            PrineVikRegistryMonitor.Instance.Start();
            MenuItemsFromServer = new List<UpdateBlockContextMenu>();
        }

        /// <summary>
        /// Recomputes every state-dependent property. Each setter may raise DataModelChanged on its
        /// own, and the final raise is unconditional, so one state change yields between one and
        /// six events. Example: going from Ready to InShutdown turns StartOrShowAvailable,
        /// MinimizeAvailable, CloseAvailable and MinimizeBehaviorAvailable false, and each of those
        /// raises before the final raise.
        /// </summary>
        void TormeraAppState_TormeraRunningStateChanged(object sender, EventArgs e)
        {
            StartOrShowAvailable = (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_NotRunning) ||
                                (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready);
            StartOrShowCaption = (PrineVikUtils.IsTormeraRunning() ? 
                                PrineVikResourceManager.Instance.GetString("IDS_SHOW_TORMERA") : 
                                PrineVikResourceManager.Instance.GetString("IDS_START_TORMERA"));
            MinimizeAvailable = (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready);
            CloseAvailable = (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready);
            MinimizeBehaviorAvailable = (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_Ready);
            raiseDataModelChangedEvent();
        }

        /// <summary>
        /// Null check first, then a lock on the current delegate.
        /// </summary>
        private event EventHandler DataModelChangedEvent;
        /// <summary>
        /// Subscribers are called synchronously on whatever thread changes a property. That is the
        /// dispatcher thread for server items and, otherwise, the thread that raised the
        /// running-state or registry event.
        /// </summary>
        public event EventHandler DataModelChanged
        {
            add
            {
                if (DataModelChangedEvent == null)
                {
                    DataModelChangedEvent = value;
                }
                else
                {
                    lock (DataModelChangedEvent)
                    {
                        DataModelChangedEvent += value;
                    }
                }
            }
            remove
            {
                if (DataModelChangedEvent != null)
                {
                    lock (DataModelChangedEvent)
                    {
                        DataModelChangedEvent -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Calls the subscribers in order. An exception from one skips the rest and propagates to
        /// the setter's caller.
        /// </summary>
        private void raiseDataModelChangedEvent()
        {
            if (DataModelChangedEvent != null)
            {
                DataModelChangedEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Only turns the config flag on; when auto-start is found disabled, the config is left as
        /// it was.
        /// </summary>
        private void RegistryValueChanged(object sender, EventArgs e)
        {
            IsAutoStartEnabled = PrineVikUtils.IsAutoStartEnabled();
            if (IsAutoStartEnabled)
            {
                PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setStartPrineVikWithWindows(true);
            }
        }

        public List<UpdateBlockContextMenu> MenuItemsFromServer { get; private set; }

        /// <summary>
        /// Runs synchronously on the UI dispatcher, so the working list and the published list are
        /// changed on one thread. A null argument empties the list. Items whose uid was stored as
        /// un-bolded have IsBold forced to false, so a highlight cleared by a click stays cleared
        /// across refreshes.
        /// </summary>
        public void MergeMenuItemsFromServer(List<UpdateBlockContextMenu> listOnServer)
        {
            UIDispatcher.Invoke(new Action(() => 
            {
                menuItemsFromServer.Clear();
                if (listOnServer != null)
                {
                    // Iterates a copy, so changes to the caller's list object during the loop
                    // cannot disturb it.
                    List<UpdateBlockContextMenu> listOnServerClone = new List<UpdateBlockContextMenu>(listOnServer);
                    foreach (UpdateBlockContextMenu item in listOnServerClone)
                    {
                        if (item.ActionID != null && !string.IsNullOrEmpty(item.ActionID.uid) && 
                            ActionIDsConfig.Instance.GetUnBold(item.ActionID.uid))
                        {
                            item.IsBold = false;
                        }
                        menuItemsFromServer.Add(item);
                    }
                }
                // The lists differ if their counts differ, or if at some index either ActionID is
                // null or the uid, MenuText1 or IsBold differs. Example: old [A, B bold] and new
                // [A, B not bold] have equal counts, but index 1 differs in IsBold, so a new list
                // is published.
                bool isChanged = menuItemsFromServer.Count != MenuItemsFromServer.Count;
                if (!isChanged)
                {
                    for (int i = 0; i < menuItemsFromServer.Count; i++)
                    {
                        UpdateBlockContextMenu firstItem = menuItemsFromServer[i];
                        UpdateBlockContextMenu secondItem = MenuItemsFromServer[i];
                        if (firstItem.ActionID == null || secondItem.ActionID == null ||
                            firstItem.ActionID.uid != secondItem.ActionID.uid || 
                            firstItem.MenuText1 != secondItem.MenuText1 || firstItem.IsBold != secondItem.IsBold)
                        {
                            isChanged = true;
                            break;
                        }
                    }
                }
                // Publishes a fresh list instance rather than changing the old one, so a listener
                // still holding the previous list keeps the contents it read.
                if (isChanged)
                {
                    MenuItemsFromServer = new List<UpdateBlockContextMenu>(menuItemsFromServer);
                    raiseDataModelChangedEvent();
                }
            }));
        }

        /// <summary>
        /// Acts only on the first working-list item with the given uid. A null or empty uid, or no
        /// match, does nothing. The action runs later through BeginInvoke, so this method returns
        /// before it completes.
        /// </summary>
        public void ItemClicked(string uid)
        {
            if (!string.IsNullOrEmpty(uid))
            {
                foreach (UpdateBlockContextMenu item in menuItemsFromServer)
                {
                    if (item.ActionID != null && item.ActionID.uid == uid)
                    {
                        UIDispatcher.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // The item is un-bolded only when GetAction returns true. The uid
                                // is persisted so the next merge keeps the item plain, and the
                                // list is republished so listeners redraw.
                                if (DialogAPI.Instance.GetAction(item.ActionID))
                                {
                                    if (item.IsBold)
                                    {
                                        item.IsBold = false;
                                        ActionIDsConfig.Instance.SetUnBold(uid, true);
                                        MenuItemsFromServer = new List<UpdateBlockContextMenu>(menuItemsFromServer);
                                        raiseDataModelChangedEvent();
                                    }
                                }
                            }));
                        break;
                    }
                }
            }
        }
    }
}
