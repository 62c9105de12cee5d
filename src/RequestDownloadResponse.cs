/*
 * Reads the reply to a download request. The largest package size comes from content bytes 0–3 and
 * the result code from bytes 4–7.
 */
namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 请求下载响应（命令ID: 0xC1）
    /// </summary>
    public class RequestDownloadResponse : BaseFrame
    {
        /// <summary>
        /// 最大下载包大小
        /// </summary>
        public uint MaxPackageSize { get; private set; }
        
        /// <summary>
        /// 响应结果：0=成功，非0=失败
        /// </summary>
        public uint Res { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            // Both fields are read together. With fewer than eight bytes, neither changes and
            // Parse still returns true.
            if (Content != null && Content.Length >= 8)
            {
                MaxPackageSize = FromBigEndianUInt32(Content, 0);
                Res = FromBigEndianUInt32(Content, 4);
            }

            return true;
        }
    }
}
