using System;
using System.Collections.Generic;

namespace DeviceCommunicationLibrary
{
    /// <summary>
    /// 协议常量定义
    /// </summary>
    public static class ProtocolConstants
    {
        /// <summary>
        /// 起始符
        /// </summary>
        public const ushort SF = 0x4148; // "AH"
        
        /// <summary>
        /// 结束符
        /// </summary>
        public const ushort EF = 0x4D49; // "MI"

        // 命令定义 - 数据同步相关
        /// <summary>
        /// 握手请求
        /// </summary>
        public const ushort CMD_HANDSHAKE_REQ = 0x80;
        /// <summary>
        /// 握手响应
        /// </summary>
        public const ushort CMD_HANDSHAKE_RESP = 0xC0;

        /// <summary>
        /// 同步硬件通信信息请求
        /// </summary>
        public const ushort CMD_GET_HW_INFO_REQ = 0x72;
        /// <summary>
        /// 同步硬件通信信息响应
        /// </summary>
        public const ushort CMD_GET_HW_INFO_RESP = 0xB2;


        /// <summary>
        /// 获取业务数据状态请求
        /// </summary>
        public const ushort CMD_GET_DOWNLOAD_STATUS_REQ = 0x85;
        /// <summary>
        /// 获取业务数据状态响应
        /// </summary>
        public const ushort CMD_GET_DOWNLOAD_STATUS_RESP = 0xC5;

        /// <summary>
        /// 请求下载请求
        /// </summary>
        public const ushort CMD_REQUEST_DOWNLOAD_REQ = 0x81;
        /// <summary>
        /// 请求下载响应
        /// </summary>
        public const ushort CMD_REQUEST_DOWNLOAD_RESP = 0xC1;
        /// <summary>
        /// 下载数据段请求
        /// </summary>
        public const ushort CMD_DOWNLOAD_DATA_REQ = 0x82;
        /// <summary>
        /// 下载数据段响应
        /// </summary>
        public const ushort CMD_DOWNLOAD_DATA_RESP = 0xC2;
        /// <summary>
        /// 下载完成请求
        /// </summary>
        public const ushort CMD_DOWNLOAD_COMPLETE_REQ = 0x8F;
        /// <summary>
        /// 下载完成响应
        /// </summary>
        public const ushort CMD_DOWNLOAD_COMPLETE_RESP = 0xCF;
        /// <summary>
        /// 上传数据请求
        /// </summary>
        public const ushort CMD_UPLOAD_DATA_REQ = 0x83;
        /// <summary>
        /// 上传数据响应
        /// </summary>
        public const ushort CMD_UPLOAD_DATA_RESP = 0xC3;

        /// <summary>
        /// 切运行态请求
        /// </summary>
        public const ushort CMD_CHANGE_STATUS_REQ = 0x71;
        /// <summary>
        /// 切运行态响应
        /// </summary>
        public const ushort CMD_CHANGE_STATUS_RESP = 0xB1;
        
        /// <summary>
        /// 重启请求
        /// </summary>
        public const ushort CMD_RESTART_REQ = 0x70;
        /// <summary>
        /// 重启响应
        /// </summary>
        public const ushort CMD_RESTART_RESP = 0xB0;

        // 寄存器操作相关
        /// <summary>
        /// 寄存器操作请求
        /// </summary>
        public const ushort CMD_REGISTER_OPERATION = 0x90;
        /// <summary>
        /// 寄存器操作响应
        /// </summary>
        public const ushort CMD_REGISTER_RESPONSE = 0xD0;

        // Flash信息查询 - PM工作模式专用
        /// <summary>
        /// 获取GIF刷新配置信息请求
        /// </summary>
        public const ushort CMD_GET_GIF_INFO_REQ = 0x61;
        /// <summary>
        /// 获取GIF刷新配置信息响应
        /// </summary>
        public const ushort CMD_GET_GIF_INFO_RESP = 0xA1;
        /// <summary>
        /// 获取Flash信息请求
        /// </summary>
        public const ushort CMD_GET_FLASH_INFO_REQ = 0x62;
        /// <summary>
        /// 获取Flash分区信息响应
        /// </summary>
        public const ushort CMD_GET_FLASH_INFO_RESP = 0xA2;

