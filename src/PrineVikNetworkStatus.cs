/*
 * Reports whether the machine has a usable network connection and tells subscribers when that may
 * have changed. The first time the class is used, the static constructor hooks the system's
 * availability and address-change notifications. Each notification recomputes availability and
 * passes it to NetworkStatusChanged subscribers with a null sender. A new subscriber hears nothing
 * until the next notification, so the current state has to come from IsNetworkAvailable.
 */
using System;
using System.Net.NetworkInformation;

namespace PrineVik
{
    class PrineVikNetworkStatus
    {
        static private event EventHandler<NetworkStatusChangedEventArgs> NetworkStatusChangedEvent;
        private static readonly object networkStatusChangedLock = new object();
        public static event EventHandler<NetworkStatusChangedEventArgs> NetworkStatusChanged
        {
            add
            {
                // One fixed lock object, so the null check and the change are one step for
                // concurrent adds and removes.
                lock (networkStatusChangedLock)
                {
                    if (NetworkStatusChangedEvent == null)
                    {
                        NetworkStatusChangedEvent = value;
                    }
                    else
                    {
                        NetworkStatusChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (networkStatusChangedLock)
                {
                    if (NetworkStatusChangedEvent != null)
                    {
                        NetworkStatusChangedEvent -= value;
                    }
                }
            }
        }

        static PrineVikNetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += 
                new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            NetworkChange.NetworkAddressChanged += 
                new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
        }

        /// <summary>
        /// Requires the system-wide flag plus at least one adapter that is up, is neither tunnel
        /// nor loopback, and has both received and sent IPv4 bytes. Example: an adapter that is up
        /// with 5,000 bytes received and 0 sent does not count, so if there is no other adapter the
        /// result is false.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
                        if (statistics.BytesReceived > 0 && statistics.BytesSent > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Both handlers ignore their arguments and recompute, so an address change without any
        /// availability change still raises the event.
        /// </summary>
        private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            raiseNetworkStatusChangedEvent();
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            raiseNetworkStatusChangedEvent();
        }

        private static void raiseNetworkStatusChangedEvent()
        {
            // Read once: a last handler removed on another thread cannot empty it after the check.
            EventHandler<NetworkStatusChangedEventArgs> networkStatusChanged = NetworkStatusChangedEvent;
            if (networkStatusChanged != null)
            {
                networkStatusChanged(null, new NetworkStatusChangedEventArgs(IsNetworkAvailable()));
            }
        }
    }
}
