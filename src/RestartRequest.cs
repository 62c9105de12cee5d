/*
 * A request frame with empty Content, which gives a 10-byte frame with CTRL 0x0002.
 */
namespace DeviceCommunicationLibrary
{
    // 重启设备请求帧
    public class RestartRequest : BaseFrame
    {
        public RestartRequest()
        {
            CMD = ProtocolConstants.CMD_RESTART_REQ;
            Content = new byte[0]; // 无内容
        }
    }
}
