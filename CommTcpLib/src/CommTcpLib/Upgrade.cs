/*
 * Sends a firmware file to a device through an RFIDReader in CRC-checked blocks, meant to run on a
 * worker thread via IAPThreadProcess. The worker waits for the device's CONNECT_FLAG byte, then
 * sends a 128-byte header block holding the file name and size. It streams the file in 1024-byte
 * blocks, each confirmed by an ACK byte, sends EOT, and ends the session with an all-zero header
 * block. Progress and completion go through the two callbacks in RefreshDelegate. The caller stops
 * the worker by setting ThreadFlag to 0 or calling Stop.
 */
using System;
using System.IO;
using System.Threading;

namespace CommTcpLib
{
    public class Upgrade
    {
        /// <summary>
        /// Passed boxed as the object argument of IAPThreadProcess; both delegates must be set,
        /// since the worker invokes them without null checks.
        /// </summary>
        public struct RefreshDelegate
        {
            public RefreshProgBarDelegate refreshProgBarDelegate;
            public RefreshIAPModuleDelegate refreshIAPModuleDelegate;
        }
        public delegate void RefreshIAPModuleDelegate(bool flag);
        public delegate void RefreshProgBarDelegate(int value);

        public Upgrade(RFIDReader _api) { api = _api; }
        public string fName { get; set; }
        public string fModuName { get; set; }
        public string fPathName { get; set; }
        /// <summary>
        /// Nonzero lets the worker run. It is checked only before each connect wait, so setting it
        /// to 0 does not interrupt a transfer in progress; the worker sets it to 0 itself on
        /// failure and at loop exit.
        /// </summary>
        public int ThreadFlag { get; set; }
        //--------- 软件升级状态标识 ---------//
        public static bool InUpgradeMode = false;
        //--------- 变量定义 ---------//
        public const byte CONNECT_FLAG = 67;
        public const byte PACKAGE_NULL = 0x00;
        public const byte PACKAGE_SOH = 0x01;
        public const byte PACKAGE_STX = 0x02;
        public const byte PACKAGE_ETX = 0x03;
        public const byte PACKAGE_EOT = 0x04;
        public const byte PACKAGE_ACK = 0x06;
        /// <summary>
        /// Header blocks carry 128 payload bytes and file blocks 1024; with a type byte and two
        /// sequence bytes in front and two CRC bytes behind, they go out as 133- and 1029-byte
        /// frames.
        /// </summary>
        public const int PACKAGE_SOSIZE = 128;
        public const int PACKAGE_STSIZE = 1024;

        //--------- 升级相关的变量定义 ---------//
        FileStream FileStream_Module;
        public RFIDReader api = null;
        public bool Download_Success_flag = false;

