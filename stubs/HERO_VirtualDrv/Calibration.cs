// Stand-in for the host framework (HERO_VirtualDrv): the calibration base classes. One XML file
// per circuit, CircuitNN.xml, under CalibrationPath (DataPath/Calibration).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace HERO_VirtualDrv
{
    #region Interfaces

    public interface IVolumetricCalibrationData { }
    public interface IVolumetricCalibrationDataList { }
    public interface IVolumetricThresholdData { }
    public interface IVolumetricThresholdDataList { }

    [Guid("6BD21146-DF8C-55A6-8F66-687F7726FA72")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ComCalibrationDataEvents
    {
        void CalibrationStart(object sender, CalibrationStartEventArgs e);
        void CalibrationStop(object sender, CalibrationStopEventArgs e);
        void SteadyWeightRequest(object sender, SteadyWeightRequestEventArgs e);
        void TareScaleRequest(object sender, SteadyWeightRequestEventArgs e);
    }

    #endregion

    #region Thresholds

    /// <summary>
    /// Calibration points of a threshold; the driver keeps none
    /// </summary>
    public class VolumetricCalibrationPointList { }

    /// <summary>
    /// Volumetric threshold: quantities up to ML are dispensed at SpeedPerc, with Factor
    /// correcting the default steps per ml
    /// </summary>
    public abstract class VolumetricThresholdData : IVolumetricThresholdData
    {
        public VolumetricThresholdData() { }

        public VolumetricThresholdData(double pML, double pSpeedPerc, double pTolerancePerc, double pFactor, bool pHasPoints)
        {
            ML = pML;
            SpeedPerc = pSpeedPerc;
            TolerancePerc = pTolerancePerc;
            Factor = pFactor;
            HasPoints = pHasPoints;
        }

        public double ML { get; set; }
        public double SpeedPerc { get; set; } = 100;
        public double TolerancePerc { get; set; } = 5;
        public double Factor { get; set; } = 1;
        public bool HasPoints { get; set; }
        public VolumetricCalibrationPointList Points { get; set; } = new VolumetricCalibrationPointList();

        public abstract double MaxSpeed { get; }
        public abstract double DefaultVolumetricCalibration { get; }

        public int CalculateSteps(double pReqML)
        {
            return (int)Math.Round(pReqML * DefaultVolumetricCalibration * Factor);
        }
    }

    public abstract class VolumetricThresholdDataList : List<IVolumetricThresholdData>, IVolumetricThresholdDataList
    {
        protected double _FastCalibrationML = 10;

        public VolumetricThresholdDataList(VolumetricCalibrationData pParent) { }

        public double FastCalibrationML
        {
            get { return _FastCalibrationML; }
            set { _FastCalibrationML = value; }
        }

        public abstract double MaxSpeed { get; }
        public abstract double DefaultVolumetricCalibration { get; }

        public virtual void ValidateData() { }

        private VolumetricThresholdData Item(int pIndex)
        {
            return (VolumetricThresholdData)base[pIndex];
        }

        public bool OrderByML(E_SortingMode pSortingMode)
        {
            int sign = pSortingMode == E_SortingMode.Seq_ASC ? 1 : -1;
            Sort((a, b) => sign * ((VolumetricThresholdData)a).ML.CompareTo(((VolumetricThresholdData)b).ML));
            return true;
        }

        public void SetGlobalFactor(double pGlobalFactor)
        {
            for (int i = 0; i < base.Count; i++) Item(i).Factor = pGlobalFactor;
        }

        /// <summary>The threshold with the smallest ML not below pML; -1 when none</summary>
        public int GetIndexFromML(double pML)
        {
            int index = -1;
            for (int i = 0; i < base.Count; i++)
            {
                if (Item(i).ML >= pML && (index < 0 || Item(i).ML < Item(index).ML)) index = i;
            }
            return index;
        }
    }

    #endregion

    #region Calibration data

    public class SingleVolumetricDispensingArgs
    {
        public SingleVolumetricDispensingArgs(VolumetricThresholdData pThrData, double pExpML, int pSteps, double pSW)
        {
            ThrData = pThrData;
            ExpML = pExpML;
            Steps = pSteps;
            SW = pSW;
        }
        public VolumetricThresholdData ThrData { get; private set; }
        public double ExpML { get; private set; }
        public int Steps { get; set; }
        public int OriginalSteps { get; set; }
        public double SW { get; set; }
        public double DetG { get; set; }
        public double DetML { get; set; }
        public bool DetInTolerance { get; set; }
        public bool RecalculatedSteps { get; set; }
    }

    /// <summary>
    /// Calibration of one circuit
    /// </summary>
    public abstract class VolumetricCalibrationData : IVolumetricCalibrationData
    {
        protected VolumetricCalibrationDataList _Parent;
        protected VolumetricThresholdDataList _VolumetricThresholds;
        protected int _Circuit;
        protected double _GravimetricVolumetricSecurityPerc = 10;
        protected double _GravimetricAutoCalibrationThrG = 10;
        protected DispensingTolerance _GravimetricAutocalibrationTolerance;
        protected double _VolumetricMinML = 0.078;
        protected int _VolumetricMinSteps;
        protected DispensingTolerance _MaximumTolerance;
        protected DispensingTolerance _AdviseTolerance;
        protected double _CanCapacityML = 1000;
        protected double _DispensedML;

        public VolumetricCalibrationData()
        {
            OnInizialize();
        }

        public VolumetricCalibrationData(VolumetricCalibrationDataList pParent, int pCircuit)
        {
            OnInizialize();
            _Parent = pParent;
            _Circuit = pCircuit;
        }

        protected virtual void OnInizialize()
        {
            _GravimetricAutocalibrationTolerance = new DispensingTolerance { Perc = 10 };
            _MaximumTolerance = new DispensingTolerance();
            _AdviseTolerance = new DispensingTolerance { Perc = 0.5 };
        }

        #region Properties
        public int Circuit
        {
            get { return _Circuit; }
            set { _Circuit = value; }
        }
        public DispensingTolerance MaximumTolerance
        {
            get { return _MaximumTolerance; }
            set { _MaximumTolerance = value; }
        }
        public DispensingTolerance AdviseTolerance
        {
            get { return _AdviseTolerance; }
            set { _AdviseTolerance = value; }
        }
        public double VolumetricMinML
        {
            get { return _VolumetricMinML; }
            set { _VolumetricMinML = value; }
        }
        public double GravimetricVolumetricSecurityPerc
        {
            get { return _GravimetricVolumetricSecurityPerc; }
            set { _GravimetricVolumetricSecurityPerc = value; }
        }
        public double GravimetricAutoCalibrationThrG
        {
            get { return _GravimetricAutoCalibrationThrG; }
            set { _GravimetricAutoCalibrationThrG = value; }
        }
        public DispensingTolerance GravimetricAutocalibrationTolerance
        {
            get { return _GravimetricAutocalibrationTolerance; }
            set { _GravimetricAutocalibrationTolerance = value; }
        }
        public int VolumetricMinSteps
        {
            get { return _VolumetricMinSteps; }
            set { _VolumetricMinSteps = value; }
        }
        /// <summary>Capacity of the calibration pail</summary>
        public double CanCapacityML
        {
            get { return _CanCapacityML; }
            set { _CanCapacityML = value; }
        }
        /// <summary>Ml dispensed into the calibration pail since it was emptied</summary>
        public double DispensedML
        {
            get { return _DispensedML; }
            set { _DispensedML = value; }
        }

        public abstract double MaxSpeed { get; }
        public abstract double DefaultVolumetricCalibration { get; }
        #endregion

        public abstract bool Load();
        public abstract bool Save();
        public abstract void ValidateData();
        public abstract void PrepareToCalibrate();
        public abstract void EndOfCalibration();
        public abstract bool SingleVolumetricDispensing(SingleVolumetricDispensingArgs pData, bool pAllowMoreTime);

        public string GetXmlFullFileName()
        {
            if (_Parent == null || _Parent.CalibrationPath == "") return "";
            return Path.Combine(_Parent.CalibrationPath, "Circuit" + _Circuit.ToString("00") + ".xml");
        }

        /// <summary>The calibration pail was emptied</summary>
        public void ResetCalibrationDispensed()
        {
            _DispensedML = 0;
        }

        #region Calibrations
        /// <summary>
        /// Dispenses the threshold's ML and corrects its factor by the steps found; true when the
        /// factor changed
        /// </summary>
        public bool CalibrateVolumetricThr(VolumetricThresholdData pData, double pSW)
        {
            SingleVolumetricDispensingArgs args = new SingleVolumetricDispensingArgs(pData, pData.ML, pData.CalculateSteps(pData.ML), pSW);
            if (SingleVolumetricDispensing(args, true) && args.RecalculatedSteps)
            {
                pData.Factor = pData.Factor * args.Steps / args.OriginalSteps;
                return true;
            }
            return false;
        }

        public bool CalibrateVolumetricThr(int pIndex, double pSW)
        {
            return CalibrateVolumetricThr((VolumetricThresholdData)_VolumetricThresholds[pIndex], pSW);
        }

        /// <summary>
        /// Dispenses FastCalibrationML and sets the factor found on every threshold
        /// </summary>
        public bool CalibrateFastVolumetric(double pSW)
        {
            int index = _VolumetricThresholds.GetIndexFromML(_VolumetricThresholds.FastCalibrationML);
            if (index < 0) return false;
            VolumetricThresholdData data = (VolumetricThresholdData)_VolumetricThresholds[index];
            double ml = _VolumetricThresholds.FastCalibrationML;
            SingleVolumetricDispensingArgs args = new SingleVolumetricDispensingArgs(data, ml, data.CalculateSteps(ml), pSW);
            if (SingleVolumetricDispensing(args, true) && args.RecalculatedSteps)
            {
                _VolumetricThresholds.SetGlobalFactor(data.Factor * args.Steps / args.OriginalSteps);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the steps of the smallest shot, VolumetricMinML; true when they changed
        /// </summary>
        public bool CalibrateDrop(double pSW)
        {
            int index = _VolumetricThresholds.GetIndexFromML(_VolumetricMinML);
            if (index < 0) return false;
            VolumetricThresholdData data = (VolumetricThresholdData)_VolumetricThresholds[index];
            int steps = Math.Max(_VolumetricMinSteps, data.CalculateSteps(_VolumetricMinML));
            SingleVolumetricDispensingArgs args = new SingleVolumetricDispensingArgs(data, _VolumetricMinML, steps, pSW);
            if (SingleVolumetricDispensing(args, true) && args.Steps != _VolumetricMinSteps)
            {
                _VolumetricMinSteps = args.Steps;
                return true;
            }
            return false;
        }

        /// <summary>True when the calibration pail can take pML more</summary>
        protected bool ControlPail(double pML)
        {
            return _DispensedML + pML <= _CanCapacityML;
        }
        #endregion

        #region Events
        public event EventHandler<CalibrationStartEventArgs> CalibrationStart;
        public event EventHandler<CalibrationStopEventArgs> CalibrationStop;
        public event EventHandler<SteadyWeightRequestEventArgs> SteadyWeightRequest;
        public event EventHandler<SteadyWeightRequestEventArgs> TareScaleRequest;

        protected void OnCalibrationStart(CalibrationStartEventArgs e)
        {
            if (CalibrationStart != null) CalibrationStart(this, e);
        }
        protected void OnCalibrationStop(CalibrationStopEventArgs e)
        {
            if (CalibrationStop != null) CalibrationStop(this, e);
        }
        protected void OnSteadyWeightRequest(SteadyWeightRequestEventArgs e)
        {
            if (SteadyWeightRequest != null) SteadyWeightRequest(this, e);
        }
        protected void OnTareScaleRequest(SteadyWeightRequestEventArgs e)
        {
            if (TareScaleRequest != null) TareScaleRequest(this, e);
        }
        #endregion
    }

    /// <summary>
    /// Multi-canister calibration data; the driver reads none, so there is nothing to load or save
    /// </summary>
    public class MultiCanisterCalibrationData
    {
        public bool Load()
        {
            return true;
        }
        public bool Save()
        {
            return true;
        }
    }

    /// <summary>
    /// Calibrations of all circuits
    /// </summary>
    public abstract class VolumetricCalibrationDataList : List<IVolumetricCalibrationData>, IVolumetricCalibrationDataList
    {
        protected VDispenser _Parent;
        protected MultiCanisterCalibrationData _MultiCanister = new MultiCanisterCalibrationData();

        public VolumetricCalibrationDataList() { }

        public VolumetricCalibrationDataList(VDispenser pParent)
        {
            _Parent = pParent;
        }

        public VDispenser Parent
        {
            get { return _Parent; }
        }

        /// <summary>DataPath/Calibration; "" without a dispenser</summary>
        public string CalibrationPath
        {
            get { return _Parent == null ? "" : Path.Combine(_Parent.DataPath, "Calibration"); }
        }

        public abstract double MaxSpeed { get; }
        public abstract double DefaultVolumetricCalibration { get; }

        public virtual void SetParent(VDispenser pParent)
        {
            _Parent = pParent;
        }

        public abstract bool LoadAll();

        /// <summary>True when every circuit and the multi-canister data were saved</summary>
        public virtual bool SaveAll()
        {
            bool result = true;
            foreach (IVolumetricCalibrationData item in this)
            {
                if (!((VolumetricCalibrationData)item).Save()) result = false;
            }
            return _MultiCanister.Save() && result;
        }
    }

    #endregion
}
