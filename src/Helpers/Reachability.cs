/*
 * Network reachability states, from Unknown and Offline to Wwan and Wifi.
 */
namespace Lantetia.Helpers
{
	public enum Reachability
	{
		Unknown,
		Offline,
		Wwan,
		Wifi
	}
}
