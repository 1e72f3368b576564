namespace PrineVik
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The start of the tray: one instance per major version, autostart checked, then the hidden
    /// form runs the message loop while the tray icon shows.
    /// </summary>
    public static class Program
    {
        public static PrineVikForm mainForm;

        [STAThread]
        public static void Main()
        {
            if (PrineVikUtils.IsOtherInstanceRunning())
            {
                return;
            }

            PrineVikUtils.InitializeAutoStart();

            mainForm = new PrineVikForm();
            PrineVikIcon prineVikIcon = new PrineVikIcon();
            mainForm.SetNotifierIcon(prineVikIcon);
            try
            {
                Application.Run(mainForm);
            }
            finally
            {
                // Mono crashes in NotifyIcon's finalizer when the icon is left undisposed.
                prineVikIcon.Dispose();
            }
        }
    }
}
