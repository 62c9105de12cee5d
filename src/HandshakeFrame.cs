/*
 * Defines the handshake request, which has no content, and its reply, which carries a big-endian
 * 32-bit MaxPackageSize in the first four content bytes.
 */
namespace DeviceCommunicationLibrary
{
    // 握手请求帧
    public class HandshakeRequest : BaseFrame
    {
        public HandshakeRequest()
        {
            CMD = ProtocolConstants.CMD_HANDSHAKE_REQ;
            Content = new byte[0]; // 无内容
        }
    }

    // 握手响应帧
    public class HandshakeResponse : BaseFrame
    {
        public uint MaxPackageSize { get; private set; }

        public HandshakeResponse()
        {
            // Parse replaces this CMD with the one read from the frame.
            CMD = ProtocolConstants.CMD_HANDSHAKE_RESP;
        }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 4)
            {
                MaxPackageSize = FromBigEndianUInt32(Content, 0);
            }

            return true;
        }
    }
}
