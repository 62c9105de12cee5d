/*
 * Reads a status byte from the first content byte once the base frame checks pass; empty content
 * leaves Status unchanged, 0 on a new object, and still returns true.
 */
namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 基础寄存器响应帧
    /// </summary>
    public class BaseRegisterResponse : BaseFrame
    {
        /// <summary>
        /// 是否成功（1为成功，0为失败）
        /// </summary>
        public byte Status { get; protected set; }

        public override bool Parse(byte[] data)
        {
            if (!base.Parse(data))
                return false;

            if (Content != null && Content.Length > 0)
            {
                Status = Content[0];
            }

            return true;
        }
    }
}
