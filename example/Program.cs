/*
 * Connects to the serial port named by the first argument at 115200 baud, runs the one command
 * named by the second, prints the reply's fields and disconnects. Main captures the connect error
 * through ErrorOccurred, and Run maps the command to one request. Show turns each reply into
 * printed text and an exit code. Bad or missing arguments surface as IndexOutOfRange, Format or
 * Overflow exceptions, which Main turns back into the usage text. Download sends a file in three
 * steps: it requests a download at the address found by file name, sends chunks of the size the
 * device allows, and then completes the download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 示例：连接串口，执行一条命令，打印应答字段后断开。
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed when there are too few arguments, an unknown command or a malformed argument;
        /// each of these cases returns exit code 1.
        /// </summary>
        private const string Usage =
            "usage: dotnet run --project example -- <port> <command> [args]\n" +
            "commands: handshake | hwinfo | status | download <file> | change <status, hex> | restart | gif\n" +
            "          | flash | connect | exit | setvalue <id> <value> [<id> <value> ...] | setstring <id> <text>";

        public static async Task<int> Main(string[] args)
        {
            // Both the port and the command are required, so a port name alone prints the usage
            // text.
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            using (var communicator = new DeviceCommunicator())
            {
                string error = null;
                // The handler keeps the latest error message so it can be printed if Connect
                // returns false.
                communicator.ErrorOccurred += (s, msg) => error = msg;
                // The rate is fixed at 115200, the rate the DeviceStandIn also opens its end with.
                if (!communicator.Connect(args[0], 115200))
                {
                    Console.WriteLine(error);
                    return 1;
                }

                try
                {
                    // Everything after the command goes to Run. A missing argument shows up as
                    // IndexOutOfRangeException from args[0] or args[1], and a bad number as
                    // FormatException or OverflowException from the parsers.
                    return await Run(communicator, args[1], args.Skip(2).ToArray());
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is OverflowException)
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
                finally
                {
                    // This runs on every path, usage errors included, before the using block
                    // disposes the communicator.
                    communicator.Disconnect();
                }
            }
        }

        private static async Task<int> Run(DeviceCommunicator communicator, string command, string[] args)
        {
            switch (command)
            {
                case "handshake":
                    return Show(await communicator.HandshakeAsync(), r => $"MaxPackageSize: {r.MaxPackageSize}");
                case "hwinfo":
                    return Show(await communicator.GetHardwareInfoAsync(), r =>
                        $"IcId: {r.IcId}\nMaxAcfSize: {r.MaxAcfSize}\nDisplayHeight: {r.DisplayHeight}\n" +
                        $"DisplayWidth: {r.DisplayWidth}\nProductId: {r.ProductId}");
                case "status":
                    // FileId may be null, and Convert.ToHexString throws on null, so an empty
                    // array is used and prints as an empty string.
                    return Show(await communicator.GetDownloadStatusAsync(), r =>
                        $"Status: 0x{r.Status:X2}\nFileId: {Convert.ToHexString(r.FileId ?? new byte[0])}\nOffset: {r.Offset}");
                case "download":
                    return await Download(communicator, args[0]);
                case "change":
                    // The status is read as hex, so "10" becomes 0x10. Text that is not hex throws
                    // FormatException and "100" (256) throws OverflowException; both print the
                    // usage text.
                    return Show(await communicator.ChangeStatusAsync(Convert.ToByte(args[0], 16)), r => $"Res: {r.Res}");
                case "restart":
                    return Show(await communicator.RestartAsync(), r => $"Res: {r.Res}");
                case "gif":
                    return Show(await communicator.GetGifInfoAsync(), r => $"Num: {r.Num}\nNames: {string.Join(", ", r.Names)}");
                case "flash":
                    return Show(await communicator.GetFlashInfoAsync(), r => $"FreeSpace: {r.FreeSpace}");
                case "connect":
                    return Show(await communicator.ConnectDeviceAsync(), r => $"FreeSpace: {r.FreeSpace}");
                case "exit":
                    // ExitRunningAsync yields a bool rather than a reply object; it is printed as
                    // is, and false gives exit code 1.
                    bool written = await communicator.ExitRunningAsync();
                    Console.WriteLine(written);
                    return written ? 0 : 1;
                case "setvalue":
                    {
                        // Arguments must come as id/value pairs. For example, "setvalue 7 5 8" has
                        // three arguments and is rejected this way, so Main prints the usage text.
                        if (args.Length == 0 || args.Length % 2 != 0)
                            throw new IndexOutOfRangeException();
                        var registers = new List<ValueRegister>();
                        for (int i = 0; i < args.Length; i += 2)
                            registers.Add(new ValueRegister { RegisterId = ushort.Parse(args[i]), Value = uint.Parse(args[i + 1]) });
                        // One pair uses the single-register call and more pairs use the list call;
                        // both replies carry Status.
                        var response = registers.Count == 1
                            ? await communicator.SetValueRegisterAsync(registers[0].RegisterId, registers[0].Value)
                            : await communicator.SetValueRegistersAsync(registers);
                        return Show(response, r => $"Status: {r.Status}");
                    }
                case "setstring":
                    // The text must be one argument, so it needs quoting if it has spaces; any
                    // later arguments are ignored.
                    return Show(await communicator.SetStringRegisterAsync(ushort.Parse(args[0]), args[1]), r => $"Status: {r.Status}");
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }

        /// <summary>
        /// The address comes from ProtocolConstants.FlashAddresses by the file's name and the file
        /// ID is its MD5. Stops at the first step whose Res is not 0.
        /// </summary>
        private static async Task<int> Download(DeviceCommunicator communicator, string path)
        {
            // Only the file name is the key, so "cpu1.bin" in any folder finds the same entry.
            string name = Path.GetFileName(path);
            if (!ProtocolConstants.FlashAddresses.TryGetValue(name, out FlashAddress flash))
            {
                Console.WriteLine($"unknown file name {name}; known: {string.Join(", ", ProtocolConstants.FlashAddresses.Keys)}");
                return 1;
            }

            // The whole file is read into memory; its length goes out as uint and its 16-byte MD5
            // as the file ID.
            byte[] file = File.ReadAllBytes(path);
            var request = await communicator.RequestDownloadAsync(flash.Address, (uint)file.Length, MD5.HashData(file));
            // The download stops on no reply, a nonzero Res, or a MaxPackageSize of 0; a size of 0
            // would otherwise keep the loop below from ever advancing.
            if (Show(request, r => $"RequestDownload Res: {r.Res}, MaxPackageSize: {r.MaxPackageSize}") != 0
                || request.Res != 0 || request.MaxPackageSize == 0)
                return 1;

            // Each chunk is MaxPackageSize bytes except the last, which Take cuts to the
            // remainder. For example, 2600 bytes with 1024 gives offsets 0, 1024 and 2048, and a
            // last chunk of 552 bytes.
            int chunkSize = (int)request.MaxPackageSize;
            for (int offset = 0; offset < file.Length; offset += chunkSize)
            {
                byte[] chunk = file.Skip(offset).Take(chunkSize).ToArray();
                var data = await communicator.DownloadDataAsync((uint)offset, chunk);
                // The first refused chunk ends the transfer without sending DownloadComplete.
                if (Show(data, r => $"DownloadData offset {offset} Res: {r.Res}") != 0 || data.Res != 0)
                    return 1;
            }

            // This is reached only after every chunk was accepted.
            var complete = await communicator.DownloadCompleteAsync();
            if (Show(complete, r => $"DownloadComplete Res: {r.Res}") != 0 || complete.Res != 0)
                return 1;
            return 0;
        }

        // 打印应答字段；无应答时打印 "no reply"，返回退出码
        private static int Show<T>(T response, Func<T, string> fields) where T : class
        {
            // A null reply means nothing usable came back, for example when the communicator is
            // not connected.
            if (response == null)
            {
                Console.WriteLine("no reply");
                return 1;
            }
            // fields only ever sees a non-null reply, so the lambdas in Run need no null checks of
            // their own.
            Console.WriteLine(fields(response));
            return 0;
        }
    }
}
