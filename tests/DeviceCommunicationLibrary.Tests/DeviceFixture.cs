/*
 * Links two pseudo-terminals with the socat tool inside a fresh temp folder. It puts a
 * DeviceStandIn on one link and connects the exposed DeviceCommunicator to the other. The
 * constructor waits for socat to create both links before opening them. Dispose closes the
 * communicator and the device before killing socat, then deletes the folder that holds the links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DeviceCommunicationLibrary.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair in a fresh temp folder, the device stand-in on one end and a
    /// connected DeviceCommunicator on the other.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("device").FullName;
        private readonly Process _socat;
        private readonly DeviceStandIn _device;

        public DeviceCommunicator Communicator { get; } = new DeviceCommunicator();
        public string PortName => Path.Combine(_dir, "port");

        public DeviceFixture(params string[] gifNames)
        {
            string devicePort = Path.Combine(_dir, "device");
            // raw,echo=0 keeps each terminal from translating or echoing bytes, which would
            // corrupt frames.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={devicePort} pty,raw,echo=0,link={PortName}");
            // Polls at most 50 times, 100 ms apart (about 5 s), for both links; if they never
            // appear, the constructor carries on regardless.
            for (int i = 0; i < 50 && !(File.Exists(devicePort) && File.Exists(PortName)); i++)
                Thread.Sleep(100);

            _device = new DeviceStandIn(devicePort, gifNames);
            // The return value is ignored; tests that care check IsConnected themselves.
            Communicator.Connect(PortName);
        }

        public void Dispose()
        {
            Communicator.Dispose();
            _device.Dispose();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
