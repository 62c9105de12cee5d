/*
 * Drives a serial link to a device: it opens the port, writes frames built by BaseFrame
 * subclasses, and cuts the incoming byte stream back into whole frames. Received bytes are
 * appended to a shared buffer. Frames are found by their AH header and by the MI tail located
 * through the CTRL length, and each one is raised through DataReceived from the thread pool.
 * SendRequestAsync subscribes to that event before writing a request and completes with the first
 * frame that parses as the reply type with the expected CMD, or with null on timeout. Connect must
 * succeed before any send works.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceCommunicationLibrary
{
    public class DeviceCommunicator : IDisposable
    {
        /// <summary>
        /// This is guarded by _serialLock. It is replaced on Connect and set to null on Disconnect,
        /// so readers must check it for null while holding that lock.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// The lock order is _serialLock then _bufferLock, because the receive path takes the
        /// buffer lock while still holding the serial lock. Taking the two locks the other way
        /// round elsewhere could deadlock.
        /// </summary>
        private readonly object _serialLock = new object();
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Every raise of DataReceived and ErrorOccurred goes through this lock. Handlers therefore
        /// do not run at the same time, even though frames are dispatched on separate thread-pool
        /// tasks.
        /// </summary>
        private readonly object _eventLock = new object();

        /// <summary>
        /// Holds bytes that are not yet part of a complete frame. It is always replaced with a new
        /// array, under _bufferLock, and never resized in place.
        /// </summary>
        private byte[] _receiveBuffer = new byte[0];

        /// <summary>
        /// Keyed by response CMD. ProcessCompleteFrame removes and completes an entry when a frame
        /// with that CMD arrives, and CancelAllPendingRequests cancels whatever remains.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, TaskCompletionSource<BaseFrame>> _pendingRequests
            = new ConcurrentDictionary<ushort, TaskCompletionSource<BaseFrame>>();

        private bool _disposed = false;

        /// <summary>
        /// Raised with each complete frame's raw bytes, header through tail, before any response
        /// matching; SendRequestAsync sees replies only through this event.
        /// </summary>
        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;

        public bool IsConnected
        {
            get
            {
                lock (_serialLock)
                {
                    return _serialPort?.IsOpen == true;
                }
            }
        }

        /// <summary>
        /// Each call adds another pair of console handlers, so calling it twice prints every frame
        /// and every error twice.
        /// </summary>
        public void EnableDebugLogging()
        {
         
            // 订阅数据事件
            DataReceived += (s, data) =>
            {
                ushort cmd = BaseFrame.ExtractCmdFromBytes(data);
                Console.WriteLine($"[DEBUG] 收到数据: CMD=0x{cmd:X4}, 长度={data.Length}, 数据={BitConverter.ToString(data).Replace("-", " ")}");
            };

            // 订阅错误事件
            ErrorOccurred += (s, msg) =>
            {
                Console.WriteLine($"[DEBUG] 错误: {msg}");
            };
        }
        // 升级指令
        public async Task<GetDownloadStatusResponse> GetDownloadStatusAsync(int timeoutMs = 5000)
        {
            var request = new GetDownloadStatusRequest();
            return await SendRequestAsync<GetDownloadStatusResponse>(request, timeoutMs);
        }
        /// <summary>
        /// Like the other wrappers here, this returns null on timeout or send failure rather than
        /// throwing.
        /// </summary>
        public async Task<RequestDownloadResponse> RequestDownloadAsync(uint address, uint fileSize, byte[] fileId, int timeoutMs = 5000)
        {
            var request = new RequestDownloadRequest
            {
                Addr = address,
                FileSize = fileSize,
                FileId = fileId
            };
            return await SendRequestAsync<RequestDownloadResponse>(request, timeoutMs);
        }
        public async Task<DownloadDataResponse> DownloadDataAsync(uint offset, byte[] data, int timeoutMs = 5000)
        {
            var request = new DownloadDataRequest
            {
                Offset = offset,
                Data = data
            };
            return await SendRequestAsync<DownloadDataResponse>(request, timeoutMs);
        }


        public async Task<DownloadCompleteResponse> DownloadCompleteAsync(int timeoutMs = 5000)
        {
            var request = new DownloadCompleteRequest();
            return await SendRequestAsync<DownloadCompleteResponse>(request, timeoutMs);
        }

        #region 连接管理
        /// <summary>
        /// An already open port is closed first, then a new 8N1 port is created and its events are
        /// hooked before Open. If opening throws, the port is released, ErrorOccurred is raised and
        /// false is returned.
        /// </summary>
        public bool Connect(string portName, int baudRate = 115200)
        {
            try
            {
                lock (_serialLock)
                {
                    if (_serialPort?.IsOpen == true)
                    {
                        // This runs inside the lock; Monitor locks are re-entrant, so Disconnect
                        // taking _serialLock again does not block.
                        Disconnect();
                    }

                    _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                    
                    _serialPort.DataReceived += SerialPort_DataReceived;
                    _serialPort.ErrorReceived += SerialPort_ErrorReceived;

                    _serialPort.Open();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // 释放未能打开的串口
                Disconnect();
                // Disconnect has already run at this point, so the port that failed to open is
                // disposed and any _pendingRequests entries are cancelled before the error is
                // raised.
                OnErrorOccurred($"连接失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unhooks the events before closing, so no handler runs against a disposed port. When no
        /// port exists, it only cancels pending entries.
        /// </summary>
        public void Disconnect()
        {
            lock (_serialLock)
            {
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= SerialPort_DataReceived;
                    _serialPort.ErrorReceived -= SerialPort_ErrorReceived;

                    _serialPort.Close();
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }

            // This call is made outside the serial lock because the dictionary is concurrent and
            // needs no extra locking.
            CancelAllPendingRequests();
        }
        #endregion

        #region 数据接收与处理
        /// <summary>
        /// SerialPort raises this event on a secondary thread. Everything currently available is
        /// read under _serialLock, so a concurrent Disconnect cannot dispose the port mid-read.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                lock (_serialLock)
                {
                    if (_serialPort?.BytesToRead > 0)
                    {
                        byte[] buffer = new byte[_serialPort.BytesToRead];
                        // Read can return fewer bytes than requested, so only bytesRead bytes are
                        // passed on.
                        int bytesRead = _serialPort.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {

                            ProcessReceivedData(buffer, bytesRead);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"数据接收错误: {ex.Message}");
            }
        }
        /// <summary>
        /// Appends the new bytes to _receiveBuffer, so 3 held bytes plus 5 read give an 8-byte
        /// array, then extracts as many complete frames as the buffer now holds.
        /// </summary>
        private void ProcessReceivedData(byte[] newData, int bytesRead)
        {
            lock (_bufferLock)
            {
                // 1. 追加数据
                byte[] newBuffer = new byte[_receiveBuffer.Length + bytesRead];
                Array.Copy(_receiveBuffer, 0, newBuffer, 0, _receiveBuffer.Length);
                Array.Copy(newData, 0, newBuffer, _receiveBuffer.Length, bytesRead);
                _receiveBuffer = newBuffer;

                ProcessReceiveBuffer();
            }
        }
        /// <summary>
        /// Repeats until no complete frame remains, so one read holding two frames yields both.
        /// Bytes before a found header are dropped along with the frame, and a partial frame stays
        /// for the next read.
        /// </summary>
        private void ProcessReceiveBuffer()
        {
            // 2. 尝试提取帧
            bool frameProcessed;
            do
            {
                frameProcessed = false;

                // 3. 查找帧头
                int frameStart = FindFrameStart(_receiveBuffer);
                if (frameStart >= 0)
                {
                    // 4. 查找帧尾（从 CTRL 长度所指处开始）
                    int frameEnd = FindFrameEnd(_receiveBuffer, frameStart);
                    if (frameEnd >= 0)
                    {
                        // 5. 提取帧数据
                        int frameLength = (frameEnd - frameStart) + 2;
                        byte[] frameData = new byte[frameLength];
                        Array.Copy(_receiveBuffer, frameStart, frameData, 0, frameLength);

                        // 6. 处理帧
                        Task.Run(() => ProcessCompleteFrame(frameData));

                        // 7. 移除已处理的帧
                        byte[] newBuffer = new byte[_receiveBuffer.Length - (frameEnd + 2)];
                        // Keeps only the bytes after the tail, which also discards any stray bytes
                        // that came before the header.
                        Array.Copy(_receiveBuffer, frameEnd + 2, newBuffer, 0, newBuffer.Length);
                        _receiveBuffer = newBuffer;

                        frameProcessed = true;
                    }
                }

            } while (frameProcessed);
        }
        /// <summary>
        /// Raises DataReceived first, which is where SendRequestAsync handlers see the frame. It
        /// then completes a matching _pendingRequests entry if one exists, and otherwise only logs
        /// the frame.
        /// </summary>
        private void ProcessCompleteFrame(byte[] frameData)
        {
            try
            {
                // 1. 首先触发数据接收事件，供调试使用
                OnDataReceived(frameData);

                // 2. 从帧数据中提取命令
                ushort cmd = BaseFrame.ExtractCmdFromBytes(frameData);
                // Zero here means there was no AH header or fewer than 6 bytes; a frame whose CMD
                // is 0x0000 is also reported as unreadable.
                if (cmd == 0)
                {
                    OnErrorOccurred($"无法从帧数据中提取命令");
                    return;
                }

                // 3. 尝试查找匹配的响应
                if (_pendingRequests.TryRemove(cmd, out var tcs))
                {
                    // 4. 找到匹配的请求，解析响应
                    ProcessResponseFrame(frameData, cmd, tcs);
                }
                else
                {
                    // 5. 未找到匹配的请求，只记录调试信息
                    Console.WriteLine($"收到未请求的帧: CMD=0x{cmd:X4}, 数据长度: {frameData.Length}");
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"处理完整帧时发生错误: {ex.Message}");
            }
        }

            /// <summary>
            /// Builds the response type for cmd, parses the frame into it, and either completes tcs
            /// with it or faults tcs with InvalidOperationException. The TrySet calls leave an
            /// already finished tcs untouched.
            /// </summary>
            private void ProcessResponseFrame(byte[] frameData, ushort cmd, TaskCompletionSource<BaseFrame> tcs)
        {
            try
            {
                // 1. 根据命令创建对应的响应对象
                BaseFrame response = CreateResponseByCmd(cmd);
                if (response == null)
                {
                    tcs.TrySetException(new InvalidOperationException(
                        $"无法创建响应对象 (CMD=0x{cmd:X4})"));
                    return;
                }

                // 2. 解析响应帧
                if (response.Parse(frameData))
                {
                    // 3. 设置任务完成
                    tcs.TrySetResult(response);
                }
                else
                {
                    // 4. 解析失败
                    tcs.TrySetException(new InvalidOperationException(
                        $"响应帧解析失败 (CMD=0x{cmd:X4})"));
                }
            }
            catch (Exception ex)
            {
                // 4. 解析异常
                tcs.TrySetException(new InvalidOperationException(
                    $"处理响应帧时发生错误 (CMD=0x{cmd:X4}): {ex.Message}", ex));
            }
        }

        // 根据命令字创建对应的响应对象
        private BaseFrame CreateResponseByCmd(ushort cmd)
        {
            // Unknown commands fall back to GenericFrameResponse, which runs only the base frame
            // checks; register replies use BaseRegisterResponse so that the status byte is read.
            switch (cmd)
            {
                case ProtocolConstants.CMD_HANDSHAKE_RESP: // 握手响应
                    return new HandshakeResponse();
                case ProtocolConstants.CMD_GET_HW_INFO_RESP: // 获取硬件信息响应
                    return new GetHardwareInfoResponse();
                case ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_RESP: // 获取下载状态响应
                    return new GetDownloadStatusResponse();
                case ProtocolConstants.CMD_REQUEST_DOWNLOAD_RESP: // 申请升级响应
                    return new RequestDownloadResponse();
                case ProtocolConstants.CMD_DOWNLOAD_DATA_RESP: // 下载数据响应
                    return new DownloadDataResponse();
                case ProtocolConstants.CMD_DOWNLOAD_COMPLETE_RESP:
                    return new DownloadCompleteResponse();
                case ProtocolConstants.CMD_CHANGE_STATUS_RESP: // 状态切换响应
                    return new ChangeStatusResponse();
                case ProtocolConstants.CMD_RESTART_RESP: // 重启设备响应
                    return new RestartResponse();
                case ProtocolConstants.CMD_GET_GIF_INFO_RESP: // 获取GIF信息响应
                    return new GetGifInfoResponse();
                case ProtocolConstants.CMD_GET_FLASH_INFO_RESP: // 获取Flash信息响应
                    return new GetFlashInfoResponse();
                case ProtocolConstants.CMD_REGISTER_RESPONSE: // setValue/setString 响应
                    return new BaseRegisterResponse();
                default:
                    return new GenericFrameResponse(); // 通用响应
            }
        }

        private Type GetResponseType(ushort cmd)
        {
            switch (cmd)
            {
                case ProtocolConstants.CMD_HANDSHAKE_RESP: return typeof(HandshakeResponse);
                case ProtocolConstants.CMD_GET_HW_INFO_RESP: return typeof(GetHardwareInfoResponse);
                case ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_RESP: return typeof(GetDownloadStatusResponse);
                case ProtocolConstants.CMD_REQUEST_DOWNLOAD_RESP: return typeof(RequestDownloadResponse);
                case ProtocolConstants.CMD_DOWNLOAD_DATA_RESP: return typeof(DownloadDataResponse);
                case ProtocolConstants.CMD_DOWNLOAD_COMPLETE_RESP: return typeof(DownloadCompleteResponse);
                case ProtocolConstants.CMD_CHANGE_STATUS_RESP: return typeof(ChangeStatusResponse);
                case ProtocolConstants.CMD_RESTART_RESP: return typeof(RestartResponse);
                case ProtocolConstants.CMD_GET_GIF_INFO_RESP: return typeof(GetGifInfoResponse);
                case ProtocolConstants.CMD_GET_FLASH_INFO_RESP: return typeof(GetFlashInfoResponse);
                default: return null;
            }
        }

        /// <summary>
        /// Returns the index of the first 'A' 'H' pair, or -1. A lone 'A' as the last byte is left
        /// for the next read to complete.
        /// </summary>
        private int FindFrameStart(byte[] buffer)
        {
            // 帧头检测：查找 'A' + 'H'
            for (int i = 0; i < buffer.Length - 1; i++)
            {
                if (buffer[i] == 'A' && buffer[i + 1] == 'H')
                {
                    return i;
                }
            }
            return -1;
        }

        private int FindFrameEnd(byte[] buffer, int startIndex)
        {
            // 帧尾检测：从 CTRL 长度所指的帧尾处查找 'M' + 'I'，内容中的 'M' 'I' 不截断帧
            if (buffer.Length < startIndex + 4)
                return -1;
            // The tail 'M' sits at start + 8 + content length, and CTRL's low 12 bits hold content
            // length + 2, which gives start + 6 + that value; CTRL 0x0003 at start 0 gives 9.
            // Until both CTRL bytes arrive, -1 is returned to wait for more data. If the bytes at
            // that spot are not 'M' 'I', the scan moves forward to the next such pair.
            int tailIndex = startIndex + 6 + (((buffer[startIndex + 2] << 8) | buffer[startIndex + 3]) & 0x0FFF);
            for (int i = tailIndex; i < buffer.Length - 1; i++)
            {
                if (buffer[i] == 'M' && buffer[i + 1] == 'I')
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion

        #region 错误处理
        /// <summary>
        /// Line errors are only reported through ErrorOccurred; buffered data and pending requests
        /// are left as they are.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            OnErrorOccurred($"串口错误: {e.EventType}");
        }
        #endregion

        #region 发送数据
        /// <summary>
        /// ToBytes also rewrites the frame's CTRL and CRC. The bytes are logged in hex and written
        /// under _serialLock, so a write never overlaps a read or a concurrent Disconnect. Returns
        /// false when the port is not connected or when the write throws.
        /// </summary>
        public bool SendFrame(BaseFrame frame)
        {
            lock (_serialLock)
            {
                // IsConnected takes the same lock again, which does not block because the lock is
                // re-entrant.
                if (!IsConnected)
                    return false;

                try
                {
                    byte[] frameData = frame.ToBytes();
                    Console.WriteLine(string.Join(" ", frameData.Select(b => $"0x{b:X2}")));
                    _serialPort.Write(frameData, 0, frameData.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    OnErrorOccurred($"发送失败: {ex.Message}");
                    return false;
                }
            }
        }
        #endregion

        #region 请求-响应方法
        public async Task<HandshakeResponse> HandshakeAsync(int timeoutMs = 5000)
        {
            var request = new HandshakeRequest();
            return await SendRequestAsync<HandshakeResponse>(request, timeoutMs);
        }

        /// <summary>
        /// Works like the other wrappers but uses a 3000 ms default timeout and prints console
        /// markers around the call.
        /// </summary>
        public async Task<GetHardwareInfoResponse> GetHardwareInfoAsync(int timeoutMs = 3000)
        {
            Console.WriteLine("=== 开始获取硬件信息 ===");
            var request = new GetHardwareInfoRequest();
            var result = await SendRequestAsync<GetHardwareInfoResponse>(request, timeoutMs);
            Console.WriteLine($"=== 获取硬件信息结束，结果: {(result == null ? "null" : "成功")} ===");
            return result;
        }

        // 发送非查询帧（失败时重试）
        public async Task<bool> SendFrameWithRetryAsync(
            BaseFrame frame,
            int maxRetries = 3,
            int intervalMs = 1000)
        {
            // Retries only when the port is closed or the write itself throws; no reply is
            // awaited. Example: maxRetries 3 with intervalMs 1000 gives at most 3 attempts and 2
            // waits, about 2 s. With maxRetries 0 it returns false without sending.
            for (int i = 0; i < maxRetries; i++)
            {
                if (SendFrame(frame))
                {
                    return true;
                }

                if (i < maxRetries - 1)
                {
                    await Task.Delay(intervalMs);
                }
            }
            return false;
        }



        #endregion

        #region 核心请求-响应
        /// <summary>
        /// Finishes with the first frame that parses as T and whose CMD matches the expected reply.
        /// It returns null on timeout, on a failed send, or if awaiting throws; it does not throw.
        /// A register request that wants no reply returns null as soon as it is written.
        /// </summary>
        private async Task<T> SendRequestAsync<T>(BaseFrame request, int timeoutMs) where T : BaseFrame, new()
        {
            Console.WriteLine($"=== SendRequestAsync开始: CMD=0x{request.CMD:X4}, 超时: {timeoutMs}ms ===");

            // 无需应答的寄存器操作只发送，不等待响应
            if (request is RegisterOperationRequest registerRequest && !registerRequest.NeedReply)
            {
                // Null is returned whether or not this write succeeded.
                SendFrame(request);
                return default(T);
            }

            // tcs carries the result, and cts stops the timeout task once a reply is matched or
            // the call ends early.
            var tcs = new TaskCompletionSource<T>();
            var cts = new CancellationTokenSource();

            // 获取期望响应CMD
            ushort expectedCmd = GetExpectedResponseCmd(request.CMD);

            Console.WriteLine($"期望响应命令: 0x{expectedCmd:X4}");

            // 响应处理回调
            EventHandler<byte[]> handler = null;
            // This flag is shared by the handler and the timeout continuation, so neither one
            // completes the request again after a match.
            bool responseReceived = false;

            // Runs inside OnDataReceived under _eventLock for every received frame, not only
            // replies. Each frame is parsed into a fresh T and accepted only if it parses and its
            // CMD equals expectedCmd; other frames are logged and ignored.
            handler = (sender, data) =>
            {
                try
                {
                    // 检查是否已经处理过响应
                    if (responseReceived || cts.Token.IsCancellationRequested)
                    {
                        Console.WriteLine("响应已处理或已取消，忽略此响应");
                        return;
                    }

                    Console.WriteLine($"收到原始数据: 长度={data.Length}, 内容={BitConverter.ToString(data).Replace("-", " ")}");

                    ushort cmd = BaseFrame.ExtractCmdFromBytes(data);
                    Console.WriteLine($"提取的CMD: 0x{cmd:X4}");

                    var response = new T();
                    bool parseResult = response.Parse(data);
                    Console.WriteLine($"解析结果: {parseResult}, 解析后的CMD: 0x{response.CMD:X4}");

                    if (parseResult)
                    {
                        Console.WriteLine($"收到响应: CMD=0x{response.CMD:X4}, 期望: 0x{expectedCmd:X4}");

                        if (response.CMD == expectedCmd)
                        {
                            // 标记响应已接收
                            responseReceived = true;

                            // 设置结果
                            tcs.TrySetResult(response);

                            // 取消超时监控
                            cts.Cancel();

                            // 取消事件订阅
                            DataReceived -= handler;

                            Console.WriteLine($"响应匹配成功: CMD=0x{response.CMD:X4}");
                        }
                        else
                        {
                            Console.WriteLine($"响应CMD不匹配: 收到0x{response.CMD:X4}, 期望0x{expectedCmd:X4}");
                        }
                    }
                    else
                    {
                        Console.WriteLine("解析失败");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"处理响应时发生异常: {ex.Message}, 堆栈: {ex.StackTrace}");
                }
            };

            // The handler is subscribed before the request is written, so a reply that arrives at
            // once is still seen.
            DataReceived += handler;

            // 超时任务
            var timeoutTask = Task.Delay(timeoutMs, cts.Token).ContinueWith(t =>
            {
                // Cancelling cts cancels the Delay, so after a match or a failed send the
                // continuation ends here without touching tcs.
                if (t.IsCanceled)
                {
                    Console.WriteLine("超时任务已取消");
                    return;
                }

                if (!responseReceived && !tcs.Task.IsCompleted)
                {
                    Console.WriteLine($"请求超时 (CMD=0x{request.CMD:X4})");
                    // A timeout completes with null rather than faulting, so callers must check
                    // the result for null.
                    tcs.TrySetResult(default(T));
                    DataReceived -= handler;
                }
            }, TaskScheduler.Default);

            // 发送请求
            if (!SendFrame(request))
            {
                // On a failed send, the handler is removed and the timer cancelled, so neither the
                // subscription nor the timeout stays behind.
                Console.WriteLine("发送请求失败");
                DataReceived -= handler;
                cts.Cancel();
                return default(T);
            }

            Console.WriteLine("已发送请求，等待响应...");

            try
            {
                // 等待响应
                var result = await tcs.Task;

                // 确保取消超时监控
                if (!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }

                // Removing the handler again has no effect if the handler or the timeout already
                // removed it.
                DataReceived -= handler;
                Console.WriteLine($"=== SendRequestAsync结束: 结果={(result == null ? "null" : "成功")} ===");
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"等待响应时发生异常: {ex.Message}, 堆栈: {ex.StackTrace}");

                // 确保取消超时监控
                if (!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }

                DataReceived -= handler;
                return default(T); // 返回默认值而不是抛出异常
            }
        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot, so entries can be removed while iterating.
        /// TryRemove skips keys another thread has already taken, and each removed task is
        /// cancelled.
        /// </summary>
        private void CancelAllPendingRequests()
        {
            foreach (var cmd in _pendingRequests.Keys)
            {
                if (_pendingRequests.TryRemove(cmd, out var tcs))
                {
                    tcs.TrySetCanceled();
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously while _eventLock is held, so a slow handler delays the
        /// dispatch of every other frame and error.
        /// </summary>
        private void OnDataReceived(byte[] data)
        {
            lock (_eventLock)
            {
                DataReceived?.Invoke(this, data);
            }
        }

        private void OnErrorOccurred(string message)
        {
            lock (_eventLock)
            {
                ErrorOccurred?.Invoke(this, message);
            }
        }

        /// <summary>
        /// Maps a request CMD to the reply CMD that SendRequestAsync waits for. Commands not listed
        /// fall back to setting bit 0x40, so 0x0010 would map to 0x0050.
        /// </summary>
        private ushort GetExpectedResponseCmd(ushort requestCmd)
        {
            switch (requestCmd)
            {
                case ProtocolConstants.CMD_HANDSHAKE_REQ: return ProtocolConstants.CMD_HANDSHAKE_RESP; // 握手请求 → 握手响应
                case ProtocolConstants.CMD_GET_HW_INFO_REQ: return ProtocolConstants.CMD_GET_HW_INFO_RESP; // 获取硬件信息请求 → 获取硬件信息响应
                case ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_REQ: return ProtocolConstants.CMD_GET_DOWNLOAD_STATUS_RESP; // 获取下载状态请求 → 获取下载状态响应
                case ProtocolConstants.CMD_REQUEST_DOWNLOAD_REQ: return ProtocolConstants.CMD_REQUEST_DOWNLOAD_RESP; // 申请升级请求 → 申请升级响应  
                case ProtocolConstants.CMD_DOWNLOAD_DATA_REQ: return ProtocolConstants.CMD_DOWNLOAD_DATA_RESP; // 下载数据请求 → 下载数据响应
                case ProtocolConstants.CMD_DOWNLOAD_COMPLETE_REQ: return ProtocolConstants.CMD_DOWNLOAD_COMPLETE_RESP; // 下载完成请求 → 下载完成响应
                case ProtocolConstants.CMD_UPLOAD_DATA_REQ: return ProtocolConstants.CMD_UPLOAD_DATA_RESP;
                case ProtocolConstants.CMD_CHANGE_STATUS_REQ: return ProtocolConstants.CMD_CHANGE_STATUS_RESP; // 状态切换请求 → 状态切换响应
                case ProtocolConstants.CMD_RESTART_REQ: return ProtocolConstants.CMD_RESTART_RESP; // 重启设备请求 → 重启设备响应
                case ProtocolConstants.CMD_GET_GIF_INFO_REQ: return ProtocolConstants.CMD_GET_GIF_INFO_RESP; // 获取GIF信息请求 → 获取GIF信息响应
                case ProtocolConstants.CMD_GET_FLASH_INFO_REQ: return ProtocolConstants.CMD_GET_FLASH_INFO_RESP; // 获取Flash信息请求 → 获取Flash信息响应
                case ProtocolConstants.CMD_REGISTER_OPERATION: return ProtocolConstants.CMD_REGISTER_RESPONSE; // setValue和setString的CMD都是0x90，响应CMD都是0xD0
                case ProtocolConstants.CMD_EXIT_RUNNING: return ProtocolConstants.CMD_GET_FLASH_INFO_RESP; // 退出运行状态请求
                default: return (ushort)(requestCmd | 0x40);
            }
        }
        #endregion

        #region 资源释放
        /// <summary>
        /// Disconnect already cancels the pending entries, so the second cancel finds nothing;
        /// _disposed makes repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {

                Disconnect();
                CancelAllPendingRequests();
                _disposed = true;
            }
        }
        #endregion

        public async Task<ChangeStatusResponse> ChangeStatusAsync(byte status, int timeoutMs = 5000)
        {
            var request = new ChangeStatusRequest { Status = status };
            return await SendRequestAsync<ChangeStatusResponse>(request, timeoutMs);
        }

        public async Task<RestartResponse> RestartAsync(int timeoutMs = 5000)
        {
            var request = new RestartRequest();
            return await SendRequestAsync<RestartResponse>(request, timeoutMs);
        }

        public async Task<GetGifInfoResponse> GetGifInfoAsync(int timeoutMs = 5000)
        {
            var request = new GetGifInfoRequest();
            return await SendRequestAsync<GetGifInfoResponse>(request, timeoutMs);
        }

        public async Task<GetFlashInfoResponse> GetFlashInfoAsync(int timeoutMs = 5000)
        {
            var request = new GetFlashInfoRequest();
            return await SendRequestAsync<GetFlashInfoResponse>(request, timeoutMs);
        }

        /// <summary>
        /// Sends a connect request but decodes the reply as GetFlashInfoResponse, waiting for
        /// whatever CMD GetExpectedResponseCmd gives for CMD_CONNECT_DEVICE.
        /// </summary>
        public async Task<GetFlashInfoResponse> ConnectDeviceAsync(int timeoutMs = 5000)
        {
            var request = new ConnectDeviceRequest();
            return await SendRequestAsync<GetFlashInfoResponse>(request, timeoutMs);
        }

        /// <summary>
        /// Uses SendFrameWithRetryAsync with its default 3 attempts and 1000 ms interval. True
        /// means a write succeeded, not that the device answered.
        /// </summary>
        public async Task<bool> ExitRunningAsync(int timeoutMs = 5000)
        {
            var request = new ExitRunningRequest();
            return await SendFrameWithRetryAsync(request);
        }

        // ==================== SetValue/SetString 命令 ====================

        /// <summary>
        /// 发送SetValue命令 - 用于设置硬件值寄存器
        /// </summary>
        /// <param name="registerId">寄存器ID</param>
        /// <param name="value">寄存器值</param>
        /// <param name="needReply">是否需要回复，默认为true</param>
        /// <param name="timeoutMs">超时时间</param>
        /// <returns>设置结果响应</returns>
        public async Task<BaseRegisterResponse> SetValueRegisterAsync(
            ushort registerId,
            uint value,
            bool needReply = true,
            int timeoutMs = 5000)
        {
            // The collection initializer adds to the Registers list the new request already holds,
            // so that list must exist after construction.
            var request = new SetValueRegisterRequest
            {
                NeedReply = needReply,
                Registers = { new ValueRegister { RegisterId = registerId, Value = value } }
            };
            // With needReply false, this returns null as soon as the frame is written.
            return await SendRequestAsync<BaseRegisterResponse>(request, timeoutMs);
        }

        /// <summary>
        /// 发送SetValue命令 - 批量设置多个值寄存器
        /// </summary>
        /// <param name="registers">寄存器列表</param>
        /// <param name="needReply">是否需要回复，默认为true</param>
        /// <param name="timeoutMs">超时时间</param>
        /// <returns>设置结果响应</returns>
        public async Task<BaseRegisterResponse> SetValueRegistersAsync(
            System.Collections.Generic.List<ValueRegister> registers,
            bool needReply = true,
            int timeoutMs = 5000)
        {
            // Here Registers is assigned the caller's list instead of having entries added to it.
            var request = new SetValueRegisterRequest
            {
                NeedReply = needReply,
                Registers = registers
            };
            return await SendRequestAsync<BaseRegisterResponse>(request, timeoutMs);
        }

        /// <summary>
        /// 发送SetString命令 - 用于设置字符串寄存器
        /// </summary>
        /// <param name="registerId">寄存器ID</param>
        /// <param name="value">字符串值</param>
        /// <param name="needReply">是否需要回复，默认为true</param>
        /// <param name="timeoutMs">超时时间</param>
        /// <returns>设置结果响应</returns>
        public async Task<BaseRegisterResponse> SetStringRegisterAsync(
            ushort registerId,
            string value,
            bool needReply = true,
            int timeoutMs = 5000)
        {
            var request = new SetStringRegisterRequest
            {
                NeedReply = needReply,
                RegisterId = registerId,
                StringValue = value
            };
            return await SendRequestAsync<BaseRegisterResponse>(request, timeoutMs);
        }


    }
}
