namespace MailChatHelper
{
	public enum MCLANUdpMessageType
	{
		None,
		WantDownloadFile = 11001,
		CanDownloadFile = 11002
	}
}
