namespace DeviceCommunicationLibrary
{
    // 重启设备响应帧
    public class RestartResponse : BaseFrame
    {
        public uint Res { get; private set; }  // 判断是否切换完成 

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 4)
            {
                // Res is big-endian, like ChangeStatusResponse, and stays 0 when fewer than 4
                // bytes are present.
                Res = FromBigEndianUInt32(Content, 0);
            }

            return true;
        }
    }
}
