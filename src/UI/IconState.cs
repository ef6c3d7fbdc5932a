/*
 * Enumerates four icon states: Normal, Offline, Attention and Flash.
 */
namespace Lantetia.UI
{
	enum IconState
	{
		Normal,
		Offline,
		Attention,
		Flash,
	}
}
