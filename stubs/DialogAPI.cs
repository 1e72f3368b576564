// Stand-in for the maker's Dialog API, the client of its ad and upsell server, and for the
// TormeraGUI window it opens. The server is one answers file, read afresh at each poll; see
// ServerAnswers.
namespace Dialog_API
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BelsaTra.Utils;
    using LicenseNotifier;
    using ManagedConfig;
    using ManagedInterfaces;

    [Flags]
    public enum ciReason
    {
        reason_init = 1,
        reason_periodical_POLL = 2,
        reason_save_client_state = 4,
        reason_license_update = 8
    }

    public class ActionID
    {
        public string uid;
    }

    public class UpdateBlockContextMenu
    {
        public string MenuText1 { get; set; }
        public bool IsBold { get; set; }
        public ActionID ActionID { get; set; }
    }

    public class BuyNowButtonData
    {
        public EnumBuyNowButtonStateType state;
        public string caption;
        public string tooltip;
    }

    public class UpdateButtonData
    {
        public bool IsVisible { get; set; }
        public string Caption { get; set; }
        public string Tooltip { get; set; }
    }

    public interface IGenericDialogAPIWnd
    {
        void ShowContent(string title, string text);
    }

    public interface IDialogLauncher
    {
        IGenericDialogAPIWnd LaunchGenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless);
        void LaunchBubble(string caption, string text, int timeout, string actionUid, string actionSource);
        void Start_or_Show_Tormera();
        bool LaunchPreBuyNowDialog(string caption, string mainInstruction, string description, string linkText, string urlHyperlink, string textButtonOK, string textButtonCancel);
        void CloseTormera();
    }

    public class DialogAPI
    {
        public static readonly DialogAPI Instance = new DialogAPI();

        private ILicenseManager licenseManager;
        private IDialogLauncher launcher;
        private volatile bool aborted;
        private ServerAnswers received;
        private ServerAnswers answers;
        private string shownBubble;

        public void InitializeDialogAPI(int id, ITormeraConfig config, ILicenseManager licenseManager, bool isWin64, string resolution, string kernelHash, IDialogLauncher launcher, string appName)
        {
            this.licenseManager = licenseManager;
            this.launcher = launcher;
        }

        public void TraySeesClient(bool clientRunning)
        {
        }

        /// <summary>
        /// Asks the server; whether it answered sets the internet flag. The answers take effect in
        /// HandleAfterAsyncReporting.
        /// </summary>
        public void BeginReportingToServerAsync(ciReason reason)
        {
            if (aborted)
            {
                return;
            }
            received = ServerAnswers.Read();
            InternetStatus.Instance.NoInternetAvailable = received == null;
            if (received == null)
            {
                Logger.Instance().PrineVikLog(LogLevels.logERROR, "Dialog API: no server answers at " + ServerAnswers.FilePath);
            }
        }

        public void HandleAfterAsyncReporting()
        {
            if (!aborted && received != null)
            {
                answers = received;
            }
        }

        public void AbortAllRequests()
        {
            aborted = true;
        }

        public BuyNowButtonData GetBuyNowButtonData()
        {
            if (answers == null)
            {
                return new BuyNowButtonData { state = (EnumBuyNowButtonStateType)(-1) };
            }
            return new BuyNowButtonData
            {
                state = licenseManager.AdjustBuyNowStateByLicense(answers.BuyNowState),
                caption = answers.BuyNowCaption,
                tooltip = answers.BuyNowTooltip
            };
        }

        public UpdateButtonData GetUpdateButtonData()
        {
            return answers == null ? new UpdateButtonData() :
                new UpdateButtonData { IsVisible = answers.UpdateVisible, Caption = answers.UpdateCaption, Tooltip = answers.UpdateTooltip };
        }

        public List<UpdateBlockContextMenu> GetContextMenu()
        {
            return answers == null ? new List<UpdateBlockContextMenu>() : answers.Items.Select(i => new UpdateBlockContextMenu
            {
                MenuText1 = i.Text,
                IsBold = i.IsBold,
                ActionID = new ActionID { uid = i.Uid }
            }).ToList();
        }

        /// <summary>
        /// Shows the answered bubble once per uid.
        /// </summary>
        public void ShowAdditionalDialog()
        {
            ServerAnswers.Bubble bubble = answers == null ? null : answers.ShownBubble;
            if (bubble != null && bubble.Uid != shownBubble)
            {
                shownBubble = bubble.Uid;
                launcher.LaunchBubble(bubble.Caption, bubble.Text, bubble.Timeout, bubble.Uid, bubble.Source);
            }
        }

        /// <summary>
        /// Runs the action the answers give the uid, through the launcher; false when there is none.
        /// </summary>
        public bool GetAction(ActionID actionID)
        {
            ServerAnswers.Item item = answers == null || actionID == null ? null : answers.Items.FirstOrDefault(i => i.Uid == actionID.uid);
            if (item == null)
            {
                return false;
            }
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Dialog API: action " + item.Action + " for " + item.Uid);
            switch (item.Action)
            {
                case "Start_or_Show_Tormera":
                    launcher.Start_or_Show_Tormera();
                    return true;
                case "CloseTormera":
                    launcher.CloseTormera();
                    return true;
                case "LaunchGenericDialogAPIWnd":
                    launcher.LaunchGenericDialogAPIWnd(null, null, false).ShowContent(item.Text, item.Text);
                    return true;
                case "LaunchPreBuyNowDialog":
                    ShowBuyNowDialog(MessageBoxXEnums.BuyNowParam.BuyNowParam_Demo);
                    return true;
            }
            return false;
        }

        public void ShowBuyNowDialog(MessageBoxXEnums.BuyNowParam param)
        {
            string caption = answers == null ? string.Empty : answers.BuyNowCaption;
            string tooltip = answers == null ? string.Empty : answers.BuyNowTooltip;
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Dialog API: buy now dialog (" + param + ")");
            if (launcher.LaunchPreBuyNowDialog(caption, caption, tooltip, string.Empty, string.Empty, "OK", "Cancel"))
            {
                licenseManager.openBuyNowDialog();
            }
        }

        public void ShowUpdateDialog()
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Dialog API: update dialog");
            launcher.LaunchGenericDialogAPIWnd(null, null, false).ShowContent(
                answers == null ? string.Empty : answers.UpdateCaption, answers == null ? string.Empty : answers.UpdateTooltip);
        }
    }
}

namespace TormeraGUI
{
    using System;
    using System.Windows.Forms;
    using Dialog_API;

    public static class TormeraGUICallbacks
    {
        public static Action Action_ShowLicenseEditDialog;
        public static Action Action_ShowProductActivationDialog;
    }

    /// <summary>
    /// A plain WinForms window showing what the server sent.
    /// </summary>
    public class GenericDialogAPIWnd : Form, IGenericDialogAPIWnd
    {
        private readonly Label content = new Label { Dock = DockStyle.Fill };

        public GenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless)
        {
            FormBorderStyle = isFrameless ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
            Controls.Add(content);
        }

        public IGenericDialogAPIWnd GetInterface()
        {
            return this;
        }

        public void ShowContent(string title, string text)
        {
            Text = title;
            content.Text = text;
            Show();
        }
    }
}
