/*
 * Talks to a device over TCP. OpenPort connects to the stored IPv4 address and port within a
 * 3-second limit, SendData writes through the socket, and ReadData pulls bytes one at a time from
 * a ring buffer held in the base class's TmpBuffer. When the ring is empty, GetNetByte has
 * NetReadDataToBuffer poll the socket and append what arrived, so a read waits about half a second
 * at most before giving up. NetInPtr, NetOutPtr and NetLength describe the ring, and ClearBuffer
 * resets them on each successful open.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Management;


namespace CyleNix.Connection
{
    public class NET : CyleNix.Connection.IO_Interface
    {
        /// <summary>
        /// Poll timeouts are in microseconds, so 0 makes each poll an instant check; with 5 retries
        /// 100 ms apart, an idle socket is given about 500 ms before a refill fails.
        /// </summary>
        static int PollTimeout = 0;
        static int PollRetryInterval = 100;
        static int PollRetryTimes = 5;

        /// <summary>
        /// Stores the target only; the Port argument replaces the 9100 default of _port before
        /// anything connects.
        /// </summary>
        public NET(string IP, int Port)
        {
            //公用變數
            _ip = IP;
            _port = Port;
        }


        private string _ip = "";
        private int _port = 9100;
        private Socket pStream;

        //網路
        private int NetInPtr;
        /// <summary>
        /// Ring state: NetInPtr is the next slot to fill, NetOutPtr the next to read and NetLength
        /// the count of unread bytes; both indexes wrap to 0 at BUFFER_SIZE.
        /// </summary>
        private int NetOutPtr;
        private int NetLength;


        protected override int SEND_BLOCK
        {
            get { return 512; }
        }

        public override bool OpenPort()
        {
            try
            {
                // A socket left connected by an earlier open is disconnected before a new one
                // replaces it.
                if ((pStream != null) && (pStream.Connected))
                {
                    pStream.Disconnect(false);
                }

                // An empty address fails without creating a socket.
                if (_ip.Equals(""))
                {
                    IsConnect = false;
                    return false;
                }

                pStream = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                pStream.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, false);
                
                // Connect waits at most 3000 ms; a host that does not answer in that time counts
                // as a failure.
                // The wait also ends when the attempt is refused, so only a connected socket counts.
                if(!pStream.BeginConnect(_ip,_port, null , null).AsyncWaitHandle.WaitOne(3000, true) || !pStream.Connected)
                {
                    pStream.Disconnect(false);
                    pStream = null;
                    IsConnect = false;
                    return false;
                }

                // Drops any bytes buffered from a previous connection before reporting success.
                ClearBuffer();

                IsConnect = true;
                return true;
            }
            //開啟Port失敗
            catch
            {
                IsConnect = false;
                return false;
            }
        }


        public override void ClearBuffer()
        {
            NetInPtr = 0;
            NetOutPtr = 0;
            NetLength = 0;
            TmpBuffer = new byte[BUFFER_SIZE];
            System.GC.Collect();
        }


        public override bool ClosePort()
        {
            try
            {
                // Returns true only when a connected socket is disconnected here; a null or
                // already disconnected socket gives false and leaves IsConnect as it was.
                if (pStream != null)
                {
                    //關閉成功
                    if (pStream.Connected)
                    {
                        pStream.Disconnect(false);
                        IsConnect = false;
                        return true;
                    }
                    //關閉失敗
                    else
                    {
                        return false;
                    }
                }
            }
            //關閉Port失敗
            catch
            {
                return false;
            }
            return false;
        }


        public override int SendData(byte[] pData, uint Length)
        {
            try
            {
                // Stays 0 when there is no connected socket, so the method returns the count Send
                // reports, or 0 when nothing was sent or Send threw.
                int dwWritten = 0;
                //驗證開啟狀況
                if ((pStream != null) && (pStream.Connected == true))
                {
                    try
                    {
                        dwWritten = pStream.Send(pData);
                    }
                    catch
                    {
                        return 0;
                    }
                }
                //回傳資料
                if (dwWritten > 0)
                {
                    return dwWritten;
                }
                else
                {
                    return 0;
                }
            }
            //開啟Port失敗
            catch
            {
                return 0;
            }
        }

        protected override int ReadData(ref byte[] pData, uint Length)
        {
            int dwRead = 0;
            byte temp = 0;
            // pData is resized to exactly Length; only the first dwRead entries are filled by this
            // call.
            Array.Resize<Byte>(ref pData, System.Convert.ToInt32(Length));
            //依長度逐筆存入回傳緩衝暫存器中
            while (Length > 0)
            {
                // Stops at the first byte that cannot be had even after a refill: with Length 4, 3
                // bytes buffered and nothing more arriving, 3 is returned after about 500 ms of
                // polling.
                if (!GetNetByte(pStream, ref temp))
                {
                    break;
                }
                else
                {
                    pData[dwRead] = temp;
                    dwRead++;
                }
                Length -= 1;
            }

            return dwRead;
        }

        /// <summary>
        /// Refills only when the ring is empty, then hands out the byte at NetOutPtr and advances
        /// it, wrapping at BUFFER_SIZE. False means the refill brought nothing.
        /// </summary>
        private bool GetNetByte(System.Net.Sockets.Socket pNetStream, ref byte Data)
        {
            //當緩衝暫存器中已經無資料時
            if (NetLength == 0)
            {
                NetReadDataToBuffer(pNetStream);
            }
            if (NetLength != 0)
            {
                //逐筆將資料存出
                Data = TmpBuffer[NetOutPtr];
                NetOutPtr++;
                //超出緩衝暫存器範圍
                if (NetOutPtr >= BUFFER_SIZE)
                {
                    NetOutPtr = 0;
                }
                NetLength -= 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool NetReadDataToBuffer(System.Net.Sockets.Socket pNetStream)
        {
            int i = 0;
            // Scratch space for a single Receive; up to 65535 bytes can arrive per call, and all
            // of them are appended to the ring.
            byte[] ReceiveData = new byte[65535];
            int NoBytesRead = 0;

            try
            {
                // A 0 µs poll is a non-blocking check, so Receive is called only when data, or a
                // closed connection, is waiting.
                if (pNetStream.Poll(0, System.Net.Sockets.SelectMode.SelectRead)) //檢查網路狀態
                {
                    NoBytesRead = pNetStream.Receive(ReceiveData);
                }
                //當接收無回應的時候(PollRetryTimes=Retry次數;PollRetryInterval=等待時間)
                
                for (int j = 0; NoBytesRead <= 0 && j < PollRetryTimes; j++)
                {
                    // This loop runs only when the immediate poll above got nothing. Each
                    // retry sleeps PollRetryInterval ms before polling, and the first readable
                    // poll ends the loop.
                    System.Threading.Thread.Sleep(PollRetryInterval);
                    if (pNetStream.Poll(PollTimeout, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        NoBytesRead = pNetStream.Receive(ReceiveData);
                        break;

                    }
                    
                }
                
                //觸發Timeout
                if (NoBytesRead <= 0)
                {
                    // Nothing arrived, or Receive returned 0 because the peer closed the
                    // connection; the ring is left untouched.
                    return false;
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A socket error counts the same as a timeout: no bytes and a false result.
                int ex_value = ex.ErrorCode;
                return false;
            }

            // Appends at NetInPtr and wraps at BUFFER_SIZE: with a 1024-byte ring and NetInPtr at
            // 1020, a 10-byte receive fills 1020–1023 and then 0–5.
            for (i = 0; i < NoBytesRead; i++)
            {
                //存入緩衝記暫存器中
                TmpBuffer[NetInPtr] = ReceiveData[i];
                NetInPtr++;
                if (NetInPtr >= BUFFER_SIZE)
                {
                    NetInPtr = 0;
                }
            }
            // The unread count grows by the whole receive.
            NetLength += NoBytesRead;

            return true;
        }
    }
}
