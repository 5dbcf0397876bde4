/*
 * Event data for one decoded UDP message raised by MCLANUdp. It carries the message and an
 * IsHandled flag that subscribers can set; OnReceiveMessageEvent raises the event without reading
 * that flag, so every subscriber is called.
 */
using System;

namespace MailChatHelper
{
    /// <summary>
    /// 局域网Udp接收信息事件参数
    /// </summary>
    public class MCLANUdpReceiveMessageEventArgs : EventArgs
    {
        /// <summary>
        /// 是否已处理
        /// </summary>
        private bool mIsHandled;

        /// <summary>
        /// 接收到的信息
        /// </summary>
        private MCLANUdpMessage mMessage;

        /// <summary>
        /// 是否已处理
        /// </summary>
        public bool IsHandled
        {
            get
            {
                return mIsHandled;
            }
            set
            {
                mIsHandled = value;
            }
        }

        /// <summary>
        /// 接收到的信息
        /// </summary>
        public MCLANUdpMessage Message
        {
            get
            {
                return mMessage;
            }
            set
            {
                mMessage = value;
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="mclumMessage"></param>
        public MCLANUdpReceiveMessageEventArgs(MCLANUdpMessage mclumMessage)
        {
            // Only the message is set; IsHandled starts out false.
            mMessage = mclumMessage;
        }
    }
}
