// Stand-ins for the maker's licence libraries (ManagedInterfaces, RSLicenseManager,
// BelsaTra.LicenseDialogs) and LicenseNotifier's internet flag. The licence stand-in always
// refuses: no key is valid, the licence is the demo one, and it never raises LicenseChanged.
namespace ManagedInterfaces
{
    using System.Collections.Generic;

    public enum EnumBuyNowButtonStateType
    {
        buynowEnabled,
        buynowDisabled
    }

    public enum EnumActionAfterLicenseOk
    {
        MacMv_ActionAfterLicenseOK_None,
        MacMv_ActionAfterLicenseOK_ShowOptions
    }

    public enum LicenseError
    {
        LicenseError_None,
        LicenseError_InvalidKey
    }

    public class LicenseData
    {
    }

    public class LicenseDetailedInfo
    {
    }

    public class LicenseEditDialogParams
    {
    }

    /// <summary>
    /// What the Dialog API calls on the licence manager it is given.
    /// </summary>
    public interface ILicenseManager
    {
        EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState);
        void openBuyNowDialog();
    }
}

namespace RSLicenseManager
{
    using System;
    using System.Collections.Generic;
    using BelsaTra.Utils;
    using ManagedConfig;
    using ManagedInterfaces;

    public class LicenseChangedEventArgs : EventArgs
    {
        public EnumActionAfterLicenseOk Action { get; set; }
    }

    public class RSManagedLicenseManager
    {
        private int view;
        private int startupFlag;
        private int exitFlag;
        private IntPtr parentWindow;

        public RSManagedLicenseManager(ITormeraConfig config)
        {
        }

        public event EventHandler<LicenseChangedEventArgs> LicenseChanged;

        public string CurrentLicenseKey
        {
            get { return string.Empty; }
        }

        public void setParentWindow(IntPtr window) { parentWindow = window; }

        public void openBuyNowDialog()
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Buy now dialog: nothing can be bought here, the licence stays demo");
        }

        public void openEditLicenseDlg(LicenseEditDialogParams dialogParams)
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Edit licence dialog: no key can be entered here");
        }

        public void removeLicense(int serialNumberIndex) { }
        public List<LicenseData> getLicensesDisplayList() { return new List<LicenseData>(); }
        public List<LicenseDetailedInfo> getLicensesDetailedListSorted() { return new List<LicenseDetailedInfo>(); }
        public LicenseError CheckLicense(string license) { return LicenseError.LicenseError_InvalidKey; }
        public void RegisterLicense(string license, EnumActionAfterLicenseOk managedAction, string productName) { }
        public bool IsLicenseContainingAbo() { return false; }
        public void ChangeView(int newView) { view = newView; }
        public int GetBestFeatureLevel(int feature) { return 0; }
        public void OverrideStartupAndExitFlags(int overrideValueForStartup, int overrideValueForExit)
        {
            startupFlag = overrideValueForStartup;
            exitFlag = overrideValueForExit;
        }
        public EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState) { return currentState; }
        public void ShowBuyNowAppStart() { openBuyNowDialog(); }
        public int GetPreferredView() { return view; }
        public string GetProductNameForLicense(string key) { return string.Empty; }
        public string GetProductVersionForLicense(string key) { return string.Empty; }
        public bool IsDemoLicense() { return true; }
    }
}

namespace BelsaTra.LicenseDialogs
{
    using BelsaTra.Utils;

    public static class LicenseEditDlg
    {
        public static void ShowLicenseEditDialog()
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Edit licence dialog: no key can be entered here");
        }
    }

    public static class ProductActivationDlg
    {
        public static void ShowProductActivationDialog()
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Product activation dialog: no product can be activated here");
        }
    }
}

namespace LicenseNotifier
{
    public class InternetStatus
    {
        public static readonly InternetStatus Instance = new InternetStatus();

        public bool NoInternetAvailable { get; set; }
    }
}
