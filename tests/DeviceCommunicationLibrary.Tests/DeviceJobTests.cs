/*
 * Runs one device job per test through DeviceCommunicator against a DeviceStandIn that offers the
 * GIF names LOGO and MINI. Replies are compared with DeviceStandIn's public constants. State
 * changes are checked with a later status or flash request. xUnit builds a new instance for each
 * test, so each test gets its own fixture and device state and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DeviceCommunicationLibrary.Tests
{
    // 每个设备任务一个测试，经 DeviceCommunicator 对设备替身（JOBS 1-13）
    public sealed class DeviceJobTests : IDisposable
    {
        /// <summary>
        /// The timeout in milliseconds passed to every request.
        /// </summary>
        private const int Timeout = 2000;
        private readonly DeviceFixture _fixture = new DeviceFixture("LOGO", "MINI");
        private DeviceCommunicator Communicator => _fixture.Communicator;

        public void Dispose()
        {
            _fixture.Dispose();
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            // The fixture already connected, so the test starts connected and then checks that a
            // disconnect and a reconnect on the same port both work.
            Assert.True(Communicator.IsConnected);
            Communicator.Disconnect();
            Assert.False(Communicator.IsConnected);
            Assert.True(Communicator.Connect(_fixture.PortName));
            Assert.True(Communicator.IsConnected);
        }

        [Fact]
        public async Task Handshake()
        {
            var response = await Communicator.HandshakeAsync(Timeout);
            Assert.Equal(DeviceStandIn.MaxPackageSize, response.MaxPackageSize);
        }

        [Fact]
        public async Task HardwareInfo()
        {
            var response = await Communicator.GetHardwareInfoAsync(Timeout);
            Assert.Equal(DeviceStandIn.IcId, response.IcId);
            Assert.Equal(DeviceStandIn.MaxAcfSize, response.MaxAcfSize);
            Assert.Equal(DeviceStandIn.DisplayHeight, response.DisplayHeight);
            Assert.Equal(DeviceStandIn.DisplayWidth, response.DisplayWidth);
            Assert.Equal(DeviceStandIn.ProductId, response.ProductId);
        }

        [Fact]
        public async Task DownloadFileToFlash()
        {
            // 2600 bytes alternate 'M' with 'I' + i % 7, so data pairs 'M' 'I' appear (for example
            // at i = 6, 7) and must not end a frame early. With 1024-byte packages the chunks
            // start at 0, 1024 and 2048.
            byte[] file = Enumerable.Range(0, 2600).Select(i => (byte)(i % 2 == 0 ? 'M' : 'I' + i % 7)).ToArray();
            // Any 16 bytes serve as the ID; it is not the data's MD5 and only comes back through
            // the status reply.
            byte[] fileId = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            uint freeBefore = (await Communicator.GetFlashInfoAsync(Timeout)).FreeSpace;

            var request = await Communicator.RequestDownloadAsync(
                ProtocolConstants.FlashAddresses["cpu1.bin"].Address, (uint)file.Length, fileId, Timeout);
            Assert.Equal(0u, request.Res);
            // The chunk size is taken from the reply, which is DeviceStandIn.MaxPackageSize
            // (1024).
            int chunk = (int)request.MaxPackageSize;

            for (int offset = 0; offset < file.Length; offset += chunk)
            {
                byte[] data = file.Skip(offset).Take(chunk).ToArray();
                Assert.Equal(0u, (await Communicator.DownloadDataAsync((uint)offset, data, Timeout)).Res);

                // Right after the second chunk, the status must show the ID and 2 * chunk bytes
                // received (2048). Resending offset 0 must then be refused, and the refusal does
                // not move the position, so the loop goes on at 2048.
                if (offset == chunk)
                {
                    var status = await Communicator.GetDownloadStatusAsync(Timeout);
                    Assert.Equal(ProtocolConstants.STATUS_DOWNLOADING, status.Status);
                    Assert.Equal(fileId, status.FileId);
                    Assert.Equal((uint)(2 * chunk), status.Offset);
                    Assert.NotEqual(0u, (await Communicator.DownloadDataAsync(0, data, Timeout)).Res);
                }
            }

            Assert.Equal(0u, (await Communicator.DownloadCompleteAsync(Timeout)).Res);
            // Free space must drop by exactly the file length once the download completes.
            Assert.Equal(freeBefore - (uint)file.Length, (await Communicator.GetFlashInfoAsync(Timeout)).FreeSpace);
        }

        [Fact]
        public async Task ChangeStatusAndRestart()
        {
            // Each state change is confirmed by reading the status back: ChangeStatus sets
            // DOWNLOAD_READY, and Restart returns the device to AHMI.
            Assert.Equal(0u, (await Communicator.ChangeStatusAsync(ProtocolConstants.STATUS_DOWNLOAD_READY, Timeout)).Res);
            Assert.Equal(ProtocolConstants.STATUS_DOWNLOAD_READY, (await Communicator.GetDownloadStatusAsync(Timeout)).Status);

            Assert.Equal(0u, (await Communicator.RestartAsync(Timeout)).Res);
            Assert.Equal(ProtocolConstants.STATUS_AHMI, (await Communicator.GetDownloadStatusAsync(Timeout)).Status);
        }

        [Fact]
        public async Task GifInfo()
        {
            // "MINI" 含 'M' 'I'，不得截断帧
            var response = await Communicator.GetGifInfoAsync(Timeout);
            // Names come back in the order the fixture gave them.
            Assert.Equal(2, response.Num);
            Assert.Equal(new[] { "LOGO", "MINI" }, response.Names);
        }

        [Fact]
        public async Task FlashInfoAndConnectDeviceAgree()
        {
            uint free = (await Communicator.GetFlashInfoAsync(Timeout)).FreeSpace;
            // With nothing downloaded, free space is the whole FlashCapacity, and ConnectDevice
            // must report the same value.
            Assert.Equal(DeviceStandIn.FlashCapacity, free);
            Assert.Equal(free, (await Communicator.ConnectDeviceAsync(Timeout)).FreeSpace);
        }

        [Fact]
        public async Task ExitRunning()
        {
            // Exit gets no reply, so true only means the frame was written; the state change is
            // checked through status.
            Assert.True(await Communicator.ExitRunningAsync());
            Assert.Equal(ProtocolConstants.STATUS_DOWNLOAD_READY, (await Communicator.GetDownloadStatusAsync(Timeout)).Status);
        }

        [Fact]
        public async Task SetValueRegisters()
        {
            // A reply Status of 1 means the device stored every register; this is checked for one
            // register, then for three.
            Assert.Equal(1, (await Communicator.SetValueRegisterAsync(7, 0x12345678, true, Timeout)).Status);

            var registers = new List<ValueRegister>
            {
                new ValueRegister { RegisterId = 1, Value = 10 },
                new ValueRegister { RegisterId = 2, Value = 20 },
                new ValueRegister { RegisterId = 3, Value = 30 }
            };
            Assert.Equal(1, (await Communicator.SetValueRegistersAsync(registers, true, Timeout)).Status);

            // 无需应答时写出即返回 null，不等到超时
            var noReply = Communicator.SetValueRegisterAsync(7, 1, false, Timeout);
            // WaitAsync at half the timeout throws TimeoutException, failing the test, if the call
            // waits for a reply.
            Assert.Null(await noReply.WaitAsync(TimeSpan.FromMilliseconds(Timeout / 2)));
        }

        [Fact]
        public async Task SetStringRegister()
        {
            // "你好" is two characters but six UTF-8 bytes, so this checks that the length counts
            // bytes.
            Assert.Equal(1, (await Communicator.SetStringRegisterAsync(8, "你好", true, Timeout)).Status);
        }

        [Fact]
        public async Task SendFrameRaisesDataReceived()
        {
            var received = new TaskCompletionSource<byte[]>();
            // TrySetResult keeps the first raw frame and ignores any later ones.
            Communicator.DataReceived += (s, data) => received.TrySetResult(data);

            Assert.True(Communicator.SendFrame(new HandshakeRequest()));
            byte[] frame = await received.Task.WaitAsync(TimeSpan.FromMilliseconds(Timeout));
            // The handshake reply's CMD is the request's 0x80 plus 0x40.
            Assert.Equal(ProtocolConstants.CMD_HANDSHAKE_RESP, BaseFrame.ExtractCmdFromBytes(frame));
        }
    }
}
