/*
 * Exercises the lock-data packer end to end: it fills one sample record, packs its data part and
 * prints it as hex, parses those bytes back and prints each field, then wraps the same record in a
 * complete frame for tag address 0 and prints that.
 */
using System;

namespace CommTcpLib
{

    public class Program
    {
        public static void Main()
        {
            // 创建一个示例Lock数据
            var sampleData = new Sheet80LockData
            {
                AccessPassword = 0x760039AD,
                MemoryBank = 0x2,
                StartAddress =  0,
                DataLength = 96, // 12字节 = 96位
                FilterData = new byte[] { 0xE2, 0x00, 0x34, 0x14, 0x01, 0x33, 0x01, 0x00, 0x10, 0x38, 0xD2, 0xB5 },
                ActionBits = 0x2a0, // Action位
                MaskBits = 0x3f0     // Mask位
            };

            // DataLength 96 gives (96+7)/8 = 12 MData bytes, so the data part is 4+1+2+2+12+3 = 24
            // bytes; its last three bytes are 0F C2 A0, from 0x2A0 | (0x3F0 << 10) = 0xFC2A0.
            try
            {
                // 封装数据部分
                byte[] dataPart = Sheet80ProtocolHelper.PackDataPart(sampleData);
                Console.WriteLine($"数据部分封装成功，长度: {dataPart.Length} 字节");
                Console.WriteLine($"数据部分: {Sheet80ProtocolHelper.BytesToHexString(dataPart)}");

                // 解析数据部分
                var parsedData = Sheet80ProtocolHelper.ParseDataPart(dataPart);
                Console.WriteLine("\n解析数据部分成功:");
                Console.WriteLine($"AP: 0x{parsedData.AccessPassword:X8}");
                Console.WriteLine($"MMB: 0x{parsedData.MemoryBank:X2}");
                Console.WriteLine($"MSA: {parsedData.StartAddress}");
                Console.WriteLine($"MDL: {parsedData.DataLength}");
                Console.WriteLine($"Action Bits: 0x{parsedData.ActionBits:X3}");
                Console.WriteLine($"Mask Bits: 0x{parsedData.MaskBits:X3}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"数据部分封装失败: {ex.Message}");
            }

            // A separate try block, so a failure above does not stop the frame attempt; the frame
            // adds 8 bytes around the 24-byte data part, 32 in all.
            try
            {
                // 封装完整帧
                byte addr = 0; // 电子标签地址
                byte[] completeFrame = Sheet80ProtocolHelper.PackCompleteFrame(sampleData, addr);
                Console.WriteLine($"\n完整帧封装成功，长度: {completeFrame.Length} 字节");
                Console.WriteLine($"完整帧: {Sheet80ProtocolHelper.BytesToHexString(completeFrame)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"完整帧封装失败: {ex.Message}");
            }
        }
    }
}
