/*
 * Checks byte for byte, without a port, how requests encode and responses decode. A frame here is
 * header 41 48, a CTRL word counting the CMD and content bytes, a two-byte CMD, the content, two
 * bytes that are 00 00 in every case, and tail 4D 49, so it is CTRL + 8 bytes long. Frame wraps a
 * CTRL/CMD/content hex string in that envelope. All multi-byte fields are big-endian.
 */
using System;
using Xunit;

namespace DeviceCommunicationLibrary.Tests
{
    // 帧编码与解码（JOBS 14）
    public class FrameTests
    {
        private static byte[] Hex(string text)
        {
            return Convert.FromHexString(text.Replace(" ", ""));
        }

        private static byte[] Frame(string ctrlCmdContent)
        {
            // The hex text must carry CTRL and CMD itself; only the header, the two zero bytes and
            // the tail are added.
            return Hex("41 48" + ctrlCmdContent + "00 00 4D 49");
        }

        [Fact]
        public void EmptyRequestIsTenBytes()
        {
            // CTRL 0x0002 counts just the two CMD bytes, so the frame is 2 + 8 = 10 bytes.
            Assert.Equal(Hex("41 48 00 02 00 80 00 00 4D 49"), new HandshakeRequest().ToBytes());
        }

        [Fact]
        public void RequestDownloadWritesAddressSizeAndId()
        {
            var request = new RequestDownloadRequest
            {
                Addr = 0x08040000,
                FileSize = 0x1234,
                FileId = Hex("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F")
            };
            // CTRL 0x1A = 26 = 2 CMD + 4 address + 4 size + 16 ID bytes.
            Assert.Equal(Frame("00 1A 00 81 08 04 00 00 00 00 12 34 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F"),
                request.ToBytes());
        }

        [Fact]
        public void DownloadDataWritesOffsetThenData()
        {
            var request = new DownloadDataRequest { Offset = 0x0400, Data = Hex("4D 49 07") };
            // CTRL 0x09 = 2 CMD + 4 offset + 3 data bytes; the data holds 4D 49 on purpose.
            Assert.Equal(Frame("00 09 00 82 00 00 04 00 4D 49 07"), request.ToBytes());
        }

        [Fact]
        public void ChangeStatusWritesOneByte()
        {
            var request = new ChangeStatusRequest { Status = ProtocolConstants.STATUS_DOWNLOAD_READY };
            Assert.Equal(Frame("00 03 00 71 10"), request.ToBytes());
        }

        [Fact]
        public void SetStringCountsUtf8Bytes()
        {
            var request = new SetStringRegisterRequest { NeedReply = true, RegisterId = 0x0102, StringValue = "你好" };
            // CTRL 0x0D = 13 = 2 CMD + control byte + 2 id + 2 length (00 06) + 6 UTF-8 bytes.
            // 0xD1 = reply flag 0x80 + function bits 0x50 + count 1.
            Assert.Equal(Frame("00 0D 00 90 D1 01 02 00 06 E4 BD A0 E5 A5 BD"), request.ToBytes());
        }

        [Fact]
        public void SetValueCountsRegisters()
        {
            var request = new SetValueRegisterRequest { NeedReply = true };
            request.Registers.Add(new ValueRegister { RegisterId = 0x0102, Value = 0x0A0B0C0D });
            request.Registers.Add(new ValueRegister { RegisterId = 0x0304, Value = 5 });
            // 0x82 = reply flag with function bits 0 and count 2. Each register takes 6 bytes, so
            // CTRL = 2 + 1 + 12 = 0x0F.
            Assert.Equal(Frame("00 0F 00 90 82 01 02 0A 0B 0C 0D 03 04 00 00 00 05"), request.ToBytes());
        }

        [Theory]
        [InlineData("41 48 00 02 00 C0 00 00 4D")]          // 不足10字节
        [InlineData("41 58 00 02 00 C0 00 00 4D 49")]       // 帧头错误
        [InlineData("41 48 00 02 00 C0 00 00 4D 4A")]       // 帧尾错误
        [InlineData("41 48 00 05 00 C0 01 00 00 4D 49")]    // CTRL长度不符
        public void ParseRejectsMalformedFrame(string frame)
        {
            // Each case breaks one rule of an otherwise valid handshake reply; in the length case
            // CTRL 5 would need 13 bytes but 11 are given.
            Assert.False(new GenericFrameResponse().Parse(Hex(frame)));
        }

        [Theory]
        [InlineData("41 48 00 02 00")]
        [InlineData("00 41 48 00 02 00 C0 00 00 4D 49")]
        public void ExtractCmdGivesZeroWithoutCommand(string frame)
        {
            // The result is 0 when the bytes end before the CMD or when they do not start with the
            // 41 48 header.
            Assert.Equal(0, BaseFrame.ExtractCmdFromBytes(Hex(frame)));
        }

        [Fact]
        public void ResponsesParseBigEndianFields()
        {
            var response = new GetDownloadStatusResponse();
            Assert.True(response.Parse(Frame("00 17 00 C5 11 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 00 01 02 03")));
            Assert.Equal(0xC5, response.CMD);
            Assert.Equal(ProtocolConstants.STATUS_DOWNLOADING, response.Status);
            Assert.Equal(Hex("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F"), response.FileId);
            // The bytes 00 01 02 03 read big-endian as 0x00010203, not 0x03020100.
            Assert.Equal(0x00010203u, response.Offset);

            var changeStatus = new ChangeStatusResponse();
            Assert.True(changeStatus.Parse(Frame("00 06 00 B1 00 00 00 01")));
            Assert.Equal(1u, changeStatus.Res);
        }

        [Fact]
        public void ShortContentKeepsDefaults()
        {
            var response = new GetHardwareInfoResponse();
            // "ABC" is shorter than the 8-byte IcId field; parsing still succeeds but leaves every
            // field at its default, null for strings and 0 for numbers.
            Assert.True(response.Parse(Frame("00 05 00 B2 41 42 43")));
            Assert.Null(response.IcId);
            Assert.Equal(0, response.DisplayWidth);
        }
    }
}
