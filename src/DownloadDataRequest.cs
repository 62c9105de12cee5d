/*
 * Builds the download-data request. Offset and then the raw slice bytes become Content, which the
 * base ToBytes then frames.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 下载数据段请求（命令ID: 0x82）
    /// </summary>
    public class DownloadDataRequest : BaseFrame
    {
        /// <summary>
        /// 文件内部偏移量
        /// </summary>
        public uint Offset { get; set; }
        
        /// <summary>
        /// 切片数据
        /// </summary>
        public byte[] Data { get; set; }

        public DownloadDataRequest()
        {
            CMD = ProtocolConstants.CMD_DOWNLOAD_DATA_REQ;
        }

        /// <summary>
        /// The length is Offset plus the slice plus two. A 100-byte slice gives 4 + 100 + 2 = 106,
        /// and null Data counts as 0. Above 65529 data bytes the ushort cast wraps.
        /// </summary>
        protected override ushort CalculateContentLength()
        {
            // 偏移量(4) + 数据长度 + 校验和(2)
            return (ushort)(4 + (Data?.Length ?? 0) + 2);
        }

        public override byte[] ToBytes()
        {
            var contentBytes = new List<byte>();

            // 添加内容数据
            contentBytes.AddRange(GetBigEndianBytes(Offset));
            if (Data != null)
                contentBytes.AddRange(Data);

            Content = contentBytes.ToArray();
            return base.ToBytes();
        }
    }
}
