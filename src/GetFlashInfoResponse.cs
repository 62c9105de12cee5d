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
                // FreeSpace is big-endian and stays 0 when there are fewer than 4 content bytes.
                FreeSpace = FromBigEndianUInt32(Content, 0);
            }

            return true;
        }
    }

}
