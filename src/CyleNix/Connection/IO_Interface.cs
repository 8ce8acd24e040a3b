/*
 * Serves as the abstract base for a device connection that sends and reads raw bytes. Subclasses
 * supply opening, closing, buffer clearing, a block size, SendData and ReadData. The base declares
 * setupapi and kernel32 imports for enumerating devices, opening handles, IOCTLs and overlapped
 * reads and writes. It builds ReadAllReturnValue on top of ReadData by pulling one byte at a time
 * until a read yields anything other than exactly one byte. IsConnect and the 64 KiB TmpBuffer are
 * instance state that subclasses share.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyleNix.Connection
{
    public abstract class IO_Interface
    {
        /// <summary>
        /// 0x10000 is 65536 bytes, the size of TmpBuffer.
        /// </summary>
        protected const int BUFFER_SIZE = 0x10000;

        // 回報錯誤
        public enum _ErrorMsg { STATUS_SUCCESS, OPEN_PORT_ERR, TRANSMIT_ERROR, RECEIVE_ERROR, OPEN_FILE_ERROR, UNKONW_ERR, NOT_SUPPORT, NOW_PRINTING, CANCEL };
        // 連線參數設定  
        public bool IsConnect = false;
        /// <summary>
        /// Allocated once per instance when the object is constructed, so subclasses reuse the same
        /// buffer rather than allocating one per call.
        /// </summary>
        protected byte[] TmpBuffer = new byte[BUFFER_SIZE];

        /// <summary>
        /// Sequential layout keeps the fields in the native SP_DEVINFO_DATA order; cbSize must be
        /// set to Marshal.SizeOf of this struct before it is passed to SetupDiEnumDeviceInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Same layout rule as SP_DEVINFO_DATA: cbSize must hold the struct's marshaled size before
        /// SetupDiEnumDeviceInterfaces fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct SP_DEVICE_INTERFACE_DATA
        {
            public UInt32 cbSize;
            public Guid InterfaceClassGuid;
            public UInt32 Flags;
            public IntPtr Reserved;
        }

        // 開起
        public abstract bool OpenPort();

        // 清除Buffer
        public abstract void ClearBuffer();

        // 關閉
        public abstract bool ClosePort();

        /// <summary>
        /// The returned device information set must later be released with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern IntPtr SetupDiGetClassDevs(
          [In, MarshalAs(UnmanagedType.LPStruct)] Guid ClassGuid,
          string Enumerator,
          IntPtr hwndParent,
          UInt32 Flags);

        /// <summary>
        /// Returns nonzero while MemberIndex addresses an existing device and zero once the index
        /// runs past the last one, which is how enumeration loops end.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int SetupDiEnumDeviceInfo(
          IntPtr DeviceInfoSet,
          UInt32 MemberIndex,
          ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int SetupDiEnumDeviceInterfaces(
          IntPtr DeviceInfoSet,
          [In] ref SP_DEVINFO_DATA DeviceInfoData,
          [In, MarshalAs(UnmanagedType.LPStruct)] Guid InterfaceClassGuid,
          UInt32 MemberIndex,
          ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// Usually called first with a zero buffer and size to learn RequiredSize, then again with
        /// a buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int SetupDiGetDeviceInterfaceDetail(
          IntPtr DeviceInfoSet,
          [In] ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
          IntPtr DeviceInterfaceDetailData,
          UInt32 DeviceInterfaceDetailDataSize,
          out UInt32 RequiredSize,
          IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        protected static extern IntPtr CreateFile(string lpFileName,
          UInt32 dwDesiredAccess,
          Int32 dwShareMode,
          IntPtr lpSecurityAttributes,
          Int32 dwCreationDisposition,
          UInt32 dwFlagsAndAttributes,
          IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern Int32 DeviceIoControl(
          IntPtr hDevice,                // handle到裝置
          Int32 dwIoControlCode,         // IOCTL的操作碼
          IntPtr lpInBuffer,             // 輸入用Buffer
          Int32 nInBufferSize,           // 輸入用Buffer大小
          IntPtr lpOutBuffer,            // 輸出用Buffer
          Int32 nOutBufferSize,          // 輸出用Buffer大小
          ref Int32 lpBytesReturned,     // 返回值大小
          IntPtr lpOverlapped);          // 非同步輸出入時使用的結構體

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        ///取得同步事件物件
        public static extern IntPtr CreateEvent(
          IntPtr lpEventAttributes,               //  SD
          bool bManualReset,                      //  reset type
          bool bInitialState,                     //  initial state
          string lpName);                         //  object name

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // abort async
        public static extern bool CancelIo(
          IntPtr hFile
        );

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SetLastError(int errorCode);

        /// <summary>
        /// With bWait true the call blocks until the overlapped operation finishes and then reports
        /// the transferred byte count.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetOverlappedResult(
          IntPtr hFile,                         // handle to file
          ref NativeOverlapped lpOverlapped,    // overlapped structure
          out UInt32 lpNumberOfBytesTransferred, // bytes transferred
          bool bWait                            // wait
        );

        /// <summary>
        /// dwMilliseconds bounds the wait; the return value tells whether the handle was signaled
        /// or the wait timed out.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 WaitForSingleObject(
          IntPtr hHandle,
          UInt32 dwMilliseconds
        );

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WriteFile(
          IntPtr hFile,                      // handle to file
          byte[] lpBuffer,                   // data buffer
          uint nNumberOfBytesToWrite,        // number of bytes to write
          ref uint lpNumberOfBytesWritten,   // number of bytes written
          ref NativeOverlapped lpOverlapped  // overlapped buffer
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(
          IntPtr hFile,                             // file to read from
          [Out] byte[] lpBuffer,                   // data buffer
          uint nNumberOfBytesToRead,            // number of bytes to read
          out uint lpNumberOfBytesRead,         // number of bytes read
          [In] ref NativeOverlapped lpOverlapped // overlapped buffer
        );

        /// <summary>
        /// Each subclass defines this chunk size; nothing in this class reads it.
        /// </summary>
        protected abstract int SEND_BLOCK { get; }

        // 傳輸
        public abstract int SendData(byte[] pData, uint Length);

        // 讀回
        protected abstract int ReadData(ref byte[] pData, uint Length);

        /// <summary>
        /// True only when ReadData reports exactly one byte; 0, a negative result or any larger
        /// count all give false. pData is by ref, so the implementation may replace the array.
        /// </summary>
        protected bool ReadByte(ref byte[] pData)
        {
            return ReadData(ref pData, 0x01) == 1 ? true : false;
        }

        // 讀回所有返還值
        public byte[] ReadAllReturnValue()
        {
            byte[] result = new byte[] { };
            byte[] tmp = new byte[] { };

            int i = 0;

            while (ReadByte(ref tmp))
            {
                i++;
                // Each byte makes the array one element longer, so reading 3 bytes resizes result
                // to lengths 1, 2 and 3 in turn.
                Array.Resize(ref result, i);
                // tmp starts empty, so this depends on ReadData having replaced it with an array
                // of at least one element.
                result[i - 1] = tmp[0];
            }

            // Empty when the very first ReadByte fails.
            return result;
        }
    }
}
