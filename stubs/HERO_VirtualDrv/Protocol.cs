// Stand-in for the host framework's serial master (HERO_VirtualDrv): the board link types.
// Frames travel over TCP instead of a serial port: "COM n" is the TCP port SMSP_TCP_BASE + n on
// SMSP_HOST (environment settings, defaults localhost and 50000). Frame: STX, length, message,
// checksum (sum of length and message bytes), ETX. The board answers ACK + command + data, or
// NACK + code.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace HERO_VirtualDrv
{
    #region Enums and events

    public enum E_MessageResult
    {
        UndefinedMessageResult = 0,
        MsgTransSuccess = 1,
        Ok = MsgTransSuccess,
        OK = MsgTransSuccess,
        BadCheckSum,
        BadMessageLenght,
        BadMessageMarkerOrInvalidParam,
        InError,
        ExecutionError,
        MessageRunTimeException,
        MessageBoardArgumentsError
    }

    public delegate void SlaveConnectionChangedEventHandler(object sender, SlaveConnectionChangedEventArgs e);

    public class SlaveConnectionChangedEventArgs : EventArgs
    {
        private bool _SlaveConnected;
        public SlaveConnectionChangedEventArgs(bool pSlaveConnected)
        {
            _SlaveConnected = pSlaveConnected;
        }
        /// <summary>True when the slave board answers now</summary>
        public bool SlaveConnected
        {
            get { return _SlaveConnected; }
        }
    }

    #endregion

    #region Messages

    /// <summary>
    /// Message bytes: the command letters, then the data
    /// </summary>
    public class SPMessage
    {
        private List<byte> _Bytes = new List<byte>();

        public SPMessage(string pText)
        {
            _Bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(pText));
        }

        public void Add(byte pValue)
        {
            _Bytes.Add(pValue);
        }

        public void Add(byte[] pValues)
        {
            _Bytes.AddRange(pValues);
        }

        public void Add(SPMessage pMsg)
        {
            _Bytes.AddRange(pMsg.MsgByteArray);
        }

        public byte[] MsgByteArray
        {
            get { return _Bytes.ToArray(); }
        }

        public byte[] GetMsgByteArray(int pStart, int pLength)
        {
            return _Bytes.GetRange(pStart, pLength).ToArray();
        }
    }

    public class SendMessageResult
    {
        public E_MessageResult eResult { get; set; }
        /// <summary>NACK code of the board, 0xFF for a reply that does not match the sent command</summary>
        public int NackErrorCode { get; set; }
        public Exception RunTimeException { get; set; }
        /// <summary>The reply: ACK, the command letter, then the data</summary>
        public SPMessage MsgDataSlaveResponse { get; set; }
    }

    /// <summary>
    /// Count of the messages sent, by command and result
    /// </summary>
    public class SPDiagnostic
    {
        private SortedDictionary<string, int> _Counts = new SortedDictionary<string, int>();

        public void Count(string pCommand, E_MessageResult pResult)
        {
            lock (_Counts)
            {
                string key = pCommand + " " + pResult;
                int n;
                _Counts.TryGetValue(key, out n);
                _Counts[key] = n + 1;
            }
        }

        /// <summary>One line a command and result: "F MsgTransSuccess 12"</summary>
        public string[] Messages
        {
            get
            {
                lock (_Counts)
                {
                    List<string> lines = new List<string>();
                    foreach (KeyValuePair<string, int> item in _Counts) lines.Add(item.Key + " " + item.Value);
                    return lines.ToArray();
                }
            }
        }
    }

    #endregion

    #region Master

    public class SMSPMaster : IDisposable
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NACK = 0x15;

        private TcpClient _Client = null;
        private int _PortNumber = 1;
        private bool _SlaveConnected = false;
        private SPDiagnostic _Diagnostic = new SPDiagnostic();
        private object _Lock = new object();

        public int TimeInterFrame { get; set; } = 100;
        public int TimeOutOnReceive { get; set; } = 1000;

        /// <summary>The reply data starts after ACK and the command letter</summary>
        public int FirstDataPosition
        {
            get { return 2; }
        }

        public SPDiagnostic MSGDiagnostic
        {
            get { return _Diagnostic; }
        }

        public event SlaveConnectionChangedEventHandler SlaveConnectionChanged;

        /// <summary>SMSP_HOST, default localhost</summary>
        public static string Host
        {
            get { return Environment.GetEnvironmentVariable("SMSP_HOST") ?? "localhost"; }
        }

        /// <summary>TCP port of COM n: SMSP_TCP_BASE (default 50000) + n</summary>
        public static int TcpPort(int pPortNumber)
        {
            int tcpBase;
            if (!int.TryParse(Environment.GetEnvironmentVariable("SMSP_TCP_BASE"), out tcpBase)) tcpBase = 50000;
            return tcpBase + pPortNumber;
        }

        public bool OpenConnection()
        {
            return OpenConnection(_PortNumber);
        }

        public bool OpenConnection(string pPortName)
        {
            return OpenConnection(int.Parse(pPortName.Substring(3)));
        }

        public bool OpenConnection(int pPortNumber)
        {
            lock (_Lock)
            {
                CloseConnection();
                _PortNumber = pPortNumber;
                try
                {
                    _Client = new TcpClient();
                    _Client.NoDelay = true;
                    _Client.Connect(Host, TcpPort(pPortNumber));
                    return true;
                }
                catch
                {
                    _Client = null;
                    return false;
                }
            }
        }

        public void CloseConnection()
        {
            lock (_Lock)
            {
                if (_Client != null) _Client.Close();
                _Client = null;
            }
        }

        public void Dispose()
        {
            CloseConnection();
        }

        /// <summary>Empty frame the board acknowledges</summary>
        public SendMessageResult SendSyncMessage()
        {
            return SendMessage(new SPMessage(""));
        }

        public SendMessageResult SendMessage(SPMessage pMsg)
        {
            return SendMessage(pMsg, false, false);
        }

        /// <summary>
        /// The two flags belong to the host framework's master; every message is sent the same way
        /// here.
        /// </summary>
        public SendMessageResult SendMessage(SPMessage pMsg, bool pFlag1, bool pFlag2)
        {
            SendMessageResult result = new SendMessageResult();
            byte[] msg = pMsg.MsgByteArray;
            lock (_Lock)
            {
                try
                {
                    if (_Client == null)
                    {
                        result.eResult = E_MessageResult.InError;
                    }
                    else
                    {
                        Exchange(msg, result);
                    }
                }
                catch (Exception ex)
                {
                    // A lost link or a missing reply is a failure result
                    result.eResult = E_MessageResult.InError;
                    result.RunTimeException = ex;
                }
                _Diagnostic.Count(msg.Length > 0 ? ((char)msg[0]).ToString() : "sync", result.eResult);
            }
            bool connected = result.eResult != E_MessageResult.InError;
            if (connected != _SlaveConnected)
            {
                _SlaveConnected = connected;
                if (SlaveConnectionChanged != null) SlaveConnectionChanged(this, new SlaveConnectionChangedEventArgs(connected));
            }
            return result;
        }

        private void Exchange(byte[] pMsg, SendMessageResult pResult)
        {
            NetworkStream stream = _Client.GetStream();
            while (_Client.Available > 0) stream.ReadByte(); // drop a late reply
            stream.Write(Frame(pMsg), 0, pMsg.Length + 4);

            _Client.ReceiveTimeout = TimeOutOnReceive;
            if (stream.ReadByte() != STX)
            {
                pResult.eResult = E_MessageResult.BadMessageMarkerOrInvalidParam;
                return;
            }
            _Client.ReceiveTimeout = TimeOutOnReceive + TimeInterFrame;
            int len = stream.ReadByte();
            if (len <= 0)
            {
                pResult.eResult = E_MessageResult.BadMessageLenght;
                return;
            }
            byte[] rest = new byte[len + 2];
            int read = 0;
            while (read < rest.Length)
            {
                int n = stream.Read(rest, read, rest.Length - read);
                if (n <= 0) throw new System.IO.IOException("Link closed");
                read += n;
            }
            byte[] reply = new byte[len];
            Array.Copy(rest, reply, len);
            if (rest[len + 1] != ETX)
            {
                pResult.eResult = E_MessageResult.BadMessageMarkerOrInvalidParam;
            }
            else if (Checksum(reply) != rest[len])
            {
                pResult.eResult = E_MessageResult.BadCheckSum;
            }
            else if (reply[0] == NACK)
            {
                pResult.eResult = E_MessageResult.ExecutionError;
                pResult.NackErrorCode = reply.Length > 1 ? reply[1] : 0;
            }
            else if (reply[0] != ACK || (pMsg.Length > 0 && (reply.Length < 2 || reply[1] != pMsg[0])))
            {
                pResult.eResult = E_MessageResult.BadMessageMarkerOrInvalidParam;
                pResult.NackErrorCode = 0xFF;
            }
            else
            {
                SPMessage response = new SPMessage("");
                response.Add(reply);
                pResult.MsgDataSlaveResponse = response;
                pResult.eResult = E_MessageResult.MsgTransSuccess;
            }
        }

        /// <summary>STX, length, message, checksum, ETX</summary>
        public static byte[] Frame(byte[] pMsg)
        {
            byte[] frame = new byte[pMsg.Length + 4];
            frame[0] = STX;
            frame[1] = (byte)pMsg.Length;
            Array.Copy(pMsg, 0, frame, 2, pMsg.Length);
            frame[pMsg.Length + 2] = Checksum(pMsg);
            frame[pMsg.Length + 3] = ETX;
            return frame;
        }

        public static byte Checksum(byte[] pMsg)
        {
            int sum = pMsg.Length;
            foreach (byte b in pMsg) sum += b;
            return (byte)sum;
        }
    }

    public class SerialMasterDrv
    {
        /// <summary>"COMn" for each n in 1..16 whose TCP port accepts a connection</summary>
        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();
            for (int n = 1; n <= 16; n++)
            {
                using (TcpClient client = new TcpClient())
                {
                    try
                    {
                        if (client.ConnectAsync(SMSPMaster.Host, SMSPMaster.TcpPort(n)).Wait(200) && client.Connected)
                            names.Add("COM" + n);
                    }
                    catch { }
                }
            }
            return names.ToArray();
        }
    }

    #endregion

    #region Conversion

    /// <summary>
    /// Big-endian integers, bit arrays LSB first; values of up to 3 bytes are unsigned
    /// </summary>
    public static class Conversion
    {
        public static byte[] IntToByteArray(int pValue, int pBytes)
        {
            byte[] result = new byte[pBytes];
            for (int i = pBytes - 1; i >= 0; i--)
            {
                result[i] = (byte)(pValue & 0xFF);
                pValue >>= 8;
            }
            return result;
        }

        public static byte[] DoubleToByteArray(double pValue, int pBytes, int pDecimals)
        {
            return IntToByteArray((int)Math.Round(pValue * Math.Pow(10, pDecimals)), pBytes);
        }

        public static int ByteArrayToInt(byte[] pBytes)
        {
            return ByteArrayToInt(pBytes, 0, pBytes.Length);
        }

        public static int ByteArrayToInt(byte[] pBytes, int pStart, int pLength)
        {
            int result = 0;
            for (int i = 0; i < pLength; i++)
            {
                result = (result << 8) | pBytes[pStart + i];
            }
            return result;
        }

        public static double ByteArrayToDouble(byte[] pBytes, int pStart, int pLength, int pDecimals)
        {
            return ByteArrayToInt(pBytes, pStart, pLength) / Math.Pow(10, pDecimals);
        }

        public static bool[] IntToBoolBitArray(int pValue, int pBits)
        {
            bool[] result = new bool[pBits];
            for (int i = 0; i < pBits; i++)
            {
                result[i] = ((pValue >> i) & 1) == 1;
            }
            return result;
        }

        public static bool[] ByteToBoolBitArray(byte pValue)
        {
            return IntToBoolBitArray(pValue, 8);
        }

        public static byte[] BoolBitArrayToByteArray(bool[] pBits, int pBytes)
        {
            int value = 0;
            for (int i = 0; i < pBits.Length && i < pBytes * 8; i++)
            {
                if (pBits[i]) value |= 1 << i;
            }
            return IntToByteArray(value, pBytes);
        }

        public static byte BoolBitArrayToByte(bool[] pBits)
        {
            return BoolBitArrayToByteArray(pBits, 1)[0];
        }
    }

    #endregion
}
