// Stand-in for the SHD dispenser board: answers the board's commands on the TCP port of COM n
// (SMSP_TCP_BASE + n on SMSP_HOST), with the frames and conversions of the SMSPMaster stand-in,
// and keeps a plain state that the commands change. Usage: mono SHDBoard.exe <n>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HERO_VirtualDrv;

namespace SHDBoard
{
    public class Board
    {
        const byte StandBy = 0x01, GravimetricDosing = 0x02, VolumetricDosing = 0x03, ElevatorMoving = 0x04;
        const int SetupNotSentBit = 13;
        const int RunMSec = 300;

        private TcpListener _Listener;
        private readonly object _Lock = new object();

        // Plain state
        public byte Status = StandBy;
        public int AlarmFlags = 1 << SetupNotSentBit;
        public double Weight;
        public int Encoder;
        public byte P1Inputs = 0xC8; // inverter ok, can present, pressure ok
        public byte[] Setup = new byte[8];
        public byte[] Agitation = new byte[6];
        /// <summary>EV 17-24, 9-16, 1-8, motor speed, agitator and motor flags, aux outputs</summary>
        public byte[] Manual = new byte[6];
        public byte[] Version = { 1, 11, 14, 3, 25 };
        public int AvailableEv = 0xFFFFFF;
        public List<string> Received = new List<string>();
        private DateTime _CounterStart = DateTime.Now;

        // Prepared and running dispense
        private List<int> _VolumetricSteps;
        private double _GravimetricTargetG = -1;
        private DateTime _RunStart;
        private double _RunFromG, _RunToG;
        private int _RunSteps;

        public Board(int pComPort)
        {
            IPAddress address = Dns.GetHostAddresses(SMSPMaster.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _Listener = new TcpListener(address, SMSPMaster.TcpPort(pComPort));
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient pClient)
        {
            try
            {
                using (pClient)
                {
                    NetworkStream stream = pClient.GetStream();
                    while (true)
                    {
                        int first = stream.ReadByte();
                        if (first < 0) return;
                        if (first != SMSPMaster.STX) continue;
                        int len = stream.ReadByte();
                        byte[] rest = new byte[len + 2];
                        int read = 0;
                        while (read < rest.Length)
                        {
                            int n = stream.Read(rest, read, rest.Length - read);
                            if (n <= 0) return;
                            read += n;
                        }
                        byte[] msg = rest.Take(len).ToArray();
                        byte[] reply;
                        lock (_Lock)
                        {
                            reply = Answer(msg);
                        }
                        stream.Write(SMSPMaster.Frame(reply), 0, reply.Length + 4);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Moves a running dispense or elevator on to the present time</summary>
        private void Advance(bool pStop)
        {
            if (Status == StandBy) return;
            double f = Math.Min(1, (DateTime.Now - _RunStart).TotalMilliseconds / RunMSec);
            Weight = Math.Round(_RunFromG + (_RunToG - _RunFromG) * f, 2);
            Encoder = (int)(_RunSteps * f);
            if (f >= 1 || pStop) Status = StandBy;
        }

        private void Run(byte pStatus, double pToG, int pSteps)
        {
            _RunStart = DateTime.Now;
            Status = pStatus;
            _RunFromG = Weight;
            _RunToG = pToG;
            _RunSteps = pSteps;
            Encoder = 0;
        }

        /// <summary>ACK, the command and its data; NACK and a code when refused</summary>
        public byte[] Answer(byte[] pMsg)
        {
            if (pMsg.Length == 0) return new byte[] { SMSPMaster.ACK };
            char cmd = (char)pMsg[0];
            byte[] data = pMsg.Skip(1).ToArray();
            string line = cmd + " " + BitConverter.ToString(data);
            Received.Add(line);
            Console.WriteLine(line);
            Advance(false);
            byte[] reply = null;
            switch (cmd)
            {
                case 's':
                    Setup = data;
                    AlarmFlags &= ~(1 << SetupNotSentBit);
                    break;
                case 'R':
                    Agitation = data;
                    break;
                case 'r':
                    reply = Agitation;
                    break;
                case 'M':
                    Manual = data;
                    break;
                case 'T':
                    Weight = 0;
                    break;
                case 'L':
                    Run(ElevatorMoving, Weight, 0);
                    break;
                case 'V':
                    _VolumetricSteps = new List<int>();
                    for (int i = 3; i + 3 < data.Length; i += 4)
                    {
                        if (data[i + 3] > 0) _VolumetricSteps.Add(Conversion.ByteArrayToInt(data, i, 3));
                    }
                    _GravimetricTargetG = -1;
                    break;
                case 'P':
                    _GravimetricTargetG = Conversion.ByteArrayToDouble(data, 8, 3, 2);
                    _VolumetricSteps = null;
                    break;
                case 'S':
                    if (Status != StandBy) return new byte[] { SMSPMaster.NACK, 0x55 };
                    if (_VolumetricSteps != null)
                        Run(VolumetricDosing, Weight + _VolumetricSteps.Sum() / 80.0, _VolumetricSteps.Max());
                    else if (_GravimetricTargetG >= 0)
                        Run(GravimetricDosing, Math.Max(Weight, _GravimetricTargetG + 0.3), 0);
                    else
                        return new byte[] { SMSPMaster.NACK, 0x53 };
                    _VolumetricSteps = null;
                    _GravimetricTargetG = -1;
                    break;
                case 'A':
                    Advance(true);
                    break;
                case 'Y':
                    AlarmFlags &= 1 << SetupNotSentBit;
                    break;
                case 'p':
                    break;
                case 'G':
                    reply = Conversion.IntToByteArray(AvailableEv, 3);
                    break;
                case 'i':
                    // P1, HC244 (agitator groups), EV 1-8, 9-16, 17-24, aux, agitator and motor byte
                    reply = new byte[] { P1Inputs, (byte)(Manual[4] & 7), Manual[2], Manual[1], Manual[0], Manual[5], Manual[4] };
                    break;
                case 'F':
                    reply = new byte[] { Status }.Concat(Conversion.IntToByteArray(AlarmFlags, 2)).Concat(Conversion.IntToByteArray((int)Math.Round(Weight * 100), 3))
                        .Concat(Conversion.IntToByteArray(Encoder, 3)).Concat(new byte[] { P1Inputs, (byte)(Manual[4] & 7), 0 }).ToArray();
                    break;
                case 'w':
                    reply = Version;
                    break;
                case 'Q':
                    _CounterStart = DateTime.Now;
                    break;
                case 'q':
                    reply = Conversion.IntToByteArray((int)((DateTime.Now - _CounterStart).TotalMilliseconds / 100), 4);
                    break;
                default:
                    return new byte[] { SMSPMaster.NACK, 0x50 };
            }
            return new byte[] { SMSPMaster.ACK, (byte)cmd }.Concat(reply ?? new byte[0]).ToArray();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: mono SHDBoard.exe <COM port number>");
                return 2;
            }
            new Board(port).Start();
            Console.WriteLine("SHD board stand-in on COM" + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
