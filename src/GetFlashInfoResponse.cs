using System;

namespace DeviceCommunicationLibrary
{
    // 获取远屏flash信息响应帧
    public class GetFlashInfoResponse : BaseFrame
    {
        public uint FreeSpace { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 4)
            {
                // FreeSpace is read in host byte order and stays 0 when there are fewer than 4
                // content bytes.
                FreeSpace = BitConverter.ToUInt32(Content, 0);
            }

            return true;
        }
    }

}
