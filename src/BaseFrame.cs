/*
 * Encodes and decodes the shared wire frame: 'A' 'H', CTRL, CMD, the content bytes, CRC, then 'M'
 * 'I', with each multi-byte field big-endian. ToBytes rebuilds CTRL from the content length before
 * writing, so subclasses must set CMD and Content, or override CalculateContentLength, before
 * calling it. Parse checks the markers and the CTRL length, then fills CTRL, CMD, Content and CRC.
 * Subclasses call Parse first and then read their own fields from Content with the big-endian
 * helpers.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DeviceCommunicationLibrary
{
    public abstract class BaseFrame
    {
        public ushort CTRL { get; protected set; }
        public ushort CMD { get; protected set; }
        public byte[] Content { get; protected set; }
        public ushort CRC { get; protected set; }

        // 辅助方法
        protected byte[] GetBigEndianBytes(ushort value)
        {
            // BitConverter gives bytes in machine order, so on a little-endian host they are
            // reversed to put the most significant byte first; for example, 0x1234 becomes 12 34.
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        protected byte[] GetBigEndianBytes(uint value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Reads the two bytes at startIndex as a big-endian value, so 01 02 gives 0x0102 = 258;
        /// Array.Copy throws if fewer than two bytes remain.
        /// </summary>
        protected ushort FromBigEndian(byte[] data, int startIndex)
        {
            // 确保提取的数据是正序，然后才按大端序转换
            byte[] tempBytes = new byte[2];
            Array.Copy(data, startIndex, tempBytes, 0, 2);

            // 如果当前系统是小端序，需要反转才能正确解析大端序数据
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tempBytes);

            return BitConverter.ToUInt16(tempBytes, 0);
        }

        /// <summary>
        /// Works like FromBigEndian but over four bytes, so 00 00 01 00 gives 256.
        /// </summary>
        protected uint FromBigEndianUInt32(byte[] data, int startIndex)
        {
            byte[] tempBytes = new byte[4];
            Array.Copy(data, startIndex, tempBytes, 0, 4);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(tempBytes);

            return BitConverter.ToUInt32(tempBytes, 0);
        }

        // 从数据中提取CMD
        public static ushort ExtractCmdFromBytes(byte[] data)
        {
            // Returns 0 for a buffer too short to hold CMD or one without the AH header, so
            // callers treat 0 as no command; a frame whose CMD really is 0x0000 looks the same.
            // Example: 41 48 00 02 00 10 gives 0x0010.
            if (data.Length < 6)
                return 0;

            // 帧头必须是 'A' 'H'
            if (data[0] != 'A' || data[1] != 'H')
                return 0;

            // CMD在数据的第4-5字节（大端序）
            return (ushort)((data[4] << 8) | data[5]);
        }
        /// <summary>
        /// The default is the Content length plus 2, so 5 content bytes give 7 and no content gives
        /// 2; Parse later expects this value in CTRL's low 12 bits.
        /// </summary>
        protected virtual ushort CalculateContentLength()
        {
            // 协议规定：Content length = content的byte数 + [COM](2bytes) 的byte数
            return (ushort)(2 + (Content?.Length ?? 0));
        }

        protected virtual void BuildCTRL()
        {
            // CTRL 字节中 15-12 位固定为 0 .不设置高字节
            ushort contentLength = CalculateContentLength();

            CTRL = (ushort)((0 << 12) | contentLength);
        }

        protected virtual ushort CalculateCRC(byte[] data)
        {
            return 0; //不需要校验
        }
        protected bool IsCRCEnabled => false; // 默认禁用CRC校验

        /// <summary>
        /// A 1-byte Content yields 11 bytes: 2 header, 2 CTRL, 2 CMD, 1 content, 2 CRC, 2 tail.
        /// Calling this rewrites CTRL and CRC on the object, and the base CalculateCRC makes the
        /// CRC bytes 00 00.
        /// </summary>
        public virtual byte[] ToBytes()
        {
            BuildCTRL();
            List<byte> bytes = new List<byte>();

            // 帧头：AH
            bytes.Add((byte)'A');
            bytes.Add((byte)'H');
            bytes.Add((byte)(CTRL >> 8));    // 高字节在前
            bytes.Add((byte)(CTRL & 0xFF));  // 低字节在后


            bytes.Add((byte)(CMD >> 8));
            bytes.Add((byte)(CMD & 0xFF));  // 保持大端序

            if (Content != null)
                bytes.AddRange(Content);

            // 计算CRC（排除帧头AH）
            byte[] crcData = bytes.Skip(2).ToArray();
            CRC = CalculateCRC(crcData);

            bytes.Add((byte)(CRC >> 8));
            bytes.Add((byte)(CRC & 0xFF));

            // 帧尾：MI
            bytes.Add((byte)'M');
            bytes.Add((byte)'I');

            return bytes.ToArray();
        }

        /// <summary>
        /// Ten bytes is the size of a frame with no content, so anything shorter cannot hold all
        /// the fixed fields.
        /// </summary>
        public virtual bool Parse(byte[] data)
        {
            if (data.Length < 10)
                return false;

            // 帧头：直接检查字符
            if (data[0] != 'A' || data[1] != 'H')
                return false;

            // 帧尾：直接检查字符
            if (data[data.Length - 2] != 'M' || data[data.Length - 1] != 'I')
                return false;

            // These fields are assigned before the length check, so a frame rejected below still
            // leaves CTRL, CMD, CRC and Content overwritten.
            CTRL = (ushort)((data[2] << 8) | data[3]);  // 大端序
            CMD = (ushort)((data[4] << 8) | data[5]);  // 大端序

            CRC = (ushort)((data[data.Length - 4] << 8) | data[data.Length - 3]);

            int contentLength = data.Length - 10;
            if (contentLength > 0)
            {
                Content = new byte[contentLength];
                Array.Copy(data, 6, Content, 0, contentLength);
            }
            else
            {
                Content = new byte[0];
            }

            // 验证数据长度
            ushort expectedDataLength = (ushort)(CTRL & 0x0FFF);
            ushort actualDataLength = (ushort)(2 + contentLength); // CMD + content
            if (expectedDataLength != actualDataLength)
            {
                Console.WriteLine($"数据长度不匹配: 期望={expectedDataLength}, 实际={actualDataLength}");
                return false;
            }

            // 验证CRC（如果启用）
            if (IsCRCEnabled)
            {
                int crcDataLength = data.Length - 4; // 4 = AH(2) + MI(2)
                byte[] crcData = new byte[crcDataLength];
                Array.Copy(data, 2, crcData, 0, crcDataLength);

                ushort calculatedCRC = CalculateCRC(crcData);
                if (calculatedCRC != CRC)
                {
                    Console.WriteLine($"CRC校验失败: 计算值=0x{calculatedCRC:X4}, 接收值=0x{CRC:X4}");
                    return false;
                }
            }

            return true;
        }
    }
}
