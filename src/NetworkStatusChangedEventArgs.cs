/*
 * Carries whether the network is available, fixed at construction because the setter is private.
 */
namespace PrineVik
{
    using System;

    public class NetworkStatusChangedEventArgs : EventArgs
    {
        public NetworkStatusChangedEventArgs(bool isNetworkAvailable)
        {
            IsNetworkAvailable = isNetworkAvailable;
        }

        public bool IsNetworkAvailable { get; private set; }
    }
}
