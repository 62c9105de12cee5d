/*
 * A request frame with empty Content, which gives a 10-byte frame with CTRL 0x0002.
 */
namespace DeviceCommunicationLibrary
{
    // 获取远屏GIF信息请求帧
    public class GetGifInfoRequest : BaseFrame
    {
        public GetGifInfoRequest()
        {
            CMD = ProtocolConstants.CMD_GET_GIF_INFO_REQ;
            Content = new byte[0]; // 无内容
        }
    }
}
