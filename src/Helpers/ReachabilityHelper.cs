/*
 * Tracks whether any network is available and reports changes. Start must run first to subscribe
 * and set the initial value; after that each availability event updates Reachability, logs it and
 * passes it to the main flyout.
 */
using System.Net.NetworkInformation;

namespace Lantetia.Helpers
{
    class ReachabilityHelper
    {
        public static Reachability Reachability { get; private set; }

        public static void Start()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            Reachability = ReachabilityFromBool(NetworkInterface.GetIsNetworkAvailable());
        }

        /// <summary>
        /// Any available network maps to Wifi; Offline is the only other value produced.
        /// </summary>
        private static Reachability ReachabilityFromBool(bool isNetworkAvailable)
        {
            return isNetworkAvailable ? Reachability.Wifi : Reachability.Offline;
        }

        private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args)
        {
            Reachability = ReachabilityFromBool(args.IsAvailable);
            LogHelper.Info("reachability changed", new { reachability = Reachability });
            Program.MainFlyout.ReachabilityChanged(Reachability);
        }
    }
}