        // 保留原有定义兼容性
        /// <summary>
        /// 运行模式/默认模式
        /// </summary>
        public const ushort CMD_CONNECT_DEVICE = 0x62;
        /// <summary>
        /// 运行模式/默认模式
        /// </summary>
        public const ushort CMD_EXIT_RUNNING = 0x63;

        // 状态码定义
        /// <summary>
        /// Flash状态：刷新状态机
        /// </summary>
        public const byte STATUS_DOWNLOAD_READY = 0x10;
        /// <summary>
        /// Flash状态：数据传输中
        /// </summary>
        public const byte STATUS_DOWNLOADING = 0x11;
        /// <summary>
        /// Flash状态：AHMI状态机正在工作（下载状态）
        /// </summary>
        public const byte STATUS_AHMI = 0x20;

        // 功能码
        /// <summary>
        /// 改变值（byte）0x00000001（1byte）（byte）REGISTER_ID（2byte）（byte）REGISTER_VALUE（4/8byte）
        /// </summary>
        public const byte FUNC_SET_VALUE_REG = 0x00;
        /// <summary>
        /// 读取值
        /// （byte）0x00000001（1byte）（byte）REGISTER_ID（2byte）
        /// </summary>
        public const byte FUNC_READ_VALUE_REG = 0x04;
        /// <summary>
        /// 改变字符串
        /// （byte）0x00000001（1byte）（byte）REGISTER_ID（2byte）String Len（2byte）String (n Byte)
        /// </summary>
        public const byte FUNC_SET_STRING_REG = 0x05;
        /// <summary>
        /// 读取字符串
        /// （byte）0x00000001（1byte）（byte）REGISTER_ID（2byte）
        /// </summary>
        public const byte FUNC_READ_STRING_REG = 0x06;
        /// <summary>
        /// 改变数组
        /// （byte）0x00001000（1byte）（byte）REGISTER_ID（2byte）（byte）REGISTER_VALUE_ID（2byte）String Len（2byte）String (n Byte)
        /// </summary>
        public const byte FUNC_SET_ARRAY_REG = 0x07;

        // Flash地址映射表
        public static readonly Dictionary<string, FlashAddress> FlashAddresses = new Dictionary<string, FlashAddress>
        {
            { "cpu1.bin", new FlashAddress(0x8040000, 0x96000) },
            { "cpu0_config.bin", new FlashAddress(0x80F8000, 0x1000) },
            { "calibration.bin", new FlashAddress(0x80FB000, 0x1000) },
            { "EraseStoreSpace.bin", new FlashAddress(0x80FC000, 0x1000) },
            { "hwconfig.bin", new FlashAddress(0x80FE000, 0x1000) },
            { "product.bin", new FlashAddress(0x80FF000, 0x1000) },
            { "Texture.acf", new FlashAddress(0x8100000, 0xF00000) },
            { "upg_cfg.bin", new FlashAddress(0x80F7000, 0x1000) },
            { "bootloader.bin", new FlashAddress(0x83C0000, 0x0) }
        };
    }

    /// <summary>
    /// Flash地址和大小的结构体
    /// </summary>
    public struct FlashAddress
    {
        /// <summary>
        /// Start address of the file's flash region.
        /// </summary>
        public uint Address { get; }
        /// <summary>
        /// Region length in bytes; bootloader.bin is listed with 0.
        /// </summary>
        public uint Size { get; }

        /// <summary>
        /// Worked example: cpu1.bin spans 0x8040000 to 0x8040000 + 0x96000 = 0x80D6000, below
        /// cpu0_config.bin at 0x80F8000. The table keys are file names, so a lookup needs the exact
        /// spelling and case, such as "Texture.acf". Entries are not in address order: upg_cfg.bin
        /// at 0x80F7000 sits just under cpu0_config.bin. Texture.acf starts at 0x8100000, right
        /// after product.bin's block ends at 0x80FF000 + 0x1000, and runs 0xF00000 bytes.
        /// </summary>
        public FlashAddress(uint address, uint size)
        {
            Address = address;
            Size = size;
        }
    }
}
