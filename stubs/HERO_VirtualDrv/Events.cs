// Stand-in for the host framework (HERO_VirtualDrv): dispenser enums, event arguments and the
// steady weight request.
using System;

namespace HERO_VirtualDrv
{
    #region Enums

    public enum E_DispenserMode
    {
        Undefined = 0,
        StandBy,
        ReadyToDispense,
        Alarm,
        Error
    }

    public enum E_DispensingType
    {
        Volumetric = 0,
        Gravimetric,
        Combined,
        Stepped,
        /// <summary>No type chosen: the dispenser's default is used</summary>
        NotDefined = 0xFFFF
    }

    public enum E_DispenseResult
    {
        Undefined = 0,
        Ok,
        Interrupted,
        BadOperation,
        InAlarm,
        NoConnection,
        WrongInit,
        MotionTimeOut,
        SystemError,
        WeightError
    }

    public enum E_SortingMode
    {
        Seq_ASC = 0,
        Seq_DESC
    }

    public enum E_ConfirmRequestType
    {
        FillCanisters = 0
    }

    #endregion

    #region Steady weight

    /// <summary>
    /// Defaults are the operating values
    /// </summary>
    public class GetSteadyWeightArgs
    {
        public int ReadEachMSec { get; set; } = 100;
        public int InitialWait { get; set; } = 200;
        public int MinSteadyMSec { get; set; } = 300;
        public int TimeOutMSec { get; set; } = 5000;
        /// <summary>Spread in grams accepted as steady</summary>
        public double Tolerance { get; set; } = 0.02;
    }

    public class GetSteadyWeightResult
    {
        public double Weight { get; set; }
        public bool Succesful { get; set; }
        public int SteadyTime { get; set; }
        public bool IsInTimeOut { get; set; }
        public object LastStatus { get; set; }
    }

    #endregion

    #region Event args

    public delegate void StatusRefreshedEventHandler(object sender, StatusRefreshedEventArgs e);

    public class StatusRefreshedEventArgs : EventArgs
    {
        public StatusRefreshedEventArgs(object pStatus)
        {
            Status = pStatus;
        }
        public object Status { get; private set; }
    }

    /// <summary>
    /// The handler fills Result with the weight
    /// </summary>
    public class SteadyWeightRequestEventArgs : EventArgs
    {
        public SteadyWeightRequestEventArgs(GetSteadyWeightArgs pArgs, GetSteadyWeightResult pResult)
        {
            Args = pArgs;
            Result = pResult;
        }
        public GetSteadyWeightArgs Args { get; private set; }
        public GetSteadyWeightResult Result { get; private set; }
    }

    public class DispenserModeChangedEventArgs : EventArgs
    {
        public DispenserModeChangedEventArgs(E_DispenserMode pNewMode)
        {
            NewMode = pNewMode;
        }
        public E_DispenserMode NewMode { get; private set; }
    }

    public class OverDispensedEventArgs : EventArgs
    {
        public OverDispensedEventArgs(DispensingFormulaComp pComponent, bool pIsLastComponent)
        {
            Component = pComponent;
            IsLastComponent = pIsLastComponent;
        }
        public DispensingFormulaComp Component { get; private set; }
        public bool IsLastComponent { get; private set; }
        /// <summary>Set by the handler to stop the rest of the formula</summary>
        public bool InterruptFormula { get; set; }
    }

    public class ConfirmRequestEventArgs : EventArgs
    {
        /// <summary>pDefault is the answer that stands when no handler changes it</summary>
        public ConfirmRequestEventArgs(E_ConfirmRequestType pType, bool pDefault)
        {
            RequestType = pType;
            ConfirmResult = pDefault;
        }
        public E_ConfirmRequestType RequestType { get; private set; }
        public bool ConfirmResult { get; set; }
    }

    public class CalibrationStartEventArgs : EventArgs
    {
        public CalibrationStartEventArgs() { }
        public CalibrationStartEventArgs(E_DispensingType pType, double pMinML, double pMaxML, double pMinG, double pMaxG)
        {
            CalibrationType = pType;
            MinML = pMinML;
            MaxML = pMaxML;
            MinG = pMinG;
            MaxG = pMaxG;
        }
        public E_DispensingType CalibrationType { get; set; }
        public double MinML { get; set; }
        public double MaxML { get; set; }
        public double MinG { get; set; }
        public double MaxG { get; set; }
    }

    public class CalibrationStopEventArgs : EventArgs
    {
        public CalibrationStopEventArgs(double pDetML, double pDetG, CalibrationStartEventArgs pStart)
        {
            DetML = pDetML;
            DetG = pDetG;
            Start = pStart;
        }
        public double DetML { get; private set; }
        public double DetG { get; private set; }
        public CalibrationStartEventArgs Start { get; private set; }
    }

    #endregion
}
