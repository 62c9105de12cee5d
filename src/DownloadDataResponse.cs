/*
 * Reads the reply to one data slice. Once the base frame parses, Res is taken from content bytes
 * 0–3.
 */
namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 下载数据段响应（命令ID: 0xC2）
    /// </summary>
    public class DownloadDataResponse : BaseFrame
    {
        /// <summary>
        /// 响应结果：0=成功，非0=失败
        /// </summary>
        public uint Res { get; private set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            // With fewer than four content bytes, Res keeps its prior value and Parse still
            // returns true.
            if (Content != null && Content.Length >= 4)
            {
                Res = FromBigEndianUInt32(Content, 0);
            }

            return true;
        }
    }
}
