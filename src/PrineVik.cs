/*
 * Runs a hidden tray window that finds, starts and signals the Tormera process, keeps a per-user
 * autostart entry in line with a config flag, and polls a Dialog API server in the background.
 * Process lookups match by name and by the file major version of the executable, so trays and
 * clients of other majors installed side by side are ignored. The window's creation message starts
 * the delayed initializer's thread, and its destruction or closing stops that thread. The thread
 * waits about a minute, or less if forced, then sets up login, sessions and the Dialog API once,
 * and polls again and again with a growing interval. Server results come back as menu items,
 * button states, bubbles and dialogs through the window's IDialogLauncher methods.
 */
namespace PrineVik {
	using TormeraComponents;
	using TormeraComponents.TormeraEvents;
	using TormeraComponents.TormeraServerAPI;
	using TormeraComponents.TormeraSessions;
	using TormeraGUI;
	using Dialog_API;
	using IPCWrapper;
	using LicenseNotifier;
	using ManagedInterfaces;
	using Microsoft.Win32;
	using BelsaTra.LicenseDialogs;
	using BelsaTra.Utils;
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Windows;
	using System.Windows.Forms;

	public class PrineVikUtils {
		/// <summary>
		/// Returns the first process named Tormera whose executable major matches this one's, or
		/// null if none matches. A Win32Exception while checking one process is logged and that
		/// process is skipped; the loop goes on with the rest.
		/// </summary>
		public static Process GetTormeraProcess() {
			Process tormera = null;
			Process[] processes = Process.GetProcessesByName("Tormera");
			// Only a Tormera process with the same file major version as this tray counts, so
			// other installed majors are ignored. If both versions cannot be read, both are -1 and
			// still match.
			int curVer = GetProcessMajorVersion(Process.GetCurrentProcess().Id);
			foreach (Process p in processes) {
				try {
					if(GetProcessMajorVersion(p.Id) == curVer) {
						tormera = p;
						break;
					}
				}
				catch (Win32Exception ex) {
					Logger.Instance().PrineVikLog(LogLevels.logERROR, ex.Message);
				}
			}

			return tormera;
		}

		public static bool IsTormeraRunning() {
			return GetTormeraProcess() != null;
		}

		/// <summary>
		/// If this program's own path cannot be read, the failure is logged and nothing is started.
		/// </summary>
		public static void StartTormera() {
			string path = GetMainModuleFileName();
			if(String.IsNullOrEmpty(path)) {
				Logger.Instance().PrineVikLog(LogLevels.logCRASH, "Cannot start Tormera, module name can't be read.");
				return;
			}

			// Tormera.exe is expected in the same folder as this executable.
			string filePath = Path.Combine(Path.GetDirectoryName(path), "Tormera.exe");
			Logger.Instance().PrineVikLog(LogLevels.logCRASH, "Starting Tormera..." + filePath);
			Process.Start(filePath);
		}

