namespace PrineVik
{
    using System;
    using System.Threading;

    /// <summary>
    /// Watches the PrineVik value of the Run key and raises RegistryValueChanged when it changes,
    /// whoever changed it. The value is read once a second.
    /// </summary>
    class PrineVikRegistryMonitor
    {
        private const int POLLING_INTERVAL = 1000;

        static PrineVikRegistryMonitor()
        {
            Instance = new PrineVikRegistryMonitor();
        }

        public static PrineVikRegistryMonitor Instance { get; private set; }

        public event EventHandler RegistryValueChanged;

        private Timer timer;

        private string lastValue;

        public void Start()
        {
            if (timer == null)
            {
                lastValue = PrineVikUtils.GetAutoStartRegistryValue();
                timer = new Timer(CheckValue, null, POLLING_INTERVAL, POLLING_INTERVAL);
            }
        }

        private void CheckValue(object state)
        {
            string value = PrineVikUtils.GetAutoStartRegistryValue();
            if (value != lastValue)
            {
                lastValue = value;
                EventHandler handler = RegistryValueChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
