namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 寄存器操作请求基类（命令ID: 0x90）
    /// </summary>
    public abstract class RegisterOperationRequest : BaseFrame
    {
        /// <summary>
        /// 是否需要应答
        /// </summary>
        public bool NeedReply { get; set; }
        
        /// <summary>
        /// 功能码
        /// </summary>
        public byte FunctionCode { get; set; }
        
        /// <summary>
        /// 寄存器数量
        /// </summary>
        public byte RegisterCount { get; set; }

        /// <summary>
        /// Every register operation goes out under command 0x90; subclasses only pick the function
        /// code and payload.
        /// </summary>
        protected RegisterOperationRequest()
        {
            CMD = ProtocolConstants.CMD_REGISTER_OPERATION;
        }

        /// <summary>
        /// 构建控制字节
        /// </summary>
        protected byte BuildControlByte()
        {
            // Control byte layout: bit7 reply wanted, bits 6-4 function code, bits 3-0 register
            // count. Example: reply on, code 5, one register gives 0x80 | 0x50 | 0x01 = 0xD1.
            byte control = 0;
            if (NeedReply)
                control |= 0x80; // bit7
            // Only the low three bits of the function code fit; higher bits are dropped.
            control |= (byte)((FunctionCode & 0x07) << 4); // bit6-bit4
            // Counts above 15 are cut to their low four bits, so 16 registers encode as 0.
            control |= (byte)(RegisterCount & 0x0F); // bit3-bit0
            return control;
        }
    }
}
