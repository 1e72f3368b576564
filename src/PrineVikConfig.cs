namespace PrineVik
{
    using ManagedConfig;

    /// <summary>
    /// Loads and holds the Tormera configuration the tray shares with Tormera.
    /// </summary>
    public class PrineVikConfig
    {
        static PrineVikConfig()
        {
            Instance = new PrineVikConfig();
        }

        public static PrineVikConfig Instance { get; private set; }

        private ITormeraConfig tormeraConfig = new TormeraConfig();

        public ITormeraConfig getTormeraConfig()
        {
            return tormeraConfig;
        }
    }
}
