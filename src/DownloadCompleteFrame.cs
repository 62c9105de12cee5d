/*
 * Defines the download-complete request, which has no content, and its response. The response
 * reads a big-endian 32-bit Res from the first four content bytes; with fewer bytes, Res stays 0
 * and the frame is still accepted.
 */
namespace DeviceCommunicationLibrary
{
    // 下载完成请求帧
    public class DownloadCompleteRequest : BaseFrame
    {
        public DownloadCompleteRequest()
        {
            CMD = ProtocolConstants.CMD_DOWNLOAD_COMPLETE_REQ;
            Content = new byte[0]; // 无内容
        }
    }

    // 下载完成响应帧
    public class DownloadCompleteResponse : BaseFrame
    {
        public uint Res { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 4)
            {
                Res = FromBigEndianUInt32(Content, 0);
            }

            return true;
        }
    }
}
