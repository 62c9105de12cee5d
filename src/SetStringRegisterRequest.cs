/*
 * Builds a string-register write. The control byte, register ID, byte length and UTF-8 text form
 * Content, which the base ToBytes frames. The string is encoded separately for the length count
 * and for the content.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 字符串寄存器写入请求（功能码: 0x005）
    /// </summary>
    public class SetStringRegisterRequest : RegisterOperationRequest
    {
        /// <summary>
        /// 寄存器ID
        /// </summary>
        public ushort RegisterId { get; set; }
        
        /// <summary>
        /// 字符串值
        /// </summary>
        public string StringValue { get; set; }

        public SetStringRegisterRequest()
        {
            FunctionCode = ProtocolConstants.FUNC_SET_STRING_REG;
            // With FunctionCode 5 and a count of 1, the control byte is 0x51, or 0xD1 when
            // NeedReply is set.
            RegisterCount = 0x01; // 字符串是1
        }

        protected override ushort CalculateContentLength()
        {
            var stringBytes = Encoding.UTF8.GetBytes(StringValue);
            // 控制字节(1) + ID(2) + 字符串长度(2) + 字符串数据 + 校验和(2)
            return (ushort)(1 + 2 + 2 + stringBytes.Length + 2);
        }

        public override byte[] ToBytes()
        {
            var contentBytes = new List<byte>();

            // 控制字节
            contentBytes.Add(BuildControlByte());
            
            // REGISTER_ID (2byte)
            contentBytes.AddRange(GetBigEndianBytes(RegisterId));
            
            // 字符串长度和数据
            var stringBytes = Encoding.UTF8.GetBytes(StringValue);
            // The length is counted in UTF-8 bytes, not characters: "AB" sends 2, while "中" sends
            // 3. A null StringValue makes GetBytes throw.
            contentBytes.AddRange(GetBigEndianBytes((ushort)stringBytes.Length));
            contentBytes.AddRange(stringBytes);

            Content = contentBytes.ToArray();
            return base.ToBytes();
        }
    }
}
