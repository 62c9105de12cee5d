namespace DeviceCommunicationLibrary
{
    // 通用响应帧类，用于只匹配CMD，不解析具体内容
    public class GenericFrameResponse : BaseFrame
    {
        // 注意：这里不重写Parse方法，使用默认机制
        // 这样TaskCompletionSource就会得到正确的CMD
    }
}
