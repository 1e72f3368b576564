namespace PrineVik
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using BelsaTra.Utils;
    using Dialog_API;

    /// <summary>
    /// The tray icon with its context menu; a bubble is a balloon tip, and clicking it runs the
    /// bubble's action through the Dialog API, as a server menu item click does.
    /// </summary>
    public class PrineVikIcon : IDisposable
    {
        private NotifyIcon notifyIcon = new NotifyIcon();

        private string bubbleActionUid;

        public PrineVikIcon()
        {
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = "PrineVik";
            notifyIcon.ContextMenuStrip = new PrineVikMenu().Create();
            notifyIcon.BalloonTipClicked += notifyIcon_BalloonTipClicked;
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Called from the polling thread, so the balloon is shown on the UI thread.
        /// </summary>
        public void ShowSystemBubble(string caption, string text, int timeout, string actionUid, string actionSource)
        {
            UIDispatcher.Dispatcher.BeginInvoke((Action)(delegate
            {
                bubbleActionUid = actionUid;
                notifyIcon.ShowBalloonTip(timeout, caption, text, ToolTipIcon.Info);
            }));
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(bubbleActionUid))
            {
                DialogAPI.Instance.GetAction(new ActionID { uid = bubbleActionUid });
            }
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
