/*
 * Checks DeviceCommunicator's failure paths with no device at all. Connecting to a port that does
 * not exist returns false, leaves IsConnected false and raises ErrorOccurred. A request on a
 * communicator that never connected gives null.
 */
using System.Threading.Tasks;
using Xunit;

namespace DeviceCommunicationLibrary.Tests
{
    // 连接失败与未连接时的请求（JOBS 1 错误路径）
    public class ConnectionTests
    {
        [Fact]
        public void ConnectToMissingPortFails()
        {
            using (var communicator = new DeviceCommunicator())
            {
                string error = null;
                communicator.ErrorOccurred += (s, msg) => error = msg;

                Assert.False(communicator.Connect("/nonexistent/port"));
                Assert.False(communicator.IsConnected);
                Assert.NotNull(error);
            }
        }

        [Fact]
        public async Task RequestWithoutConnectionReturnsNull()
        {
            using (var communicator = new DeviceCommunicator())
            {
                Assert.Null(await communicator.HandshakeAsync(200));
            }
        }
    }
}
