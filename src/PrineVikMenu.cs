namespace PrineVik
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using BelsaTra.Utils;

    /// <summary>
    /// implements Tormera tray icon and menu
    /// </summary>
    public class PrineVikMenu
    {
        /// <summary>
        /// menu item start or show tormera
        /// </summary>
        private ToolStripMenuItem startOrShowTormeraMenuItem;

        /// <summary>
        /// menu item buy now
        /// </summary>
        private ToolStripMenuItem buyNowMenuItem;

        /// <summary>
        /// menu item update available
        /// </summary>
        private ToolStripMenuItem updateAvailableMenuItem;

        /// <summary>
        /// menu item play
        /// </summary>
        private ToolStripMenuItem playMenuItem;

        /// <summary>
        /// menu item stop
        /// </summary>
        private ToolStripMenuItem stopMenuItem;

        /// <summary>
        /// menu item pause
        /// </summary>
        private ToolStripMenuItem pauseMenuItem;

        /// <summary>
        /// menu item next
        /// </summary>
        private ToolStripMenuItem nextMenuItem;

        /// <summary>
        /// menu item prev
        /// </summary>
        private ToolStripMenuItem prevMenuItem;

        /// <summary>
        /// menu item stop all
        /// </summary>
        private ToolStripMenuItem stopAllMenuItem;

        /// <summary>
        /// menu item minimize behavior
        /// </summary>
        private ToolStripMenuItem minimizeBehaviorMenuItem;

        /// <summary>
        /// menu item minimize Tormera
        /// </summary>
        private ToolStripMenuItem minimizeMenuItem;

        /// <summary>
        /// menu item close Tormera
        /// </summary>
        private ToolStripMenuItem closeTormeraMenuItem;

        /// <summary>
        /// separator below the server menu items
        /// </summary>
        private ToolStripSeparator separatorAboveStartStop;

        /// <summary>
        /// menu item close 
        /// </summary>
        private ToolStripMenuItem closeMenuItem;

        /// <summary>
        /// menu item auto start 
        /// </summary>
        private ToolStripMenuItem autoStartMenuItem;

        /// <summary>
        /// reference to the Context Menu
        /// </summary>
        private ContextMenuStrip thisMenu;

        /// <summary>
        /// holds the list of server the menu items
        /// </summary>
        private List<ToolStripMenuItem> listServerMenuItems = new List<ToolStripMenuItem>();

        /// <summary>
        /// request closing the menu on mouse up
        /// </summary>
        private bool closeMenu = true;

        /// <summary>
        /// resference to a data model presenting the menu items
        /// </summary>
        private PrineVikMenuDataModel dataModel = PrineVikMenuDataModel.Instance;

        /// <summary>
        /// thread for delayed initialize call
        /// </summary>
        private Thread menuOpeningThread;

        /// <summary>
        /// synchronization object for menu opening thread creation
        /// </summary>
        private object menuOpeningThreadLocker = new object();

        /// <summary>
        /// creates the context menu
        /// </summary>
        /// <returns>the context menu</returns>
        public ContextMenuStrip Create()
        {
            // subscribe to player state changed data model event
            dataModel.PlayerState.PlayerStateChanged += PlayerStateChanged;

            // subscribe to data model event
            dataModel.DataModelChanged += dataModel_DataModelChanged;

            // subscribe to notification about Tormera state
            TormeraAppState.Instance.TormeraRunningStateChanged += TormeraAppState_TormeraRunningStateChanged;

            // create the menu
            var menu = new ContextMenuStrip();
            // The Closing handler cancels a close after a checkable item is pressed. The Opening
            // handler starts the background dialog-API initialization each time the menu opens.
            menu.Closing += menu_Closing;
            menu.Opening += menu_Opening;

            // create the menu items
            separatorAboveStartStop = new ToolStripSeparator();
            // Server-supplied items are inserted at index 0, above this separator. It stays hidden
            // until at least one of them exists.
            separatorAboveStartStop.Visible = false;
            menu.Items.Add(separatorAboveStartStop);

            // start Tormera
            startOrShowTormeraMenuItem = new ToolStripMenuItem();
            // Initial text and state are read from the data model here. Later changes arrive
            // through dataModel_DataModelChanged.
            startOrShowTormeraMenuItem.Text = dataModel.StartOrShowCaption;
            startOrShowTormeraMenuItem.Enabled = dataModel.StartOrShowAvailable;
            startOrShowTormeraMenuItem.Click += startOrShowTormera_Click;
            menu.Items.Add(startOrShowTormeraMenuItem);

            // buy now button
            buyNowMenuItem = new ToolStripMenuItem();
            buyNowMenuItem.Text = PrineVikMenuDataModel.Instance.BuyNowButtonCaption;
            buyNowMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.BuyNowButtonToolTip;
            // Buy now and update items are hidden, not disabled, when unavailable. Visibility is
            // the only state the data model controls for them.
            buyNowMenuItem.Visible = PrineVikMenuDataModel.Instance.BuyNowButtonAvailable;
            buyNowMenuItem.Click += buyNow_Click;
            menu.Items.Add(buyNowMenuItem);

            // update available button
            updateAvailableMenuItem = new ToolStripMenuItem();
            updateAvailableMenuItem.Text = PrineVikMenuDataModel.Instance.UpdateButtonCaption;
            updateAvailableMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.UpdateButtonToolTip;
            updateAvailableMenuItem.Visible = PrineVikMenuDataModel.Instance.UpdateButtonAvailable;
            updateAvailableMenuItem.Click += updateAvailable_Click;
            menu.Items.Add(updateAvailableMenuItem);

            // separator
            ToolStripSeparator separator = new ToolStripSeparator();
            menu.Items.Add(separator);

            // play
            playMenuItem = new ToolStripMenuItem();
            // Captions come from the resource manager. Pause swaps to the resume caption in
            // PlayerStateChanged while playback is paused.
            playMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PLAY");
            playMenuItem.Enabled = dataModel.PlayerState.PlayEnabled;
            playMenuItem.Click += play_Click;
            menu.Items.Add(playMenuItem);

            // stop
            stopMenuItem = new ToolStripMenuItem();
            stopMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_STOP");
            stopMenuItem.Enabled = dataModel.PlayerState.StopEnabled;
            stopMenuItem.Click += stop_Click;
            menu.Items.Add(stopMenuItem);

            // pause
            pauseMenuItem = new ToolStripMenuItem();
            pauseMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PAUSE");
            pauseMenuItem.Enabled = dataModel.PlayerState.PauseEnabled;
            pauseMenuItem.Click += pause_Click;
            menu.Items.Add(pauseMenuItem);

            // next
            nextMenuItem = new ToolStripMenuItem();
            nextMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_NEXT");
            nextMenuItem.Enabled = dataModel.PlayerState.NextEnabled;
            nextMenuItem.Click += next_Click;
            menu.Items.Add(nextMenuItem);

            // previous
            prevMenuItem = new ToolStripMenuItem();
            prevMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PREVIOUS");
            prevMenuItem.Enabled = dataModel.PlayerState.PreviousEnabled;
            prevMenuItem.Click += previous_Click;
            menu.Items.Add(prevMenuItem);

            // separator
            separator = new ToolStripSeparator();
            menu.Items.Add(separator);

            // stop all
            stopAllMenuItem = new ToolStripMenuItem();
            stopAllMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_STOP_ALL");
            stopAllMenuItem.Enabled = dataModel.StopAllAvailable;
            stopAllMenuItem.Click += stopAll_Click;
            menu.Items.Add(stopAllMenuItem);

            // separator
            separator = new ToolStripSeparator();
            menu.Items.Add(separator);

            // minimize behavior
            minimizeBehaviorMenuItem = new ToolStripMenuItem();
            minimizeBehaviorMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_MINIMIZE_BEHAVIOR");
            minimizeBehaviorMenuItem.Enabled = dataModel.MinimizeBehaviorAvailable;
            // Checked means minimize-to-tray. Any other behavior value shows as unchecked.
            minimizeBehaviorMenuItem.Checked = (dataModel.TormeraMinimizeBehavior == MinimizeBehavior.MinimizeBehavior_MinimizeInTray);
            // CheckOnClick flips Checked before Click is raised, so minimizeBehavior_Click sees
            // the new value.
            minimizeBehaviorMenuItem.CheckOnClick = true;
            minimizeBehaviorMenuItem.Click += minimizeBehavior_Click;
            // MouseDown runs before the menu tries to close. It clears closeMenu so menu_Closing
            // cancels that one close and the menu stays open.
            minimizeBehaviorMenuItem.MouseDown += minimizeBehaviorMenuItem_MouseDown;
            menu.Items.Add(minimizeBehaviorMenuItem);

            // minimize Tormera
            minimizeMenuItem = new ToolStripMenuItem();
            minimizeMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_MINIMIZE_TORMERA");
            minimizeMenuItem.Enabled = dataModel.MinimizeAvailable;
            minimizeMenuItem.Click += minimize_Click;
            menu.Items.Add(minimizeMenuItem);

            // close Tormera
            closeTormeraMenuItem = new ToolStripMenuItem();
            closeTormeraMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_CLOSE_TORMERA");
            closeTormeraMenuItem.Enabled = dataModel.CloseAvailable;
            closeTormeraMenuItem.Click += closeTormera_Click;
            menu.Items.Add(closeTormeraMenuItem);

            // separator
            separator = new ToolStripSeparator();
            menu.Items.Add(separator);

            // close tray icon
            closeMenuItem = new ToolStripMenuItem();
            closeMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_CLOSE_TORMERA_TRAY");
            closeMenuItem.Click += close_Click;
            menu.Items.Add(closeMenuItem);

            // auto start
            autoStartMenuItem = new ToolStripMenuItem();
            autoStartMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_TORMERA_TRAY_AUTO_START");
            // As with minimize behavior, Checked already holds the new value when autoStart_Click
            // runs.
            autoStartMenuItem.CheckOnClick = true;
            autoStartMenuItem.Checked = PrineVikMenuDataModel.Instance.IsAutoStartEnabled;
            autoStartMenuItem.Click += autoStart_Click;
            // Keeps the menu open after the auto start toggle, the same way as for minimize
            // behavior.
            autoStartMenuItem.MouseDown += autoStartMenuItem_MouseDown;
            menu.Items.Add(autoStartMenuItem);

            // Until this field is set, dataModel_DataModelChanged updates the fixed items but
            // skips the server item rebuild.
            thisMenu = menu;

            return menu;
        }

        /// <summary>
        /// called before the menu is opened, can be used for preparation of menu items
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The lock and the null check ensure at most one worker thread exists. Opening the
            // menu again while a call is still pending starts nothing new.
            lock (menuOpeningThreadLocker)
            {
                try
                {
                    // we start the delayed initialization execution in a separate thread
                    // we are in the gui thread, executing rpc calls would block the gui, so we use a separate thread
                    if (menuOpeningThread == null)
                    {
                        // The call runs on a worker thread because the RPC can block while the
                        // main application is not running or there is no internet connection.
                        // Running it here would freeze the menu.
                        menuOpeningThread = new Thread(threadCallDialogAPIIfItWasNotCalledYet);
                        menuOpeningThread.Start();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// delayed initialization for rpc command to dialog api that require internet connection etc...
        /// if the method was called before, nothing will be done because the call is not required again
        /// this method is executed in a worker thread because it calls a rpc that might block if no tormera is running or there is no internet connection
        /// </summary>
        private void threadCallDialogAPIIfItWasNotCalledYet()
        {
            // Whether any work is actually done is decided inside the initializer. This thread
            // only runs it.
            DialogAPIDelayedInitializer.Instance.CallDialogAPIIfItWasNotCalledYet();

            // Clearing the field under the same lock lets the next menu opening start a new thread
            // once this one has finished.
            lock (menuOpeningThreadLocker)
            {
                menuOpeningThread = null;    
            }
        }

        /// <summary>
        /// remote - start or show tormera depending on the current running state
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void startOrShowTormera_Click(object sender, EventArgs e)
        {
            // A running instance is asked to show itself. Otherwise a new instance is launched, so
            // there is never a second launch while one is running.
            if (PrineVikUtils.IsTormeraRunning())
            {
                TormeraAppNotifier.Instance.NotifyShowTormera();
            }
            else
            {
                PrineVikUtils.StartTormera();
            }
        }

        /// <summary>
        /// inform menu user about a buy now button click
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void buyNow_Click(object sender, EventArgs e)
        {
            // With the main application running, the request goes to it. Otherwise the dialog API
            // shows the dialog directly in demo mode.
            if (PrineVikUtils.IsTormeraRunning())
            {
                // if tormera is running we notify tormera to do it for us
                TormeraAppNotifier.Instance.NotifyShowBuyNowDialog();
            }
            else
            {
                // if tormera is not running we can also send the message to the audilas dialog api
                Dialog_API.DialogAPI.Instance.ShowBuyNowDialog(MessageBoxXEnums.BuyNowParam.BuyNowParam_Demo);
            }
        }

        /// <summary>
        /// inform menu user about an update available button click
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void updateAvailable_Click(object sender, EventArgs e)
        {
            // Same split as buy now: the running application handles the request, otherwise the
            // dialog API shows the update dialog.
            if (PrineVikUtils.IsTormeraRunning())
            {
                // if tormera is running we notify tormera to do it for us
                TormeraAppNotifier.Instance.NotifyShowUpdateDialog();
            }
            else
            {
                // if tormera is not running we can also send the message to the audilas dialog api
                Dialog_API.DialogAPI.Instance.ShowUpdateDialog();
            }
        }

        /// <summary>
        /// notify tormera about play command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void play_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Play);
        }

        /// <summary>
        /// notify tormera about stop command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void stop_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Stop);
        }

        /// <summary>
        /// notify tormera about pause command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void pause_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Pause);
        }

        /// <summary>
        /// notify tormera about next command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void next_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Next);
        }

        /// <summary>
        /// notify tormera about prev command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void previous_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Previous);
        }

        /// <summary>
        /// notify tormera about stop all command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void stopAll_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyStopAll();
        }

        /// <summary>
        /// notify tormera about change minimize behavior command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void minimizeBehavior_Click(object sender, EventArgs e)
        {
            // Checked has already been toggled by CheckOnClick. Checked sends minimize-in-tray,
            // unchecked sends minimize-to-taskbar.
            TormeraAppNotifier.Instance.NotifyChangeMinimizeBehavior(minimizeBehaviorMenuItem.Checked ? MinimizeBehavior.MinimizeBehavior_MinimizeInTray : MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar);
        }

        /// <summary>
        /// notify tormera about minimize command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void minimize_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyMinimizeTormera();
        }

        /// <summary>
        /// notify tormera about closle tormera command
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void closeTormera_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyShutdownTormera();
        }

        /// <summary>
        /// closes the tray icon application
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void close_Click(object sender, EventArgs e)
        {
            // This ends only the tray application. The main application is shut down separately
            // through closeTormera_Click.
            Application.Exit();
        }

        /// <summary>
        /// enables or disables the auto start
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void autoStart_Click(object sender, EventArgs e)
        {
            // Checked already reflects the click, so checked enables autostart and unchecked
            // disables it.
            if (autoStartMenuItem.Checked)
            {
                PrineVikUtils.EnableAutoStart();
            }
            else
            {
                PrineVikUtils.DisableAutoStart();
            }
        }

        /// <summary>
        /// player state has changed
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void PlayerStateChanged(object sender, System.EventArgs e)
        {
            // The event can be raised off the UI thread. BeginInvoke queues the update without
            // waiting, and the model is read when the delegate runs, not when the event fired.
            UIDispatcher.Dispatcher.BeginInvoke((Action)(delegate
            {
                // we are not in the Tormera process main thread and thus we are not allowed to access Tormera controls, we have to switch to Tormera main thread
                // that is realized by using the UIDispatcher
                playMenuItem.Enabled = dataModel.PlayerState.PlayEnabled;
                stopMenuItem.Enabled = dataModel.PlayerState.StopEnabled;
                pauseMenuItem.Enabled = dataModel.PlayerState.PauseEnabled;
                nextMenuItem.Enabled = dataModel.PlayerState.NextEnabled;
                prevMenuItem.Enabled = dataModel.PlayerState.PreviousEnabled;
                // The pause item doubles as resume. Its caption follows IsPaused, while its click
                // always sends the pause command.
                pauseMenuItem.Text = dataModel.PlayerState.IsPaused ? PrineVikResourceManager.Instance.GetString("IDS_RESUME") : PrineVikResourceManager.Instance.GetString("IDS_PAUSE");
            }));
        }

        /// <summary>
        /// data model has changed
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void dataModel_DataModelChanged(object sender, System.EventArgs e)
        {
            UIDispatcher.Dispatcher.BeginInvoke((Action)(delegate
            {
                // we are not in the Tormera process main thread and thus we are not allowed to access Tormera controls, we have to switch to Tormera main thread
                // that is realized by using the UIDispatcher
                startOrShowTormeraMenuItem.Enabled = dataModel.StartOrShowAvailable;
                startOrShowTormeraMenuItem.Text = dataModel.StartOrShowCaption;
                stopAllMenuItem.Enabled = dataModel.StopAllAvailable;
                minimizeBehaviorMenuItem.Enabled = dataModel.MinimizeBehaviorAvailable;
                minimizeMenuItem.Enabled = dataModel.MinimizeAvailable;
                closeTormeraMenuItem.Enabled = dataModel.CloseAvailable;
                minimizeBehaviorMenuItem.Checked = (dataModel.TormeraMinimizeBehavior == MinimizeBehavior.MinimizeBehavior_MinimizeInTray);

                // Buy now and update items get caption, tooltip and visibility together, so a
                // shown item never keeps stale text.
                buyNowMenuItem.Text = PrineVikMenuDataModel.Instance.BuyNowButtonCaption;
                buyNowMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.BuyNowButtonToolTip;
                buyNowMenuItem.Visible = PrineVikMenuDataModel.Instance.BuyNowButtonAvailable;

                updateAvailableMenuItem.Text = PrineVikMenuDataModel.Instance.UpdateButtonCaption;
                updateAvailableMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.UpdateButtonToolTip;
                updateAvailableMenuItem.Visible = PrineVikMenuDataModel.Instance.UpdateButtonAvailable;

                // Pushes the model's autostart state into the check mark. This overwrites any
                // local toggle made through CheckOnClick.
                autoStartMenuItem.Checked = PrineVikMenuDataModel.Instance.IsAutoStartEnabled;

                // add server menu items
                if (thisMenu != null)
                {
                    // remove the menu items from the menu
                    foreach (var menuItem in listServerMenuItems)
                    {
                        // Each previous server item is removed and its Click handler detached
                        // before the list is cleared. Otherwise a removed item would keep a
                        // reference to this handler. The item and a bold font made for it are
                        // released.
                        thisMenu.Items.Remove(menuItem);
                        menuItem.Click -= this.ServerMenuItem_Click;
                        if (menuItem.Font.Bold)
                        {
                            menuItem.Font.Dispose();
                        }
                        menuItem.Dispose();
                    }

                    listServerMenuItems.Clear();

                    // Hidden again before rebuilding. It is only re-shown if the new list has at
                    // least one entry, so an empty list leaves no stray separator.
                    separatorAboveStartStop.Visible = false;

                    // create new menu items and insert
                    for (var i = dataModel.MenuItemsFromServer.Count - 1; i >= 0; i--)
                    {
                        Dialog_API.UpdateBlockContextMenu itemInfo = dataModel.MenuItemsFromServer[i];

                        var menuItem = new ToolStripMenuItem();
                        menuItem.Text = itemInfo.MenuText1;
                        if (itemInfo.IsBold)
                        {
                            // A new Font is derived from the item's current font, changing only
                            // the style to bold.
                            Font fontBold = new Font(menuItem.Font, System.Drawing.FontStyle.Bold);
                            menuItem.Font = fontBold;
                        }
                        menuItem.Click += this.ServerMenuItem_Click;

                        // Items without an ActionID get no Tag. ServerMenuItem_Click then returns
                        // without doing anything, so such items are inert.
                        if (itemInfo.ActionID != null)
                        {
                            menuItem.Tag = itemInfo.ActionID.uid;
                        }

                        thisMenu.Items.Insert(0, menuItem);

                        // remember the menu items
                        listServerMenuItems.Add(menuItem);
                        // Shown once any server item is inserted, separating them from the fixed
                        // items below.
                        separatorAboveStartStop.Visible = true;
                    }
                }
            }));
        }

        /// <summary>
        /// server context menu item click - called when the user clicks on a context menu item that has been send to us by the server
        /// the dialogs api client delegates the handling to our data model, the data model invokes a rpc call to the server which defines what really has to be done here
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void ServerMenuItem_Click(object sender, EventArgs e)
        {
            // this might be called before the dialogs api is successfully connected if the user opens the context menu before First_Update is called
            // make sure the dialogs api is successfully connected before accessing it
            DialogAPIDelayedInitializer.Instance.InitializeComponentsNotRequiringInternetConnection();

            // Only ToolStripMenuItem senders with a string Tag reach the data model. Anything else
            // is ignored silently.
            var menuItem = sender as ToolStripMenuItem;
            if (menuItem == null)
            {
                return;
            }

            var actionID = menuItem.Tag as string;
            if (actionID == null)
            {
                return;
            }

            // The action uid is handed to the data model. The server side decides what the click
            // does.
            dataModel.ItemClicked(actionID);
        }

        /// <summary>
        /// notify tray icon about tormera running state changed
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void TormeraAppState_TormeraRunningStateChanged(object sender, EventArgs e)
        {
            // Not running, starting up and shutting down all count as not able to take player
            // commands. In any of these states every player item is switched off in the model.
            if (TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_NotRunning ||
                TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_InStartup ||
                TormeraAppState.Instance.TormeraRunningState == TormeraAppState.AppState.AppState_InShutdown)
            {
                dataModel.PlayerState.PlayEnabled = false;
                dataModel.PlayerState.StopEnabled = false;
                dataModel.PlayerState.PauseEnabled = false;
                dataModel.PlayerState.NextEnabled = false;
                dataModel.PlayerState.PreviousEnabled = false;
            }
        }

        /// <summary>
        /// keeps the menu open if a checkable item was clicked
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // A one-shot flag. A close is cancelled only right after a MouseDown on a checkable
            // item, and the reset lets the next close through.
            e.Cancel = !closeMenu;
            closeMenu = true;
        }

        /// <summary>
        /// requests keeping the menu open after the minimize behavior item was clicked
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void minimizeBehaviorMenuItem_MouseDown(object sender, MouseEventArgs e)
        {
            // The flag is consumed by the next menu_Closing call.
            closeMenu = false;
        }

        /// <summary>
        /// requests keeping the menu open after the auto start item was clicked
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        private void autoStartMenuItem_MouseDown(object sender, MouseEventArgs e)
        {
            closeMenu = false;
        }
    }

}
