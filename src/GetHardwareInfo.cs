/*
 * Defines the hardware-info request, which has no content, and a response that decodes a fixed
 * 46-byte content block into two text ids and three big-endian sizes.
 */
using System;

namespace DeviceCommunicationLibrary
{
    // 获取硬件信息请求帧
    public class GetHardwareInfoRequest : BaseFrame
    {
        public GetHardwareInfoRequest()
        {
            CMD = ProtocolConstants.CMD_GET_HW_INFO_REQ;
            Content = new byte[0]; // 无内容
        }
    }

    // 获取硬件信息响应帧
    public class GetHardwareInfoResponse : BaseFrame
    {
        public string IcId { get; private set; }
        public ushort MaxAcfSize { get; private set; }
        public ushort DisplayHeight { get; private set; }
        public ushort DisplayWidth { get; private set; }
        public string ProductId { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            // The layout is IcId at bytes 0-7, MaxAcfSize at 8-9, DisplayHeight at 10-11,
            // DisplayWidth at 12-13 and ProductId at 14-45, which totals 46. A shorter block
            // leaves the strings null and the sizes 0, and trailing NUL padding is trimmed from
            // both strings.
            if (Content != null && Content.Length >= 46)
            {
                IcId = System.Text.Encoding.ASCII.GetString(Content, 0, 8).TrimEnd('\0');
                MaxAcfSize = FromBigEndian(Content, 8);
                DisplayHeight = FromBigEndian(Content, 10);
                DisplayWidth = FromBigEndian(Content, 12);
                ProductId = System.Text.Encoding.ASCII.GetString(Content, 14, 32).TrimEnd('\0');
            }

            return true;
        }
    }
}