        //----- 功能: CRC校验码计算
        public short ComputeCRC(byte[] bufData)
        {
            // CRC-16 with polynomial 0x1021, initial value 0, most significant bit first and no
            // final XOR, over the whole buffer, so padding bytes count too. Casting each shifted
            // int back to short drops the bit shifted out of position 15.
            short crc = 0;
            for (int i = 0; i < bufData.Length; i++)
            {
                crc = (short)(crc ^ ((uint)bufData[i] << 8));
                for (int j = 8; j != 0; j--)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (short)((crc << 1) ^ 0x1021);
                    else
                        crc = (short)(crc << 1);
                }
            }
            return crc;
        }
        //------- 关闭升级线程 -------//
        public void Stop()
        {
            // Only closes the file stream and leaves ThreadFlag unchanged; a later Read on the
            // stream throws.
            if (FileStream_Module != null) FileStream_Module.Close();
        }
        //------- IAP固件升级线程 -------//
        public void IAPThreadProcess(Object o)
        {
            int num1, num2;
            int connectMisses = 0;
            Download_Success_flag = false;
            byte step = 0;
            // step and backStep move in opposite directions for each block, so their byte sum
            // stays 0xFF even across wraparound: 0 and 0xFF, then 1 and 0xFE, and later 0xFF and
            // 0x00 followed by 0x00 and 0xFF.
            byte backStep = 0xFF;
            short iCRC;
            
            byte[] PackageNull = new byte[3];
            byte[] PackageEot = new byte[2];

            byte[] subPackage = new byte[PACKAGE_STSIZE];
            byte[] sObject = new byte[PACKAGE_SOSIZE];
            byte[] bufOut = new byte[0x800];

            byte[] fNameB = System.Text.Encoding.Default.GetBytes(fName);
            FileInfo fileInfo = new FileInfo(fPathName);
            string fLen = System.Convert.ToString(fileInfo.Length);
            byte[] fLenB = System.Text.Encoding.Default.GetBytes(fLen);
            Int64 pack_num = 0;
            // Example: a 2500-byte file gives pack_count 2 and pack_remain 452, so two blocks go
            // out in the main loop and the remaining bytes in one more full 1024-byte block.
            Int64 pack_count = fileInfo.Length / PACKAGE_STSIZE;
            Int64 pack_remain = fileInfo.Length % PACKAGE_STSIZE;
            // create a delegate instance
            RefreshDelegate callback = new RefreshDelegate();

            if (api == null)
            {
                Logger.Instance.WriteLog("api is null, Cannot start IAPThreadProcess.", LogType.Information, null);
                return;
            }
            try
            {
                FileStream_Module = new FileStream(fPathName, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog("Function:IAPThreadProcess:" + e.Message, LogType.Information, null);
                Stop();
                return;
            }

            // o must be a boxed RefreshDelegate or this cast throws, and by this point the file is
            // already open.
            callback = (RefreshDelegate)o;

            while (true)
            {
                // Stop request from the caller: the stream is closed and the worker returns
                // without calling either callback.
                if (ThreadFlag == 0)
                {
                    //----- 被要求停止该线程 -----//
                    try { FileStream_Module.Close(); }
                    catch { }
                    return;
                }
                // Each wait lasts up to 1000 ms; a hit resets the miss counter, so only
                // consecutive misses lead to giving up.
                if (api.IsWaitOneByte(CONNECT_FLAG, 1000))
                {
                    connectMisses = 0;
                    for (num1 = 0; num1 < fNameB.Length; num1++)
                    {
                        sObject[num1] = fNameB[num1];
                    }
                    // Header payload is the name bytes in the system default encoding, a zero
                    // byte, then the file length as decimal digits, with the rest of the 128 bytes
                    // left zero. Name, terminator and digits must fit in 128 bytes, or an index
                    // throws.
                    sObject[fNameB.Length] = 0;
                    for (num2 = 0; num2 < fLenB.Length; num2++)
                    {
                        sObject[fNameB.Length + 1 + num2] = fLenB[num2];
                    }
                    iCRC = ComputeCRC(sObject);
                    byte[] iCrcBytes = BitConverter.GetBytes(iCRC);
                    //----- 发送升级文件信息 -----//
                    bufOut[0] = PACKAGE_SOH;
                    bufOut[1] = step++;
                    bufOut[2] = backStep--;
                    for (num1 = 0; num1 < PACKAGE_SOSIZE; num1++)
                    {
                        bufOut[3 + num1] = sObject[num1];
                    }
                    for (num2 = 0; num2 < iCrcBytes.Length; num2++)
                    {
                        // BitConverter gives the CRC in host byte order and the loop copies it
                        // backwards, so on a little-endian host the high byte goes first, at index
                        // 131.
                        bufOut[131 + num2] = iCrcBytes[iCrcBytes.Length - 1 - num2];
                    }
                    api.WriteDatas(bufOut, 133);
                    //----- 接收请求升级应答 -----//
                    if (api.IsWaitOneByte(PACKAGE_ACK, 1000))
                    {
                        //----- 发送升级文件 -----//
                        while (pack_num < pack_count)
                        {
                            FileStream_Module.Read(subPackage, 0, PACKAGE_STSIZE);
                            iCRC = ComputeCRC(subPackage);
                            iCrcBytes = BitConverter.GetBytes(iCRC);

                            bufOut[0] = PACKAGE_STX;
                            bufOut[1] = step++;
                            bufOut[2] = backStep--;
                            for (num1 = 0; num1 < PACKAGE_STSIZE; num1++)
                            {
                                bufOut[3 + num1] = subPackage[num1];
                            }
                            for (num2 = 0; num2 < iCrcBytes.Length; num2++)
                            {
                                bufOut[1027 + num2] = iCrcBytes[iCrcBytes.Length - 1 - num2];
                            }
                            api.WriteDatas(bufOut, 1029);
                            // Progress is reported with the block index before incrementing. A
                            // 2500-byte file reports 0 and 1 here and 2 after the closing block,
                            // since the remainder block does not advance pack_num.
                            callback.refreshProgBarDelegate((int)(pack_num++));
                            
                            if (!api.IsWaitOneByte(PACKAGE_ACK, 1000))
                            {
                                // A missing ACK mid-file ends the worker here rather than through
                                // the shared exit below, so it resets ThreadFlag and fires both
                                // callbacks itself, setting the progress bar back to 0.
                                ThreadFlag = 0;
                                callback.refreshIAPModuleDelegate(true);
                                callback.refreshProgBarDelegate(0);
                                api.LogPrint("Not received PACKAGE_ACK,Download failed.");
                                FileStream_Module.Close();
                                return;
                            }
                        }
                    }
                    else
                    {
                        api.LogPrint("Not received PACKAGE_ACK,Download failed.");
                        break;
                    }
                    // Reached only after the header and every full block were acknowledged; any
                    // earlier failure has already left the loop.
                    if (pack_remain > 0)
                    {
                        FileStream_Module.Read(subPackage, 0, PACKAGE_STSIZE);
                        iCRC = ComputeCRC(subPackage);
                        iCrcBytes = BitConverter.GetBytes(iCRC);

                        bufOut[0] = PACKAGE_STX;
                        bufOut[1] = step++;
                        bufOut[2] = backStep--;
                        for (num1 = 0; num1 < PACKAGE_STSIZE; num1++)
                        {
                            bufOut[3 + num1] = subPackage[num1];
                        }
                        for (num2 = 0; num2 < iCrcBytes.Length; num2++)
                        {
                            bufOut[1027 + num2] = iCrcBytes[iCrcBytes.Length - 1 - num2];
                        }
                        api.WriteDatas(bufOut, 1029);
                        if (!api.IsWaitOneByte(PACKAGE_ACK, 1000))
                        {
                            api.LogPrint("Not received PACKAGE_ACK,Download failed.");
                            break;
                        }

                        // The 100 ms pause comes before the single EOT byte, whose ACK must arrive
                        // within 1000 ms.
                        Thread.Sleep(100);
                        //发送升级文件的终止
                        PackageEot[0] = PACKAGE_EOT;
                        api.WriteDatas(PackageEot, 1);
                        // Without an ACK the download fails and no closing block is sent.
                        if (!api.IsWaitOneByte(PACKAGE_ACK, 1000))
                        {
                            api.LogPrint("Not received PACKAGE_ACK,Download failed.");
                            break;
                        }
                        //----- 发送升级结束包 -----//
                        byte[] subPackage2 = new byte[PACKAGE_SOSIZE];

                        // The closing block is a header frame with sequence 0, complement 0xFF and
                        // 128 zero bytes, so its CRC field is two zero bytes. The stream is closed
                        // before sending, and no ACK is awaited for this frame.
                        bufOut[0] = PACKAGE_SOH;
                        bufOut[1] = 0x00;
                        bufOut[2] = 0xFF;
                        for (num1 = 0; num1 < PACKAGE_SOSIZE; num1++)
                        {
                            bufOut[3 + num1] = subPackage2[num1];
                        }
                        iCRC = ComputeCRC(subPackage2);
                        iCrcBytes = BitConverter.GetBytes(iCRC);
                        for (num2 = 0; num2 < iCrcBytes.Length; num2++)
                        {
                            bufOut[131 + num2] = iCrcBytes[iCrcBytes.Length - 1 - num2];
                        }
                        FileStream_Module.Flush();
                        FileStream_Module.Dispose();
                        FileStream_Module.Close();

                        api.WriteDatas(bufOut, 133);
                        callback.refreshProgBarDelegate((int)(pack_num++));
                        // Set as soon as the closing frame is written; the loop then leaves
                        // through the shared cleanup below.
                        Download_Success_flag = true;
                        break;
                    }
                    else
                    {
                        // Same closing sequence as the remainder branch, taken when the file size
                        // is an exact multiple of 1024, an empty file included.
                        Thread.Sleep(100);
                        //发送升级文件的终止
                        PackageEot[0] = PACKAGE_EOT;
                        api.WriteDatas(PackageEot, 1);
                        if (!api.IsWaitOneByte(PACKAGE_ACK, 1000))
                        {
                            api.LogPrint("Not received PACKAGE_ACK,Download failed.");
                            break;
                        }
                        //----- 发送升级结束包 -----//
                        byte[] subPackage2 = new byte[PACKAGE_SOSIZE];

                        bufOut[0] = PACKAGE_SOH;
                        bufOut[1] = 0x00;
                        bufOut[2] = 0xFF;
                        for (num1 = 0; num1 < PACKAGE_SOSIZE; num1++)
                        {
                            bufOut[3 + num1] = subPackage2[num1];
                        }
                        iCRC = ComputeCRC(subPackage2);
                        iCrcBytes = BitConverter.GetBytes(iCRC);
                        for (num2 = 0; num2 < iCrcBytes.Length; num2++)
                        {
                            bufOut[131 + num2] = iCrcBytes[iCrcBytes.Length - 1 - num2];
                        }
                        FileStream_Module.Flush();
                        FileStream_Module.Dispose();
                        FileStream_Module.Close();

                        api.WriteDatas(bufOut, 133);
                        callback.refreshProgBarDelegate((int)(pack_num++));
                        Download_Success_flag = true;
                        break;
                    }
                }
                else
                {
                    connectMisses++;
                    // Nine consecutive one-second waits without CONNECT_FLAG end the download.
                    if (connectMisses > 8)
                    {
                        api.LogPrint("Not received CONNECT_FLAG,Download failed.");
                        break;
                    }
                }
            };
            // Shared exit for every break: closes the stream, marks the worker stopped and fires
            // refreshIAPModuleDelegate(true), whether the download succeeded or not.
            FileStream_Module.Close();
            ThreadFlag = 0;
            callback.refreshIAPModuleDelegate(true);
        }
    }
}
