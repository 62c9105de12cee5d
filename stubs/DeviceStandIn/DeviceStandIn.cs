// Stand-in for the display controller, not the device itself. It answers each request the library
// sends from its own state (run status, current download, flash map, registers, GIF names).
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// Opens the device's end of the serial line (115200, 8N1), gathers each request frame by its
    /// CTRL length and answers it. A reply's CMD is the request's plus 0x40 (0x72 gives 0xB2).
    /// </summary>
    public class DeviceStandIn : IDisposable
    {
        // 设备身份
        public const string IcId = "DC2101";
        public const ushort MaxAcfSize = 512;
        public const ushort DisplayHeight = 480;
        public const ushort DisplayWidth = 800;
        public const string ProductId = "DISPLAY-STAND-IN-01";
        public const uint MaxPackageSize = 1024;
        public const uint FlashCapacity = 0x1000000;

        private readonly SerialPort _port;
        private readonly Thread _readThread;
        private volatile bool _running = true;
        private readonly List<byte> _buffer = new List<byte>();

        private readonly string[] _gifNames;
        private byte _status = ProtocolConstants.STATUS_AHMI;
        private Download _download;
        private readonly Dictionary<uint, byte[]> _flash = new Dictionary<uint, byte[]>();
        private readonly Dictionary<ushort, object> _registers = new Dictionary<ushort, object>();

        private class Download
        {
            public uint Address;
            public uint Size;
            public byte[] FileId;
            public List<byte> Received = new List<byte>();
        }

        // 借用 BaseFrame 的解析、组帧与大端序转换
        private class Frame : BaseFrame
        {
            public Frame()
            {
            }

            public Frame(ushort cmd, byte[] content)
            {
                CMD = cmd;
                Content = content;
            }

            public byte[] BigEndian(uint value)
            {
                return GetBigEndianBytes(value);
            }

            public byte[] BigEndian(ushort value)
            {
                return GetBigEndianBytes(value);
            }

            public ushort ReadUInt16(byte[] data, int index)
            {
                return FromBigEndian(data, index);
            }

            public uint ReadUInt32(byte[] data, int index)
            {
                return FromBigEndianUInt32(data, index);
            }
        }

        private static readonly Frame Codec = new Frame();

        public DeviceStandIn(string portName, params string[] gifNames)
        {
            _gifNames = gifNames;
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            _port.Open();
            _readThread = new Thread(ReadLoop) { IsBackground = true };
            _readThread.Start();
        }

        private void ReadLoop()
        {
            byte[] block = new byte[4096];
            while (_running)
            {
                int count;
                try
                {
                    count = _port.Read(block, 0, block.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (_running)
                        Console.WriteLine($"串口读取结束: {ex.Message}");
                    return;
                }
                _buffer.AddRange(block.Take(count));
                ProcessBuffer();
            }
        }

        /// <summary>
        /// Drops bytes before 'A' 'H' and takes out each frame of CTRL length + 8 bytes, so data
        /// holding 'M' 'I' does not cut a frame short.
        /// </summary>
        private void ProcessBuffer()
        {
            while (true)
            {
                int start = 0;
                while (start < _buffer.Count - 1 && !(_buffer[start] == 'A' && _buffer[start + 1] == 'H'))
                    start++;
                _buffer.RemoveRange(0, start);
                if (_buffer.Count < 4)
                    return;

                int length = (((_buffer[2] << 8) | _buffer[3]) & 0x0FFF) + 8;
                if (_buffer.Count < length)
                    return;

                byte[] data = _buffer.GetRange(0, length).ToArray();
                var request = new Frame();
                if (!request.Parse(data))
                {
                    Console.WriteLine($"丢弃无效帧: {BitConverter.ToString(data)}");
                    _buffer.RemoveRange(0, 1);
                    continue;
                }
                _buffer.RemoveRange(0, length);

                try
                {
                    Handle(request.CMD, request.Content);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"CMD=0x{request.CMD:X2} 处理失败: {ex.Message}");
                }
            }
        }

        private void Handle(ushort cmd, byte[] content)
        {
            switch (cmd)
            {
                case ProtocolConstants.CMD_HANDSHAKE_REQ:
                    Reply(cmd, $"握手, MaxPackageSize={MaxPackageSize}", Codec.BigEndian(MaxPackageSize));
                    break;

                case ProtocolConstants.CMD_GET_HW_INFO_REQ:
                    Reply(cmd, $"硬件信息 {IcId} {ProductId}", Ascii(IcId, 8)
                        .Concat(Codec.BigEndian(MaxAcfSize)).Concat(Codec.BigEndian(DisplayHeight)).Concat(Codec.BigEndian(DisplayWidth))
                        .Concat(Ascii(ProductId, 32)).ToArray());
                    break;

                case ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_REQ:
                    Reply(cmd, $"下载状态 0x{_status:X2}, 已收 {_download?.Received.Count ?? 0}", new[] { _status }
                        .Concat(_download?.FileId ?? new byte[16])
                        .Concat(Codec.BigEndian((uint)(_download?.Received.Count ?? 0))).ToArray());
                    break;

                case ProtocolConstants.CMD_REQUEST_DOWNLOAD_REQ:
                    _download = new Download
                    {
                        Address = Codec.ReadUInt32(content, 0),
                        Size = Codec.ReadUInt32(content, 4),
                        FileId = content.Skip(8).Take(16).ToArray()
                    };
                    _status = ProtocolConstants.STATUS_DOWNLOADING;
                    Reply(cmd, $"开始下载 0x{_download.Address:X8}, {_download.Size} 字节",
                        Codec.BigEndian(MaxPackageSize).Concat(Codec.BigEndian(0u)).ToArray());
                    break;

                case ProtocolConstants.CMD_DOWNLOAD_DATA_REQ:
                    {
                        uint offset = Codec.ReadUInt32(content, 0);
                        int length = content.Length - 4;
                        bool accepted = _download != null && offset == _download.Received.Count
                            && length <= MaxPackageSize && offset + length <= _download.Size;
                        if (accepted)
                            _download.Received.AddRange(content.Skip(4));
                        Reply(cmd, $"数据 offset={offset}, {length} 字节, {(accepted ? "接收" : "拒绝")}",
                            Codec.BigEndian(accepted ? 0u : 1u));
                        break;
                    }

                case ProtocolConstants.CMD_DOWNLOAD_COMPLETE_REQ:
                    if (_download != null && _download.Received.Count == _download.Size)
                    {
                        uint address = _download.Address;
                        byte[] image = _download.Received.ToArray();
                        _flash[address] = image;
                        _status = ProtocolConstants.STATUS_DOWNLOAD_READY;
                        _download = null;
                        string md5 = Convert.ToHexString(MD5.HashData(image)).ToLowerInvariant();
                        Reply(cmd, $"下载完成 0x{address:X8}, {image.Length} 字节, MD5 {md5}", Codec.BigEndian(0u));
                    }
                    else
                    {
                        Reply(cmd, "下载未完成", Codec.BigEndian(1u));
                    }
                    break;

                case ProtocolConstants.CMD_CHANGE_STATUS_REQ:
                    _status = content[0];
                    Reply(cmd, $"切换状态 0x{_status:X2}", Codec.BigEndian(0u));
                    break;

                case ProtocolConstants.CMD_RESTART_REQ:
                    _download = null;
                    _status = ProtocolConstants.STATUS_AHMI;
                    Reply(cmd, "重启", Codec.BigEndian(0u));
                    break;

                case ProtocolConstants.CMD_GET_GIF_INFO_REQ:
                    Reply(cmd, $"GIF {string.Join(",", _gifNames)}", Codec.BigEndian((ushort)_gifNames.Length)
                        .Concat(_gifNames.SelectMany(name => Ascii(name, 4))).ToArray());
                    break;

                case ProtocolConstants.CMD_GET_FLASH_INFO_REQ:
                    {
                        uint free = FlashCapacity - (uint)_flash.Values.Sum(image => image.Length);
                        Reply(cmd, $"Flash 剩余 {free}", Codec.BigEndian(free));
                        break;
                    }

                case ProtocolConstants.CMD_EXIT_RUNNING:
                    _status = ProtocolConstants.STATUS_DOWNLOAD_READY;
                    Console.WriteLine("CMD=0x63 退出运行态，无应答");
                    break;

                case ProtocolConstants.CMD_REGISTER_OPERATION:
                    HandleRegisters(content);
                    break;

                default:
                    Console.WriteLine($"CMD=0x{cmd:X2} 未知命令，无应答");
                    break;
            }
        }

        /// <summary>
        /// Control byte: bit7 reply wanted, bits 6-4 function code, bits 3-0 register count. The
        /// registers are stored only when the content holds exactly what the control byte announces.
        /// </summary>
        private void HandleRegisters(byte[] content)
        {
            byte control = content[0];
            int function = (control >> 4) & 0x07;
            int count = control & 0x0F;

            var values = new List<KeyValuePair<ushort, object>>();
            int offset = 1;
            for (int i = 0; i < count && offset + 2 <= content.Length; i++)
            {
                ushort id = Codec.ReadUInt16(content, offset);
                if (function == ProtocolConstants.FUNC_SET_VALUE_REG && offset + 6 <= content.Length)
                {
                    values.Add(new KeyValuePair<ushort, object>(id, Codec.ReadUInt32(content, offset + 2)));
                    offset += 6;
                }
                else if (function == ProtocolConstants.FUNC_SET_STRING_REG && offset + 4 <= content.Length)
                {
                    int length = Codec.ReadUInt16(content, offset + 2);
                    if (offset + 4 + length > content.Length)
                        break;
                    values.Add(new KeyValuePair<ushort, object>(id, Encoding.UTF8.GetString(content, offset + 4, length)));
                    offset += 4 + length;
                }
                else
                {
                    break;
                }
            }

            bool done = count != 0 && values.Count == count && offset == content.Length;
            if (done)
            {
                foreach (var value in values)
                {
                    _registers[value.Key] = value.Value;
                    Console.WriteLine($"寄存器 {value.Key} = {value.Value}");
                }
            }

            string text = $"寄存器操作 功能码={function}, 数量={count}, {(done ? "完成" : "失败")}";
            if ((control & 0x80) != 0)
                Reply(ProtocolConstants.CMD_REGISTER_OPERATION, text, new[] { (byte)(done ? 1 : 0) });
            else
                Console.WriteLine($"CMD=0x90 {text}，无应答");
        }

        private void Reply(ushort cmd, string text, byte[] content)
        {
            Console.WriteLine($"CMD=0x{cmd:X2} {text}");
            byte[] frame = new Frame((ushort)(cmd + 0x40), content).ToBytes();
            _port.Write(frame, 0, frame.Length);
        }

        // 定长 ASCII，不足补 NUL
        private static byte[] Ascii(string text, int length)
        {
            byte[] bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
            return bytes;
        }

        public void Dispose()
        {
            _running = false;
            _readThread.Join();
            _port.Close();
        }
    }
}
