/*
 * Declares the re-identify and navigate-out choices, plus a void delegate taking
 * SuiteNavEventArgs.
 */
namespace GUILib
{
	public enum ReIdentifyType
	{
		Normal,
		AutoPowerOn_AutoApproveCaseChange
	}

	public enum NavigateOutReason
	{
		PageChange,
		DeviceChangeRequest,
		ApplicationClosing
	}

	public delegate void SuiteNavEvent(SuiteNavEventArgs e);
}
