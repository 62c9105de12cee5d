/*
 * A request frame whose whole Content is one status byte; ToBytes builds it from Status before the
 * base serializer runs, which gives an 11-byte frame.
 */
namespace DeviceCommunicationLibrary
{
    public class ChangeStatusRequest : BaseFrame
    {
        public byte Status { get; set; }

        public ChangeStatusRequest()
        {
            CMD = ProtocolConstants.CMD_CHANGE_STATUS_REQ;
        }

        // 计算Content长度：CMD(2) + status(1) = 3
        protected override ushort CalculateContentLength()
        {
            // This equals the default 2 + Content.Length for the one-byte Content set in ToBytes.
            return 3;
        }

        public override byte[] ToBytes()
        {
            // 构建Content：status(1)
            Content = new byte[]
            {
                Status
            };

            return base.ToBytes();
        }
    }
}
