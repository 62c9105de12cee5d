/*
 * Decodes a download-status reply whose content is a status byte, a 16-byte file id and a
 * big-endian offset at bytes 17 to 20.
 */
using System;
namespace DeviceCommunicationLibrary
{
    // 获取下载状态响应帧
    public class GetDownloadStatusResponse : BaseFrame
    {
        public byte Status { get; private set; }
        public byte[] FileId { get; private set; }
        public uint Offset { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            // Below 21 bytes nothing is read, so FileId stays null and Status and Offset stay 0,
            // yet Parse still returns true.
            if (Content != null && Content.Length >= 21)
            {
                Status = Content[0];
                FileId = new byte[16];
                Array.Copy(Content, 1, FileId, 0, 16);
                Offset = FromBigEndianUInt32(Content, 17);
            }

            return true;
        }
    }
}
