/*
 * A remotable object implementing the helper service interface; GetName returns a fixed name
 * string.
 */
using System;
using System.Runtime.Remoting;

namespace MailChatHelper
{
    /// <summary>
    /// 远程对象
    /// </summary>
    public class RemotingServer : MarshalByRefObject, Tools.IMailChatHelperRemotingService
    {
        public string GetName()
        {
            return "RemotingServer";
        }
    }
}
