namespace PrineVik
{
    using ManagedConfig;
    using TormeraComponents.TormeraServerAPI;
    using TormeraComponents.TormeraSessions;

    /// <summary>
    /// The tray's login to the Tormera server: a notifier session for the configured user.
    /// </summary>
    public class PrineVikLogin : ITormeraLogin
    {
        private ITormeraConfig tormeraConfig;

        public PrineVikLogin(ITormeraConfig tormeraConfig)
        {
            this.tormeraConfig = tormeraConfig;
        }

        /// <summary>
        /// False when the server cannot be reached.
        /// </summary>
        public bool createNewNotifierSession()
        {
            return TormeraSession.Instance.CreateNotifierSession(tormeraConfig.getCommonConfig().getLoginUsername());
        }
    }
}
