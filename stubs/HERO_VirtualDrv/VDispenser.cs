// Stand-in for the host framework (HERO_VirtualDrv): VDispenser, the base class through which the
// tinting program drives a dispenser plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace HERO_VirtualDrv
{
    public abstract class VDispenser : IDisposable
    {
        #region Fields
        protected E_DispenserMode _Mode = E_DispenserMode.Undefined;
        protected VolumetricCalibrationDataList _Calibration;
        protected CanisterList _Canisters;
        protected int _ComPortNumber;
        protected bool _ManageCanisters;
        protected int _BoardInitializationCounter;
        protected DispensingFormula _ActualFormula;
        protected int _RefreshStatusInterval = 200;
        protected E_SortingMode _FormulaSortingMode = E_SortingMode.Seq_DESC;
        protected bool _SlaveConnected;
        protected PurgeSettingsList _PurgeSettings;
        /// <summary>Set by Abort; read by running operations and calibrations</summary>
        public bool _AbortSent;
        private string _DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        private string _DiagnosticLogPath = "";
        private int _NumberOfCanisters = 24;
        #endregion

        public VDispenser()
        {
            OnInitializeClass();
        }

        protected virtual void OnInitializeClass() { }

        #region Properties
        public E_DispenserMode Mode
        {
            get { return _Mode; }
            set { ChangeMode(value); }
        }
        public DispensingFormula ActualFormula
        {
            get { return _ActualFormula; }
        }
        public E_SortingMode FormulationSortingMode
        {
            get { return _FormulaSortingMode; }
            set { _FormulaSortingMode = value; }
        }
        public CanisterList Canisters
        {
            get { return _Canisters; }
        }
        /// <summary>Folder of the canister file and the calibration files</summary>
        public string DataPath
        {
            get { return _DataPath; }
            set { _DataPath = value; }
        }
        /// <summary>Folder of the diagnostic log; DataPath/Log when not set</summary>
        public string DiagnosticLogPath
        {
            get { return _DiagnosticLogPath == "" ? Path.Combine(_DataPath, "Log") : _DiagnosticLogPath; }
            set { _DiagnosticLogPath = value; }
        }
        public int ComPortNumber
        {
            get { return _ComPortNumber; }
        }
        public int BoardInitializationCounter
        {
            get { return _BoardInitializationCounter; }
            set { _BoardInitializationCounter = value; }
        }
        /// <summary>Milliseconds between StatusRefreshed events while waiting</summary>
        public int RefreshStatusInterval
        {
            get { return _RefreshStatusInterval; }
            set { _RefreshStatusInterval = value; }
        }
        public bool ManageCanisters
        {
            get { return _ManageCanisters; }
            set { _ManageCanisters = value; }
        }
        public int NumberOfCanisters
        {
            get { return _NumberOfCanisters; }
            set { _NumberOfCanisters = value; }
        }
        /// <summary>Used for a formula whose type is not defined</summary>
        public E_DispensingType DefaultDispensingType
        {
            get { return E_DispensingType.Volumetric; }
        }
        public abstract SPDiagnostic CommunicationDiagnostic { get; }
        public abstract bool DemoMode { get; set; }
        #endregion

        #region Methods
        public abstract bool OpenConnection(int pPortNumber, bool pDemoMode);
        public abstract bool OpenConnectionWithAutodetect(int pPortNumber, bool pDemoMode);
        public abstract void CloseConnection();
        public abstract bool RefreshStatus();
        public abstract bool RestoreAlarm();
        public abstract bool IsInAlarm(bool pRefreshStatus);
        public abstract bool IsReadyToDispense(bool pRefreshStatus);
        public abstract bool WaitForStandBy();
        public abstract DispensingFormulaReport DispenseFormula(DispensingFormula pFormula);
        public abstract bool Abort();
        public abstract bool ControlForExtCanisterFull();
        public abstract void ShowAdvancedSettings(bool pAllowEditCode);
        public abstract void ShowManualCommands();
        public abstract void ShowManualCommands(int pCircuits);

        public void ShowAdvancedSettings()
        {
            ShowAdvancedSettings(false);
        }

        public virtual void Dispose() { }

        /// <summary>
        /// Hook of the host's multi-canister planning: a dispenser may choose the canisters of
        /// component pIndex itself
        /// </summary>
        public abstract bool DispenserMultiCanisterCustomOptimization(VDispenser pDrv, DispensingFormula pFormula, int pIndex, ref int pFavoriteCircuit, List<int> pAvailableCanisters);

        /// <summary>
        /// The dispenser applies the new mode; true when it is in the requested mode
        /// </summary>
        public bool ChangeMode(E_DispenserMode pNewMode)
        {
            E_DispenserMode oldMode = _Mode;
            _Mode = OnDispenserModeChanging(pNewMode);
            if (_Mode != oldMode) OnDispenserModeChanged(new DispenserModeChangedEventArgs(_Mode));
            return _Mode == pNewMode;
        }

        protected virtual E_DispenserMode OnDispenserModeChanging(E_DispenserMode pNewMode)
        {
            return pNewMode;
        }

        /// <summary>
        /// Components whose circuit has no canister or whose quantity is not positive
        /// </summary>
        public ControlFormulaResult ControlFormula(DispensingFormula pFormula)
        {
            ControlFormulaResult result = new ControlFormulaResult();
            for (int i = 0; i < pFormula.Count; i++)
            {
                bool known = _Canisters == null
                    ? pFormula[i].Circuit >= 1 && pFormula[i].Circuit <= _NumberOfCanisters
                    : _Canisters.Exists(c => c.Circuit == pFormula[i].Circuit);
                if (!known || pFormula[i].ReqQty <= 0) result.WrongComponents.Add(i);
            }
            return result;
        }

        /// <summary>
        /// Each component takes the maximum tolerance of its circuit's calibration
        /// </summary>
        public void ManageTolerances(DispensingFormula pFormula)
        {
            foreach (DispensingFormulaComp comp in pFormula)
            {
                if (_Calibration == null) continue;
                foreach (IVolumetricCalibrationData item in _Calibration)
                {
                    VolumetricCalibrationData data = (VolumetricCalibrationData)item;
                    if (data.Circuit == comp.Circuit) comp.Tolerance = data.MaximumTolerance;
                }
            }
        }

        /// <summary>
        /// Appends the object's public values to Diagnostic.log under DiagnosticLogPath
        /// </summary>
        protected void LogObjectOnFile(object pObject)
        {
            try
            {
                Directory.CreateDirectory(DiagnosticLogPath);
                using (StreamWriter writer = File.AppendText(Path.Combine(DiagnosticLogPath, "Diagnostic.log")))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + pObject.GetType().Name);
                    foreach (System.Reflection.PropertyInfo property in pObject.GetType().GetProperties())
                    {
                        object value = property.GetValue(pObject, null);
                        if (value is IEnumerable && !(value is string))
                        {
                            foreach (object line in (IEnumerable)value) writer.WriteLine("  " + property.Name + ": " + line);
                        }
                        else writer.WriteLine("  " + property.Name + ": " + value);
                    }
                }
            }
            catch { }
        }
        #endregion

        #region Events
        public abstract event StatusRefreshedEventHandler StatusRefreshed;
        public event EventHandler<SteadyWeightRequestEventArgs> SteadyWeightRequest;
        public event EventHandler<SteadyWeightRequestEventArgs> TareScaleRequest;
        public event SlaveConnectionChangedEventHandler SlaveConnectionChanged;
        public event EventHandler<DispenserModeChangedEventArgs> DispenserModeChanged;
        public event EventHandler<OverDispensedEventArgs> OverDispensed;
        public event EventHandler<ConfirmRequestEventArgs> ConfirmRequest;

        protected abstract void OnStatusRefreshed();
        protected void OnSteadyWeightRequest(SteadyWeightRequestEventArgs e)
        {
            if (SteadyWeightRequest != null) SteadyWeightRequest(this, e);
        }
        protected void OnTareScaleRequest(SteadyWeightRequestEventArgs e)
        {
            if (TareScaleRequest != null) TareScaleRequest(this, e);
        }
        protected void OnSlaveConnectionChanged(SlaveConnectionChangedEventArgs e)
        {
            if (SlaveConnectionChanged != null) SlaveConnectionChanged(this, e);
        }
        protected void OnDispenserModeChanged(DispenserModeChangedEventArgs e)
        {
            if (DispenserModeChanged != null) DispenserModeChanged(this, e);
        }
        protected void OnOverDispensed(OverDispensedEventArgs e)
        {
            if (OverDispensed != null) OverDispensed(this, e);
        }
        protected void OnConfirmRequest(ConfirmRequestEventArgs e)
        {
            if (ConfirmRequest != null) ConfirmRequest(this, e);
        }
        #endregion
    }
}
