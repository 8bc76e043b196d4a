/*
 * Declares the COM interfaces for per-circuit calibration data, manual-command,
 * automatic-agitation and setup arguments, volumetric thresholds and gravimetric calibration
 * parameters. They contain only declarations. The implementations shown elsewhere in this document
 * (for example SHDVolumetricThresholdDataList) supply the behaviour, while the other types are
 * implemented outside these files. Several interfaces extend a base interface, so COM clients also
 * see inherited members.
 */
using System;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    /// <summary>
    /// Groups everything calibrated for one circuit: two gravimetric parameter sets (high and low
    /// speed), a volumetric threshold list, tolerances and minimum quantities. It also declares
    /// persistence through Load, Save and an XML file name.
    /// </summary>
    [Guid("DAA4972A-43C3-A2D5-BC4B-E4741569C83F")]
    public interface ComCalibrationDataInterface
    {
        SHDGravimetricCalibrationData GravimetricHighSpeed
        {
            get;
            set;
        }

        SHDGravimetricCalibrationData GravimetricLowSpeed
        {
            get;
            set;
        }

        SHDVolumetricThresholdDataList VolumetricThresholds
        {
            get;
            set;
        }

        double GravimetricVolumetricThrNTails
        {
            get;
            set;
        }

        void CloneInfoFrom(SHDCalibrationData pSource);

        bool CalibrateGravimetricLowSpeed(double pSW);

        bool CalibrateGravimetricHighSpeed(double pSW);

        /// <summary>
        /// The speed-specific methods at the two lines above take only pSW, whereas this overload
        /// takes the gravimetric data set to calibrate explicitly.
        /// </summary>
        bool CalibrateGravimetric(SHDGravimetricCalibrationData pData, double pSW);

        bool CalibrateVolumetricThr(SHDVolumetricThresholdData pData, double pSW);

        int Circuit
        {
            get;
            set;
        }

        DispensingTolerance MaximumTolerance
        {
            get;
            set;
        }

        DispensingTolerance AdviseTolerance
        {
            get;
            set;
        }

        double VolumetricMinML
        {
            get;
            set;
        }

        double GravimetricVolumetricSecurityPerc
        {
            get;
            set;
        }
        double GravimetricAutoCalibrationThrG
        {
            get;
            set;
        }
        DispensingTolerance GravimetricAutocalibrationTolerance
        {
            get;
            set;
        }
        int VolumetricMinSteps
        {
            get;
            set;
        }

        double CanCapacityML
        {
            get;
            set;
        }

        double DispensedML
        {
            get;
            set;
        }

        bool Load();

        bool Save();

        string GetXmlFullFileName();
        
        void ValidateData();

        void PrepareToCalibrate();

        void EndOfCalibration();

        void ResetCalibrationDispensed();
        bool CalibrateFastVolumetric(double pSW);
        bool CalibrateDrop(double pSW);
        /// <summary>
        /// Overload of CalibrateVolumetricThr that picks the threshold by position in the list
        /// instead of by object.
        /// </summary>
        bool CalibrateVolumetricThr(int pIndex, double pSW);
    
    }
    /// <summary>
    /// The three arrays are get-only, so a COM client cannot replace them, only read them. Single
    /// entries are addressed through the indexed Set and Get pairs below.
    /// </summary>
    [Guid("D694AA69-43C3-4695-B69B-1A3694C3C93A")]
    public interface ComCmdManualCommandsArgsInterface
    {
        bool[] OpenEv
        {
            get;
        }

        bool[] AgitatorOn
        {
            get;
        }

        bool[] AuxOut
        {
            get;
        }

        bool MotorOn
        {
            get;
            set;
        }

        /// <summary>
        /// Declared as a byte, so the speed passed through this interface is limited to 0–255.
        /// </summary>
        byte MotorSpeed
        {
            get;
            set;
        }

        bool OpenCup
        {
            get;
            set;
        }

        void SetAllDisabled();


        void SetOpenEV(int index, bool pValue);

        bool GetOpenEV(int index);

        void SetAgitatorOn(int index, bool pValue);

        bool GetAgitatorOn(int index);

        void SetAuxOut(int index, bool pValue);

        bool GetAuxOut(int index);
    }

    /// <summary>
    /// TimeOn, TimeOff and NOfGroups are ints, while Speed is a single byte like MotorSpeed in the
    /// manual-command arguments.
    /// </summary>
    [Guid("D6948A69-43C3-4695-B69B-999694C5C93A")]
    public interface ComCmdAutomaticAgitationArgsInterface
    {
        int TimeOn
        {
            get;
            set;
        }

        int TimeOff
        {
            get;
            set;
        }

        byte Speed
        {
            get;
            set;
        }

        int NOfGroups
        {
            get;
            set;
        }

        bool Enable
        {
            get;
            set;
        }
        
    }

    /// <summary>
    /// Holds the board setup values: elevator time-outs, sensor, elevator, scale and encoder
    /// enables, and the scale type, end character and time-out.
    /// </summary>
    [Guid("DAA4AA69-43C3-4BC5-B69B-E47694C3C93A")]
    public interface ComCmdSetupArgsInterface
    {
        int TimeOutElevatorUp
        {
            get;
            set;
        }

        int TimeOutElevatorDown
        {
            get;
            set;
        }

        bool CanSensorEnable
        {
            get;
            set;
        }

        bool CupSensorEnable
        {
            get;
            set;
        }

        bool ElevatorEnable
        {
            get;
            set;
        }

        bool ScaleEnable
        {
            get;
            set;
        }

        bool EncoderEnable
        {
            get;
            set;
        }

        E_SMSPScales ScaleType
        {
            get;
            set;
        }

        byte ScaleEndChar
        {
            get;
            set;
        }

        byte ScaleTimeOut
        {
            get;
            set;
        }
        /// <summary>
        /// Assigns all ten setup values in one call. The parameters follow the same order as the
        /// properties declared above.
        /// </summary>
        void SetValues(int pTimeOutElevatorUp, int pTimeOutElevatorDown, bool pCanSensorEnable, bool pCupSensorEnable, bool pElevatorEnable, bool pScaleEnable, bool pEncoderEnable, E_SMSPScales pScaleType, byte pScaleEndChar, byte pScaleTimeOut);
    }
    #region Thresholds

    /// <summary>
    /// Implemented in this document by SHDVolumetricThresholdDataList. There, GlobalThreshold is
    /// the entry found for FastCalibrationML, and the ML lookups return a new default entry when no
    /// index matches.
    /// </summary>
    [Guid("D672472A-43C3-A2D5-BC4B-E4961569693F")]
    public interface ComVolumetricThresholdDataListInterface:IVolumetricThresholdDataList
    {
        void Clear();

        int Count { get; }

        SHDVolumetricThresholdData GetItem(int pIndex);

        void SetItem(SHDVolumetricThresholdData pComp, int pIndex);

        void AddItem(SHDVolumetricThresholdData pComp);

        void RemoveItem(int pIndex);

        SHDVolumetricThresholdData GlobalThreshold { get;  }

        SHDVolumetricThresholdData GetThresholdFromML(double pML);

        bool OrderByML(E_SortingMode pSortingMode);

        double FastCalibrationML { get; set; }

        void SetGlobalFactor(double pGlobalFactor);

        int GetIndexFromML(double pML);

        void ValidateData();
    }

    /// <summary>
    /// One volumetric threshold. The list's ValidateData resets a Factor of zero or less to 1 and
    /// removes entries whose ML is zero or less.
    /// </summary>
    [Guid("DAA4972a-43C3-A2D5-BC4B-E6941569C96F")]
    public interface ComVolumetricThresholdDataInterface : IVolumetricThresholdData
    {
        double ML
        {
            get;
            set;
        }

        double SpeedPerc
        {
            get;
            set;
        }

        double TolerancePerc
        {
            get;
            set;
        }

        double Factor
        {
            get;
            set;
        }

        bool HasPoints
        {
            get;
            set;
        }

        VolumetricCalibrationPointList Points{get;set;}

        int CalculateSteps(double pReqML);

    }
    #endregion
    /// <summary>
    /// Gravimetric parameters for one speed, used by GravimetricHighSpeed and GravimetricLowSpeed.
    /// </summary>
    [Guid("DAA4972A-43C3-BCD9-BC4B-E4182569C83F")]
    public interface ComGravimetricCalibrationDataInterface
    {
        double Tail
        {
            get;
            set;
        }
        
        double SecurityFactor
        {
            get;
            set;
        }
        
        double SpeedPerc
        {
            get;
            set;
        }
        
        double CalQuantityML
        {
            get;
            set;
        }

        /// <summary>
        /// The defaults are passed in the order SpeedPerc, CalQuantityML, Tail, SecurityFactor,
        /// which differs from the order in which the properties are declared.
        /// </summary>
        void ValidateData(double pSpeedPercDefault, double pCalQuantityMLDefault, double pTailDefault, double pSecurityFactorDefault);
    }
}
