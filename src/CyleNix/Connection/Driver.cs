/*
 * Sends raw bytes to a Windows printer through the spooler. OpenPort opens the named printer and
 * starts a RAW document and a first page. SendData copies each payload into unmanaged memory and
 * writes it on a fresh page. ClosePort ends the page and the document, then closes the handle, in
 * reverse order of opening. The spooler handle lives in iHandle between these calls, so OpenPort
 * has to succeed before SendData or ClosePort act on a printer. ReadData reads nothing, and
 * GetPrinterDriverNames lists installed printers through WMI, giving names the constructor can
 * take.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;


namespace CyleNix.Connection
{
    public class Driver : CyleNix.Connection.IO_Interface
    {
        /// <summary>
        /// Spooler handle set by OpenPrinter in OpenPort and then shared by SendData and ClosePort;
        /// it stays IntPtr.Zero until an open is attempted.
        /// </summary>
        private IntPtr iHandle = IntPtr.Zero;
        private string driverName = "";
        /// <summary>
        /// dwCount, dwWritten and pBytes are scratch values for SendData kept as fields; SendData
        /// returns whatever dwWritten holds after its write step.
        /// </summary>
        private int dwCount;
        private int dwWritten;
        private IntPtr pBytes;

        /// <summary>
        /// Managed mirror of the spooler's level-1 document info, laid out in declaration order
        /// with each string marshaled as an ANSI pointer; OpenPort leaves pOutputFile null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// Spooler entry points; where a string is passed, the ANSI variant is used so the
        /// marshaled strings match DOCINFOA's ANSI fields.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, Byte[] Bytes, Int32 dwCount, out Int32 dwWritten);

        [DllImport("winspool.Drv", EntryPoint = "ReadPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ReadPrinter(IntPtr hPrinter, IntPtr pBuf, Int32 cbBuf, out Int32 pNoBytesRead);

        [DllImport("winspool.Drv", EntryPoint = "ReadPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ReadPrinter(IntPtr hPrinter, Byte[] Bytes, Int32 cbBuf, out Int32 pNoBytesRead);

        [DllImport("winspool.Drv", EntryPoint = "ReadPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ReadPrinter(IntPtr hPrinter, out StringBuilder data, Int32 cbBuf, out Int32 pNoBytesRead);
        /// <summary>
        /// Only stores the printer name; nothing is opened until OpenPort runs.
        /// </summary>
        public Driver(string driverName)
        {
            //公用變數
            this.driverName = driverName;
        }
        /// <summary>
        /// Block size reported to the base class; nothing in this class reads it.
        /// </summary>
        protected override int SEND_BLOCK
        {
            get { return 512; }
        }

        public override bool OpenPort()
        {
            try
            {
                iHandle = IntPtr.Zero;

                // The RAW data type makes the spooler pass the bytes to the printer without
                // rendering them. The printer name is put through Normalize (Unicode form C)
                // before it is marshaled as ANSI.
                DOCINFOA di = new DOCINFOA();
                di.pDocName = "My C#.NET RAW Document";
                di.pDataType = "RAW";

                //驗證開啟狀況
                if (OpenPrinter(driverName.Normalize(), out iHandle, IntPtr.Zero))
                {
                    // Open printer, start document (level 1, matching DOCINFOA) and start page
                    // must all succeed, in this order; a false result at any step falls through to
                    // the failed return.
                    if (StartDocPrinter(iHandle, 1, di))
                    {
                        if (StartPagePrinter(iHandle) == true)
                        {
                            //開啟成功
                            IsConnect = true;
                            return true;
                        }
                    }
                }
                //開啟失敗
                IsConnect = false;
                return false;
            }
            //開啟Port失敗
            catch
            {
                IsConnect = false;
                return false;
            }
            finally
            {
                // Runs on every exit, whether success, failure or exception, so the base buffer is
                // always fresh after an open attempt.
                ClearBuffer();
            }
        }
        /// <summary>
        /// Replaces the base TmpBuffer with a new BUFFER_SIZE array and forces a collection so the
        /// old array is reclaimed at once; the spooler handle is untouched.
        /// </summary>
        public override void ClearBuffer()
        {
            TmpBuffer = new byte[BUFFER_SIZE];
            System.GC.Collect();
        }


        /// <summary>
        /// Tears down in reverse of OpenPort: page, then document, then printer. The Boolean
        /// results are ignored, so true comes back unless one of the calls throws.
        /// </summary>
        public override bool ClosePort()
        {
            try
            {
                //驗證開啟狀況
                EndPagePrinter(iHandle);
                EndDocPrinter(iHandle);
                ClosePrinter(iHandle);
                IsConnect = false;
                return true;
            }
            //關閉Port失敗
            catch
            {
                return false;
            }
        }


        public override int SendData(byte[] pData, uint Length)
        {
            try
            {
                // Convert.ToInt32 throws OverflowException when Length is above int.MaxValue, and
                // Marshal.Copy throws when Length exceeds pData.Length; both end in the catch and
                // return 0.
                dwCount = Convert.ToInt32(Length);
                // WritePrinter gets an unmanaged copy of the first Length bytes of pData,
                // allocated here and freed after the write.
                pBytes = Marshal.AllocHGlobal(dwCount);
                Marshal.Copy(pData, 0, pBytes, dwCount);

                //驗證開啟狀況
                EndPagePrinter(iHandle);
                if (StartPagePrinter(iHandle))
                {
                    // Each call ends the open page and starts a new one before writing, and the
                    // write happens only if that succeeds.
                    WritePrinter(iHandle, pBytes, dwCount, out dwWritten);
                }

                Marshal.FreeHGlobal(pBytes);

                // Count the spooler accepted, e.g. 200 when a 200-byte payload is fully written.
                return dwWritten;
            }
            //開啟Port失敗
            catch
            {
                return 0;
            }
        }


        /// <summary>
        /// The spooler connection has no read path: this always reports 0 bytes and leaves pData as
        /// it was.
        /// </summary>
        protected override int ReadData(ref byte[] pData, uint Length)
        {
            return 0;
        }
        /// <summary>
        /// Queries WMI for every Win32_Printer and returns their Name values in enumeration order
        /// with each backslash doubled, so a shared printer named \\srv\lab comes back as
        /// \\\\srv\\lab. An empty list means no printers were found. WMI errors are not caught
        /// here.
        /// </summary>
        public static List<string> GetPrinterDriverNames()
        {
            List<string> driverNames = new List<string>(); //驅動名稱

            //取得驅動名稱
            string wql = string.Format("SELECT * FROM Win32_Printer");
            using (System.Management.ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            {
                using (ManagementObjectCollection col = searcher.Get())
                {
                    foreach (ManagementObject queryObj in col)
                    {
                        driverNames.Add(queryObj["Name"].ToString().Replace("\\","\\\\"));
                    }
                }
            }

            return driverNames;
        }
    }
}
