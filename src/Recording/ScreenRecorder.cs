namespace Lantetia.Recording
{
	/// <summary>
	/// Screen recording; IconController keeps a field of it.
	/// </summary>
	class ScreenRecorder
	{
	}
}
