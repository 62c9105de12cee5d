/*
 * Decodes a list of fixed 4-byte ASCII names that follow their big-endian count, Num.
 */
using System.Collections.Generic;
using System.Text;

namespace DeviceCommunicationLibrary
{
    // 获取远屏GIF信息响应帧
    public class GetGifInfoResponse : BaseFrame
    {
        public ushort Num { get; private set; }
        public List<string> Names { get; private set; } = new List<string>();

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length >= 2)
            {
                // Num is big-endian. Each name is a fixed 4-byte ASCII block that follows Num.
                Num = FromBigEndian(Content, 0);

                int offset = 2;
                // Names can end up shorter than Num, because names are skipped once fewer than
                // four bytes remain; Num 3 with 10 content bytes gives two names. Names is not
                // cleared, so parsing the same object twice appends.
                for (int i = 0; i < Num; i++)
                {
                    if (offset + 4 <= Content.Length)
                    {
                        string name = Encoding.ASCII.GetString(Content, offset, 4);
                        Names.Add(name);
                        offset += 4;
                    }
                }
            }

            return true;
        }
    }
}
