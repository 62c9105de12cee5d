using System.Collections.Generic;
using System.Linq;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 值寄存器操作请求（功能码: 0x000）
    /// </summary>
    public class SetValueRegisterRequest : RegisterOperationRequest
    {
        /// <summary>
        /// 寄存器列表
        /// </summary>
        public List<ValueRegister> Registers { get; set; } = new List<ValueRegister>();

        /// <summary>
        /// RegisterCount is taken from Registers.Count when the frame is built, so the device reads
        /// as many entries as are sent.
        /// </summary>
        public SetValueRegisterRequest()
        {
            FunctionCode = ProtocolConstants.FUNC_SET_VALUE_REG;
        }

        /// <summary>
        /// Each register takes 6 bytes: 2-byte ID and 4-byte value. Example: 3 registers give 1 +
        /// 18 + 2 = 21.
        /// </summary>
        protected override ushort CalculateContentLength()
        {
            // 控制字节(1) + 寄存器数量 * (ID(2) + Value(4)) + 校验和(2)
            return (ushort)(1 + Registers.Count * 6 + 2);
        }

        public override byte[] ToBytes()
        {
            var contentBytes = new List<byte>();

            // 控制字节
            RegisterCount = (byte)Registers.Count;
            contentBytes.Add(BuildControlByte());

            // 寄存器数据
            foreach (var reg in Registers)
            {
                // REGISTER_ID (2byte)
                // ID is written big-endian ahead of its value; order per register is ID then
                // value.
                contentBytes.AddRange(GetBigEndianBytes(reg.RegisterId));
                
                // REGISTER_VALUE (4byte)
                // Value is always sent as 4 bytes here, never the 8-byte form.
                contentBytes.AddRange(GetBigEndianBytes(reg.Value));
            }

            Content = contentBytes.ToArray();
            return base.ToBytes();
        }
    }

    /// <summary>
    /// 值寄存器数据结构
    /// </summary>
    public struct ValueRegister
    {
        /// <summary>
        /// 寄存器ID
        /// </summary>
        public ushort RegisterId { get; set; }
        
        /// <summary>
        /// 寄存器值
        /// </summary>
        public uint Value { get; set; }
    }
}
