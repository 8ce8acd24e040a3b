/*
 * Drives a USB printer through its Windows device-interface path. SearchSupportedUSBDevice lists
 * USB hubs from WMI, keeps those whose vendor ID is in a fixed list and turns each one's PNP
 * device ID into an interface path through SetupAPI; that path is what the constructor takes.
 * OpenPort opens the path with CreateFile for overlapped I/O, and SendData writes each payload
 * with one overlapped WriteFile. Reads go through a ring buffer in the base class's TmpBuffer,
 * which UsbReadDataToBuffer fills with 64-byte ReadFile calls. getUSBPrinterName chains these
 * steps to ask a printer for its name.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Management;


namespace CyleNix.Connection
{
    public class USB : CyleNix.Connection.IO_Interface
    {
        /// <summary>
        /// Device interface class passed to SetupAPI so that only a printer interface of the given
        /// device is found.
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_USBPRINT = new Guid(0x28d78fad, 0x5a12, 0x11D1, 0xae, 0x5b, 0x0, 0x0, 0xf8, 0x3, 0xa8, 0xc2);

        protected const int ERROR_IO_PENDING = 997;

        protected const uint ERROR_OPERATION_ABORTED = 995;

        protected const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Used as a wait timeout, this value of 65535 means 65535 milliseconds, about 65.5
        /// seconds.
        /// </summary>
        protected const int INFINITE = 65535;

        protected const uint STATUS_WAIT_0 = 0;

        protected const uint WAIT_FAILED = 4294967295;

        protected const uint WAIT_OBJECT_0 = 0;

        protected const uint WAIT_TIMEOUT = 258;

        protected const int CREATE_NEW = 1;

        protected const int CREATE_ALWAYS = 2;

        protected const int OPEN_EXISTING = 3;

        protected const int OPEN_ALWAYS = 4;

        protected const int TRUNCATE_EXISTING = 5;

        protected const uint FILE_SHARE_READ = 1;

        protected const uint FILE_SHARE_WRITE = 2;

        protected const uint FILE_SHARE_DELETE = 4;

        protected const uint GENERIC_READ = 2147483648;

        protected const uint GENERIC_WRITE = 1073741824;

        protected const uint GENERIC_EXECUTE = 536870912;

        protected const uint GENERIC_ALL = 268435456;

        /// <summary>
        /// Same bit as GENERIC_WRITE, but the two go in different CreateFile arguments (flags
        /// versus access), so they do not clash.
        /// </summary>
        protected const uint FILE_FLAG_OVERLAPPED = 1073741824;
        protected const uint FILE_ATTRIBUTE_NORMAL = 128;

        protected const int INVALID_HANDLE_VALUE = -1;

        protected const int ERROR_INSUFFICIENT_BUFFER = 122;

        //USB
        private IntPtr iHandle = IntPtr.Zero;
        private string USBPath = string.Empty;
        /// <summary>
        /// Number of ReadFile attempts per refill in UsbReadDataToBuffer.
        /// </summary>
        private static int USBRetryCount = 3;

        //USB
        private int UsbInPtr;
        /// <summary>
        /// Ring state: UsbInPtr is the next slot to fill, UsbOutPtr the next to read and UsbLength
        /// the unread count; both indexes wrap to 0 at BUFFER_SIZE.
        /// </summary>
        private int UsbOutPtr;
        private int UsbLength;

        /// <summary>
        /// SetupDiGetClassDevs flag bits; GetUSBInterfacePath combines Present and DeviceInterface
        /// to list only attached devices by interface class.
        /// </summary>
        private enum DiGetClassFlags : uint
        {
            Default = 0x00000001,
            Present = 0x00000002,
            AllClasses = 0x00000004,
            Profile = 0x00000008,
            DeviceInterface = 0x00000010,
        }
        /// <summary>
        /// Used only through Marshal.OffsetOf: the offset of DevicePath, 4 after the uint cbSize,
        /// is where the path string starts in the detail buffer.
        /// </summary>
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public uint cbSize;
            public char DevicePath;
        }
        /// <summary>
        /// Stores the interface path; nothing is opened until OpenPort runs.
        /// </summary>
        public USB(string USBPath)
        {
            //公用變數
            this.USBPath = USBPath;
        }
        /// <summary>
        /// Also the size of each ReadFile in UsbReadDataToBuffer, so one refill brings at most 64
        /// bytes.
        /// </summary>
        protected override int SEND_BLOCK
        {
            get { return 64; }
        }
        //搜尋支援的USB打印機
        public static string[] SearchSupportedUSBDevice()
        {
            // Grown by one element per match, so the result is empty when nothing matches and
            // otherwise keeps WMI's enumeration order.
            string[] res = new string[0];
            string[] supportedVendorIDs = { "1203", "14ae" };
            int index = 0;
            //搜尋USB設備
            ManagementObjectCollection retCollection;
            using(ManagementObjectSearcher query = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                retCollection = query.Get();
            }
            //分析裝置
            foreach (ManagementBaseObject mbo in retCollection)
            {
                string deviceID = (string)mbo.GetPropertyValue("DeviceID");
                if (deviceID != null && deviceID.Length > 0)
                {
                    //取得VID字串位置
                    int indexVID_ = deviceID.IndexOf("VID_");
                    // The four characters after "VID_" are compared in lower case, so a DeviceID
                    // containing VID_14AE yields "14ae", which is in the list.
                    if (indexVID_ >= 0)
                    {
                        //取得VID 
                        string id = deviceID.Substring(indexVID_ + 4, 4);
                        //比對VID
                        if (Array.IndexOf(supportedVendorIDs, id.ToLower()) >= 0)
                        {
                            Array.Resize(ref res, ++index);
                            // The path lookup uses PNPDeviceID; any exception it throws is not
                            // caught here and ends the whole search.
                            res[index - 1] = GetUSBInterfacePath((string)mbo.GetPropertyValue("PNPDeviceID"));
                        }
                    }
                }
            }
            return res;
        }
        //讀取USB打印機的型號名稱, 無法開啟時回傳空字串
        public static string getUSBPrinterName(string path)
        {
            USB usb = new USB(path);
            if (!usb.OpenPort())
            {
                return string.Empty;
            }
            // The command bytes are sent as they are. The 100 ms sleep gives the printer time to
            // answer before the reply is read through ReadAllReturnValue, and CR and LF are then
            // stripped from the name.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes("~!T\r\n");
            usb.SendData(bytes, Convert.ToUInt32(bytes.Length));
            Thread.Sleep(100);
            string name = System.Text.Encoding.UTF8.GetString(usb.ReadAllReturnValue()).Replace("\r", "").Replace("\n", "");
            usb.ClosePort();
            return name;
        }
        /// <summary>
        /// Gets the interface path for one device instance with SetupAPI's two-call pattern. It
        /// takes the first matching device and its first printer interface, asks for the size of
        /// the detail data, then fills a buffer of that size. A null or empty ID throws
        /// ArgumentNullException, no matching device returns an empty string, and other failures
        /// throw Win32Exception. The device list and the buffer are both freed in finally blocks.
        /// </summary>
        private static string GetUSBInterfacePath(string SystemDeviceInstanceID)
        {
            if (string.IsNullOrEmpty(SystemDeviceInstanceID))
            {
                throw new ArgumentNullException("SystemDeviceInstanceID");
            }

            IntPtr hInterfaceInfo = SetupDiGetClassDevs(GUID_DEVINTERFACE_USBPRINT, SystemDeviceInstanceID, IntPtr.Zero, (uint)(DiGetClassFlags.Present | DiGetClassFlags.DeviceInterface));
            if (hInterfaceInfo.Equals(INVALID_HANDLE_VALUE))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            try
            {
                SP_DEVINFO_DATA info = new SP_DEVINFO_DATA();
                info.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                if (SetupDiEnumDeviceInfo(hInterfaceInfo, 0, ref info) == 0)
                {
                    return string.Empty;
                }

                SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
                if (0 == SetupDiEnumDeviceInterfaces(hInterfaceInfo, ref info, GUID_DEVINTERFACE_USBPRINT, 0, ref interfaceData))
                {
                    throw new Win32Exception(); // No more interfaces
                }

                uint requiredSize = 0;
                // The first call passes no buffer and only reports requiredSize;
                // ERROR_INSUFFICIENT_BUFFER is the expected outcome, and any other error code is
                // thrown.
                SetupDiGetDeviceInterfaceDetail(hInterfaceInfo, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);

                int ErrorCode = Marshal.GetLastWin32Error();
                if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
                {
                    throw new Win32Exception(ErrorCode);
                }

                IntPtr deviceInterfaceDetailDataBuffer = Marshal.AllocCoTaskMem((int)requiredSize);
                try
                {
                    // cbSize has to be the size of the detail structure's fixed part, not the
                    // buffer size: on 32-bit that is 4 plus one character (6 when a character is 2
                    // bytes), and on 64-bit it is the padded 8.
                    switch (IntPtr.Size)
                    {
                        case 4:
                            Marshal.WriteInt32(deviceInterfaceDetailDataBuffer, (4 + Marshal.SystemDefaultCharSize));
                            break;
                        case 8:
                            Marshal.WriteInt32(deviceInterfaceDetailDataBuffer, 8);
                            break;
                        default:
                            throw new System.NotSupportedException("Architecture not supported.");
                    }

                    if (SetupDiGetDeviceInterfaceDetail(hInterfaceInfo, ref interfaceData, deviceInterfaceDetailDataBuffer, requiredSize, out requiredSize, IntPtr.Zero) == 0)
                    {
                        throw new Win32Exception();
                    }

                    // Reads the null-terminated path that starts at DevicePath's offset in the
                    // filled buffer.
                    return Marshal.PtrToStringAuto(new IntPtr(deviceInterfaceDetailDataBuffer.ToInt64() + Marshal.OffsetOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA), "DevicePath").ToInt64()));
                }
                finally
                {
                    Marshal.FreeCoTaskMem(deviceInterfaceDetailDataBuffer);
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hInterfaceInfo);
            }
        }
        public override bool OpenPort()
        {
            try
            {

                // Access 0xc0000000 is GENERIC_READ | GENERIC_WRITE, share mode 3 is
                // FILE_SHARE_READ | FILE_SHARE_WRITE, the next 3 is OPEN_EXISTING, and 0x40000080
                // is FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL. The overlapped flag is what
                // lets SendData and the read path wait with timeouts.
                iHandle = CreateFile(USBPath, 0xc0000000, 0x00000003, IntPtr.Zero, 0x00000003, (uint)0x40000080, IntPtr.Zero);
                // ToInt32 throws OverflowException for a handle value wider than 32 bits, and the
                // catch turns that into a failed open.
                if ((int)iHandle.ToInt32() == INVALID_HANDLE_VALUE)
                {
                    IsConnect = false;
                    return false;
                }
            }
            //開啟Port失敗
            catch
            {
                IsConnect = false;
                return false;
            }
            // The ring is reset only after a successful open.
            ClearBuffer();
            IsConnect = true;
            return true;
        }


        /// <summary>
        /// Empties the ring and replaces TmpBuffer with a new BUFFER_SIZE array, forcing a
        /// collection so the old array is reclaimed.
        /// </summary>
        public override void ClearBuffer()
        {
            UsbInPtr = 0;
            UsbOutPtr = 0;
            UsbLength = 0;
            TmpBuffer = new byte[BUFFER_SIZE];
            System.GC.Collect();
        }


        /// <summary>
        /// The result of CloseHandle is ignored, so true comes back unless the call throws; iHandle
        /// keeps its old value afterwards.
        /// </summary>
        public override bool ClosePort()
        {
            try
            {
                CloseHandle(iHandle);
            }
            //關閉Port失敗
            catch
            {
                return false;
            }
            IsConnect = false;
            return true;
        }


        /// <summary>
        /// Writes Length bytes of pData in one overlapped WriteFile. Returns Length only when every
        /// byte was written; partial writes, errors and timeouts return 0. A manual-reset event is
        /// created per call and closed before the normal return. pData stays pinned, and a
        /// cancelled write is waited out, until then.
        /// </summary>
        public override int SendData(byte[] pData, uint Length)
        {
            //驗證開啟狀況
            try
            {
                NativeOverlapped aLapped = new NativeOverlapped();
                uint nBytesWrite = 0;
                aLapped.EventHandle = CreateEvent(IntPtr.Zero, true, false, null);
                // 非同步寫入完成前 pData 不可被 GC 移動
                GCHandle pinned = GCHandle.Alloc(pData, GCHandleType.Pinned);

                //非同步傳送
                if (WriteFile(iHandle, pData, Length, ref nBytesWrite, ref aLapped))
                {
                    // The write finished at once; anything short of Length counts as a failure.
                    if (Length != nBytesWrite)
                    {
                        nBytesWrite = 0;
                    }
                }
                else
                {
                    //I/O Pending表示正在列印中
                    if (Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
                    {
                        // Pending write: a signaled event leads to the result check below, and any
                        // other wait result leads to cancellation.
                        uint aDone = WaitForSingleObject(aLapped.EventHandle, INFINITE);
                        switch (aDone)
                        {
                            //表示已經列印完成
                            case WAIT_OBJECT_0:
                                {
                                    //讀取剩餘的資料，並且避免被中斷時產生Access Denied錯誤
                                    SetLastError(0);
                                    if (!GetOverlappedResult(iHandle, ref aLapped, out nBytesWrite, false) && Marshal.GetLastWin32Error() == ERROR_OPERATION_ABORTED)
                                    {
                                        nBytesWrite = 0;
                                    }

                                    // All or nothing: if 100 of 120 bytes were written, 0 is
                                    // returned.
                                    if (Length == nBytesWrite)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        nBytesWrite = 0;
                                    }

                                    break;
                                }
                            //中斷列印
                            case WAIT_TIMEOUT:
                            case WAIT_FAILED:
                            default:
                                {
                                    CancelIo(iHandle);
                                    // 等取消完成, 之後才關閉事件並放開 pData
                                    GetOverlappedResult(iHandle, ref aLapped, out nBytesWrite, true);
                                    nBytesWrite = 0;
                                    break;
                                }
                        }
                    }
                    else
                    {
                        nBytesWrite = 0;
                    }
                }
                // On the normal path the event is closed and pData unpinned only once the write
                // has finished or its cancellation has completed.
                CloseHandle(aLapped.EventHandle);
                pinned.Free();
                return Convert.ToInt32(nBytesWrite);
            }
            catch
            {
                return 0;
            }

        }


        /// <summary>
        /// Consumes up to Length bytes and returns how many. pData is resized to Length and
        /// filled from index 0; each GetUsbByte call hands back the next byte at index 0 of temp.
        /// </summary>
        protected override int ReadData(ref byte[] pData, uint Length)
        {
            int nRead = 0;
            byte[] temp = new byte[] { };
            // pData is resized to Length; only the first nRead entries are filled by this call.
            Array.Resize<byte>(ref pData, Convert.ToInt32(Length));

            while (Length > 0)
            {
                // Ends once the ring is empty and a refill brings nothing.
                if (!GetUsbByte(ref temp))
                {
                    break;
                }
                pData[nRead] = temp[0];
                nRead++;
                Length -= 1;
            }
            return nRead;
        }

        /// <summary>
        /// Refills, with cancellation on, when the ring is empty. Data is resized to the bytes from
        /// UsbOutPtr to the end of TmpBuffer and filled with them, so Data[0] is the next unread
        /// byte; with a 1024-byte TmpBuffer and UsbOutPtr at 1000, Data gets 24 bytes starting at
        /// TmpBuffer[1000]. UsbOutPtr then moves one slot, wrapping at BUFFER_SIZE, and UsbLength
        /// drops by one.
        /// </summary>
        private bool GetUsbByte(ref byte[] Data)
        {
            //當緩衝暫存器中已經無資料時
            if (UsbLength == 0)
            {
                UsbReadDataToBuffer(true);
            }
            if (UsbLength != 0)
            {
                //逐筆將資料存出
                Array.Resize<byte>(ref Data, TmpBuffer.Length-UsbOutPtr);
                for(int index = UsbOutPtr; index < TmpBuffer.Length; index++)
                {
                    Data[index - UsbOutPtr] = TmpBuffer[index];
                }
                UsbOutPtr++;
                //超出緩衝暫存器範圍
                if (UsbOutPtr >= BUFFER_SIZE)
                {
                    UsbOutPtr = 0;
                }
                UsbLength -= 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Refills the ring with one ReadFile of up to SEND_BLOCK bytes, making up to USBRetryCount
        /// (3) attempts. A pending read is waited on for 10 ms, so an idle device costs about 30
        /// ms. With CancelFlag, a read still pending after the wait is cancelled, and the cancel
        /// waited out, before the next attempt. Returns true only if bytes arrived.
        /// </summary>
        private bool UsbReadDataToBuffer(bool CancelFlag)
        {
            try
            {
                NativeOverlapped aLapped = new NativeOverlapped();
                uint nBytesRead = 0;
                byte[] buffer = new byte[SEND_BLOCK];
                // 非同步讀取完成前 buffer 不可被 GC 移動
                GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                // Decremented at the top of the loop and tested at the bottom, so a start of 3
                // gives exactly three ReadFile attempts.
                int retrytimes = USBRetryCount;
                bool done = false;
                //USB邏輯
                aLapped.EventHandle = CreateEvent(IntPtr.Zero, false, false, null);
                // The event is auto-reset, so a successful wait clears it again before the next
                // attempt.
                do
                {
                    retrytimes--;
                    // True means the read finished at once and nBytesRead already holds the count.
                    if (ReadFile(iHandle, buffer, Convert.ToUInt32(SEND_BLOCK), out nBytesRead, ref aLapped))
                    {
                        done = true;
                        break; // 如果成功讀取則傳回True
                    }
                    else
                    {
                        uint aDone = WaitForSingleObject(aLapped.EventHandle, 10);
                        switch (aDone)
                        {
                            //表示已經列印完成
                            case WAIT_OBJECT_0:
                                // Signaled within 10 ms: collect the count; a failed result still
                                // ends the loop, with 0 bytes.
                                if (!GetOverlappedResult(iHandle, ref aLapped, out nBytesRead, true))
                                {
                                    nBytesRead = 0;
                                }
                                done = true;
                                break;
                            //中斷列印
                            case WAIT_TIMEOUT:
                                // Still pending after 10 ms, or the wait failed: go on to the
                                // optional cancel and then, if attempts remain, to another
                                // ReadFile.
                                break;
                            case WAIT_FAILED:
                                break;
                        }
                        if (done)
                        {
                            break;
                        }
                        if (CancelFlag)
                        {
                            CancelIo(iHandle);
                            // 等取消完成才重用 buffer 與 aLapped; 取消前已讀完的資料照收
                            if (GetOverlappedResult(iHandle, ref aLapped, out nBytesRead, true))
                            {
                                done = true;
                                break;
                            }
                        }
                    }
                }
                while (retrytimes > 0);

                // No attempt produced data, so any count left over from a failed call is
                // discarded.
                if (!done)
                {
                    nBytesRead = 0;
                }

                // Appends the block at UsbInPtr and wraps at BUFFER_SIZE: a 64-byte read with
                // UsbInPtr at 990 in a 1024-byte ring fills 990–1023 and then 0–29.
                for (uint i = 0; i < nBytesRead; i++)
                {
                    //存入緩衝暫存器中
                    TmpBuffer[UsbInPtr] = buffer[i];
                    UsbInPtr++;
                    if (UsbInPtr >= BUFFER_SIZE)
                    {
                        UsbInPtr = 0;
                    }
                }
                UsbLength += Convert.ToInt32(nBytesRead);
                // With CancelFlag set, as GetUsbByte passes it, every read has completed or been
                // cancelled by the time the event is closed and the buffer unpinned.
                CloseHandle(aLapped.EventHandle);
                pinned.Free();
                if (nBytesRead != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            //例外處理
            catch
            {
                return false;
            }
        }

    }

}
