/*
 * Defines three request frames that differ only in CMD. Each sends no content, so ToBytes yields a
 * 10-byte frame with CTRL 0x0002. DeviceCommunicator decides which reply each one waits for.
 */
namespace DeviceCommunicationLibrary
{
    // 获取远屏flash信息请求帧
    public class GetFlashInfoRequest : BaseFrame
    {
        public GetFlashInfoRequest()
        {
            CMD = ProtocolConstants.CMD_GET_FLASH_INFO_REQ;
            Content = new byte[0]; // 无内容
        }
    }

    // 连接设备请求帧
    public class ConnectDeviceRequest : BaseFrame
    {
        public ConnectDeviceRequest()
        {
            CMD = ProtocolConstants.CMD_CONNECT_DEVICE;
            Content = new byte[0]; // 无内容
        }
    }

    // 退出运行状态请求帧
    public class ExitRunningRequest : BaseFrame
    {
        public ExitRunningRequest()
        {
            CMD = ProtocolConstants.CMD_EXIT_RUNNING;
            Content = new byte[0]; // 无内容
        }
    }
}
