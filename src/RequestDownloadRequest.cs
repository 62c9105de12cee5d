/*
 * Builds the request that opens a download. Target address, file size and file ID are written in
 * that order as Content, and the base ToBytes then frames it.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 请求下载请求（命令ID: 0x81）
    /// </summary>
    public class RequestDownloadRequest : BaseFrame
    {
        /// <summary>
        /// Flash目标地址
        /// </summary>
        public uint Addr { get; set; }
        
        /// <summary>
        /// 文件大小
        /// </summary>
        public uint FileSize { get; set; }
        
        /// <summary>
        /// 文件ID（16字节）
        /// </summary>
        public byte[] FileId { get; set; }

        public RequestDownloadRequest()
        {
            CMD = ProtocolConstants.CMD_REQUEST_DOWNLOAD_REQ;
            // FileId defaults to 16 zero bytes, so ToBytes works even when no FileId is set.
            FileId = new byte[16];
        }

        /// <summary>
        /// The length is fixed at 26 and never looks at FileId, so it matches the content only
        /// while FileId holds 16 bytes.
        /// </summary>
        protected override ushort CalculateContentLength()
        {
            // 地址(4) + 文件大小(4) + 文件ID(16) + 校验和(2) = 26
            return 26;
        }

        public override byte[] ToBytes()
        {
            var contentBytes = new List<byte>();

            // 添加内容数据
            contentBytes.AddRange(GetBigEndianBytes(Addr));
            contentBytes.AddRange(GetBigEndianBytes(FileSize));
            contentBytes.AddRange(FileId);

            Content = contentBytes.ToArray();
            return base.ToBytes();
        }
    }
}