		/// <summary>
		/// True only for a PrineVik process with a different id and the same file major. For
		/// example, a major 7 tray that sees a running major 6 tray returns false.
		/// </summary>
		public static bool IsOtherInstanceRunning() {
			bool result = false;
			Process[] processes = Process.GetProcessesByName("PrineVik");
			int curVer = GetProcessMajorVersion(Process.GetCurrentProcess().Id);
			foreach (Process p in processes) {
				if(p.Id != Process.GetCurrentProcess().Id && GetProcessMajorVersion(p.Id) == curVer) {
					result = true;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Returns -1 when the process path cannot be read; otherwise the file's major, which is
		/// itself -1 when the file is not found.
		/// </summary>
		public static int GetProcessMajorVersion(int processId) {
			string path = GetProcessFilePath(processId);
			if(!string.IsNullOrEmpty(path)) {
				return GetFileMajorVersion(path);
			}
			return -1;
		}

		/// <summary>
		/// Only FileNotFoundException is caught and turned into -1; any other exception from
		/// reading version info reaches the caller.
		/// </summary>
		public static int GetFileMajorVersion(string filePath) {
			int result = -1;
			try {
				result = FileVersionInfo.GetVersionInfo(filePath).FileMajorPart;
			}
			catch(FileNotFoundException e) {
				Logger.Instance().PrineVikLog(LogLevels.logERROR,
					 "GetFileMajorVersion: file not found " + filePath);
			}
			return result;
		}

		/// <summary>
		/// Opens the process for query and memory read, then asks for the file name of its main
		/// executable, since a null module handle selects that module, into a 1024-character
		/// buffer. Returns an empty string if the process cannot be opened or the call returns 0.
		/// The handle is closed on both paths once it has been opened.
		/// </summary>
		public static string GetProcessFilePath(int processId) {
			IntPtr hProcess = Kernel32.OpenProcess((uint)(Kernel32.ProcessAccessFlags.QueryInformation | Kernel32.ProcessAccessFlags.VMRead), false, (uint)processId);
			if(hProcess != IntPtr.Zero) {
				StringBuilder moduleName = new StringBuilder(1024);
				uint moduleNameLength = (uint)moduleName.Capacity;

				if(Psapi.GetModuleFileNameEx(hProcess, IntPtr.Zero, moduleName, ref moduleNameLength) > 0) {
					Kernel32.CloseHandle(hProcess);
					return moduleName.ToString();
				}
				else {
					Kernel32.CloseHandle(hProcess);
				}
			}

			return String.Empty;
		}

		/// <summary>
		/// Only on Windows 5.1 and later does this return IsWow64Process's flag, which is true for
		/// a 32-bit process on 64-bit Windows. It returns false on older systems, when the handle
		/// cannot be obtained, or when the call fails.
		/// </summary>
		public static bool IsWin64(Process process) {
			if(Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1)) {
				IntPtr processHandle;
				try {
					processHandle = Process.GetProcessById(process.Id).Handle;
				}
				catch {
					return false;
				}

				bool retVal;
				if(Kernel32.IsWow64Process(processHandle, out retVal)) {
					return retVal;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Exact string comparison: the Run value counts as enabled only if it equals this
		/// assembly's path character for character.
		/// </summary>
		public static bool IsAutoStartEnabled() {
			return GetAutoStartRegistryValue() == GetMainModuleFileName();
		}

		//Check PrineVik's AutoStart + backup flag from AppConfig and enable AutoStart if it's not enabled
		public static void CheckAutoStart() {
			// A Run value that already points at this executable turns the config flag on, so the
			// flag follows what is in the registry.
			if(IsAutoStartEnabled()) {
				PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setStartPrineVikWithWindows(true);
			}
			if(PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getStartPrineVikWithWindows()) {
				//enable AutoStart if backup flag is set to true
				string autostartRegistryValue = GetAutoStartRegistryValue();
				// Covers both a missing value (null) and one that could not be read (empty): this
				// executable's path is written.
				if(String.IsNullOrEmpty(autostartRegistryValue)) {
					AddAutoStartRegistryValue();
				}
				else {
					// Example: if this build is major 7 and the Run value points at a major 6
					// file, the value is replaced; if it points at a major 8 file, it is kept.
					int fileMajor = 0;
					int thisVersionMajor = 0;
					//check if registry version is same as curr version
					try {
						thisVersionMajor = GetProcessMajorVersion(Process.GetCurrentProcess().Id);
						fileMajor = FileVersionInfo.GetVersionInfo(autostartRegistryValue).FileMajorPart;
					}
					catch(Exception e) {
					}

					// The Run value is replaced only when this build's major is newer than the
					// file it points to. If reading that file fails, its major stays 0 and the
					// value is replaced.
					if(thisVersionMajor > fileMajor) {
						AddAutoStartRegistryValue();
					}
				}
			}
		}

		/// <summary>
		/// The config flag and the Run value are changed together, so CheckAutoStart later agrees
		/// with the user's choice.
		/// </summary>
		public static void EnableAutoStart() {
			PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setStartPrineVikWithWindows(true);
			AddAutoStartRegistryValue();
		}

		/// <summary>
		/// A missing Run value makes DeleteValue throw; that is logged, and the flag is still
		/// cleared.
		/// </summary>
		public static void DisableAutoStart() {
			PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setStartPrineVikWithWindows(false);
			DeleteAutoStartRegistryValue();
		}

		/// <summary>
		/// The current Run value is saved as a backup before CheckAutoStart may overwrite it. A
		/// missing value leaves any earlier backup as it was.
		/// </summary>
		public static void InitializeAutoStart() {
			//save the state of AutoStart registry value to the config
			string autostartRegistryValue = GetAutoStartRegistryValue();
			if(!String.IsNullOrEmpty(autostartRegistryValue)) {
				PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setPrineVikBackupValue(autostartRegistryValue);
			}

			CheckAutoStart();
		}

		/// <summary>
		/// Writes the stored backup back as is; a failed write is only logged.
		/// </summary>
		public static void RestoreAutoStart() {
			//restore the state of AutoStart registry value from the config
			string backupValue = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getPrineVikBackupValue();
			SetAutoStartRegistryValue(backupValue);
		}

		/// <summary>
		/// Reads the Run value read-only. It returns null if the value is missing or is not a
		/// string. It returns empty if opening or reading throws, for example when the key is
		/// missing and runKey is null. The key is closed in every case.
		/// </summary>
		internal static string GetAutoStartRegistryValue() {
			RegistryKey runKey = null;
			string autostartRegistryValue = string.Empty;
			try {
				runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
				autostartRegistryValue = runKey.GetValue("PrineVik") as string;
			}
			catch(Exception e) {
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Error setting registry value: " + e.Message);
			}
			finally {
				if (runKey != null) {
					runKey.Close();
				}
			}
			return autostartRegistryValue;
		}

		/// <summary>
		/// Any failure to open or write is logged and not rethrown, so callers cannot tell whether
		/// the write succeeded.
		/// </summary>
		private static void SetAutoStartRegistryValue(string value) {
			RegistryKey runKey = null;
			try {
				runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
				runKey.SetValue("PrineVik", value);
			}
			catch(Exception e) {
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Error setting registry value: " + e.Message);
			}
			finally {
				if (runKey != null) {
					runKey.Close();
				}
			}
		}

		/// <summary>
		/// Nothing is written when this program's path is unknown, so Run never gets an empty
		/// entry.
		/// </summary>
		private static void AddAutoStartRegistryValue() {
			if(!string.IsNullOrEmpty(GetMainModuleFileName())) {
				SetAutoStartRegistryValue(GetMainModuleFileName());
			}
		}

		private static void DeleteAutoStartRegistryValue() {
			RegistryKey runKey = null;
			try {
				runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
				runKey.DeleteValue("PrineVik");
			}
			catch(Exception e) {
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Error deleting registry value: " + e.Message);
			}
			finally {
				if (runKey != null) {
					runKey.Close();
				}
			}
		}

		private static string mainModuleFileName;
		public static string GetMainModuleFileName() {
			// The path is cached after the first success. A failure leaves it null, so the next
			// call tries again. The program's own file, not the process's main module: under Mono
			// that is the runtime binary.
			if(string.IsNullOrEmpty(mainModuleFileName)) {
				try {
					mainModuleFileName = typeof(PrineVikUtils).Assembly.Location;
				}
				catch(Exception e) {
				}
			}
			return mainModuleFileName;
		}
	}


	/// <summary>
	/// Single instance created by the static constructor. It owns one background thread plus flags
	/// that event handlers set and that thread consumes.
	/// </summary>
	public class DialogAPIDelayedInitializer {
		/// <summary>
		/// WaitAny index 0; because it comes first in the wait array, it wins over the force event
		/// when both are set.
		/// </summary>
		AutoResetEvent stopEvent = new AutoResetEvent(false);
		AutoResetEvent forcePollingEvent = new AutoResetEvent(false);

		private const int DELAYED_INITIALIZATION_INTERVAL = 60 * 1000;    //1 min
		/// <summary>
		/// Starts at 2 minutes and is doubled by the polling loop; resetCounters puts it back to 2
		/// minutes.
		/// </summary>
		int nextPollingInterval = POLLING_TIMER_INTERVAL;
		private const int POLLING_TIMER_INTERVAL = 120 * 1000;    //2 min

		IDialogLauncher dialogLauncher;
		Thread backgroundThread;

		PrineVikLogin prineVikLogin;
		PrineVikLicenseManager licenseManager;

		/// <summary>
		/// Set only after the init poll completes while the internet is reported available; until
		/// then each online loop pass retries it.
		/// </summary>
		bool dialogAPIInitialized = false;
		bool systemResumedFromSuspendedState = false;
		bool licenseChange = false;

		int callCounter = 0;

		object objLockInit = new object();
		object dialogAPIcallLocker = new object();

		bool isUninitializing = false;

		bool areInitedComponentsNotRequiringInternet = false;

		/// <summary>
		/// Swapped under dialogAPIcallLocker so that only the first of the background thread and
		/// CallDialogAPIIfItWasNotCalledYet runs the one-time setup.
		/// </summary>
		bool wasDialogAPICalled = false;
		public static DialogAPIDelayedInitializer Instance { get; private set; }

		/// <summary>
		/// The dialog callbacks are installed here, before any instance method can run.
		/// </summary>
		static DialogAPIDelayedInitializer() {
			Instance = new DialogAPIDelayedInitializer();

			TormeraGUICallbacks.Action_ShowLicenseEditDialog = LicenseEditDlg.ShowLicenseEditDialog;
			TormeraGUICallbacks.Action_ShowProductActivationDialog = ProductActivationDlg.ShowProductActivationDialog;
		}

		/// <summary>
		/// A second call replaces the launcher but starts no second thread.
		/// </summary>
		public void Initialize(IDialogLauncher dialogLauncher) {
			this.dialogLauncher = dialogLauncher;
			StartBackgroundThread();
		}

		/// <summary>
		/// The flag is set before stopping, so a poll in progress returns right after reporting
		/// instead of calling DialogAPI again.
		/// </summary>
		public void Uninitialize() {
			isUninitializing = true;
			StopBackgroundThread();
		}

		public void OnTormeraAccountChanged() {
			// prineVikLogin exists only after the setup sequence, which dialogAPIInitialized
			// implies.
			if (dialogAPIInitialized) {
				prineVikLogin.createNewNotifierSession();
			}
		}

		/// <summary>
		/// The flag is set before the signal, so the woken thread sees it and adds the license
		/// update reason.
		/// </summary>
		public void OnTormeraLicenseChanged() {
			licenseChange = true;
			forcePollingEvent.Set();
		}

		/// <summary>
		/// Only a stop during the first wait ends the thread before any setup; a force signal or
		/// the one-minute timeout goes on to setup.
		/// </summary>
		void backgroundThreadRun() {
			WaitHandle[] events = new WaitHandle[] { stopEvent, forcePollingEvent };
			if(WaitHandle.WaitAny(events, DELAYED_INITIALIZATION_INTERVAL) == 0) {
				return;
			}

			bool wasCalled;
			lock(dialogAPIcallLocker) {
				wasCalled = wasDialogAPICalled;
				wasDialogAPICalled = true;
			}

			if (!wasCalled) {
				InitializeComponentsNotRequiringInternetConnection();
				InitializeComponentsRequiringInternetConnection();
				InitializeDialogAPI();
			}

			int waitRes;
			while(true) {
				// Both a timeout and a force signal fall through to the polling below; only index
				// 0 leaves the loop.
				waitRes = WaitHandle.WaitAny(events, nextPollingInterval);
				if (0 == waitRes) {
					Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Background thread stopped");
					break;
				}
				else if (1 == waitRes) {
					Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Force Polling");
					Thread.Sleep(1000);
				}

				// No polling while offline; the counter and interval stay the same until a poll
				// happens.
				if(InternetStatus.Instance.NoInternetAvailable == false) {
					InitializeDialogAPI();
					ciReason reason = ciReason.reason_periodical_POLL;
					// A resume or a license change sets the back-off back to 2 minutes and adds
					// its reason bits to this poll's reason.
					if(systemResumedFromSuspendedState) {
						resetCounters();

						systemResumedFromSuspendedState = false;
						reason |= ciReason.reason_save_client_state;
					}

					if(licenseChange) {
						resetCounters();

						licenseChange = false;
						reason |= ciReason.reason_license_update;
					}

					pollDialogAPI(reason);

					// Every fifth poll doubles the interval, up to the thirtieth: 2, 4, 8, 16, 32,
					// 64, then 128 minutes, where it stays.
					callCounter++;
					if(callCounter <= 30) {
						if(callCounter % 5 == 0) {
							nextPollingInterval *= 2;
						}

						string callCounterInfo = String.Format("CallCounter = {0}; PollingInterval = {1}", callCounter, nextPollingInterval);
						Logger.Instance().PrineVikLog(LogLevels.logDEBUG, callCounterInfo);
					}
				}
			}

			// Reached only through the stop event; counters are reset and sessions closed on this
			// thread.
			resetCounters();

			TormeraSession.Instance.CloseTormeraSessions();
		}

		void resetCounters() {
			nextPollingInterval = POLLING_TIMER_INTERVAL;
			callCounter = 0;
		}

		void StartBackgroundThread() {
			if(backgroundThread == null) {
				backgroundThread = new Thread(backgroundThreadRun);
				backgroundThread.Start();
			}
		}

		void StopBackgroundThread() {
			Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Stopping backgound thread...");
			// The stop event is set and pending requests are aborted before Join, so Join does not
			// wait for a poll still talking to the server. This is reached from both WM_DESTROY
			// and FormClosing. A second call joins a thread that has already ended. Messages are
			// handled while waiting, so an Invoke of the thread onto this UI thread can finish.
			stopEvent.Set();

			DialogAPI.Instance.AbortAllRequests();

			if (backgroundThread != null) {
				while (!backgroundThread.Join(100)) {
					Application.DoEvents();
				}
			}
		}

		/// <summary>
		/// Runs once under objLockInit; it may be called from the background thread or from a
		/// caller of CallDialogAPIIfItWasNotCalledYet.
		/// </summary>
		public void InitializeComponentsNotRequiringInternetConnection() {
			lock (objLockInit) {
				if(areInitedComponentsNotRequiringInternet == false) {
					prineVikLogin = new PrineVikLogin(PrineVikConfig.Instance.getTormeraConfig());

					TormeraInfo.Instance.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
					TormeraInfo.Instance.Language = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getLanguage();
					TormeraInfo.Instance.JabberId = string.Empty;
					TormeraLoginDataModel.Instance.LoginedUsername = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getLoginUsername();
					// The license manager is built on the UI thread through Invoke, so this thread
					// waits for the UI message loop.
					UIDispatcher.Dispatcher.Invoke(() => {
						licenseManager = new PrineVikLicenseManager(PrineVikConfig.Instance.getTormeraConfig());
					});
					TormeraEventsFacade.InitInstance(PrineVikConfig.Instance.getTormeraConfig().getCommonConfig(), true);
					TormeraSession.Instance.InitializeTormeraSessionInstance(PrineVikConfig.Instance.getTormeraConfig(), "TormeraTray");

					SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

					// For example, a 1920 by 1080 primary screen gives "1920x1080". The license
					// manager created above is passed to DialogAPI, so it has to exist first.
					string primaryResolution = string.Format("{0}x{1}", Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
					DialogAPI.Instance.InitializeDialogAPI(0, PrineVikConfig.Instance.getTormeraConfig(), licenseManager, PrineVikUtils.IsWin64(Process.GetCurrentProcess()), primaryResolution, GetKernelHash(), dialogLauncher, "TormeraTray");

					areInitedComponentsNotRequiringInternet = true;
				}
			}
		}

		/// <summary>
		/// A server API failure of type InvalidOperationException is logged, and the network-change
		/// handler is still attached.
		/// </summary>
		void InitializeComponentsRequiringInternetConnection() {
			TormeraEventsFacade.InitInstance(PrineVikConfig.Instance.getTormeraConfig().getCommonConfig(), true);

			try {
				TormeraServerBaseAPI.InitializeServerAPI(PrineVikConfig.Instance.getTormeraConfig(), prineVikLogin);
				TormeraSession.Instance.InitializeTormeraSessionInstance(PrineVikConfig.Instance.getTormeraConfig(), "TormeraTray");

				prineVikLogin.createNewNotifierSession();
			}
			catch(InvalidOperationException e) {
				Logger.Instance().PrineVikLog(LogLevels.logERROR,
					 "Error while initializing TormeraServerBaseAPI: " + e.Message);
			}

			PrineVikNetworkStatus.NetworkStatusChanged += new EventHandler<NetworkStatusChangedEventArgs>(PrineVikNetworkStatus_NetworkStatusChanged);
		}

		/// <summary>
		/// The init poll is sent only while online. Initialization is marked done only if the
		/// status still reports online afterwards; otherwise the loop tries again on its next
		/// online pass.
		/// </summary>
		void InitializeDialogAPI() {
			if (dialogAPIInitialized) return;

			if (InternetStatus.Instance.NoInternetAvailable == false) {
				pollDialogAPI(ciReason.reason_init);
				dialogAPIInitialized = !InternetStatus.Instance.NoInternetAvailable;
			}

		}

		/// <summary>
		/// The button is unavailable when the state is -1 or disabled. An empty server caption
		/// falls back to Buy Now for a demo license and to Upgrade Now otherwise.
		/// </summary>
		void refreshBuyNowButton() {
			BuyNowButtonData buyNowButtonData = DialogAPI.Instance.GetBuyNowButtonData();
			PrineVikMenuDataModel.Instance.BuyNowButtonAvailable = !((int)buyNowButtonData.state == -1 || buyNowButtonData.state == EnumBuyNowButtonStateType.buynowDisabled);
			PrineVikMenuDataModel.Instance.BuyNowButtonToolTip = buyNowButtonData.tooltip;

			String caption = buyNowButtonData.caption;
			if (String.IsNullOrEmpty(caption)) {
				if (licenseManager.IsDemoLicense()) {
					caption = PrineVikResourceManager.Instance.GetString("IDS_BUY_NOW");
				}
				else {
					caption = PrineVikResourceManager.Instance.GetString("IDS_UPGRADE_NOW");
				}
			}

			PrineVikMenuDataModel.Instance.BuyNowButtonCaption = caption;
		}

		void refreshUpdateButton() {
			UpdateButtonData data = DialogAPI.Instance.GetUpdateButtonData();
			PrineVikMenuDataModel.Instance.UpdateButtonAvailable = data.IsVisible;
			// An empty server caption falls back to the local update-available string.
			PrineVikMenuDataModel.Instance.UpdateButtonCaption = String.IsNullOrEmpty(data.Caption) ? PrineVikResourceManager.Instance.GetString("IDS_UPDATE_AVAILABLE") : data.Caption;
			PrineVikMenuDataModel.Instance.UpdateButtonToolTip = data.Tooltip;
		}

		/// <summary>
		/// First tells the server whether a matching Tormera process is running, then starts the
		/// report. After that it refreshes buttons and the menu, merges server menu items and shows
		/// any extra dialog.
		/// </summary>
		void pollDialogAPI(ciReason reason) {
			Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Polling Dialog API with reason " + reason + "...");
			DialogAPI.Instance.TraySeesClient(PrineVikUtils.IsTormeraRunning());
			DialogAPI.Instance.BeginReportingToServerAsync(reason);

			// Now calling something on DialogAPI during polling will cause hang
			if (isUninitializing) {
				return;
			}

			DialogAPI.Instance.HandleAfterAsyncReporting();

			refreshBuyNowButton();
			refreshUpdateButton();

			PrineVikMenuDataModel.Instance.MergeMenuItemsFromServer(DialogAPI.Instance.GetContextMenu());

			DialogAPI.Instance.ShowAdditionalDialog();
		}

		/// <summary>
		/// Returns an empty string when this program's path is unknown; otherwise the hash of
		/// TormeraKernel.dll next to it.
		/// </summary>
		string GetKernelHash() {
			string mainModulePath = PrineVikUtils.GetMainModuleFileName();
			if (String.IsNullOrEmpty(mainModulePath)) {
				return "";
			}

			string pathTormeraKernel = Path.Combine(Path.GetDirectoryName(mainModulePath), "TormeraKernel.dll");
			return GenUtils.GetFileHash(pathTormeraKernel);
		}

		private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e) {
			Logger.Instance().PrineVikLog(LogLevels.logCRASH, "System event - power mode changed " + e.Mode);
			// Only a resume is acted on: the flag is set first, then the thread is woken to poll
			// at once.
			if (e.Mode == PowerModes.Resume) {
				systemResumedFromSuspendedState = true;
				forcePollingEvent.Set();
			}
		}

		/// <summary>
		/// Tries to create a notifier session. If setup has already begun, a success also polls
		/// right away on the caller's thread. The result is used as the online status.
		/// </summary>
		bool IsTormeraServerAvailable() {
			bool isSessionCreated = prineVikLogin.createNewNotifierSession();
			if (isSessionCreated && wasDialogAPICalled) {
				pollDialogAPI(ciReason.reason_periodical_POLL);
			}

			return isSessionCreated;
		}

		/// <summary>
		/// When the network comes up, the status depends on whether a server session can be
		/// created; when it goes down, the status is set to offline without any check.
		/// </summary>
		void PrineVikNetworkStatus_NetworkStatusChanged(object sender, NetworkStatusChangedEventArgs e) {
			if(e.IsNetworkAvailable == true) {
				InternetStatus.Instance.NoInternetAvailable = !IsTormeraServerAvailable();
			}
			else {
				InternetStatus.Instance.NoInternetAvailable = true;
			}
		}

		/// <summary>
		/// Lets a caller skip the one-minute delay: the first caller runs the setup on its own
		/// thread and, if online, polls once. Later calls, and the background thread afterwards,
		/// skip the setup.
		/// </summary>
		public void CallDialogAPIIfItWasNotCalledYet() {
			bool wasCalled;
			lock(dialogAPIcallLocker) {
				wasCalled = wasDialogAPICalled;
				wasDialogAPICalled = true;
			}

			if (!wasCalled) {
				InitializeComponentsNotRequiringInternetConnection();
				InitializeComponentsRequiringInternetConnection();
				InitializeDialogAPI();
				if (InternetStatus.Instance.NoInternetAvailable == false) {
					pollDialogAPI(ciReason.reason_periodical_POLL);
				}
			}
		}
	}

	/// <summary>
	/// Hidden window that receives messages and provides the dialog launcher used by DialogAPI.
	/// </summary>
	public class PrineVikForm : Form, IDialogLauncher {
		private const int WM_CREATE = 0x0001;
		private const int WM_DESTROY = 0x0002;
		private const int WM_CLOSE = 0x0010;
		private const int WM_COPYDATA = 0x004A;
		private const int MAX_BUBBLES_COUNT = 3;

		System.ComponentModel.IContainer components;
		PrineVikIcon prineVikIcon;

		TormeraAppCommandDispatcher commandDispatcher = new TormeraAppCommandDispatcher();

		public PrineVikForm() {
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Hides on every visibility change, and base is not called, so VisibleChanged handlers
		/// never run.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e) {
			this.Hide();
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
		}

		protected override void OnCreateControl() {
			base.OnCreateControl();
		}

		protected override void WndProc(ref Message message) {
			switch (message.Msg) {
				case WM_CREATE: {
					// Ensure that WinDispatchControl gets created in UI thread
					UIDispatcher.Initialize();
					DialogAPIDelayedInitializer.Instance.Initialize(this);
					TormeraAppNotifier.Instance.NotifyPrineVikReady();

					break;
				}
				case WM_DESTROY: {
					DialogAPIDelayedInitializer.Instance.Uninitialize();
					break;
				}
				case WM_COPYDATA: {
					// The COPYDATASTRUCT is read from lParam; dwData is narrowed to 32 bits and
					// used as the command id. A handled command returns 1 and skips default
					// processing, and an unhandled one falls through to base.
					Win32Structures.COPYDATASTRUCT cds = (Win32Structures.COPYDATASTRUCT)Marshal.PtrToStructure(message.LParam, typeof(Win32Structures.COPYDATASTRUCT));
					if (commandDispatcher.DispatchCommand((uint)(Int32)cds.dwData, cds.cbData, cds.lpData)) {
						message.Result = new IntPtr(1);
						return;
					}

					break;
				}
			}

			base.WndProc(ref message);
		}

		public void SetNotifierIcon(PrineVikIcon prineVikIcon) {
			this.prineVikIcon = prineVikIcon;
		}

		//Dialog_API.IDialogLauncher implementation
		public IGenericDialogAPIWnd LaunchGenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless) {
			GenericDialogAPIWnd win = new GenericDialogAPIWnd(sizeData, positionData, isFrameless);
			return win.GetInterface();
		}

		/// <summary>
		/// Does nothing until SetNotifierIcon has supplied an icon.
		/// </summary>
		public void LaunchBubble(string caption, string text, int timeout, string actionUid, string actionSource) {
			if(this.prineVikIcon != null) {
				this.prineVikIcon.ShowSystemBubble(caption, text, timeout, actionUid, actionSource);
			}
		}

		/// <summary>
		/// A running matching process is asked to show itself; otherwise the executable next to
		/// this one is started.
		/// </summary>
		public void Start_or_Show_Tormera() {
			if (PrineVikUtils.IsTormeraRunning()) {
				TormeraAppNotifier.Instance.NotifyShowTormera();
			}
			else {
				PrineVikUtils.StartTormera();
			}
		}

		public bool LaunchPreBuyNowDialog(string caption, string mainInstruction, string description, string linkText, string urlHyperlink, string textButtonOK, string textButtonCancel) {
			return true;
		}

		void PrineVikForm_FormClosing(object sender, FormClosingEventArgs e) {
			DialogAPIDelayedInitializer.Instance.Uninitialize();
		}

		public void CloseTormera() {
			TormeraAppNotifier.Instance.NotifyShutdownTormera();
		}

		/// <summary>
		/// The title holds the file major, such as "PrineVikForm7", or "PrineVikForm-1" when it
		/// cannot be read. The form starts off-screen, minimized and absent from the taskbar.
		/// </summary>
		void InitializeComponent() {
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Location = new System.Drawing.Point(-500, -500);
			this.Name = "PrineVikForm";

			this.ShowInTaskbar = false;
			this.Text = String.Format("PrineVikForm{0}", PrineVikUtils.GetProcessMajorVersion(Process.GetCurrentProcess().Id));
			this.WindowState = FormWindowState.Minimized;
			this.FormClosing += PrineVikForm_FormClosing;

			this.ResumeLayout(false);
		}
	}

	/// <summary>
	/// Holds the enabled flags for player buttons. Each setter other than IsPaused raises the
	/// change event even when the value is the same. Handlers run at once on the setter's thread.
	/// </summary>
	public class TormeraPlayerState {
        private event EventHandler PlayerStateChangeEvent;

        public event EventHandler PlayerStateChanged {
            add {
                if (null != PlayerStateChangeEvent) {
                    lock (PlayerStateChangeEvent) {
                        PlayerStateChangeEvent += value;
                    }
                }
                else {
                    // The first subscriber is stored directly; later ones are combined with it.
                    PlayerStateChangeEvent = value;
                }
            }
            remove {
                if (null != PlayerStateChangeEvent) {
                    lock (PlayerStateChangeEvent) {
                        PlayerStateChangeEvent -= value;
                    }
                }
            }
        }

        private void raisePlayerStateChangedEvent() {
            if(null != PlayerStateChangeEvent) {
                PlayerStateChangeEvent(this, new EventArgs());
            }
        }

        private bool playEnabled = false;
        public bool PlayEnabled {
            get { return playEnabled; }
            set {
                playEnabled = value;
                raisePlayerStateChangedEvent();
            }
        }

        private bool stopEnabled = false;
        public bool StopEnabled {
            get { return stopEnabled; }
            set {
                stopEnabled = value;
                raisePlayerStateChangedEvent();
            }
        }

        private bool pauseEnabled = false;
        public bool PauseEnabled {
            get { return pauseEnabled; }
            set {
                pauseEnabled = value;
                raisePlayerStateChangedEvent();
            }
        }

        private bool nextEnabled = false;
        public bool NextEnabled {
            get { return nextEnabled; }
            set {
                nextEnabled = value;
                raisePlayerStateChangedEvent();
            }
        }

        private bool previousEnabled = false;
        public bool PreviousEnabled {
            get { return previousEnabled; }
            set {
                previousEnabled = value;
                raisePlayerStateChangedEvent();
            }
        }

        bool isPaused = false;
        public bool IsPaused {
            get { return isPaused; }
            set {
                // IsPaused raises the event only when its value actually changes.
                if (isPaused != value) {
                    isPaused = value;
                    raisePlayerStateChangedEvent();
                }
            }
        }
    }
}
