/*
 * Where a log entry goes: local only, or local plus remote.
 */
namespace Lantetia.Helpers
{
	public enum LogLocation
	{
		Local,
		LocalAndRemote
	}
}
