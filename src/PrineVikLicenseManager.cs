namespace PrineVik
{
    using System.Collections.Generic;
    using ManagedConfig;
    using ManagedInterfaces;
    using BelsaTra.Utils;
    using RSLicenseManager;

    /// <summary>
    /// License manager for tray icon app
    /// </summary>
    public class PrineVikLicenseManager : ILicenseManager
    {
        /// <summary>
        /// holds a reference to a RSManagedLicenceManager for the real implementation
        /// </summary>
        private RSManagedLicenseManager licenseManager;

        /// <summary>
        /// holds the tormera config
        /// </summary>
        private ITormeraConfig tormeraConfig;

        /// <summary>
        /// get the current license key
        /// </summary>
        /// <returns>the current license key</returns>
        public string CurrentLicenseKey
        {
            get { return licenseManager.CurrentLicenseKey; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="tormeraConfig">configuration for tormera application</param>
        public PrineVikLicenseManager(ITormeraConfig tormeraConfig)
        {
            this.tormeraConfig = tormeraConfig;
            // All license calls delegate to this instance, which is built from the same
            // configuration object.
            this.licenseManager = new RSManagedLicenseManager(this.tormeraConfig);
            // License changes are forwarded so that the view and login settings are updated and
            // the main application is started.
            this.licenseManager.LicenseChanged += licenseManager_LicenseChanged;

            // License dialogs are owned by the desktop window, because this tray process passes no
            // window of its own.
            this.licenseManager.setParentWindow(User32.GetDesktopWindow());
        }

        /// <summary>
        /// Opens the "Buy now dialog"
        /// </summary>
        public void openBuyNowDialog()
        {
            this.licenseManager.openBuyNowDialog();
        }

        /// <summary>
        /// Opens the edit license Dialog
        /// </summary>
        /// <param name="dialogParams">Dialog Param</param>
        public void openEditLicenseDlg(LicenseEditDialogParams dialogParams)
        {
            this.licenseManager.openEditLicenseDlg(dialogParams);
        }

        /// <summary>
        /// Removes a license
        /// </summary>
        /// <param name="serialNumberIndex">Index of the license number to delete</param>
        public void removeLicense(int serialNumberIndex)
        {
            this.licenseManager.removeLicense(serialNumberIndex);
        }

        /// <summary>
        /// Is used by EditLicense dialog to get the license card display List
        /// </summary>
        /// <returns>Unsorted List of license display Info</returns>
        public List<ManagedInterfaces.LicenseData> getLicensesDisplayList()
        {
            return this.licenseManager.getLicensesDisplayList();
        }

        /// <summary>
        /// gets the sorted license dtail info list
        /// </summary>
        /// <returns>List of licenses with detailed info</returns>
        public List<ManagedInterfaces.LicenseDetailedInfo> getLicensesDetailedListSorted()
        {
            return this.licenseManager.getLicensesDetailedListSorted();
        }

        /// <summary>
        /// checks teh license key and returns license errors
        /// </summary>
        /// <param name="license">license key</param>
        /// <returns>License error</returns>
        public ManagedInterfaces.LicenseError CheckLicense(string license)
        {
            return this.licenseManager.CheckLicense(license);
        }

        /// <summary>
        /// get the HWND of the parent window to show the license info dialog
        /// </summary>
        /// <returns>WHND of the parent window</returns>
        public long getHWNDParent()
        {
            // Same desktop window handle as given to the inner license manager, returned as a
            // number.
            return User32.GetDesktopWindow().ToInt32();
        }

        /// <summary>
        /// Registers a new license key
        /// </summary>
        /// <param name="license">key to register</param>
        /// <param name="managedAction">action after the license was sucessfully registered</param>
        /// <param name="productName">name of the product to register</param>
        public void RegisterLicense(string license, ManagedInterfaces.EnumActionAfterLicenseOk managedAction, string productName)
        {
            this.licenseManager.RegisterLicense(license, managedAction, productName);
        }

        /// <summary>
        /// Check if cuttent license contains abo only license option
        /// </summary>
        /// <returns>True if license contain abo only license option</returns>
        public bool IsLicenseContainingAbo()
        {
            return this.licenseManager.IsLicenseContainingAbo();
        }

        /// <summary>
        /// changes the view
        /// </summary>
        /// <param name="newView">The new view</param>
        public void ChangeView(int newView)
        {
            // The view is written to the configuration and the tab visibility reset before the
            // inner license manager switches view. This way the configuration already holds the
            // new view at that point.
            PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setTormeraView(newView);
            VisibleTabsConfig.Instance.ResetToDefaults();

            this.licenseManager.ChangeView(newView);

            // The main application is launched only if it is not running. A running instance is
            // not restarted here.
            if (!PrineVikUtils.IsTormeraRunning())
            {
                PrineVikUtils.StartTormera();
            }
        }

        /// <summary>
        /// Gets the best feature level for a license
        /// <param name="feature">The feature to check license for</param>
        /// <returns> the highest featur level of the license for the given feature</returns>
        /// </summary>
        public int GetBestFeatureLevel(int feature)
        {
            return this.licenseManager.GetBestFeatureLevel(feature);
        }

        /// <summary>
        /// Overrides startup and exit flags
        /// for registered or unregistered.
        /// </summary>
        /// <param name="overrideValueForStartup"> overridenstartup value</param>
        /// <param name="overrideValueForExit"> overriden exit value</param>
        public void OverrideStartupAndExitFlags(int overrideValueForStartup, int overrideValueForExit)
        {
            this.licenseManager.OverrideStartupAndExitFlags(overrideValueForStartup, overrideValueForExit);
        }

        /// <summary>
        /// Adjuste buy now state by license
        /// </summary>
        /// <param name="currentState">current buy now state</param>
        /// <returns>new buy now state</returns>
        public ManagedInterfaces.EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(ManagedInterfaces.EnumBuyNowButtonStateType currentState)
        {
            return this.licenseManager.AdjustBuyNowStateByLicense(currentState);
        }

        /// <summary>
        /// Shows the buy now dialog at app start
        /// </summary>
        public void ShowBuyNowAppStart()
        {
            this.licenseManager.ShowBuyNowAppStart();
        }

        /// <summary>
        /// Gets the preferred view
        /// </summary>
        public int GetPreferredView()
        {
            return this.licenseManager.GetPreferredView();
        }

        /// <summary>
        /// gets the name of the product for a license key
        /// </summary>
        /// <param name="key">licemsr key</param>
        /// <returns>name of the product</returns>
        public string GetProductNameForLicense(string key)
        {
            return this.licenseManager.GetProductNameForLicense(key);
        }

         /// <summary>
        /// gets the product version for a license key
        /// </summary>
        /// <param name="key">licemsr key</param>
        /// <returns>version of the product</returns>
        public string GetProductVersionForLicense(string key)
        {
            return this.licenseManager.GetProductVersionForLicense(key);
        }

        /// <summary>
        /// Invoked after the license changed
        /// </summary>
        private void licenseManager_LicenseChanged(object sender, LicenseChangedEventArgs e)
        {
            // Only the show-options action sets the login dialog flag for the next start. Other
            // actions leave it unchanged.
            if (e.Action == EnumActionAfterLicenseOk.MacMv_ActionAfterLicenseOK_ShowOptions)
            {
                PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setShowLoginDialogOnAppStart(true);
            }

            // After any license change, the view becomes the license manager's preferred view and
            // the tab visibility returns to defaults. The main application is then started if
            // needed.
            PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setTormeraView(this.licenseManager.GetPreferredView());
            VisibleTabsConfig.Instance.ResetToDefaults();

            if (!PrineVikUtils.IsTormeraRunning())
            {
                PrineVikUtils.StartTormera();
            }
        }

        /// <summary>
        /// Tells you if the registered license is a demo license
        /// </summary>
        /// <returns>true if the license is a demo license</returns>
        public bool IsDemoLicense()
        {
            return this.licenseManager.IsDemoLicense();
        }
    }
}
