/*
 * Enumerates the numeric codes that tag LAN UDP messages.
 */
namespace MailChatHelper
{
	public enum MCLANUdpMessageType
	{
		/// <summary>
		/// None takes zero, the default for an unset value.
		/// </summary>
		None,
		WantDownload = 11001,
		CanDownload = 11002
	}
}
