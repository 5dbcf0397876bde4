/*
 * Declares a two-member enumeration with non-consecutive underlying values.
 */
namespace MailChatHelper
{
	public enum MCLANTcpConnectType
	{
		None,
		/// <summary>
		/// Explicitly 2101, while None implicitly remains 0.
		/// </summary>
		DownloadFile = 2101
	}
}
