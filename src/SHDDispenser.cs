/*
 * Drives a dispensing board through SHDBoardCmdDrv. OpenConnection handshakes and pushes setup;
 * afterward every operation polls RefreshStatus, which caches the reply in _Status and re-sends
 * setup when the board reports it missing. DispenseFormula clones the formula into _ActualFormula
 * for live progress, sorts the working copy and routes each component to volumetric, gravimetric
 * or combined dosing; each of these sends data, starts the board and blocks in WaitForStandBy.
 * Weighed paths tare and read the scale, then top up with volumetric shots rescaled from measured
 * grams, and combined results within tolerance go to _CombinedOK for reuse. Abort sets _AbortSent,
 * which every dispensing loop checks.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
 
using HERO_VirtualDrv;
using HERO_UnitText;
using System.Windows.Forms;
#endregion

namespace JalmeZa
{
    /// <summary>
    /// Driver for dispenser device
    /// </summary>
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [Guid("1D53A3E8-E51A-40c7-955E-E72A2064F938")]
    [ComSourceInterfaces(typeof(ComSHDDispenserEvents))]
    public class SHDDispenser : VDispenser,  ComSHDDispenserInterface
    {
        #region Private fields
        /// <summary>
        /// Board command driver that every hardware call goes through. DemoMode,
        /// CommunicationDiagnostic and the three speed percentage properties read and write it
        /// directly, and OnInitializeClass hooks its SlaveConnectionChanged event.
        /// </summary>
        private SHDBoardCmdDrv _Drv = new SHDBoardCmdDrv();
        /// <summary>
        /// Setup block that WriteSettings sends on connect, after a slave reconnects, and whenever
        /// a status reply has SetupNotSent. Its ScaleEnable, ScaleType and sensor flags also steer
        /// alarm handling, taring, readiness checks and mode changes.
        /// </summary>
        private CmdSetupArgs _Settings = new CmdSetupArgs();
        /// <summary>
        /// Last status reply. Each RefreshStatus overwrites it, and the alarm, readiness and weight
        /// helpers read it without polling when passed false, so their answers are only as fresh as
        /// the most recent refresh.
        /// </summary>
        private SHDGetStatusResult _Status = new SHDGetStatusResult();
        /// <summary>
        /// Agitation arguments sent by WriteAgitation. This class changes only their Enable flag:
        /// on connect, on mode changes and around external canister refilling. NOfGroups also sizes
        /// the refill group table in ControlExtCanisters.
        /// </summary>
        private CmdAutomaticAgitationArgs _Agitation = new CmdAutomaticAgitationArgs(120, 7200, 80, 2, true);
        /// <summary>
        /// Manual output state written by WriteManualCommands. It is cleared with SetAllDisabled on
        /// connect and before each mode change, and refilling toggles one agitator output in it.
        /// </summary>
        private CmdManualCommandsArgs _ManualCommands = new CmdManualCommandsArgs();
        /// <summary>
        /// Version reply from the connect handshake. RefreshStatus uses VersionNumber and
        /// VersionRelease to decide whether a lost setup is re-sent, and a demo connection replaces
        /// it with an empty result.
        /// </summary>
        private SHDGetVersionResult _BoardVersion = new SHDGetVersionResult();
        /// <summary>
        /// Milliseconds that OnDispenserModeChanging sleeps when leaving ReadyToDispense with the
        /// cup sensor enabled, before the new manual commands are written.
        /// </summary>
        private int _ClosingCupWaitingTime = 250;
        /// <summary>
        /// Passed as InitRecTime in every volumetric and gravimetric command built here, and to
        /// each SHDVolumetricCalibrationList.
        /// </summary>
        private int _InitRecTime = 4;
        /// <summary>
        /// The volumetric command currently running on the board. VolumetricDispense sets it just
        /// before StartDispense and clears it after the wait, so RefreshStatus can turn encoder
        /// counts into partial quantities only while it is non-null.
        /// </summary>
        private CmdVolumetricDispenseArgs _ActualVolumetricDosing = null;
        /// <summary>
        /// Successful combined dispenses kept for reuse. CombinedDispense adds to it,
        /// VolumetricDispense and DispenserMultiCanisterCustomOptimization look entries up, and
        /// OnDispenserModeChanging prunes old entries using _KeepCombinedMinutes.
        /// </summary>
        private CombinedDispenseDataList _CombinedOK = new CombinedDispenseDataList();
        /// <summary>
        /// Age limit in minutes, handed to _CombinedOK.RemoveOldItems on every mode change.
        /// </summary>
        private int _KeepCombinedMinutes = 120;
        #endregion

        #region Constructor
        /// <summary>
        /// Create a <see cref="SHDDispenser"/> object instance
        /// </summary>
        public SHDDispenser()
            : base()
        {

        }
        #endregion

        #region Public properties
        /// <summary>
        /// Minutes a combined dispensing result is kept for reuse
        /// </summary>
        public int KeepCombinedMinutes
        {
            get { return _KeepCombinedMinutes; }
            set { _KeepCombinedMinutes = value; }
        }
        /// <summary>
        /// Communication diagnostic between dispenser and PC; it could be used for debugging purpose
        /// </summary>
        /// <value></value>
        /// <returns>
        /// A <see cref="SPDiagnostic"/> object
        /// <remarks>
        /// Each communication is tracked with message type and answer result
        /// </remarks>
        /// </returns>
        public override SPDiagnostic CommunicationDiagnostic
        {
            get
            {
                // Reads the diagnostic from the serial layer under the board driver, so replacing
                // BoardCmdDrv also replaces the log that CloseConnection writes to file.
                return this._Drv.SPDrv.MSGDiagnostic;
            }
        }
        /// <summary>
        /// Get the <see cref="SHDBoardCmdDrv"/> object instance for the current SHDDispenser object
        /// </summary>
        public SHDBoardCmdDrv BoardCmdDrv
        {
            get
            {
                return this._Drv;
            }
            set
            {
                // Replacing the driver leaves the SlaveConnectionChanged handler on the instance
                // that OnInitializeClass subscribed to. DemoMode and the speed settings are then
                // read from the new instance.
                this._Drv = value;
            }
        }
        /// <summary>
        /// Get or set the advanced settings for the current SHDDispenser object
        /// </summary>
        public CmdSetupArgs Settings
        {
            get
            {
                return _Settings;
            }
            set
            {
                // WriteSettings sends whatever object is stored here when it runs, so changes
                // reach the board only after the next write.
                _Settings = value;
            }
        }
        /// <summary>
        /// Do not use physical port communications and simulate dispenser operations
        /// </summary>
        public override bool DemoMode        
        {
            get
            {
                // Demo state lives in the driver. OpenConnection branches on the driver's DemoMode
                // after opening to skip the board handshake, and the scale code substitutes
                // simulated weights while it is set.
                return _Drv.DemoMode;
            }
            set
            {
                _Drv.DemoMode = value;
            }
        }
        /// <summary>
        /// Get the last SHDGetStatusResult result operation
        /// </summary>
        public SHDGetStatusResult Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }
        /// <summary>
        /// Get or set the agitation settings for the current SHDDispenser object
        /// </summary>
        public CmdAutomaticAgitationArgs Agitation
        {
            get
            {
                return _Agitation;
            }
            set
            {
                _Agitation = value;
            }
        }
        /// <summary>
        /// Get or set manual commands settings
        /// </summary>
        public CmdManualCommandsArgs ManualCommands
        {
            get
            {
                return _ManualCommands;
            }
            set
            {
                _ManualCommands = value;
            }
        }
        /// <summary>
        /// Get or set board version result
        /// </summary>
        public SHDGetVersionResult BoardVersion
        {
            get
            {
                return _BoardVersion;
            }
            set
            {
                _BoardVersion = value;
            }
        }
        /// <summary>
        /// Get or set waiting time before closing cup
        /// </summary>
        public int ClosingCupWaitingTime
        {
            get
            {
                return _ClosingCupWaitingTime;
            }
            set
            {
                _ClosingCupWaitingTime = value;
            }
        }
        /// <summary>
        /// Time (in milliseconds) used to recirculate quantity after signaling from container level sensor
        /// </summary>
        public int InitRecTime
        {
            get
            {
                return _InitRecTime;
            }
            set
            {
                _InitRecTime = value;
            }
        }

        /// <summary>
        /// Get or set pump and valve minimum working speed in percentage from 0 to 100 (maximum)
        /// </summary>
        public double MinSpeedPerc
        {
            get
            {
                // Converts the driver's raw byte speed to a percentage of C_MAXSPEED.
                return _Drv.MinSpeed * 100.0 / SHDConstants.C_MAXSPEED;
            }
            set
            {
                // Values outside 0 to 100 are ignored without error. The product is truncated by
                // the byte cast, so the value read back can be slightly below the one set: with a
                // maximum of 200, setting 33.3 stores 66, which reads back as 33.0.
                if (value >= 0.0 && value <= 100.0)
                {
                    _Drv.MinSpeed = (byte)((SHDConstants.C_MAXSPEED * value) / 100.0);
                }
            }
        }
        /// <summary>
        /// Get or set pump and valve maximum working speed in percentage from 0 to 100 (maximum)
        /// </summary>
        public double MaxSpeedPerc
        {
            get
            {
                // Same conversion as MinSpeedPerc, applied to the driver's MaxSpeed.
                return _Drv.MaxSpeed * 100.0 / SHDConstants.C_MAXSPEED;
            }
            set
            {
                if (value >= 0.0 && value <= 100.0)
                {
                    // Same silent range check and byte truncation as the minimum speed setter.
                    _Drv.MaxSpeed = (byte)((SHDConstants.C_MAXSPEED * value) / 100.0);
                }
            }
        }
        /// <summary>
        /// Get or set pump and valve maximum working speed in percentage from 0 to 100 (maximum) for dispensing calibration
        /// </summary>
        public double MaxDispensingSpeedPerc
        {
            get
            {
                // Same percentage scaling, applied to the driver's MaxDispensingSpeed.
                return _Drv.MaxDispensingSpeed  * 100.0 / SHDConstants.C_MAXSPEED;
            }
            set
            {
                if (value >= 0.0 && value <= 100.0)
                {
                    // Out-of-range values are ignored here as well, and the byte cast truncates
                    // the fraction.
                    _Drv.MaxDispensingSpeed  = (byte)((SHDConstants.C_MAXSPEED * value) / 100.0);
                }
            }
        }
        /// <summary>
        /// Combined calibration data recently ok
        /// </summary>
        public CombinedDispenseDataList CombinedOk
        {
            get { return _CombinedOK; }
            set { _CombinedOK = value; }
        }
        #endregion

        #region Public methods

        #region Open | close communication
        /// <summary/>
        public override  bool ControlForExtCanisterFull()
        {
            // Checks external canisters without a formula, so any qualifying canister below 75
            // percent of its internal level asks for a refill. It returns true once nothing needs
            // filling and false when the refill request is declined.
            try
            {
                return ControlExtCanisters();
            }
            catch (Exception ex) 
            {
                throw ex;
            }
        }

        /// <summary/>
        public override void ShowAdvancedSettings(bool pAllowEditCode)
        {
            try
            {
                // The settings form receives this dispenser and works on it directly. ShowDialog
                // blocks until the form closes, and the form is disposed afterward.
                frmAdvancedSettings myForm = new frmAdvancedSettings(this, pAllowEditCode);
                myForm.ShowDialog();
                myForm.Dispose();
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Open communication port
        /// </summary>
        /// <param name="pPortNumber">Communication port number</param>
        /// <returns>True if the specified communication port has been successfully opened</returns>
        public override bool OpenConnection(int pPortNumber, bool pDemoMode)
        {
            try
            {
                // The driver opens the port first. Board handshake and initialization run only
                // when that succeeds; otherwise the mode falls back to Undefined.
                if (this._Drv.OpenConnection(pPortNumber, pDemoMode))
                {
                    bool bRet = false;
                    if (!this._Drv.DemoMode)
                    {
                        // Pauses 250 ms after opening before the sync message. Each later step
                        // runs only if the previous reply was Ok, so any failure leaves bRet false
                        // and closes the port.
                        System.Threading.Thread.Sleep(250);
                        if (this._Drv.SendSyncMessage().eResult == E_MessageResult.Ok)
                        {
                            _BoardVersion = this._Drv.GetVersion();
                            if (_BoardVersion.eResult == E_MessageResult.Ok)
                            {
                                // Before the first setup write, all manual outputs are cleared and
                                // agitation is flagged on in memory. WriteSettings does not send
                                // the agitation settings; only a later WriteAgitation does.
                                this._ManualCommands.SetAllDisabled();
                                this._Agitation.Enable = true;
                                if (WriteSettings().eResult == E_MessageResult.Ok)
                                {
                                    this._Mode = E_DispenserMode.StandBy;
                                    // Calibration is rebuilt and reloaded on every successful
                                    // connect. The canister list is created once and reused, but
                                    // InitCanisters runs each time.
                                    this._Calibration = new SHDCalibrationDataList(this);
                                    this._Calibration.LoadAll();
                                    if (this._Canisters == null) this._Canisters = new CanisterList(this);
                                    this._Canisters.InitCanisters();
                                    bRet = true;
                                }
                            }
                        }
                        if (bRet)
                        {
                            // The port number is stored only after the full handshake. On failure
                            // the port is closed and any error from closing is ignored.
                            this._ComPortNumber = pPortNumber;
                            return true;
                        }
                        else
                        {
                            try
                            {
                                this._Drv.CloseConnection();
                            }
                            catch { }
                            return false;
                        }
                    }
                    else
                    {
                        // A demo connection skips sync, version and setup, but loads calibration
                        // and canisters the same way and keeps an empty version result.
                        bRet = true;
                        this._Calibration = new SHDCalibrationDataList(this);
                        this._Calibration.LoadAll();
                        if (this._Canisters == null) this._Canisters = new CanisterList(this);
                        this._Canisters.InitCanisters();
                        this._ComPortNumber = pPortNumber;
                        _BoardVersion = new SHDGetVersionResult();
                        this._Mode = E_DispenserMode.StandBy;
                        return bRet;
                    }
                } 
                else
                {
                    this._Mode = E_DispenserMode.Undefined;
                    return false;
                }
            }
            catch
            {
                // Any exception during opening or initialization closes the port, ignores errors
                // from closing, sets the mode to Undefined and reports false instead of throwing.
                try
                {
                    this._Drv.CloseConnection();
                }
                catch { }
                this._Mode = E_DispenserMode.Undefined;
                return false;
            }
        }

        /// <summary>
        /// Open communication port with autodetect in case the specified communication port is not communicating
        /// </summary>
        /// <param name="pPortNumber"></param>
        /// <param name="pDemoMode"></param>
        /// <returns>True if the specified communication port has been successfully opened or another communication port can be found</returns>
        public override bool OpenConnectionWithAutodetect(int pPortNumber, bool pDemoMode)
        {
            bool bRet = false;
            try
            {
                try
                {
                    // The requested port is tried first, and an exception from it counts as a
                    // failure.
                    bRet = OpenConnection(pPortNumber, pDemoMode);
                }
                catch { }
                
                if (!bRet)
                {
                    // Falls back to scanning every serial port the system lists and stops at the
                    // first one that completes OpenConnection. The requested port is skipped
                    // because it has already failed.
                    string[] myPortNames =  SerialMasterDrv.GetPortNames();
                    for (int i = 0; i < myPortNames.Length && !bRet; i++)
                    {
                        try
                        {
                            // Drops the first three characters of the name, so COM12 gives 12. A
                            // name whose remainder is not an integer throws and is skipped by the
                            // catch.
                            int iPortNumber = int.Parse(myPortNames[i].Substring(3, myPortNames[i].Length - 3));
                            if (iPortNumber != pPortNumber)
                            {
                                try
                                {
                                    bRet = OpenConnection(iPortNumber, pDemoMode);
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Close communication port
        /// </summary>
        public override void CloseConnection()
        {
            // The port is closed before canister data is saved, and canister data is saved only
            // when canister management is on. The diagnostic log is written last, so it covers the
            // whole session.
            _Drv.CloseConnection();
            if (this._Canisters != null && this._ManageCanisters) this._Canisters.SaveAll();
            this._Mode = E_DispenserMode.Undefined;
            this.LogObjectOnFile(this.CommunicationDiagnostic);
        }
        #endregion

        #region Status
        /// <summary>
        /// Refresh complete status of the established dispenser
        /// </summary>
        /// <returns>True if operation ends without errors</returns>
        public override bool RefreshStatus()
        {
            try
            {
                bool bRetValue = false;
                // Without a connection nothing is sent and false is returned, leaving the previous
                // _Status in place.
                if (this._Mode != E_DispenserMode.Undefined)
                {
                    this._Status = this._Drv.GetStatus();
                    bRetValue = this._Status.eResult == E_MessageResult.Ok;
                    // Setup is re-sent only to boards with a major version above 1, or to any
                    // board with release 11 or higher. For example, 1.10 is left alone, while 1.11
                    // and 2.0 get settings, agitation and manual commands again.
                    if (this._Status.SetupNotSent)
                    {
                        if (this._BoardVersion.VersionNumber > 1 || this.BoardVersion.VersionRelease >= 11)
                        {
                            // Counts re-initializations. The 250 ms pause separates the setup
                            // write from the agitation write. Manual commands are re-sent only in
                            // Alarm and ReadyToDispense, and in Alarm all outputs are cleared
                            // first. A fresh status then replaces the one that carried the flag.
                            this._BoardInitializationCounter++;
                            WriteSettings();
                            System.Threading.Thread.Sleep(250);
                            WriteAgitation();
                            if (this._Mode == E_DispenserMode.Alarm) this._ManualCommands.SetAllDisabled();
                            if (this._Mode == E_DispenserMode.Alarm || this._Mode == E_DispenserMode.ReadyToDispense)
                                WriteManualCommands();
                            this._Status = this._Drv.GetStatus();
                            bRetValue = this._Status.eResult == E_MessageResult.Ok;
                        }
                    }

                    //Update dispensing quantity values
                    //We know that in few millisecond the last dispensing is still active.
                    if (_Status.StatusEnum ==  E_SMSPStatus.VolumetricDosing || _Status.StatusEnum == E_SMSPStatus.GravimetricDosing )
                    {
                        // While the board reports dosing, progress goes into the live
                        // _ActualFormula copy. Volumetric and combined modes scale encoder counts
                        // against the running command; gravimetric mode copies the scale weight.
                        // CombinedDispense switches the copy to Gravimetric during its scale
                        // phase, so that phase follows the weight path.
                        if (_ActualFormula != null)
                        {
                            switch (_ActualFormula.DispensingType)
                            {
                                case E_DispensingType.Volumetric:
                                    RefreshActualVolumetricQty();
                                    break;
                                case E_DispensingType.Gravimetric:
                                    if (_ActualFormula.NowDispensing.Count == 1)
                                    {
                                        // The weight is written only when exactly one row is
                                        // marked as dispensing, since a single scale reading
                                        // cannot be split among several rows.
                                        _ActualFormula[_ActualFormula.NowDispensing[0]].DispG = _Status.Weight; 
                                    }
                                    break;
                                case E_DispensingType.Combined:
                                    RefreshActualVolumetricQty();
                                    break;
                                case E_DispensingType.Stepped:
                                default:
                                    break;
                            }
                        }
                    }
                }
                return bRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Operations

        #region Alarm
        /// <summary>
        /// If an alarm is present on dispenser it could try to eliminate the alarm condition
        /// </summary>
        /// <returns>True if operation ends without errors</returns>
        public override bool RestoreAlarm()
        {
            bool bRetValue = false;
            try
            {
                // A failed status read returns false without trying to restore anything.
                if (RefreshStatus())
                {
                    OnStatusRefreshed();
                    // Any alarm bit takes the restore path. With no bits set the method returns
                    // true without waiting for standby.
                    if (_Status.AlarmFlags > 0)
                    {
                        // For a Mettler scale that is in scale error, PrintSIRForMettlerScale is
                        // sent before the reset command.
                        if (_Settings.ScaleEnable && _Settings.ScaleType == E_SMSPScales.Mettler && this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleError])
                        {
                            this._Drv.PrintSIRForMettlerScale();
                        }
                        SHDCmdResult myRetValue = new SHDCmdResult(E_MessageResult.Ok);
                        // Only these alarm bits send the board's restore command. With other bits
                        // set, the reset is skipped but the method still goes on to wait for
                        // standby with an Ok result.
                        bool bInAlarm = this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleError] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.CupNotPresent] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.TankEmpty] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.VacuumTransducer] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ElevatorNotMoving] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.TankLowLevel] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleCommunication] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.CanisterNotPresent] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.TareExceeded] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.TimeExceeded] ||
                            this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.CollectorAlarm]   
                            ;
                        //Reset alarm cmd if needed
                        if (bInAlarm) myRetValue = this._Drv.RestoreAlarm();
                        
                        if (myRetValue.eResult == E_MessageResult.Ok)
                        {
                            //Need to reset agitation command
                            if (this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ElevatorNotMoving])
                            {
                                // An elevator alarm also re-sends the agitation settings, and the
                                // result of that write replaces the restore result checked below.
                                myRetValue = this._Drv.SetAutomaticAgitation(_Agitation);
                            }
                            // While a scale error or scale communication alarm remains, status is
                            // polled up to five more times, 100 ms apart, raising StatusRefreshed
                            // on each good read. The loop stops early once the alarm is gone.
                            if (IsInScaleCommunicationAlarm(false))
                            {
                                for (int i = 0; i < 5 && IsInScaleCommunicationAlarm(false); i++)
                                {
                                    System.Threading.Thread.Sleep(100);
                                    if (RefreshStatus())
                                    {
                                        OnStatusRefreshed();
                                    }
                                }
                            }
                        }
                        // Success is decided by WaitForStandBy, which returns false if the board
                        // ends in ErrorStatus or a status read fails. The alarm bits are not
                        // checked again afterward.
                        if (myRetValue.eResult == E_MessageResult.Ok) bRetValue = this.WaitForStandBy();

                        return bRetValue;
                    }
                    else
                    {
                        bRetValue = true;
                    }
                }
                return bRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        /// <summary/>
        public SHDCmdResult WriteSettings()
        {
            try
            {
                // The setup result is returned unchanged. The Mettler print command is sent only
                // after a successful setup, and its own result is not checked.
                SHDCmdResult myRetValue = this._Drv.Setup(_Settings);
                if (myRetValue.eResult == E_MessageResult.Ok && this._Settings.ScaleEnable && this._Settings.ScaleType == E_SMSPScales.Mettler)
                {
                    this._Drv.PrintSIRForMettlerScale();
                }
                return myRetValue;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary/>
        public SHDCmdResult WriteAgitation()
        {
            try
            {
                // Sends the current _Agitation as it stands, including whatever Enable value mode
                // changes or refilling last set.
                return this._Drv.SetAutomaticAgitation(_Agitation);
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary/>
        public   SHDCmdResult WriteManualCommands()
        {
            try
            {
                return _Drv.ManualCommands(_ManualCommands);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// Test if in alarm condition
        /// </summary>
        /// <param name="pRefreshStatus"></param>
        /// <returns></returns>
        public override bool IsInAlarm(bool pRefreshStatus)
        {
            try
            {
                bool bRetValue = false;
                // With pRefreshStatus false the cached _Status is tested. A status whose read did
                // not succeed counts as no alarm, so a failed read and a clean board both give
                // false here.
                if (pRefreshStatus) RefreshStatus();
                if (this._Status.eResult == E_MessageResult.Ok)
                {
                    bRetValue = _Status.AlarmFlags > 0;
                }
                return bRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Test if dispenser is in one of cambatible alarm for communicating with scale.
        /// In case of True reinitialization "taring" is needed
        /// </summary>
        /// <param name="pRefreshStatus">Send Status CMD to dispenser before check</param>
        /// <returns>True in case of scale alarm error</returns>
        public bool IsInScaleCommunicationAlarm(bool pRefreshStatus)
        {
            try
            {
                bool bRetValue = false;
                 // Only ScaleError and ScaleCommunication count, read from the same status that
                 // IsInAlarm has just tested.
                 if (IsInAlarm(pRefreshStatus))
                    bRetValue = this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleError] || this._Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleCommunication];
                return bRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Test if dispenser is ready for starting a dispensing operation
        /// </summary>
        /// <param name="pRefreshStatus">Send Status CMD to dispenser before check</param>
        /// <returns>True in case of dispenser ready</returns>
        public override bool IsReadyToDispense(bool pRefreshStatus)
        {
            try
            {
                bool bRetValue = false;
                // Readiness requires the ReadyToDispense mode first. In any other mode the method
                // returns false without polling, even when pRefreshStatus is true.
                if (this._Mode == E_DispenserMode.ReadyToDispense)
                {
                    if (pRefreshStatus) this.RefreshStatus();
                    // The board must report StandBy on a good read with no alarm bits, and each
                    // enabled sensor, can and cup, must then read true. Example: with the cup
                    // sensor enabled and CupSensor false, the result is false even in StandBy.
                    if (_Status.eResult == E_MessageResult.Ok && _Status.StatusEnum == E_SMSPStatus.StandBy)
                    {
                        bRetValue = !IsInAlarm(false);
                        
                        if (bRetValue && _Settings.CanSensorEnable) bRetValue = this._Status.CanSensor;
                        if (bRetValue && _Settings.CupSensorEnable) bRetValue = this._Status.CupSensor;
                        if (bRetValue) bRetValue = !IsInAlarm(false);
                    }
                }
                return bRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Wait until complete 
        /// <summary/>
        public  bool MoveElevator(E_SMSPLiftArg pMovementType, bool pWaitUntilComplete)
        {
            try
            {
                bool bRetValue = false;
                // If the lift command is not accepted the result is false. With pWaitUntilComplete
                // the result is that of WaitForStandBy; otherwise it is true as soon as the
                // command is accepted.
                SHDCmdResult myResult = this._Drv.DoLift(pMovementType);
                if (myResult.eResult == E_MessageResult.Ok)
                {
                    if (pWaitUntilComplete)
                    {
                        bRetValue = this.WaitForStandBy();
                    }
                    else
                    {
                        bRetValue = true;
                    }
                }
                return bRetValue;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary/>
        public override bool WaitForStandBy()
        {
            try
            {
                bool myBack = false;
                bool bContinue = true;
                bool bFirtTime = true;
                // Times the throttled StatusRefreshed events; the first poll always raises one.
                DateTime myRefreshStatusTime = DateTime.Now;

                while (bContinue)
                {
                    // Each pass after the first sleeps 100 ms before polling, and later half of
                    // _RefreshStatusInterval after pumping messages. With an interval of 500 ms a
                    // pass therefore takes about 350 ms plus the status round trip.
                    if (!bFirtTime) System.Threading.Thread.Sleep(100);
                    if (this.RefreshStatus())
                    {
                        // With an interval of zero or less, no StatusRefreshed event is raised
                        // while waiting and the later sleep is zero.
                        if (_RefreshStatusInterval > 0)
                        {
                            if (myRefreshStatusTime.AddMilliseconds(_RefreshStatusInterval) < DateTime.Now || bFirtTime)
                            {
                                this.OnStatusRefreshed();
                                myRefreshStatusTime = DateTime.Now;
                            }
                        }
                        // StandBy ends the wait with true; ErrorStatus or a failed status read
                        // ends it with false. Any other state keeps polling, and this loop has no
                        // time limit of its own.
                        if (this._Status.StatusEnum == E_SMSPStatus.StandBy)
                        {
                            bContinue = false;
                            myBack = true;
                        }
                        if (this._Status.StatusEnum == E_SMSPStatus.ErrorStatus)
                        {
                            bContinue = false;
                        }
                    }
                    else
                    {
                        bContinue = false;
                    }
                    bFirtTime = false;
                    if (bContinue)
                    {
                        // DoEvents keeps the forms responsive during this blocking wait.
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(_RefreshStatusInterval / 2);
                    }
                }
                return myBack;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Get a stable weight even if scale signal is noised by electromechanical vibrations
        /// </summary>
        /// <param name="pArgs"></param>
        /// <returns></returns>
        public GetSteadyWeightResult GetSteadyWeight(GetSteadyWeightArgs pArgs)
        {
            // The real reading path runs only with the scale enabled and outside demo. Demo with a
            // scale returns a successful zero, and a disabled scale hands the request to the
            // SteadyWeightRequest event.
            GetSteadyWeightResult myReturn = new GetSteadyWeightResult();
            //Test if scale is enabled
            if (this._Settings.ScaleEnable && !this.DemoMode)
            {
                try
                {
                    //Plese note, pesi negativi forse non coretti
                    int iPersonalizedDecimals = 0;
                    List<double> myWeights = new List<double>();
                    bool bContinue = true;
                    int iArrayNumber = 0;
                    DateTime myStartReadTime = DateTime.Now;
                    DateTime myLastReadTime = DateTime.Now;
                    DateTime myRefreshTime = DateTime.Now;
                    // Clamps the timing so the limits fit the read period: at least 50 ms per
                    // read, an initial wait of two reads, a steady window of three reads and a
                    // timeout of two windows. With all values zero they become 50, 100, 150 and
                    // 300 ms.
                    if (pArgs.ReadEachMSec < 50) pArgs.ReadEachMSec = 50;
                    if (pArgs.InitialWait < pArgs.ReadEachMSec * 2) pArgs.InitialWait = pArgs.ReadEachMSec * 2;
                    if (pArgs.MinSteadyMSec < 3 * pArgs.ReadEachMSec) pArgs.MinSteadyMSec = 3 * pArgs.ReadEachMSec;
                    if (pArgs.TimeOutMSec < 2 * pArgs.MinSteadyMSec) pArgs.TimeOutMSec = 2 * pArgs.MinSteadyMSec;


                    // Number of consecutive readings that must fit in the tolerance band, rounded
                    // up. A 175 ms window at 50 ms per read gives 3, then 4 because 3.5 has a
                    // fraction; the clamping makes it at least 3.
                    iArrayNumber = pArgs.MinSteadyMSec / pArgs.ReadEachMSec;
                    //If there is a decimal part. I need one reads more
                    if (iArrayNumber < ((double)pArgs.MinSteadyMSec / pArgs.ReadEachMSec)) iArrayNumber++;

                    // Waits once before the first reading. After that, each pass spins on DoEvents
                    // until ReadEachMSec has passed since the previous read.
                    Thread.Sleep(pArgs.InitialWait);
                    while (bContinue)
                    {
                        Application.DoEvents();
                        while (myRefreshTime.AddMilliseconds(pArgs.ReadEachMSec) > DateTime.Now)
                        {
                            Application.DoEvents();
                        }
                        myRefreshTime = DateTime.Now;
                        //Cheking error, no steady used...see next else
                        if (this.RefreshStatus())
                        {
                            // The decimal count comes from the raw weight of every successful
                            // read, including readings later discarded from the window.
                            iPersonalizedDecimals = Math.Max(iPersonalizedDecimals, GetDecimalDigits(_Status.Weight));
                            this.OnStatusRefreshed();
                            Application.DoEvents();
                            // With _RefreshStatusInterval at zero or below no reading is
                            // collected, so the loop ends only by timeout or by a failed status
                            // read.
                            if (_RefreshStatusInterval > 0)
                            {
                                //Test if in alarm for avoid reading "red scale", hope a see a status change because SMSP change
                                //status when detect a scale change.
                                if (!IsInScaleCommunicationAlarm(false))
                                {

                                    // Readings are taken only while no scale alarm is set. During
                                    // such an alarm Succesful is forced false and the window keeps
                                    // its contents.
                                    myWeights.Add(this._Status.Weight);
                                    double myMin = double.MaxValue;
                                    double myMax = double.MinValue;
                                    double myMean = 0;

                                    // With a single reading the statistics keep their start
                                    // values, so the band test cannot fail and the mean stays
                                    // zero. Success still needs iArrayNumber readings, which is at
                                    // least 3.
                                    if (myWeights.Count > 1)
                                    {
                                        for (int i = 0; i < myWeights.Count; i++)
                                        {
                                            myMean += myWeights[i];
                                            if (myWeights[i] < myMin) myMin = myWeights[i];
                                            if (myWeights[i] > myMax) myMax = myWeights[i];
                                        }
                                    }
                                    // The provisional weight is the window mean; for example
                                    // readings of 10.02, 10.04 and 10.03 give 10.03, which is
                                    // rounded at the end to the decimals seen.
                                    myReturn.Weight = myMean / myWeights.Count;
                                    //Se tutti i valori sono compresi tra max e min + tolleranza non ci sono state rimozioni dello scontrino e ho l'ultimo stabile...
                                    if (myMax - myMin <= pArgs.Tolerance)
                                    {
                                        //Test for reads...I'm waiting for some reads
                                        if (myWeights.Count >= iArrayNumber)
                                        {
                                            // Success needs every reading in the window to lie
                                            // within Tolerance of the others, and the window to
                                            // hold iArrayNumber readings. SteadyTime is measured
                                            // from before the initial wait, not from the start of
                                            // the window.
                                            myReturn.Succesful = true;
                                            TimeSpan myElapsed = DateTime.Now - myStartReadTime;
                                            myReturn.SteadyTime = (int)myElapsed.TotalMilliseconds;
                                            bContinue = false;
                                        }
                                    }
                                    else
                                    {
                                        //Reset the array to an only item if a snap change is detected....
                                        myWeights.Clear();
                                        // A reading outside the band restarts the window with that
                                        // reading alone, so a single vibration spike costs a whole
                                        // new window.
                                        myWeights.Add(this._Status.Weight);
                                    }
                                }
                                else
                                {
                                    myReturn.Succesful = false;
                                }
                            }
                            // The timeout is measured from before the initial wait. It sets
                            // IsInTimeOut and returns the last mean with Succesful false.
                            if (!myReturn.Succesful && myStartReadTime.AddMilliseconds(pArgs.TimeOutMSec) < DateTime.Now)
                            {
                                myReturn.IsInTimeOut = true;
                                bContinue = false;
                            }
                        }
                        else
                        {
                            // A failed status read ends the loop at once, leaving Succesful as it
                            // was and the timeout flag unset.
                            bContinue = false;
                        }
                    }
                    // Rounds the mean to the largest number of decimals seen. GetDecimalDigits
                    // gives 2 if its conversion throws.
                    myReturn.Weight = Math.Round(myReturn.Weight, iPersonalizedDecimals);
                    myReturn.LastStatus = this._Status;
                    return myReturn;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                if (this._Settings.ScaleEnable && this.DemoMode)
                {
                    myReturn.Weight = 0;
                    myReturn.Succesful = true;
                    return myReturn;
                }
                // The same result object is returned after the event, so whatever the
                // SteadyWeightRequest handlers set on it is what the caller receives; with no
                // handlers it keeps its defaults.
                SteadyWeightRequestEventArgs myRequestEventArgs = new SteadyWeightRequestEventArgs(pArgs, myReturn);
                this.OnSteadyWeightRequest(myRequestEventArgs);
                return myReturn;
            }
        }
        /// <summary>
        /// Get scale ready for starting a gravimetric dispense
        /// </summary>
        /// <param name="pArgs"></param>
        /// <returns></returns>
        public GetSteadyWeightResult TareScale(GetSteadyWeightArgs pArgs)
        {
            GetSteadyWeightResult myReturn = new GetSteadyWeightResult();
            if (this._Settings.ScaleEnable)
            {
                try
                {
                    //Plese note, pesi negativi forse non coretti
                    if (this.RefreshStatus())
                    {
                        bool bDoReset;
                        // A board already in ErrorStatus with CanisterNotPresent gets a plain
                        // restore command on the first pass instead of a tare. Any other state
                        // tares right away.
                        if (_Status.StatusEnum == E_SMSPStatus.ErrorStatus)
                        {
                            bDoReset = !_Status.AlarmFlag[(int)E_SMSPAlarmIndex.CanisterNotPresent];
                        }
                        else bDoReset = true;
                        bool bContinue = true;
                        DateTime myStart = DateTime.Now;
                        bool bRestore = false;
                        // Retries until the scale settles within plus or minus Tolerance of zero,
                        // or until TimeOutMSec has passed since the start. For example, Tolerance
                        // 0.05 accepts -0.04 but rejects 0.07, which leads to another tare.
                        while (bContinue)
                        {
                            bRestore = false;
                            SHDCmdResult myCmdResult = new SHDCmdResult();
                            if (bDoReset)
                            {
                                // An active alarm is cleared first through RestoreAlarm, which
                                // polls and waits. If that fails, no tare is sent on this pass and
                                // the pass counts as failed.
                                if (IsInAlarm(false)) bRestore = !RestoreAlarm();
                                if (!bRestore) myCmdResult = this._Drv.DoTare();
                            }
                            else
                            {
                                myCmdResult = this._Drv.RestoreAlarm();
                                bDoReset = true;
                            }
                            if (!bRestore && myCmdResult.eResult == E_MessageResult.Ok)
                            {
                                // After the tare the board must return to StandBy before the
                                // steady weight is read.
                                if (WaitForStandBy())
                                {
                                    myReturn = GetSteadyWeight(pArgs);
                                    if (myReturn.Succesful)
                                    {
                                        if (myReturn.Weight >= -pArgs.Tolerance && myReturn.Weight <= pArgs.Tolerance)
                                            bContinue = false;
                                        else myReturn.Succesful = false;
                                    }
                                }
                                else if (_Status.StatusEnum == E_SMSPStatus.ErrorStatus && _Status.AlarmFlag[(int)E_SMSPAlarmIndex.CanisterNotPresent])
                                {
                                    // A canister reported missing after the tare makes the next
                                    // pass send a restore instead of another tare.
                                    bDoReset = false;
                                }
                                else
                                {
                                    // A scale error or scale communication alarm after the tare is
                                    // restored and retried. Any other failure to reach StandBy
                                    // ends the loop with a cleared result and no last status.
                                    bool bRetry = false;
                                    if (_Status.StatusEnum == E_SMSPStatus.ErrorStatus)
                                    {
                                        if (_Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleCommunication] || _Status.AlarmFlag[(int)E_SMSPAlarmIndex.ScaleError])
                                        {
                                            _Drv.RestoreAlarm();
                                            bDoReset = true;
                                            bRetry = true;
                                        }
                                    }
                                    if (!bRetry)
                                    {
                                        myReturn.Succesful = false;
                                        myReturn.LastStatus = null;
                                        myReturn.IsInTimeOut = false;
                                        myReturn.Weight = 0;
                                        bContinue = false;
                                    }
                                }

                            }
                            else
                            {
                                myReturn.Succesful = false;
                                myReturn.LastStatus = this._Status;
                                myReturn.IsInTimeOut = false;
                                myReturn.Weight = 0;
                            }
                            // Every unsuccessful pass checks the overall deadline, which is
                            // measured from before the first tare.
                            if (!myReturn.Succesful && myStart.AddMilliseconds(pArgs.TimeOutMSec) < DateTime.Now)
                            {
                                myReturn.IsInTimeOut = true;
                                bContinue = false;
                            }
                        }
                    }
                    else
                    {
                        myReturn.Succesful = false;
                        myReturn.LastStatus = this._Status;
                        myReturn.IsInTimeOut = false;
                        myReturn.Weight = 0;
                    }
                    return myReturn;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                // With the scale disabled the tare goes to TareScaleRequest handlers, and the
                // caller gets back the same result object they were given.
                SteadyWeightRequestEventArgs myRequestEventArgs = new SteadyWeightRequestEventArgs(pArgs, myReturn);
                this.OnTareScaleRequest(myRequestEventArgs);
                return myReturn;
            }
        }

        /// <summary>
        /// Do the dispensing operation instructed by the DispensingFormula object
        /// </summary>
        /// <param name="pFormula">Dispensing instructions</param>
        /// <returns>The result of the dispensing process</returns>
        public override DispensingFormulaReport DispenseFormula(DispensingFormula pFormula)
        {
            // A DispensingType of 0xFFFF is replaced with DefaultDispensingType before anything
            // else reads it.
            if ((int)pFormula.DispensingType == 0xFFFF)
            {
                //ritento con ultimo salvato di sistema
                pFormula.DispensingType = DefaultDispensingType;
            }
            // Tolerances and combined flags are reset on the caller's formula before the report is
            // built from it, so the report keeps the caller's original row order.
            this.ManageTolerances(pFormula);
            pFormula.ResetCombinedFlags();
            DispensingFormulaReport myReturn = new DispensingFormulaReport(pFormula);
            //Abort sent for multicanister dispensing correct abort
            this._AbortSent = false;
            try
            {
                // An empty formula returns Ok without dispensing, but the final status refresh,
                // the abort and the canister update below still run.
                if (pFormula.Count > 0)
                {
                    pFormula.ResetDispensedQty();
                    // The clone is taken before sorting, so it keeps the original order. The
                    // sorted pFormula finds its rows in the clone and in the report through
                    // OriginalIndex, and RefreshStatus writes live progress into the clone.
                    this._ActualFormula = (DispensingFormula)pFormula.Clone();
                    _ActualVolumetricDosing = null;
                    bool bInterruptOperations = false;
                    pFormula.SetOrginalIndexes();
                    // Purge formulas keep their given order; all others are sorted by requested
                    // quantity according to _FormulaSortingMode.
                    if (!pFormula.IsPurgeFormula)
                        pFormula.SortByReqQty(this._FormulaSortingMode);
                    //Test if is ready to process
                    switch (this._Mode)
                    {
                        case E_DispenserMode.ReadyToDispense:
                            // The readiness check polls the board. Failing it reports InAlarm,
                            // even when the cause is a missing can or cup rather than an alarm
                            // bit.
                            if (this.IsReadyToDispense(true))
                            {
                                //Control if need to do routine.
                                if (this.ControlExtCanisters(pFormula))
                                {
                                    // Reached only when ControlExtCanisters finds enough paint in
                                    // the external canisters, after any refill. A declined refill
                                    // ends in Interrupted below and nothing is dispensed.
                                    switch (pFormula.DispensingType)
                                    {
                                        case E_DispensingType.Volumetric:
                                            this.VolumetricDispense(pFormula, myReturn);
                                            break;
                                        case E_DispensingType.Gravimetric:
                                            // Gravimetric mode needs the scale; without it the
                                            // result is BadOperation. Each plain component is
                                            // tared and weighed on its own. A multicanister
                                            // component first runs its volumetric split, then a
                                            // gravimetric top-up without a new tare, so the scale
                                            // still holds the volumetric part.
                                            if (this._Settings.ScaleEnable)
                                            {
                                                myReturn.eResult = E_DispenseResult.Ok;
                                                for (int i = 0; i < pFormula.Count; i++)
                                                {
                                                    if (!pFormula[i].IsMultiCanister)
                                                    {
                                                        GravimetricDispense(pFormula[i], myReturn, true);
                                                    }
                                                    else
                                                    {
                                                        MultiCanisterGravimetric(pFormula[i], myReturn);
                                                        if (myReturn.eResult == E_DispenseResult.Ok)
                                                            GravimetricDispense(pFormula[i], myReturn, false);
                                                    }
                                                    // Any result other than Ok stops the formula after
                                                    // this component.
                                                    if (myReturn.eResult != E_DispenseResult.Ok)
                                                    {
                                                        //Error or interrupted
                                                        bInterruptOperations = true;
                                                    }
                                                    else
                                                    {
                                                        // A component that is Ok but out of tolerance raises
                                                        // OverDispensed, which tells handlers whether it was
                                                        // the last one. A handler that sets InterruptFormula
                                                        // stops the remaining components and turns the
                                                        // result into Interrupted.
                                                        if (!myReturn[pFormula[i].OriginalIndex].IsInTolerance())
                                                        {
                                                            OverDispensedEventArgs e = new OverDispensedEventArgs(myReturn[pFormula[i].OriginalIndex], (i >= (pFormula.Count - 1)));
                                                            this.OnOverDispensed(e);
                                                            if (e.InterruptFormula)
                                                            {
                                                                bInterruptOperations = true;
                                                                myReturn.eResult = E_DispenseResult.Interrupted;
                                                            }
                                                        }
                                                    }
                                                    //Goto next formula components......
                                                    if (i >= pFormula.Count - 1) break;
                                                    if (bInterruptOperations) break;
                                                }
                                            }
                                            else
                                            {
                                                myReturn.eResult = E_DispenseResult.BadOperation;
                                            }
                                            break;
                                        case E_DispensingType.Combined:
                                            // Combined mode needs the scale. It first doses every
                                            // component that has a reusable combined record in one
                                            // volumetric pass, then handles the remaining
                                            // components one at a time with CombinedDispense.
                                            if (this._Settings.ScaleEnable)
                                            {
                                                this.VolumetricDispense(pFormula, myReturn);
                                                if (myReturn.eResult == E_DispenseResult.Ok)
                                                {
                                                    for (int i = 0; i < pFormula.Count; i++)
                                                    {
                                                        // Components already dosed from stored records are
                                                        // skipped. For the others, the live copy is switched
                                                        // to Gravimetric with only this row marked, so
                                                        // RefreshStatus shows the scale weight against it.
                                                        if (!pFormula[i].iCombinedDispensed)
                                                        {
                                                            //show correct component message
                                                            if (_ActualFormula != null)
                                                            {
                                                                _ActualFormula.DispensingType = E_DispensingType.Gravimetric;
                                                                _ActualFormula.NowDispensing.Clear();
                                                                _ActualFormula.NowDispensing.Add(pFormula[i].OriginalIndex);
                                                            }
                                                            // CombinedDispense returns false on failure or
                                                            // interruption, which stops the formula.
                                                            // Out-of-tolerance results go through the same
                                                            // OverDispensed check as in gravimetric mode.
                                                            bInterruptOperations = !this.CombinedDispense(pFormula[i], myReturn);
                                                            if (!bInterruptOperations)
                                                            {
                                                                if (!myReturn[pFormula[i].OriginalIndex].IsInTolerance())
                                                                {
                                                                    OverDispensedEventArgs e = new OverDispensedEventArgs(myReturn[pFormula[i].OriginalIndex], (i >= (pFormula.Count - 1)));
                                                                    this.OnOverDispensed(e);
                                                                    if (e.InterruptFormula)
                                                                    {
                                                                        bInterruptOperations = true;
                                                                        myReturn.eResult = E_DispenseResult.Interrupted;
                                                                    }
                                                                }
                                                            }
                                                            if (_ActualFormula != null)
                                                            {
                                                                _ActualFormula.NowDispensing.Clear();
                                                            }
                                                        }
                                                        //Goto next formula components......
                                                        if (i >= pFormula.Count - 1) break;
                                                        if (bInterruptOperations) break;
                                                    }

                                                }
                                            }
                                            else myReturn.eResult = E_DispenseResult.BadOperation;
                                            break ;
                                        // Stepped dispensing is reported as BadOperation; an
                                        // unknown type keeps the report's initial result.
                                        case E_DispensingType.Stepped:
                                            myReturn.eResult = E_DispenseResult.BadOperation;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    myReturn.eResult = E_DispenseResult.Interrupted;
                                }

                            }
                            else
                            {
                                myReturn.eResult = E_DispenseResult.InAlarm;
                            }
                            break;
                        // Without a connection the result is NoConnection. Any other mode, such as
                        // StandBy, Alarm or Error, means the dispenser is not in ReadyToDispense
                        // and gives WrongInit.
                        case E_DispenserMode.Undefined:
                            myReturn.eResult = E_DispenseResult.NoConnection;
                            break;
                        default:
                            myReturn.eResult = E_DispenseResult.WrongInit;
                            break;
                    }
                }
                else
                {
                    myReturn.eResult = E_DispenseResult.Ok;
                }
            }
            catch
            {
                // Any exception during dispensing becomes Undefined, and the cleanup below still
                // runs.
                myReturn.eResult = E_DispenseResult.Undefined;
            }
            // The report's status is taken before the last refresh, so it reflects the board as
            // dispensing ended.
            myReturn.LastStatus = this._Status;

            //START: manage horrible but effective refresh actual dispensed
            RefreshStatus();
            // The final refresh and event let listeners see the last quantities while
            // _ActualFormula is still set. It and the running command are cleared only afterward,
            // and an Abort is then always sent to stop anything still active on the board.
            this.OnStatusRefreshed();
            //---------
            _ActualVolumetricDosing = null;
            this._ActualFormula = null;

            //Stop command deferredly
            _Drv.Abort();
            //END: manage horrible but effective refresh actual dispensed

            //update data of canisters
            if (this._ManageCanisters)
            {
                // With canister management on, each report row deducts its dispensed millilitres
                // from the matching canister's local data, canister by canister for multicanister
                // rows. Any lookup or update error is swallowed and that row is skipped.
                for (int i = 0; i < myReturn.Count; i++)
                {
                    if (!myReturn[i].IsMultiCanister)
                    {
                        try
                        {
                            Canister myCanister = this._Canisters.GetItemFromCircuit(myReturn[i].Circuit);
                            myCanister.LocalData.HaveDispensed(myReturn[i].DispMl);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            for (int j = 0; j < myReturn[i].CanisterList.Count; j++)
                            {
                                try
                                {
                                    Canister myCanister = this._Canisters.GetItemFromCircuit(myReturn[i].CanisterList[j].Circuit);
                                    myCanister.LocalData.HaveDispensed(myReturn[i].CanisterList[j].DispMl);
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            //---------
            return myReturn;
        }

        
        /// <summary/>
        public  SHDGetGravimetricCalibrationResult GetGravimetricCalibration(DispensingFormulaComp pFormulaComp)
        {
            SHDGetGravimetricCalibrationResult myBack = new SHDGetGravimetricCalibrationResult(pFormulaComp);
            try
            {
                // Circuits outside 1 to 24 return the result with its constructor defaults and no
                // calibration lookup.
                if (pFormulaComp.Circuit > 0 && pFormulaComp.Circuit <= 24)
                {
                    SHDCalibrationData myCal = this.Calibration.GetItemFromCircuit(pFormulaComp.Circuit);
                    // Speeds are converted from calibrated percentages to raw board units, using
                    // the same C_MAXSPEED scale as the speed properties.
                    myBack.LowSpeed = (myCal.GravimetricLowSpeed.SpeedPerc * SHDConstants.C_MAXSPEED) / 100;
                    myBack.HighSpeed = (myCal.GravimetricHighSpeed.SpeedPerc * SHDConstants.C_MAXSPEED) / 100;
                    // The stop and speed-change points are ReqG minus a tail times its security
                    // factor, clamped at zero. ReqG 50 with a low-speed tail of 2 and factor 1.5
                    // stops at 47; a high-speed tail of 5 with factor 2 changes speed at 40.
                    myBack.TailG = myCal.GravimetricLowSpeed.Tail  * myCal.GravimetricLowSpeed.SecurityFactor;
                    myBack.ChangeSpeedThreshold = myCal.GravimetricHighSpeed.Tail * myCal.GravimetricHighSpeed.SecurityFactor ;
                    myBack.ChangeSpeedAtG = Math.Max(0, myBack.FormulaComp.ReqG - myBack.ChangeSpeedThreshold);
                    myBack.StopAtG = Math.Max(0, myBack.FormulaComp.ReqG - myBack.TailG);
                }
                return myBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary/>
        public  SHDGetVolumetricCalibrationResult GetVolumetricCalibration(DispensingFormulaComp pFormulaComp)
        {
            try
            {
                // This overload allows the multicanister split.
                return GetVolumetricCalibration(pFormulaComp, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary/>
        public  SHDGetVolumetricCalibrationResult GetVolumetricCalibration(DispensingFormulaComp pFormulaComp, bool pAllowMulticanister)
        {
            SHDGetVolumetricCalibrationResult myBack = new SHDGetVolumetricCalibrationResult(pFormulaComp);
            try
            {
                double dSpeed = SHDConstants.C_VOLSPEED_DEFAULT;
                // The single-circuit path is also taken for multicanister components when
                // pAllowMulticanister is false; the component's own Circuit and ReqMl are then
                // used.
                if (!pFormulaComp.IsMultiCanister || !pAllowMulticanister)
                {
                    SHDGetVolumetricCalibrationResult myExternalResult = 
                        GetVolumetricCalibration(pFormulaComp.Circuit, pFormulaComp.ReqMl);
                    dSpeed = myExternalResult.Speed;
                    
                    // A fixed speed on the component overrides the calibrated one, while the steps
                    // still come from calibration.
                    if (pFormulaComp.UseFixedSpeed)
                    {
                        dSpeed = pFormulaComp.FixedSpeed;
                    }


                    myBack.Speed = dSpeed;
                    myBack.Steps = myExternalResult.Steps;
                }
                else
                {
                    // The multicanister path builds one speed and one step count per canister, in
                    // CanisterList order. Speed ends up as the last canister's speed, or the
                    // default if the list is empty.
                    myBack.SpeedList = new List<double>();
                    myBack.StepsList = new List<int>();
                    for (int i = 0; i < pFormulaComp.CanisterList.Count; i++)
                    {
                        SHDGetVolumetricCalibrationResult myExternalResult =
                            GetVolumetricCalibration(pFormulaComp.CanisterList[i].Circuit, pFormulaComp.CanisterList[i].ReqMl);
                        dSpeed = myExternalResult.Speed;

                        if (pFormulaComp.UseFixedSpeed)
                        {
                            dSpeed = pFormulaComp.FixedSpeed;
                        }

                        myBack.SpeedList.Add(dSpeed);
                        myBack.StepsList.Add(myExternalResult.Steps);
                    }
                } 
                myBack.Speed = dSpeed;
                return myBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary/>
        public  SHDGetVolumetricCalibrationResult GetVolumetricCalibration(int pCircuit, double pReqMl)
        {

            // The result carries a new component built from the circuit and the millilitres, not
            // the caller's component.
            SHDGetVolumetricCalibrationResult myBack = new SHDGetVolumetricCalibrationResult(new DispensingFormulaComp(pCircuit, pReqMl, false));
            try
            {
                double dSpeed = SHDConstants.C_VOLSPEED_DEFAULT;


                int myMinSteps = 0;

                // Calibrated circuits pick the threshold band that covers pReqMl and let it
                // compute the steps. Other circuits use C_VOLCAL_DEFAULT per millilitre at the
                // default speed.
                if (pCircuit > 0 && pCircuit <= 24)
                {
                    SHDCalibrationData myCal = this.Calibration.GetItemFromCircuit(pCircuit);
                    SHDVolumetricThresholdData myData = myCal.VolumetricThresholds.GetThresholdFromML(pReqMl);
                    // VolumetricMinSteps applies only when it is positive, and it sets a floor
                    // afterward: 40 computed steps with a minimum of 60 become 60.
                    if (myCal.VolumetricMinSteps > 0) myMinSteps = myCal.VolumetricMinSteps;
                    dSpeed = (myData.SpeedPerc * SHDConstants.C_MAXSPEED) / 100;
                    myBack.Steps = myData.CalculateSteps(pReqMl);
                }
                else
                {
                    // Math.Round with no mode rounds halves to even, so 12.5 steps become 12 and
                    // 13.5 steps become 14.
                    myBack.Steps = (int)Math.Round(SHDConstants.C_VOLCAL_DEFAULT * pReqMl, 0);
                }
                if (myBack.Steps < myMinSteps) myBack.Steps = myMinSteps;
                myBack.Speed = dSpeed;
                return myBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary/>
        public override bool Abort()
        {
            // The flag is set before the board command, so every loop that checks _AbortSent stops
            // even if the command itself fails.
            this._AbortSent = true;
            SHDCmdResult cmdReult = this._Drv.Abort();
            return cmdReult.eResult == E_MessageResult.Ok;
        }

        /// <summary/>
        public override void ShowManualCommands()
        {
            try
            {
                // Errors from the window are swallowed, here and in the overload it calls.
                ShowManualCommands(this.NumberOfCanisters);
            }
            catch
            {
            }
        }
        /// <summary/>
        public override void ShowManualCommands(int pCircuits)
        {
            try
            {
                frmManualCommands myForm = new frmManualCommands(this, pCircuits);
                myForm.ShowDialog();
                myForm.Dispose();
            }
            catch
            {
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Counts the digits after the current culture's decimal separator in the default string
        /// form of p: 12.345 gives 3 and 12 gives 0. A value with no separator counts as 0, and any
        /// exception leaves the starting value of 2.
        /// </summary>
        private int GetDecimalDigits(double p)
        {
            int iRetValue = 2;
            try
            {
                string sValue = p.ToString();
                int iPos = sValue.IndexOf(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                if (iPos >= 0)
                {
                    iRetValue = sValue.Length - iPos - 1;
                }
                else
                {
                    iRetValue = 0;
                }
            }
            catch
            { }
            if (iRetValue < 0) iRetValue = 0;
            return iRetValue;
        }
        /// <summary>
        /// Doses one component by weight while learning its volumetric steps. It tares, fills any
        /// extra canisters of a multicanister group volumetrically, then fires two volumetric shots
        /// of the main circuit, the second scaled from what the first weighed. A final weight
        /// within MaximumTolerance stores the steps in _CombinedOK; otherwise GravimetricDispense
        /// finishes. Returns false when interrupted or failed.
        /// </summary>
        private bool CombinedDispense(DispensingFormulaComp pFormulaComp, DispensingFormulaReport pReturn)
        {
            bool bInterrupted = false;
            try
            {
                //I'll try to do a combined dispensing
                //First phase volumetric 50% of ((ReqGr / Sw) - ReqMl); i use a multiplier 1.999... so that later could read xx.999 as 50.00.....grrr
                if (this.TareScale(new GetSteadyWeightArgs()).Succesful)
                {
                    // The main circuit's calibration supplies the thresholds and tolerances used
                    // below.
                    SHDCalibrationData myCal = this.Calibration.GetItemFromCircuit(pFormulaComp.Circuit);
                    double dInitialWeight = 0;
                    bool bWeightOk = true;
                    List<CombinedCanisterData> myCD = null;
                    // In a multicanister group, canister 0 is kept for the weighed part. Every
                    // other canister gets two entries of half its ReqMl, so the list doses its
                    // full volume in two passes.
                    if (pFormulaComp.IsMultiCanister)
                    {
                        myCD = new List<CombinedCanisterData>();
                        //First position is gravimetric a multcanister software garantizes at least one emptyCanister
                        //I cycle from 1 and do half quantity
                        SHDVolumetricCalibrationList myMultiCanister = new SHDVolumetricCalibrationList(this._InitRecTime);
                        for (int i = 1; i < pFormulaComp.CanisterList.Count; i++)
                        {
                            SHDGetVolumetricCalibrationResult myResult = GetVolumetricCalibration(pFormulaComp.CanisterList[i].Circuit, pFormulaComp.CanisterList[i].ReqMl / 2);
                            myMultiCanister.Add(myResult.Clone());
                            myMultiCanister.Add(myResult.Clone());
                        }
                        SHDCmdResult myCmdResult = null;
                        //Now all volumetric prepared for start 
                        List<CmdVolumetricDispenseArgs> myDispensingList = myMultiCanister.GetDispensingList(this._FormulaSortingMode);
                        // Each command is sent, started and waited for in turn. A failed reply, a
                        // failed wait or an abort stops the loop.
                        for (int i = 0; i < myDispensingList.Count && !bInterrupted; i++)
                        {
                            myCmdResult = this._Drv.SetVolumetricDispenseData(myDispensingList[i]);
                            bInterrupted = myCmdResult.eResult != E_MessageResult.Ok;
                            if (!bInterrupted)
                            {
                                myCmdResult = this._Drv.StartDispense();
                                bInterrupted = myCmdResult.eResult != E_MessageResult.Ok;
                                if (!bInterrupted)
                                {
                                    bInterrupted = !WaitForStandBy();
                                    if (this._AbortSent) bInterrupted = true;
                                }
                            }
                        }
                        // The result code comes from the last command reply. An Ok reply means the
                        // wait failed, reported as Interrupted on abort and MotionTimeOut
                        // otherwise; message errors map to SystemError, NoConnection or Undefined.
                        if (bInterrupted)
                        {
                            switch (myCmdResult.eResult)
                            {
                                case E_MessageResult.Ok:
                                    if (_AbortSent)
                                    {
                                        pReturn.eResult = E_DispenseResult.Interrupted;
                                    }
                                    else
                                    {
                                        pReturn.eResult = E_DispenseResult.MotionTimeOut;
                                    }
                                    break;
                                case E_MessageResult.BadCheckSum:
                                case E_MessageResult.BadMessageLenght:
                                case E_MessageResult.BadMessageMarkerOrInvalidParam:
                                    pReturn.eResult = E_DispenseResult.SystemError;
                                    break;
                                case E_MessageResult.InError:
                                case E_MessageResult.UndefinedMessageResult:
                                    pReturn.eResult = E_DispenseResult.NoConnection;
                                    break;
                                case E_MessageResult.ExecutionError:
                                    pReturn.eResult = E_DispenseResult.Undefined;
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            pReturn.eResult = E_DispenseResult.Ok;
                        }
                        // The weight of the extra canisters is read even after a failure. In demo
                        // it is replaced with the expected amount.
                        GetSteadyWeightResult myWeightTemp1 =
                                        GetSteadyWeight(new GetSteadyWeightArgs());
                        dInitialWeight = myWeightTemp1.Weight;
                        {
                            // The expected weight of the extra canisters assumes equal shares:
                            // ReqG 40 over 4 canisters expects 30 g from the 3 extra ones.
                            double toDoseG = (pFormulaComp.ReqG / pFormulaComp.CanisterList.Count) * (pFormulaComp.CanisterList.Count - 1);//100% ok
                            if (_Drv.DemoMode)
                            {
                                dInitialWeight = toDoseG;
                            }
                            if (!myWeightTemp1.Succesful && pReturn.eResult == E_DispenseResult.Ok)
                            {
                                pReturn.eResult = E_DispenseResult.WeightError;
                            }
                            bWeightOk = pReturn.eResult == E_DispenseResult.Ok;
                            // The measured weight is split evenly among the extra canisters and
                            // converted to millilitres with Sw, so 30.6 g over 3 canisters records
                            // 10.2 g each.
                            double myGS = dInitialWeight / (pFormulaComp.CanisterList.Count - 1);
                            double myMLS = myGS / pFormulaComp.Sw;
                            for (int i = 1; i < pFormulaComp.CanisterList.Count; i++)
                            {
                                pReturn[pFormulaComp.OriginalIndex].CanisterList[i].DispG = myGS;
                                // Entries were added in pairs, so canister i's first entry is at 2
                                // × (i − 1). Both step fields of its record hold that half-volume
                                // step count.
                                int iFirstEntry = (i - 1) * 2;
                                myCD.Add(new CombinedCanisterData(myMultiCanister[iFirstEntry], myMultiCanister[iFirstEntry].Steps, myMultiCanister[iFirstEntry].Steps, myGS, myMLS));//ok
                            }
                            if (bWeightOk)
                            {
                                //Test if is usable but over tolerance
                                double myT1 = (myCal.GravimetricAutocalibrationTolerance.GetToleranceG(toDoseG, true))*2;//Ok
                                if (dInitialWeight >= toDoseG - myT1 &&
                                   dInitialWeight <= toDoseG + myT1)
                                {
                                    bWeightOk = true;
                                }
                                else
                                {
                                    bWeightOk = false;
                                }
                            }
                        }
                    }
                    // The learning shots run only when the weight is usable and the remaining
                    // grams reach GravimetricAutoCalibrationThrG. Smaller remainders go straight
                    // to GravimetricDispense without a tare.
                    if (bWeightOk && 
                        pFormulaComp.ReqG - dInitialWeight >= myCal.GravimetricAutoCalibrationThrG )
                    {
                        //Perform normal gravimetric
                        GetSteadyWeightResult myLastWeight = new GetSteadyWeightResult();
                        SHDCmdResult myLastCmdResult = new SHDCmdResult();
                        // dToDoseG starts at the full ReqG because the scale was tared before the
                        // extra canisters, so its reading already includes dInitialWeight.
                        double dToDoseG = pFormulaComp.ReqG;

                        //Dereferencee object....the I calc my value
                        DispensingFormulaComp myCorrection = (DispensingFormulaComp)pFormulaComp.Clone();

                        // The first shot aims at half of what remains: ReqG 40 with 30 g already
                        // dosed gives 5 g.
                        myCorrection.ReqG = (pFormulaComp.ReqG - dInitialWeight) / 2;
                        
                        SHDGetVolumetricCalibrationResult myLastCalibration = 
                            this.GetVolumetricCalibration(myCorrection, false);
                        // The first shot's steps are kept for the stored record.
                        int iInitialSteps = myLastCalibration.Steps;
                        GravimetricVolumetricCorretion(pFormulaComp, pReturn, ref bInterrupted, ref myLastWeight,
                            ref myLastCmdResult, ref dToDoseG, myCorrection, myLastCalibration);
                        if (_AbortSent)
                        {
                            bInterrupted = true;
                            pReturn.eResult = E_DispenseResult.Interrupted;
                        }
                        else if (!bInterrupted)
                        {
                            // GravimetricVolumetricCorretion measures from dToDoseG equal to ReqG,
                            // so it stores the total scale weight in DispG. Subtracting
                            // dInitialWeight leaves the grams of this shot. Demo sets the value so
                            // the shot is exactly on target.
                            double myT2 = myCal.GravimetricAutocalibrationTolerance.GetToleranceG(myCorrection.ReqG, true);
                            if (this.DemoMode)
                            {
                                myCorrection.DispG = dInitialWeight + myCorrection.ReqG;
                            }
                            myCorrection.DispG -= dInitialWeight;
                            // A first shot within the autocalibration tolerance of its target is
                            // used to rescale the steps; otherwise the rest is finished
                            // gravimetrically.
                            if (myCorrection.DispG >= myCorrection.ReqG - myT2 && myCorrection.DispG <= myCorrection.ReqG + myT2)
                            {
                                DispensingFormulaComp mySecondCorrection = 
                                    (DispensingFormulaComp)pFormulaComp.Clone();
                                // The second target is whatever is still missing after the group
                                // and the first shot.
                                mySecondCorrection.ReqG = pFormulaComp.ReqG - dInitialWeight - myCorrection.DispG;
                                
                                if (mySecondCorrection.ReqG > 0)
                                {
                                    // Steps are scaled by the first shot's grams per step. 200
                                    // steps that gave 4.9 g, with 5.1 g missing, give round(200 /
                                    // 4.9 × 5.1) = 208.
                                    myLastCalibration.Steps = (int)Math.Round((myLastCalibration.Steps / myCorrection.DispG) * mySecondCorrection.ReqG, 0);
                                    int iSteps2 = myLastCalibration.Steps;
                                    GravimetricVolumetricCorretion(pFormulaComp, pReturn, ref bInterrupted, ref myLastWeight,
                                        ref myLastCmdResult, ref dToDoseG, mySecondCorrection, myLastCalibration);
                                    if (_AbortSent)
                                    {
                                        bInterrupted = true;
                                        pReturn.eResult = E_DispenseResult.Interrupted;
                                    }
                                    else
                                    {
                                        // The final weight is checked against the full ReqG using
                                        // the circuit's MaximumTolerance. Only within it are the
                                        // steps recorded for reuse.
                                        double myT = myCal.MaximumTolerance.GetToleranceG(pFormulaComp.ReqG);

                                        if (myLastWeight.Weight >= pFormulaComp.ReqG - myT && myLastWeight.Weight <= pFormulaComp.ReqG + myT)
                                        {
                                            // Single-circuit records keep both shots' steps.
                                            // Multicanister records put the main canister first in
                                            // the per-canister list, ahead of the extra ones, with
                                            // only its own grams.
                                            if (!pFormulaComp.IsMultiCanister || myCD == null)
                                            {
                                                _CombinedOK.Add(
                                                    new CombinedDispenseData(myLastCalibration, iInitialSteps
                                                    , iSteps2
                                                    , pFormulaComp, myLastWeight.Weight, myLastWeight.Weight / pFormulaComp.Sw));
                                            }
                                            else
                                            {
                                                myCD.Insert(0, new CombinedCanisterData(myLastCalibration, iInitialSteps, iSteps2, myLastWeight.Weight - dInitialWeight
                                                    , (myLastWeight.Weight - dInitialWeight) / pFormulaComp.Sw));

                                                _CombinedOK.Add(
                                                    new CombinedDispenseData(myLastCalibration
                                                    , pFormulaComp
                                                    , myLastWeight.Weight, myLastWeight.Weight / pFormulaComp.Sw,
                                                    myCD));
                                            }
                                            pReturn.eResult = E_DispenseResult.Ok;
                                        }
                                        else
                                        {
                                            //not in tolerance
                                            GravimetricDispense(pFormulaComp, pReturn, false);
                                            // Out of tolerance after both shots,
                                            // GravimetricDispense finishes without a tare and
                                            // nothing is stored.
                                            if (pReturn.eResult != E_DispenseResult.Ok)
                                            {
                                                bInterrupted = true; //non plausibile che qualcosa sia andato in errore
                                            }
                                        }
                                    }
                                }
                            }
                            else //not in tolerance
                            {
                                //dispensing last
                                GravimetricDispense(pFormulaComp, pReturn, false);
                                if (pReturn.eResult != E_DispenseResult.Ok)
                                {
                                    bInterrupted = true; //non plausibile che qualcosa sia andato in errore
                                }

                            }
                        }
                    }
                    else
                    {
                        // Without learning shots, the component is topped up gravimetrically on
                        // the existing tare, unless filling the extra canisters was interrupted.
                        if (!bInterrupted)
                        {
                            //dispensing last
                            GravimetricDispense(pFormulaComp, pReturn, false);
                        }
                        if (pReturn.eResult != E_DispenseResult.Ok)
                        {
                            bInterrupted = true; //non plausibile che qualcosa sia andato in errore
                        }
                    }
                }
                else
                {
                    // A failed tare stops before anything is dispensed and is reported as
                    // MotionTimeOut.
                    bInterrupted = true;
                    pReturn.eResult = E_DispenseResult.MotionTimeOut;
                }
                return !bInterrupted;
            }
            catch
            {
                // Exceptions become Undefined and count as an interruption.
                pReturn.eResult = E_DispenseResult.Undefined;
                return false;
            }
        }
        private bool ControlExtCanisters()
        {
            return ControlExtCanisters(null);
        }
        /// <summary>
        /// Returns true when every qualifying external canister has enough paint, either at once or
        /// after refilling. Only canisters flagged external, with ExtData and an agitation group
        /// from 1 to NOfGroups, are checked.
        /// </summary>
        private bool ControlExtCanisters(DispensingFormula pFormula)
        {
            try
            {
                    bool myRetValue = false;
                    //Abort sent for multicanister dispensing correct abort
                    this._AbortSent = false;

                    bool bAskForFill = true;
                    // One flag per agitation group, set when any of its canisters needs filling.
                    // Groups are numbered from 1 and indexed from 0, so group 1 is entry 0.
                    bool[] bNeedToFillGroup = new bool[this._Agitation.NOfGroups];
                    for (int i = 0; i < this._Agitation.NOfGroups; i++)
                    {
                        bNeedToFillGroup[i] = false;
                    }
                    if (this._Canisters != null)
                    {
                        // Loops until nothing needs filling, the user declines, or an abort is
                        // seen; after each refill the levels are checked again.
                        while (bAskForFill)
                        {
                            myRetValue = true;
                            if (_AbortSent) bAskForFill = false;
                            for (int i = 0; i < this._Canisters.Count; i++)
                            {
                                if (this._Canisters[i].Settings.IsExternal &&
                                    this._Canisters[i].Settings.ExtData != null &&
                                    this._Canisters[i].Settings.ExtData.AgitationGroup > 0 &&
                                    this._Canisters[i].Settings.ExtData.AgitationGroup <= this._Agitation.NOfGroups
                                    )
                                {
                                    if (pFormula == null)
                                    {
                                        // Without a formula, a level below 75 percent marks the
                                        // group. With a formula, only canisters whose circuit
                                        // appears in it, directly or in a multicanister list, are
                                        // tested with CanDispense for the requested millilitres.
                                        if (this._Canisters[i].Settings.ExtData.InternalCurrentLevelPerc < 75)
                                        {
                                            bNeedToFillGroup[this._Canisters[i].Settings.ExtData.AgitationGroup - 1] = true;
                                            myRetValue = false;
                                        }
                                    }
                                    else
                                    {
                                        //control for dispense
                                        for (int j = 0; j < pFormula.Count; j++)
                                        {
                                            if (!pFormula[j].IsMultiCanister)
                                            {
                                                if (pFormula[j].Circuit == this._Canisters[i].Circuit &&
                                                !this._Canisters[i].Settings.ExtData.CanDispense(pFormula[j].ReqMl))
                                                {
                                                    bNeedToFillGroup[this._Canisters[i].Settings.ExtData.AgitationGroup - 1] = true;
                                                    myRetValue = false;
                                                }
                                            }
                                            else
                                            {
                                                for (int k = 0; k < pFormula[j].CanisterList.Count; k++)
                                                {
                                                    if (pFormula[j].CanisterList[k].Circuit == this._Canisters[i].Circuit &&
                                                !this._Canisters[i].Settings.ExtData.CanDispense(pFormula[j].CanisterList[k].ReqMl))
                                                    {
                                                        bNeedToFillGroup[this._Canisters[i].Settings.ExtData.AgitationGroup - 1] = true;
                                                        myRetValue = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (!myRetValue && !this._AbortSent)
                            {
                                // The refill needs confirmation through ConfirmRequest; declining
                                // ends the loop and returns false.
                                ConfirmRequestEventArgs e = new ConfirmRequestEventArgs( E_ConfirmRequestType.FillCanisters, true);
                                this.OnConfirmRequest(e);
                                if (e.ConfirmResult)
                                {
                                    // Automatic agitation is switched off on the board during
                                    // refilling, with a 250 ms pause after each write, and
                                    // switched back on only if it was on before.
                                    bool myAgitationEnabled = this._Agitation.Enable;
                                    if (myAgitationEnabled)
                                    {
                                        this._Agitation.Enable = false;
                                        this.WriteAgitation();
                                        System.Threading.Thread.Sleep(250);
                                    }
                                    //Suddevido tutti i booleani dell'array groupfilling...so che ò da fare qualcosa
                                    for (int i = 0; i < this._Agitation.NOfGroups && !_AbortSent; i++)
                                    {
                                        if (bNeedToFillGroup[i])
                                        {
                                            this.FillExternalCanistersGroup(i + 1);
                                        }
                                    }
                                    if (myAgitationEnabled)
                                    {
                                        this._Agitation.Enable = true;
                                        this.WriteAgitation();
                                        System.Threading.Thread.Sleep(250);
                                    }
                                }
                                else
                                {
                                    bAskForFill = false;
                                }
                            }
                            else
                            {
                                bAskForFill = false;
                            }
                        }
                    }
                    else
                    {
                        myRetValue = true;
                    }
                    // _AbortSent is also cleared on exit, so an abort during refilling does not
                    // carry into the dispense that follows.
                    this._AbortSent = false;
                return myRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void FillExternalCanistersGroup(int pAgitationGroup)
        {
            try
            {
                FillExternalCanistersGroup(pAgitationGroup, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Refills every external canister in the group for the longest time-to-full of the group,
        /// running the group's agitator output. Levels are advanced by PumpMlPerSec once per second,
        /// up to InternalCapacity, rather than read back.
        /// </summary>
        private void FillExternalCanistersGroup(int pAgitationGroup, bool pShowWindow)
        {
            try
            {
                // The fill time is the longest TimeToFull among the group's canisters, run in
                // one-second steps: 42.5 s runs 43 steps.
                double dMaxWait = 0;
                int iSteps = 0;
                if (this._Canisters != null)
                {
                    // _AbortSent is cleared first, so only an abort raised during this fill stops
                    // it.
                    this._AbortSent = false;

                    List<int> myIndexToFill = new List<int>();
                    for (int i = 0; i < this._Canisters.Count; i++)
                    {
                        if (
                        this._Canisters[i].Settings.IsExternal &&
                        this._Canisters[i].Settings.ExtData != null &&
                        this._Canisters[i].Settings.ExtData.AgitationGroup == pAgitationGroup
                        )
                        {
                            myIndexToFill.Add(i);
                            if (dMaxWait < this._Canisters[i].Settings.ExtData.TimeToFull().TotalSeconds)
                            {
                                dMaxWait = this._Canisters[i].Settings.ExtData.TimeToFull().TotalSeconds;
                            }
                        }
                    }
                    frmExtRefilling myForm = null;
                    if (pShowWindow)
                    {
                        // The progress window is modeless and gets the total number of seconds; it
                        // is updated once per step.
                        myForm = new frmExtRefilling(this, pAgitationGroup, (int)dMaxWait);
                        myForm.Show();
                        myForm.Refresh();
                    }
                    
               
                    if (myIndexToFill.Count > 0)
                    {
                        // Agitator outputs are indexed from zero, so group n drives output n − 1.
                        // The output stays on for the whole fill and is switched off afterward.
                        this._ManualCommands.SetAgitatorOn(pAgitationGroup - 1, true);
                        this.WriteManualCommands();
                        for (int t = 0; t < dMaxWait && !this._AbortSent; t++)
                        {
                            System.Threading.Thread.Sleep(1000);
                            System.Windows.Forms.Application.DoEvents();
                            iSteps++;
                            for (int i = 0; i < myIndexToFill.Count; i++)
                            {
                                // Levels are not measured: each second adds PumpMlPerSec to every
                                // canister in the group, capped at InternalCapacity.
                                this._Canisters[myIndexToFill[i]].Settings.ExtData.InternalCurrentLevel = Math.Min(this._Canisters[myIndexToFill[i]].Settings.ExtData.InternalCapacity, this._Canisters[myIndexToFill[i]].Settings.ExtData.InternalCurrentLevel + this._Canisters[myIndexToFill[i]].Settings.ExtData.PumpMlPerSec);
                            }
                            if (myForm != null) myForm.SetTiming(iSteps);
                        }
                        this._ManualCommands.SetAgitatorOn(pAgitationGroup - 1, false);
                        this.WriteManualCommands();
                        if (myForm != null)
                        {
                            myForm.Close();
                            myForm.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Doses one component by weight in two phases. First come board-controlled gravimetric
        /// runs toward StopAtG, then volumetric top-up shots sized from the remaining grams until
        /// the missing amount is within tolerance. Results go to the report row at OriginalIndex
        /// and to eResult, and pDoTare chooses between a new tare and keeping the current scale
        /// content.
        /// </summary>
        private void GravimetricDispense(DispensingFormulaComp pFormulaComp, DispensingFormulaReport pReturn, bool pDoTare)
        {
            try
            {
                bool bInterrupted = false;
                GetSteadyWeightResult myWeightResult = null;
                SHDCmdResult myActualResult = null;
                double dToDoseG = 0;
                // The component's own tolerance in grams decides when the top-up loop ends.
                double dTolerance = pFormulaComp.GetToleranceG();
                SHDCalibrationData myCal;
                // Circuits outside 1 to 24 fall back to a default calibration object.
                if (pFormulaComp.Circuit > 0 && pFormulaComp.Circuit <= 24)
                {
                    myCal = this.Calibration.GetItemFromCircuit(pFormulaComp.Circuit);
                }
                else
                {
                    myCal = new SHDCalibrationData();
                }
                if (pDoTare)
                {
                    myWeightResult = this.TareScale(new GetSteadyWeightArgs());
                }
                else
                {
                    myWeightResult = this.GetSteadyWeight(new GetSteadyWeightArgs());
                }
                if (myWeightResult.Succesful)
                {
                    // Grams still missing. Without a tare, this subtracts what is already on the
                    // scale, such as a multicanister volumetric part.
                    dToDoseG = pFormulaComp.ReqG - myWeightResult.Weight;
                    if (_ActualFormula != null)
                    {
                        _ActualFormula.NowDispensing.Clear();
                        _ActualFormula.NowDispensing.Add(pFormulaComp.OriginalIndex);
                    }
                    SHDGetGravimetricCalibrationResult myGravimetricCalibration = this.GetGravimetricCalibration(pFormulaComp);
                    // Gravimetric runs repeat while the weight is below StopAtG and the missing
                    // grams are at least GravimetricVolumetricThrNTails low-speed tails. With a
                    // 0.5 g tail and 4 tails, less than 2 g missing goes straight to volumetric
                    // top-up.
                    while (!bInterrupted && !(this._AbortSent) && myWeightResult.Weight < myGravimetricCalibration.StopAtG
                        && dToDoseG >= (myCal.GravimetricLowSpeed.Tail * myCal.GravimetricVolumetricThrNTails))
                    {
                        
                        // The board receives the stop weight, both speeds, the recirculation time
                        // and the speed-change threshold, and runs until it reports StandBy.
                        myActualResult = this._Drv.SetGravimetricDispenseData(
                            new CmdGravimetricDispenseArgs((byte)pFormulaComp.Circuit                                    
                                    , myGravimetricCalibration.StopAtG
                                    , (byte)myGravimetricCalibration.LowSpeed
                                    , (byte)myGravimetricCalibration.HighSpeed
                                    , _InitRecTime
                                    , myGravimetricCalibration.ChangeSpeedThreshold
                                    , true)
                                    );
                        if (myActualResult.eResult == E_MessageResult.Ok)
                        {
                            myActualResult = this._Drv.StartDispense();
                            if (myActualResult.eResult == E_MessageResult.Ok)
                            {
                                // A failed wait aborts the board but still reads the weight, so
                                // the report keeps what was actually dispensed.
                                bInterrupted = !this.WaitForStandBy();//Contain also abort criteria
                                if (bInterrupted)
                                {
                                    try
                                    {
                                        this._Drv.Abort();
                                    }
                                    catch { }
                                }
                                myWeightResult =
                                    GetSteadyWeight(new GetSteadyWeightArgs());
                                if (this._Settings.ScaleEnable && this.DemoMode)
                                {
                                    // Demo invents a weight just under the target: the larger of
                                    // 95 percent of ReqG and ReqG minus two tails.
                                    myWeightResult.Weight = Math.Max(pFormulaComp.ReqG * 0.95, pFormulaComp.ReqG - (2 * myGravimetricCalibration.TailG));
                                }
                                if (_ActualFormula != null)
                                {
                                    _ActualFormula[pFormulaComp.OriginalIndex].DispG = myWeightResult.Weight;
                                }
                                pReturn[pFormulaComp.OriginalIndex].DispG = myWeightResult.Weight;
                                dToDoseG = pFormulaComp.ReqG - myWeightResult.Weight;
                                // An unstable weight stops with WeightError, unless the run was
                                // already interrupted.
                                if (!myWeightResult.Succesful && !bInterrupted)
                                {
                                    bInterrupted = true;
                                    pReturn.eResult = E_DispenseResult.WeightError;
                                }
                            }
                            else
                            {
                                bInterrupted = true;
                                try
                                {
                                    this._Drv.Abort();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            bInterrupted = true;
                        }
                    }
                    if (_AbortSent)
                    {
                        bInterrupted = true;
                        pReturn.eResult = E_DispenseResult.Interrupted;
                    }
                    if (!bInterrupted)
                    {
                        // Each top-up shot aims below the missing grams by
                        // GravimetricVolumetricSecurityPerc, so it falls short rather than over: 3
                        // g missing at 20 percent targets 2.4 g.
                        while (!bInterrupted && dToDoseG > dTolerance)
                        {
                            //Creo un oggetto identico ma con peso non raggiunto
                            DispensingFormulaComp myCorrection = (DispensingFormulaComp)pFormulaComp.Clone();


                            myCorrection.ReqG = dToDoseG - (dToDoseG * myCal.GravimetricVolumetricSecurityPerc / 100);
                            // Targets up to GravimetricAutoCalibrationThrG are dosed in a single
                            // shot from the calibration.
                            if (myCorrection.ReqG <= myCal.GravimetricAutoCalibrationThrG)
                            {
                                SHDGetVolumetricCalibrationResult myLastCalibration =
                                    this.GetVolumetricCalibration(myCorrection, false);
                                GravimetricVolumetricCorretion(pFormulaComp, pReturn, ref bInterrupted, ref myWeightResult,
                                    ref myActualResult, ref dToDoseG, myCorrection, myLastCalibration);
                                if (_AbortSent)
                                {
                                    bInterrupted = true;
                                    pReturn.eResult = E_DispenseResult.Interrupted;
                                }
                            }
                            else
                            {
                                // Larger targets dose half first. If that half lands within the
                                // autocalibration tolerance, the steps for the rest are rescaled
                                // from its grams; if not, the outer loop recomputes from the new
                                // weight.
                                DispensingFormulaComp myCorrection2 = (DispensingFormulaComp)myCorrection.Clone();
                                myCorrection2.ReqG = myCorrection.ReqG / 2;
                                SHDGetVolumetricCalibrationResult myLastCalibration =
                                    this.GetVolumetricCalibration(myCorrection2, false);
                                GravimetricVolumetricCorretion(pFormulaComp, pReturn, ref bInterrupted, ref myWeightResult,
                                    ref myActualResult, ref dToDoseG, myCorrection2, myLastCalibration);
                                if (_AbortSent)
                                {
                                    bInterrupted = true;
                                    pReturn.eResult = E_DispenseResult.Interrupted;
                                }
                                else if (!bInterrupted)
                                {
                                    double myT = myCal.GravimetricAutocalibrationTolerance.GetToleranceG(myCorrection2.ReqG, true);
                                    if (myCorrection2.DispG >= myCorrection2.ReqG - myT &&
                                        myCorrection2.DispG <= myCorrection2.ReqG + myT)
                                    {
                                        DispensingFormulaComp myCorrection3 = (DispensingFormulaComp)myCorrection.Clone();
                                        myCorrection3.ReqG = myCorrection.ReqG - myCorrection2.DispG;

                                        if (myCorrection3.ReqG > 0)
                                        {
                                            // The steps for the rest follow the half shot's
                                            // measured grams per step: 100 steps that gave 1.1 g,
                                            // with 1.2 g left, give round(100 / 1.1 × 1.2) = 109.
                                            myLastCalibration.Steps = (int)Math.Round((myLastCalibration.Steps / myCorrection2.DispG) * myCorrection3.ReqG, 0);
                                            GravimetricVolumetricCorretion(pFormulaComp, pReturn, ref bInterrupted, ref myWeightResult,
                                                ref myActualResult, ref dToDoseG, myCorrection3, myLastCalibration);
                                            if (_AbortSent)
                                            {
                                                bInterrupted = true;
                                                pReturn.eResult = E_DispenseResult.Interrupted;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // An interruption that has not set its own result is classified from the last
                    // command reply. Ok means a wait failed, giving Interrupted on abort and
                    // MotionTimeOut otherwise; message errors map to SystemError, NoConnection or
                    // Undefined.
                    if (bInterrupted && pReturn.eResult == E_DispenseResult.Ok)
                    {
                        if (myActualResult.eResult == E_MessageResult.Ok)
                        {//interruped by user
                            if (_AbortSent)
                                pReturn.eResult = E_DispenseResult.Interrupted;
                            else
                                pReturn.eResult = E_DispenseResult.MotionTimeOut;
                        }
                        else
                        {
                            switch (myActualResult.eResult)
                            {
                                case E_MessageResult.BadCheckSum:
                                case E_MessageResult.BadMessageLenght:
                                case E_MessageResult.BadMessageMarkerOrInvalidParam:
                                    pReturn.eResult = E_DispenseResult.SystemError;
                                    break;
                                case E_MessageResult.InError:
                                case E_MessageResult.UndefinedMessageResult:
                                    pReturn.eResult = E_DispenseResult.NoConnection;
                                    break;
                                case E_MessageResult.ExecutionError:
                                    pReturn.eResult = E_DispenseResult.Undefined;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    if (_ActualFormula != null)
                    {
                        _ActualFormula.NowDispensing.Clear();
                    }
                }
                else
                {
                    // If the initial tare or weight read fails, nothing is dispensed.
                    pReturn.eResult = E_DispenseResult.WeightError;
                }
            }
            catch
            {
                pReturn.eResult = E_DispenseResult.Undefined;
            }

        }
        /// <summary>
        /// Sends single-circuit volumetric shots until the scale shows an increase. The caller's
        /// weight, last reply and missing grams are updated by reference, and the grams of the
        /// successful shot end up in myCorrection.DispG, measured as the drop in missing grams.
        /// </summary>
        private void GravimetricVolumetricCorretion(DispensingFormulaComp pFormulaComp, DispensingFormulaReport pReturn, ref bool bInterrupted
            , ref GetSteadyWeightResult myWeight, ref SHDCmdResult myCmdResult, ref double myToDoseG, DispensingFormulaComp myCorrection
            , SHDGetVolumetricCalibrationResult myVCal)
        {
            try
            {
                double dDispensed = 0;
                int iMissedShots = 0;
                CmdVolumetricDispenseArgs myArgs = new CmdVolumetricDispenseArgs();
                myArgs.InitRecTime = this._InitRecTime;
                myArgs.Speed = (byte)myVCal.Speed;
                myArgs.Add(new CmdVolumetricDispenseComp((byte)pFormulaComp.Circuit, myVCal.Steps));
                // A shot that adds nothing is repeated. From the second miss in a row, each retry
                // adds one step, so the shots use n, n, n + 1, n + 2 steps.
                while (dDispensed <= 0 && !bInterrupted && !this._AbortSent)
                {
                    myCmdResult = this._Drv.SetVolumetricDispenseData(myArgs);
                    if (myCmdResult.eResult == E_MessageResult.Ok)
                    {
                        myCmdResult = this._Drv.StartDispense();
                        if (myCmdResult.eResult == E_MessageResult.Ok)
                        {
                            // A failed wait aborts the board and still reads the weight before the
                            // loop ends.
                            bInterrupted = !this.WaitForStandBy();//goes in alarm here!!!
                            if (bInterrupted)
                            {
                                try
                                {
                                    this._Drv.Abort();
                                }
                                catch { }
                            }

                            myWeight =
                                GetSteadyWeight(new GetSteadyWeightArgs());
                            if (this._Settings.ScaleEnable && this.DemoMode)
                            {
                                // Demo puts exactly ReqG on the scale, so the missing grams become
                                // zero.
                                myWeight.Weight = pFormulaComp.ReqG;
                            }
                            if (_ActualFormula != null)
                            {
                                _ActualFormula[pFormulaComp.OriginalIndex].DispG = myWeight.Weight;
                            }
                            pReturn[pFormulaComp.OriginalIndex].DispG = myWeight.Weight;
                            // Dispensed grams are the drop in missing grams: with 3 g missing
                            // before and 0.6 g after, the shot gave 2.4 g, and 0.6 becomes the new
                            // missing amount.
                            double dMissingG = pFormulaComp.ReqG - myWeight.Weight;
                            dDispensed = myToDoseG - dMissingG;
                            myToDoseG = dMissingG;
                            if (dDispensed <= 0)
                            {
                                dDispensed = 0;
                                iMissedShots++;
                                if (iMissedShots > 1)
                                {
                                    myArgs[0].Steps += 1;
                                }
                            }
                            else
                            {
                                iMissedShots = 0;
                            }
                            // When exactly zero grams are missing, the full ReqG is reported as
                            // dispensed instead of the drop.
                            if (dMissingG == 0) dDispensed = pFormulaComp.ReqG;
                            if (!myWeight.Succesful && !bInterrupted)
                            {
                                bInterrupted = true;
                                pReturn.eResult = E_DispenseResult.WeightError;
                            }
                        }
                        else
                        {
                            try
                            {
                                this._Drv.Abort();
                            }
                            catch { }
                            bInterrupted = true;
                        }
                    }
                    else
                    {
                        bInterrupted = true;
                    }
                }
                // Written even when interrupted; it then holds zero or the last measured amount.
                myCorrection.DispG = dDispensed;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Doses a multicanister component volumetrically across all its canisters after a tare,
        /// then shares the measured weight equally among them. The caller tops the component up
        /// gravimetrically afterward.
        /// </summary>
        private void MultiCanisterGravimetric(DispensingFormulaComp pFormulaComp, DispensingFormulaReport pReturn)
        {
            try
            {
                if (pFormulaComp.IsMultiCanister)
                {
                    GetSteadyWeightResult myResult = new GetSteadyWeightResult();
                    bool bInterrupted = false;
                    SHDCmdResult myCmdResultLast = null;
                    SHDVolumetricCalibrationList myMultiCanister = new SHDVolumetricCalibrationList(this._InitRecTime);
                    // One calibration entry holds the per-canister speeds and steps, and
                    // GetDispensingList turns it into board commands.
                    SHDGetVolumetricCalibrationResult myCalibration = this.GetVolumetricCalibration(pFormulaComp);
                    myMultiCanister.Add(myCalibration);
                    myResult = TareScale(new GetSteadyWeightArgs());
                    if (myResult.Succesful)
                    {
                        List<CmdVolumetricDispenseArgs> myDispensingList = myMultiCanister.GetDispensingList(this._FormulaSortingMode);
                        if (_ActualFormula != null)
                        {
                            _ActualFormula.NowDispensing.Clear();
                            _ActualFormula.NowDispensing.Add(pFormulaComp.OriginalIndex);
                        }
                        for (int i = 0; i < myDispensingList.Count && !bInterrupted; i++)
                        {
                            myCmdResultLast = this._Drv.SetVolumetricDispenseData(myDispensingList[i]);
                            bInterrupted = myCmdResultLast.eResult != E_MessageResult.Ok;
                            if (!bInterrupted)
                            {
                                myCmdResultLast = this._Drv.StartDispense();
                                bInterrupted = myCmdResultLast.eResult != E_MessageResult.Ok;
                                if (!bInterrupted)
                                {
                                    bInterrupted = !WaitForStandBy();
                                    if (this._AbortSent) bInterrupted = true;
                                }
                            }
                        }
                        if (_ActualFormula != null)
                        {
                            _ActualFormula.NowDispensing.Clear();
                        }
                        myResult = GetSteadyWeight(new GetSteadyWeightArgs());
                        if (_Drv.DemoMode)
                        {
                            // Demo assumes every canister gave the first canister's ReqG.
                            myResult.Weight = pFormulaComp.CanisterList[0].ReqG * pFormulaComp.CanisterList.Count;
                        }
                        // Each canister gets an equal share of the weight: 12 g over 3 canisters
                        // records 4 g each, on both the caller's component and the live copy.
                        double dSingleWeight = myResult.Weight / pFormulaComp.CanisterList.Count;
                        for (int i = 0; i < pFormulaComp.CanisterList.Count; i++)
                        {
                            pFormulaComp.CanisterList[i].DispG = dSingleWeight;
                            if (_ActualFormula != null)
                            {
                                _ActualFormula[pFormulaComp.OriginalIndex].CanisterList[i].DispG = dSingleWeight;
                            }
                        }

                    }
                    else
                    {
                        bInterrupted = true;
                        pReturn.eResult = E_DispenseResult.WeightError;
                    }

                    // When no command was sent, the tare failed and WeightError stands. Otherwise
                    // the last reply is classified as in the other dispense paths.
                    if (bInterrupted)
                    {
                        if (myCmdResultLast != null)
                        {
                            switch (myCmdResultLast.eResult)
                            {
                                case E_MessageResult.Ok:
                                    if (_AbortSent)
                                    {
                                        pReturn.eResult = E_DispenseResult.Interrupted;
                                    }
                                    else
                                    {
                                        pReturn.eResult = E_DispenseResult.MotionTimeOut;
                                    }
                                    break;
                                case E_MessageResult.BadCheckSum:
                                case E_MessageResult.BadMessageLenght:
                                case E_MessageResult.BadMessageMarkerOrInvalidParam:
                                    pReturn.eResult = E_DispenseResult.SystemError;
                                    break;
                                case E_MessageResult.InError:
                                case E_MessageResult.UndefinedMessageResult:
                                    pReturn.eResult = E_DispenseResult.NoConnection;
                                    break;
                                case E_MessageResult.ExecutionError:
                                    pReturn.eResult = E_DispenseResult.Undefined;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        pReturn.eResult = E_DispenseResult.Ok;
                    }




                    //Back dispensed to container
                    for (int i = 0; i < pFormulaComp.CanisterList.Count; i++)
                    {
                        // Copies quantities from _ActualFormula without a null check, so this
                        // relies on DispenseFormula having set it. An exception here ends as
                        // Undefined.
                        pReturn[pFormulaComp.OriginalIndex].CanisterList[i].DispQty = _ActualFormula[pFormulaComp.OriginalIndex].CanisterList[i].DispQty;
                    }
                }
                else
                {
                    pReturn.eResult = E_DispenseResult.BadOperation;
                }
            }
            catch
            {
                pReturn.eResult = E_DispenseResult.Undefined;
            }
        }
        /// <summary>
        /// Builds all volumetric commands for a formula, sends and waits for each in turn, then
        /// copies the resulting quantities into the report. In combined mode only components with a
        /// stored combined record are included, using their learned steps.
        /// </summary>
        private void VolumetricDispense(DispensingFormula pFormula, DispensingFormulaReport pReturn)
        {
            try
            {
                bool bInterrupted = false;
                SHDVolumetricCalibrationList myCalibrationList = new SHDVolumetricCalibrationList(this._InitRecTime);
                if (pFormula.DispensingType != E_DispensingType.Combined)
                {
                    for (int i = 0; i < pFormula.Count && !bInterrupted; i++)
                    {
                        SHDGetVolumetricCalibrationResult myResult = GetVolumetricCalibration(pFormula[i]);
                        myCalibrationList.Add(myResult);
                    }
                }
                else
                {
                    for (int i = 0; i < pFormula.Count && !bInterrupted; i++)
                    {
                        // A stored record marks the component as combined-dispensed on both the
                        // sorted formula and the live copy, and refreshes the record's
                        // LastDateTime.
                        int iCombinedIndex = _CombinedOK.FindFormulaComp(pFormula[i]);
                        if (iCombinedIndex >= 0)
                        {
                            pFormula[i].iCombinedDispensed = true;
                            _ActualFormula[pFormula[i].OriginalIndex].iCombinedDispensed = true;
                            _CombinedOK[iCombinedIndex].LastDateTime = DateTime.Now;
                            if (!pFormula[i].IsMultiCanister)
                            {
                                // Single-circuit records add two entries with the learned
                                // first-shot and second-shot steps. Multicanister records add one
                                // entry per canister, plus a second where SecondPartSteps is
                                // positive.
                                SHDGetVolumetricCalibrationResult myResult = _CombinedOK[iCombinedIndex].VolumetricCalibrationData.Clone(pFormula[i].OriginalIndex);
                                myResult.Steps = _CombinedOK[iCombinedIndex].FirstPartSteps;
                                myCalibrationList.Add(myResult);
                                myResult = _CombinedOK[iCombinedIndex].VolumetricCalibrationData.Clone(pFormula[i].OriginalIndex);
                                myResult.Steps = _CombinedOK[iCombinedIndex].SecondPartSteps;
                                myCalibrationList.Add(myResult);
                            }
                            else
                            {
                                for (int j = 0; j < pFormula[i].CanisterList.Count; j++)
                                {
                                    SHDGetVolumetricCalibrationResult myResult =
                                        _CombinedOK[iCombinedIndex].CanisterList[j].VolumetricCalibrationData.Clone(pFormula[i].OriginalIndex);
                                    myResult.Steps = _CombinedOK[iCombinedIndex].CanisterList[j].FirstPartSteps;
                                    myCalibrationList.Add(myResult);
                                    if (_CombinedOK[iCombinedIndex].CanisterList[j].SecondPartSteps > 0)
                                    {
                                        myResult = _CombinedOK[iCombinedIndex].CanisterList[j].VolumetricCalibrationData.Clone(pFormula[i].OriginalIndex);
                                        myResult.Steps = _CombinedOK[iCombinedIndex].CanisterList[j].SecondPartSteps;
                                        myCalibrationList.Add(myResult);
                                    }
                                }
                            }
                        }
                    }
                }
                SHDCmdResult myCmdResult = null;
                //Now all volumetric prepared for start 
                bInterrupted = false;
                // GetDispensingList groups the entries into board commands according to the
                // sorting mode; each command is then sent, marked as running and started.
                List<CmdVolumetricDispenseArgs> myDispensingList = myCalibrationList.GetDispensingList(this._FormulaSortingMode);
                for (int i = 0; i < myDispensingList.Count && !bInterrupted; i++)
                {
                    myCmdResult = this._Drv.SetVolumetricDispenseData(myDispensingList[i]);
                    bInterrupted = myCmdResult.eResult != E_MessageResult.Ok;
                    if (!bInterrupted)
                    {
                        // Setting the running command and the NowDispensing rows before
                        // StartDispense lets RefreshStatus turn encoder counts into partial
                        // quantities during the wait.
                        _ActualVolumetricDosing = myDispensingList[i];
                        _ActualFormula.NowDispensing.Clear();
                        for (int j = 0; j < myDispensingList[i].Count; j++)
                        {
                            _ActualFormula.NowDispensing.Add(myDispensingList[i][j].OriginaFormulaIndex);
                        }
                        myCmdResult = this._Drv.StartDispense();
                        bInterrupted = myCmdResult.eResult != E_MessageResult.Ok;
                        if (!bInterrupted)
                        {
                            bInterrupted = !WaitForStandBy();
                            if (this._AbortSent) bInterrupted = true;
                            // After the wait, an interrupted command keeps the encoder-based
                            // partial amount, while a completed one marks each of its rows at the
                            // full ReqQty.
                            RefreshActualVolumetricQty(bInterrupted);
                        }
                        _ActualFormula.NowDispensing.Clear();
                        _ActualVolumetricDosing = null;
                    }
                }
                // myCmdResult stays null only when no command was built, and in that case nothing
                // was interrupted.
                if (bInterrupted)
                {
                    switch (myCmdResult.eResult)
                    {
                        case E_MessageResult.Ok:
                            if (_AbortSent)
                            {
                                pReturn.eResult = E_DispenseResult.Interrupted;
                            }
                            else
                            {
                                pReturn.eResult = E_DispenseResult.MotionTimeOut;
                            }
                            break;
                        case E_MessageResult.BadCheckSum:
                        case E_MessageResult.BadMessageLenght:
                        case E_MessageResult.BadMessageMarkerOrInvalidParam:
                            pReturn.eResult = E_DispenseResult.SystemError;
                            break;
                        case E_MessageResult.InError:
                        case E_MessageResult.UndefinedMessageResult:
                            pReturn.eResult = E_DispenseResult.NoConnection;
                            break;
                        case E_MessageResult.ExecutionError:
                            pReturn.eResult = E_DispenseResult.Undefined;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    pReturn.eResult = E_DispenseResult.Ok;
                }

                //update dispensed qty
                for (int i = 0; i < _ActualFormula.Count; i++)
                {
                    // The report and the live copy share the original order, so rows are matched
                    // by index. Completed combined rows take their grams from the stored record
                    // instead of from the encoder.
                    if (bInterrupted || pFormula.DispensingType != E_DispensingType.Combined)
                    {
                        if (!pReturn[i].IsMultiCanister)
                        {
                            pReturn[i].DispQty = _ActualFormula[i].DispQty;
                        }
                        else
                        {
                            for (int j = 0; j < _ActualFormula[i].CanisterList.Count; j++)
                            {
                                pReturn[i].CanisterList[j].DispQty = _ActualFormula[i].CanisterList[j].DispQty;
                            }
                        }
                    }
                    else
                    {
                        if (_ActualFormula[i].iCombinedDispensed)
                        {
                            // The record is looked up again by FindFormulaComp, this time using
                            // the live copy's row.
                            CombinedDispenseData myCB = _CombinedOK[_CombinedOK.FindFormulaComp(_ActualFormula[i])];
                            if (!_ActualFormula[i].IsMultiCanister)
                            {
                                _ActualFormula[i].DispG = myCB.DispG;
                                pReturn[i].DispG = _ActualFormula[i].DispG;
                            }
                            else
                            {
                                for (int j = 0; j < _ActualFormula[i].CanisterList.Count; j++)
                                {
                                    _ActualFormula[i].CanisterList[j].DispG = myCB.CanisterList[j].DispG;
                                    pReturn[i].CanisterList[j].DispG = _ActualFormula[i].CanisterList[j].DispG;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                pReturn.eResult = E_DispenseResult.Undefined;
            }
        }
        private void RefreshActualVolumetricQty()
        {
            RefreshActualVolumetricQty(true);
        }
        /// <summary>
        /// Writes the running command's progress into the live formula copy. pCalculatePartialQty
        /// true scales each row by the encoder; false marks all its rows complete.
        /// </summary>
        private void RefreshActualVolumetricQty(bool pCalculatePartialQty)
        {
            try
            {
                if (this._ActualFormula != null && _ActualVolumetricDosing != null)
                {
                    if (pCalculatePartialQty)
                    {
                        // An encoder value of zero leaves the quantities untouched. Each row of
                        // the command is compared with its own steps: 200 counts against 400 steps
                        // for ReqQty 10 gives 5, and 400 or more gives the full 10.
                        if (this._Status.Encoder > 0)
                        {
                            for (int i = 0; i < _ActualVolumetricDosing.Count; i++)
                            {
                                DispensingFormulaComp myFormulaRow = _ActualFormula[_ActualVolumetricDosing[i].OriginaFormulaIndex];
                                if (!myFormulaRow.IsMultiCanister)
                                {
                                    if (this._Status.Encoder >= _ActualVolumetricDosing[i].Steps)
                                    {
                                        myFormulaRow.DispQty = myFormulaRow.ReqQty;
                                    }
                                    else
                                    {
                                        myFormulaRow.DispQty = (myFormulaRow.ReqQty * this._Status.Encoder) / _ActualVolumetricDosing[i].Steps;
                                    }
                                }
                                else
                                {
                                    // Multicanister rows update only the canister at the command's
                                    // MultiCanisterIndex.
                                    if (this._Status.Encoder >= _ActualVolumetricDosing[i].Steps)
                                    {
                                        myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].DispQty =
                                            myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].ReqQty;
                                    }
                                    else
                                    {
                                        myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].DispQty =
                                            (myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].ReqQty *
                                            this._Status.Encoder) / _ActualVolumetricDosing[i].Steps;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < _ActualVolumetricDosing.Count; i++)
                        {
                            DispensingFormulaComp myFormulaRow = _ActualFormula[_ActualVolumetricDosing[i].OriginaFormulaIndex];
                            if (!myFormulaRow.IsMultiCanister)
                            {
                                myFormulaRow.DispQty = myFormulaRow.ReqQty;
                            }
                            else
                            {
                                myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].DispQty =
                                    myFormulaRow.CanisterList[_ActualVolumetricDosing[i].MultiCanisterIndex].ReqQty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// On a new slave connection, waits 250 ms, syncs and re-sends the settings. The event is
        /// forwarded only when the state actually changes, and the stored state is updated last.
        /// </summary>
        private void Drv_SlaveConnectionChanged(object sender, SlaveConnectionChangedEventArgs e)
        {
            //writeSetup if new slave connection occur
            if (e.SlaveConnected && !this._SlaveConnected)
            {
                System.Threading.Thread.Sleep(250);
                SendMessageResult mResult = this._Drv.SPDrv.SendSyncMessage();
                if (mResult.eResult == E_MessageResult.Ok)
                {
                    this.WriteSettings();
                }
            }
            if (e.SlaveConnected != this._SlaveConnected)
            {
                this.OnSlaveConnectionChanged(e);
            }
            this._SlaveConnected = e.SlaveConnected;
        }
        #endregion

        /// <summary/>
        public override void Dispose()
        {
            try
            {
                // Base cleanup runs before the driver is disposed, and any exception from either
                // is swallowed.
                base.Dispose();
                this._Drv.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Capability to manage dispenser specific multicanister gestion
        /// </summary>
        /// <param name="pDrv">Dispenser driver</param>
        /// <param name="pFormula">Dosing formula</param>
        /// <param name="pIndex">Actual analyzed index in dosing formula</param>
        /// <param name="pAvailableCanisters">Indexes of the available canisters</param>
        /// <param name="pFavoriteCircuit">Favorite circuit for first component</param>
        /// <returns></returns>
        public override bool DispenserMultiCanisterCustomOptimization(VDispenser pDrv, DispensingFormula pFormula, int pIndex, ref int pFavoriteCircuit,List<int> pAvailableCanisters)
        {
            // Returns true after rewriting pFormula[pIndex] to repeat a stored combined
            // multicanister dispense, so the later combined pass finds its record. Any other
            // outcome, including an exception, returns false.
            bool bRetValue = false;
            try
            {
                if (pDrv is SHDDispenser)
                {
                    SHDDispenser myDrv = (SHDDispenser) pDrv;
                    if (pFormula.DispensingType == E_DispensingType.Combined)
                    {
                        try
                        {
                            // Candidates are records in pDrv's CombinedOk that match the colorant
                            // code, millilitres and grams. They are tried in the order returned
                            // until one fits.
                            List<int> myDispensedQuantity = myDrv.CombinedOk.FindDispensedQuantity(
                                pFormula[pIndex].ColorantCode, pFormula[pIndex].ReqMl, pFormula[pIndex].ReqG);
                            for (int i = 0; i < myDispensedQuantity.Count && !bRetValue; i++)
                            {
                                bool bCanistersAvailable = false;
                                CombinedDispenseData myDispenseData = myDrv.CombinedOk[myDispensedQuantity[i]];
                                // A record is usable only if it is multicanister and each of its
                                // canisters matches an available canister, an index into
                                // pDrv.Canisters, whose local data can dispense the recorded
                                // millilitres. Single-circuit records are never chosen here.
                                if (myDispenseData.FormulaComp.IsMultiCanister)
                                {
                                    bCanistersAvailable = true;
                                    for (int m = 0; m < myDispenseData.FormulaComp.CanisterList.Count && bCanistersAvailable; m++)
                                    {
                                        bCanistersAvailable = false;
                                        for (int j = 0; j < pAvailableCanisters.Count && !bCanistersAvailable; j++)
                                        {
                                            if (myDispenseData.FormulaComp.CanisterList[m].Circuit == pDrv.Canisters[pAvailableCanisters[j]].Circuit &&
                                                pDrv.Canisters[pAvailableCanisters[j]].LocalData.CanDispense(myDispenseData.FormulaComp.CanisterList[m].DispMl))
                                            {
                                                bCanistersAvailable = true;
                                            }
                                        }
                                    }
                                }
                                if (bCanistersAvailable)
                                {
                                    // The formula row takes the record's main circuit and a fresh
                                    // copy of its canister list, with circuits and requested
                                    // millilitres; pFavoriteCircuit returns the main circuit.
                                    pFavoriteCircuit = myDispenseData.FormulaComp.Circuit;
                                    //NormalDispense so change Formula;
                                    pFormula[pIndex].Circuit = myDispenseData.FormulaComp.Circuit;
                                    if (pFormula[pIndex].CanisterList == null)
                                    {
                                        pFormula[pIndex].CanisterList = new DispensingCanisterList();
                                    }
                                    pFormula[pIndex].CanisterList.Clear();
                                    for (int j = 0; j < myDispenseData.FormulaComp.CanisterList.Count; j++)
                                    {
                                        DispensingCanister myCanTmp = myDispenseData.FormulaComp.CanisterList[j];
                                        pFormula[pIndex].CanisterList.Add(
                                            new DispensingCanister(pFormula[pIndex].CanisterList, myCanTmp.Circuit, myCanTmp.ReqMl));
                                    }
                                    bRetValue = true;
                                }
                            }
                        }
                        catch
                        {
                            bRetValue = false;
                        }
                    }
                }
            }
            catch
            {
                bRetValue = false;
            }
            return bRetValue;
        }

        #region Events on dispenser
        /// <summary>
        /// Raised when the dispenser status has been refreshed
        /// </summary>
        public override event StatusRefreshedEventHandler StatusRefreshed;
 
 
         /// <summary>
        /// Raise the StatusRefreshed event with the last read status
        /// </summary>
        protected override void OnStatusRefreshed()
        {
            // Passes the current _Status. Handlers run synchronously on the thread that refreshed,
            // which inside the wait loops is the caller's thread.
            if (this.StatusRefreshed != null)
            {
                this.StatusRefreshed(this, new StatusRefreshedEventArgs(this._Status));
            }
        }
        #endregion

        #region New
        /// <summary>
        /// New dispenser calibration method
        /// </summary>
        public virtual SHDCalibrationDataList Calibration
        {
            get
            {
                // The base field must hold an SHDCalibrationDataList or the cast fails;
                // OnInitializeClass and OpenConnection both store one.
                return (SHDCalibrationDataList)this._Calibration;
            }
            set
            {
                this._Calibration = value;
            }
        }
        /// <summary>
        /// New: Dispenser board free running counter ON/OFF
        /// </summary>
        public SHDGetFreeRunningCounterResult GetFreeRunningCounter()
        {
            try
            {
                return this._Drv.GetFreeRunningCounter();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public SHDCmdResult ResetFreeRunningCounter()
        {
            try
            {
                return this._Drv.ResetFreeRunningCounter();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Apply manual commands and agitation settings required by the new dispenser mode
        /// </summary>
        protected override E_DispenserMode OnDispenserModeChanging(E_DispenserMode pNewMode)
        {
            try
            {
                // The old mode is used only to decide the cup wait. The method returns pNewMode
                // when both writes succeed and Error when either fails.
                E_DispenserMode iRetValue = this._Mode;

                //Antiefficient for correct create timing...........
                this._CombinedOK.RemoveOldItems(this._KeepCombinedMinutes);

                //Old CloseCup before command
                if (iRetValue == E_DispenserMode.ReadyToDispense)
                {
                    // When leaving ReadyToDispense with the cup sensor enabled, waits
                    // ClosingCupWaitingTime ms before any command is written.
                    if (this._Settings.CupSensorEnable) System.Threading.Thread.Sleep(this._ClosingCupWaitingTime);
                }
                // Every mode starts from all outputs disabled. ReadyToDispense turns agitation off
                // and opens the cup when the cup sensor is enabled, Alarm turns agitation off,
                // StandBy turns it on, and other modes leave agitation as it was.
                this._ManualCommands.SetAllDisabled();
                switch (pNewMode)
                {
                    case E_DispenserMode.ReadyToDispense:
                        this._Agitation.Enable = false;
                        if (this._Settings.CupSensorEnable)
                        {
                            this._ManualCommands.OpenCup = true;
                        }
                        break;
                    case E_DispenserMode.Alarm:
                        this._Agitation.Enable = false;
                        break;
                    case E_DispenserMode.StandBy:
                        this._Agitation.Enable = true;
                        break;
                    case E_DispenserMode.Undefined:
                    default:
                        break;
                }
                bool bOperationOk = true;
                // Both writes are always attempted, even if the first one fails.
                SHDCmdResult myRetValue = this.WriteManualCommands();
                if (myRetValue.eResult != E_MessageResult.Ok) bOperationOk = false;
                myRetValue = this.WriteAgitation();
                if (myRetValue.eResult != E_MessageResult.Ok) bOperationOk = false;

                if (bOperationOk)
                {
                    iRetValue = pNewMode;
                }
                else
                {
                    iRetValue = E_DispenserMode.Error;
                }
                return iRetValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        protected override void OnInitializeClass()
        {
            // Creates the purge settings and the calibration list, and subscribes to the slave
            // connection event of the driver that exists at this point.
            base.OnInitializeClass();
            this._PurgeSettings = new PurgeSettingsList(this);
            this._Calibration = new SHDCalibrationDataList(this);
            this._Drv.SlaveConnectionChanged += new SlaveConnectionChangedEventHandler(Drv_SlaveConnectionChanged);
        }
        #endregion
        #endregion

   
    }
}
