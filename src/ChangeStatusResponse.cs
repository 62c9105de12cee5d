using System;

namespace DeviceCommunicationLibrary
{
    public class ChangeStatusResponse : BaseFrame
    {
        public uint Res { get; private set; }  // 判断切换是否完成

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 4)  // 需要4字节
            {
                // Res is big-endian like every field. Short content leaves Res at 0, but the
                // frame is still accepted.
                Res = FromBigEndianUInt32(Content, 0);
            }
            else
            {
                Console.WriteLine($"ChangeStatusResponse 内容长度不足: {Content?.Length ?? 0}");
            }

            return true;
        }
    }
}
