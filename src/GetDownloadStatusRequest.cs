/*
 * A request frame with no content, sent as a 10-byte frame whose CTRL is 0x0002.
 */
namespace DeviceCommunicationLibrary
{
    // 获取下载状态请求帧
    public class GetDownloadStatusRequest : BaseFrame
    {
        public GetDownloadStatusRequest()
        {
            CMD = ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_REQ;
            Content = new byte[0];
        }
    }
}
