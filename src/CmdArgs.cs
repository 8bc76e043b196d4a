/*
 * Argument objects for the board commands named in their summaries: setup (s), automatic agitation
 * (R), manual outputs (M), volumetric dispensing (V) and gravimetric dispensing (P). Each one only
 * holds values, with defaults, and sends nothing itself. CmdManualCommandsArgs keeps its outputs
 * in fixed-size arrays and hands them out by reference, so callers such as frmManualCommands write
 * into them directly and the object keeps that state between sends. CmdVolumetricDispenseArgs is a
 * list of per-circuit step counts that share one Speed and one InitRecTime.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    #region Command arguments

    /// <summary>
    /// Board setup, sent with the s command
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1D53A3E8-E51A-E1C6-97AE-E72AA2B4A938")]
    public class CmdSetupArgs : ComCmdSetupArgsInterface
    {
        /// <summary>
        /// These defaults apply to an object made without SetValues. No property checks its range.
        /// </summary>
        public int TimeOutElevatorUp { get; set; } = 10000;
        public int TimeOutElevatorDown { get; set; } = 10000;
        public bool CanSensorEnable { get; set; }
        public bool CupSensorEnable { get; set; }
        public bool ElevatorEnable { get; set; }
        public bool ScaleEnable { get; set; }
        public bool EncoderEnable { get; set; }
        public E_SMSPScales ScaleType { get; set; } = E_SMSPScales.Gibertini5;
        /// <summary>
        /// The default end character 0x0D is the ASCII carriage return.
        /// </summary>
        public byte ScaleEndChar { get; set; } = 0x0D;
        public byte ScaleTimeOut { get; set; } = 5;

        /// <summary>
        /// Overwrites every property from its parameter as given, with no clamping or validation.
        /// </summary>
        public void SetValues(int pTimeOutElevatorUp, int pTimeOutElevatorDown, bool pCanSensorEnable, bool pCupSensorEnable, bool pElevatorEnable, bool pScaleEnable, bool pEncoderEnable, E_SMSPScales pScaleType, byte pScaleEndChar, byte pScaleTimeOut)
        {
            TimeOutElevatorUp = pTimeOutElevatorUp;
            TimeOutElevatorDown = pTimeOutElevatorDown;
            CanSensorEnable = pCanSensorEnable;
            CupSensorEnable = pCupSensorEnable;
            ElevatorEnable = pElevatorEnable;
            ScaleEnable = pScaleEnable;
            EncoderEnable = pEncoderEnable;
            ScaleType = pScaleType;
            ScaleEndChar = pScaleEndChar;
            ScaleTimeOut = pScaleTimeOut;
        }
    }

    /// <summary>
    /// Automatic agitation, sent with the R command
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1D53A3E8-E51A-6600-9CCE-E72ADD197938")]
    public class CmdAutomaticAgitationArgs : ComCmdAutomaticAgitationArgsInterface
    {
        /// <summary>
        /// Default: agitation disabled, on and off times 0, speed 0, one group.
        /// </summary>
        public CmdAutomaticAgitationArgs() : this(0, 0, 0, 1, false) { }

        public CmdAutomaticAgitationArgs(int pTimeOn, int pTimeOff, byte pSpeed, int pNOfGroups, bool pEnable)
        {
            TimeOn = pTimeOn;
            TimeOff = pTimeOff;
            Speed = pSpeed;
            NOfGroups = pNOfGroups;
            Enable = pEnable;
        }

        public int TimeOn { get; set; }
        public int TimeOff { get; set; }
        public byte Speed { get; set; }
        public int NOfGroups { get; set; }
        public bool Enable { get; set; }
    }

    /// <summary>
    /// Manual outputs, sent with the M command: 24 valves, 3 agitator groups, 8 aux outputs; the
    /// cup is aux output 0
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1D53A3E8-E51A-A16B-924E-E72A89646938")]
    public class CmdManualCommandsArgs : ComCmdManualCommandsArgsInterface
    {
        /// <summary>
        /// The sizes are fixed at 24 valves, 3 agitator groups and 8 aux outputs. No member
        /// replaces these arrays, and SetAllDisabled clears them in place, so references taken from
        /// OpenEv, AgitatorOn and AuxOut stay live for the object's lifetime.
        /// </summary>
        private bool[] _OpenEv = new bool[24];
        private bool[] _AgitatorOn = new bool[3];
        private bool[] _AuxOut = new bool[8];

        /// <summary>
        /// Returns the live array, not a copy, so writing an element changes the command that will
        /// be sent.
        /// </summary>
        public bool[] OpenEv
        {
            get { return _OpenEv; }
        }
        public bool[] AgitatorOn
        {
            get { return _AgitatorOn; }
        }
        public bool[] AuxOut
        {
            get { return _AuxOut; }
        }
        public bool MotorOn { get; set; }
        public byte MotorSpeed { get; set; }
        /// <summary>
        /// A second view of AuxOut[0]: setting OpenCup to true also makes GetAuxOut(0) true, and
        /// the reverse holds too.
        /// </summary>
        public bool OpenCup
        {
            get { return _AuxOut[0]; }
            set { _AuxOut[0] = value; }
        }

        /// <summary>
        /// Turns every valve, agitator and aux output off and stops the motor at speed 0, keeping
        /// the same arrays.
        /// </summary>
        public void SetAllDisabled()
        {
            Array.Clear(_OpenEv, 0, _OpenEv.Length);
            Array.Clear(_AgitatorOn, 0, _AgitatorOn.Length);
            Array.Clear(_AuxOut, 0, _AuxOut.Length);
            MotorOn = false;
            MotorSpeed = 0;
        }

        /// <summary>
        /// The index is not range-checked here; outside 0..23 the array access throws
        /// IndexOutOfRangeException, and the same holds for the agitator (0..2) and aux (0..7)
        /// accessors.
        /// </summary>
        public void SetOpenEV(int index, bool pValue)
        {
            _OpenEv[index] = pValue;
        }
        public bool GetOpenEV(int index)
        {
            return _OpenEv[index];
        }
        public void SetAgitatorOn(int index, bool pValue)
        {
            _AgitatorOn[index] = pValue;
        }
        public bool GetAgitatorOn(int index)
        {
            return _AgitatorOn[index];
        }
        public void SetAuxOut(int index, bool pValue)
        {
            _AuxOut[index] = pValue;
        }
        public bool GetAuxOut(int index)
        {
            return _AuxOut[index];
        }
    }

    /// <summary>
    /// Volumetric dispensing of up to 8 circuits at one speed, sent with the V command
    /// </summary>
    public class CmdVolumetricDispenseArgs : List<CmdVolumetricDispenseComp>
    {
        public byte Speed { get; set; }
        /// <summary>
        /// InitRecTime defaults to 4 and Speed to 0. Nothing here limits how many components the
        /// list holds.
        /// </summary>
        public int InitRecTime { get; set; } = 4;
    }

    public class CmdVolumetricDispenseComp
    {
        /// <summary>
        /// Short form: FormulaIndex, OriginaFormulaIndex and MultiCanisterIndex are all 0.
        /// </summary>
        public CmdVolumetricDispenseComp(byte pCircuit, int pSteps) : this(pCircuit, pSteps, 0, 0, 0) { }

        /// <summary>
        /// MultiCanisterIndex is 0, so this is a component without a multi-canister split.
        /// </summary>
        public CmdVolumetricDispenseComp(byte pCircuit, int pSteps, int pIndex, int pOriginaFormulaIndex) : this(pCircuit, pSteps, pIndex, pOriginaFormulaIndex, 0) { }

        /// <param name="pIndex">Position in the calibration list</param>
        /// <param name="pOriginaFormulaIndex">Index of the component in the formula as received</param>
        /// <param name="pMultiCanisterIndex">Canister of a multi-canister component</param>
        public CmdVolumetricDispenseComp(byte pCircuit, int pSteps, int pIndex, int pOriginaFormulaIndex, int pMultiCanisterIndex)
        {
            Circuit = pCircuit;
            Steps = pSteps;
            FormulaIndex = pIndex;
            OriginaFormulaIndex = pOriginaFormulaIndex;
            MultiCanisterIndex = pMultiCanisterIndex;
        }

        public byte Circuit { get; set; }
        public int Steps { get; set; }
        public int FormulaIndex { get; set; }
        public int OriginaFormulaIndex { get; set; }
        public int MultiCanisterIndex { get; set; }
    }

    /// <summary>
    /// Gravimetric dispensing of one circuit, sent with the P command
    /// </summary>
    public class CmdGravimetricDispenseArgs
    {
        /// <param name="pWeightG">Weight to stop at</param>
        /// <param name="pLowSpeed">Speed</param>
        /// <param name="pHighSpeed">Speed at the start of the weighing</param>
        /// <param name="pLowSpeedThresholdG">Restart weight</param>
        public CmdGravimetricDispenseArgs(byte pCircuit, double pWeightG, byte pLowSpeed, byte pHighSpeed, int pInitRecTime, double pLowSpeedThresholdG, bool pStopMotor)
        {
            // Values are stored as given. Nothing ties LowSpeedThresholdG to WeightG or LowSpeed
            // to HighSpeed.
            Circuit = pCircuit;
            WeightG = pWeightG;
            LowSpeed = pLowSpeed;
            HighSpeed = pHighSpeed;
            InitRecTime = pInitRecTime;
            LowSpeedThresholdG = pLowSpeedThresholdG;
            StopMotor = pStopMotor;
        }

        public byte Circuit { get; set; }
        public double WeightG { get; set; }
        public byte LowSpeed { get; set; }
        public byte HighSpeed { get; set; }
        public int InitRecTime { get; set; }
        public double LowSpeedThresholdG { get; set; }
        public bool StopMotor { get; set; }
    }

    #endregion
}
