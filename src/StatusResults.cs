using System;
#if (USEWindowsForms)
using System.Windows.Forms;
#endif
using System.Text;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    #region Enum declarations

    public enum E_SMSPStatus
    {
        InitCPU = 0x0,
        StandBy = 0x01,
        GravimetricDosing = 0x02,
        VolumetricDosing = 0x03,
        ElevatorMoving = 0x04,
        TareInProgress = 0x05,
        RestoreInProgress = 0x80,
        ErrorStatus = 0xee,
    }
    public enum E_SMSPStdNackErrorCodes
    {
        STDBufferRecBusy = 0x30,
        STDSlaveBusy = 0x31,
        STDUnknownCmd = 0x32,
        STDNotValidArg = 0x33,
        STDCmdNotExecutable = 0x34,
        STDPackError = 0x35,
        STDFree6 = 0x36,
        STDFree7 = 0x37,
        STDFree8 = 0x38,
        STDFree9 = 0x39,

        STDPackNotEqualToSentMessage = 0xFF  //risposta non corrispondente
    }
    public enum E_SMSPP1InputFlags
    {
        ScaleErrorInternalFlag = 0,
        ExpBit1 = 1,
        ExpBit2 = 2,
        InverterOk = 3,
        SensorElevatorUp = 4,
        SensorElevetorDown = 5,
        SensorCan = 6, //0=can absent 1=can present
        PressureOk = 7// 0=pressure not ok ; 1 = pressure ok
    }

    public enum E_SMSPHc244InputFlags
    {
        AgitatorGroup1 = 0,
        AgitatorGroup2 = 1,
        AgitatorGroup3 = 2,
        FuseF2F3Ok = 3,
        EVPres = 4,
        BtnElevatorUp = 5,
        BtnElevatorDown = 6,
        AuxIn3 = 7
    }

    public enum E_SMSPAlarmFlags
    {
        EEPROM = 0,
        TimeOutScale,
        TimeOutEncoder,
        TimeOutElevatorUp,
        TimeOutElevatorDown,
        TimeOutWeightIncrement,
        FuseOnCPU,
        OverFlowScale,
        FuseAgitationGroup1,
        FuseAgitationGroup2,
        FuseAgitationGroup3,
        TareScaleTimeOut,
        PressureSensor,
        SetupNotSent,
        Inverter,
        CupCanSensor
    }

    public enum E_SMSPMixerNackErrorCodes
    {
        UnknownCmd = 0x50,
        EEPromError = 0x51,
        SetupCmdNotSet = 0x52,
        DispenseTypeNotSet = 0x53,
        NotValidArg = 0x54,
        SlaveBusy = 0x55,
        CmdNotExecutable = 0x56,
        PackNotEqualToSentMessage = 0xFF  //risposta non corrispondente
    }

    public enum E_SMSPScales
    {
        Gibertini5 = 0x05,
        Gibertini6,
        Mettler
    }

    /// <summary>
    /// Alarms the dispenser tests, each the E_SMSPAlarmFlags bit of the same meaning
    /// </summary>
    public enum E_SMSPAlarmIndex
    {
        ScaleCommunication = E_SMSPAlarmFlags.TimeOutScale,
        ScaleError = E_SMSPAlarmFlags.OverFlowScale,
        CupNotPresent = E_SMSPAlarmFlags.CupCanSensor,
        CanisterNotPresent = E_SMSPAlarmFlags.CupCanSensor,
        ElevatorNotMoving = E_SMSPAlarmFlags.TimeOutElevatorUp,
        TareExceeded = E_SMSPAlarmFlags.TareScaleTimeOut,
        TimeExceeded = E_SMSPAlarmFlags.TimeOutEncoder,
        TankEmpty = E_SMSPAlarmFlags.TimeOutWeightIncrement,
        VacuumTransducer = E_SMSPAlarmFlags.PressureSensor,
        // The board has no bit of its own for these two
        TankLowLevel = E_SMSPAlarmFlags.TimeOutWeightIncrement,
        CollectorAlarm = E_SMSPAlarmFlags.PressureSensor
    }

    /// <summary>
    /// Elevator movement, the byte the L command sends
    /// </summary>
    public enum E_SMSPLiftArg : byte
    {
        Up = 1,
        Down = 2
    }

    #endregion

    #region Status

    [Guid("DAA4696a-43c3-4bc5-BC4B-E474F4C3C83f")]
    public interface ComSHDGetStatusInterface
    {
        bool CmdExecuted { get; }

        string stCmd { get; }

        E_MessageResult eResult { get; }

        E_SMSPMixerNackErrorCodes NACKErrorCode { get; }

        Exception RunTimeException { get; }

        bool InDemoMode { get; }

        string StatusDescription();

        string AlarmDescription();

        bool GetAlarmFlag(E_SMSPAlarmFlags pIndex);

        bool SetupNotSent
        {
            get;
        }

        int Status {  get; }

        E_SMSPStatus StatusEnum {  get; }

        int AlarmFlags { get; }
        
        double Weight { get;  }

        int Encoder { get; }

        byte P1InputFlags { get; }

        byte Hc244InputFlags { get; }

        SPMessage ScaleImage { get; }

        bool[] AlarmFlag { get; }

        bool[] P1InputFlag {  get; }

        bool[] Hc244ImputFlag { get; }

        bool CanSensor { get; }

        bool CupSensor { get; }

    }
    

    /// <summary>
    /// Status reply; the flag arrays are computed from the reply fields
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ComSHDGetStatusInterface))]
    [Guid("1D53A3E8-E51A-C053-994E-E72AD8201938")]
    public class SHDGetStatusResult : SHDCmdResult, ComSHDGetStatusInterface
    {
        private bool? _CanSensor;
        private bool? _CupSensor;
        private SPMessage _ScaleImage = new SPMessage("");

        public int Status { get; set; }

        public E_SMSPStatus StatusEnum
        {
            get { return (E_SMSPStatus)Status; }
            set { Status = (int)value; }
        }

        public int AlarmFlags { get; set; }
        public double Weight { get; set; }
        public int Encoder { get; set; }
        public byte P1InputFlags { get; set; }
        public byte Hc244InputFlags { get; set; }

        public SPMessage ScaleImage
        {
            get { return _ScaleImage; }
        }

        /// <summary>
        /// 16 flags in E_SMSPAlarmFlags order
        /// </summary>
        public bool[] AlarmFlag
        {
            get { return Conversion.IntToBoolBitArray(AlarmFlags, 16); }
        }

        /// <summary>
        /// 8 flags in E_SMSPP1InputFlags order
        /// </summary>
        public bool[] P1InputFlag
        {
            get { return Conversion.ByteToBoolBitArray(P1InputFlags); }
        }

        /// <summary>
        /// 8 flags in E_SMSPHc244InputFlags order
        /// </summary>
        public bool[] Hc244ImputFlag
        {
            get { return Conversion.ByteToBoolBitArray(Hc244InputFlags); }
        }

        public bool SetupNotSent
        {
            get { return GetAlarmFlag(E_SMSPAlarmFlags.SetupNotSent); }
        }

        /// <summary>
        /// From the P1 can sensor bit, unless set
        /// </summary>
        public bool CanSensor
        {
            get { return _CanSensor ?? P1InputFlag[(int)E_SMSPP1InputFlags.SensorCan]; }
            set { _CanSensor = value; }
        }

        /// <summary>
        /// Present while the cup/can sensor alarm is off, unless set
        /// </summary>
        public bool CupSensor
        {
            get { return _CupSensor ?? !GetAlarmFlag(E_SMSPAlarmFlags.CupCanSensor); }
            set { _CupSensor = value; }
        }

        public bool GetAlarmFlag(E_SMSPAlarmFlags pIndex)
        {
            return AlarmFlag[(int)pIndex];
        }

        public string StatusDescription()
        {
            if (Enum.IsDefined(typeof(E_SMSPStatus), Status)) return StatusEnum.ToString();
            return "Unknown 0x" + Status.ToString("X2");
        }

        /// <summary>
        /// Names of the alarms set, comma separated; "" without alarms
        /// </summary>
        public string AlarmDescription()
        {
            StringBuilder text = new StringBuilder();
            bool[] flags = AlarmFlag;
            for (int i = 0; i < flags.Length; i++)
            {
                if (!flags[i]) continue;
                if (text.Length > 0) text.Append(", ");
                text.Append(((E_SMSPAlarmFlags)i).ToString());
            }
            return text.ToString();
        }
    }
    #endregion
}
