/*
 * Drives a dispensing board over a serial command protocol. Each command method builds an
 * SPMessage from a one-character command name plus packed argument bytes, sends it through the
 * shared SMSPMaster in _SPDrv, and copies the send outcome into a result object. Methods that read
 * data parse the slave response byte by byte from _SPDrv.FirstDataPosition, and only when the
 * transfer succeeded. Speeds are clamped between MinSpeed and MaxDispensingSpeed, or MaxSpeed for
 * manual commands, before packing. DemoMode, set by the OpenConnection overloads, makes each
 * message-building command return success without touching the port, and _SPDrv's
 * connection-change events are re-raised to this class's subscribers.
 */
using System;
using System.Text;
using HERO_VirtualDrv;

namespace JalmeZa
{
    /// <summary>
    /// Commands, connection calls and Dispose all act on whichever SMSPMaster _SPDrv holds at that
    /// moment, so replacing it through SPDrv redirects every later call.
    /// </summary>
    public class SHDBoardCmdDrv : IDisposable
    {
        /*** Properties ***/

        #region Properties

        private SMSPMaster _SPDrv = new SMSPMaster();
        /// <summary>
        /// Replacing the master here does not move the SlaveConnectionChanged subscription made in
        /// InitializeClass. The old instance stays subscribed and the new one is not, and Dispose
        /// only disposes the instance currently held.
        /// </summary>
        public virtual SMSPMaster SPDrv
        {
            get { return _SPDrv; }
            set { _SPDrv = value; }
        }

        /// <summary>
        /// Every command reads this before it builds a message. The OpenConnection overloads that
        /// take a demo flag overwrite it, so setting DemoMode and then calling one of those
        /// overloads leaves the value passed to that overload.
        /// </summary>
        private bool _DemoMode; 
        public virtual bool DemoMode
        {
            get { return _DemoMode; }
            set { _DemoMode = value; }
        }

        private byte _MinSpeed = 15; // Speed 15 -> ~2 rev/sec
        /// <summary>
        /// Lower clamp for agitation and dispense speeds, and for the manual motor speed when the
        /// motor is on. Nothing ties it to the upper limits, so a minimum above the maximum lets
        /// the upper clamp, applied second, win: with MinSpeed 100 and MaxDispensingSpeed 50, a
        /// request of 10 becomes 100 and then 50.
        /// </summary>
        public byte MinSpeed
        {
            get { return _MinSpeed; }
            set { _MinSpeed = value; }
        }

        /// <summary>
        /// Upper clamp used by ManualCommands, and the ceiling that MaxDispensingSpeed is cut down
        /// to whenever it is read.
        /// </summary>
        private byte _MaxSpeed = 255;
        public byte MaxSpeed
        {
            get { return _MaxSpeed; }
            set { _MaxSpeed = value; }
        }

        private byte _MaxDispensingSpeed = 204; // 10 rev/sec
        public byte MaxDispensingSpeed
        {
            // Reading the property clamps the stored value to _MaxSpeed and keeps the clamped
            // value. Lowering MaxSpeed to 150 makes this read 150 from then on, and raising
            // MaxSpeed back to 255 still leaves 150 until this property is set again.
            get
            {
                if (_MaxDispensingSpeed > _MaxSpeed)
                {
                    _MaxDispensingSpeed = _MaxSpeed;
                }
                return _MaxDispensingSpeed;
            }
            set { _MaxDispensingSpeed = value; }
        }

        #endregion

        /*** Constructor ***/

        #region Constructor

        public SHDBoardCmdDrv()
        {
            // InitializeClass is virtual and called here, so an override in a derived class runs
            // before that class's own constructor body.
            InitializeClass();
        }

        #endregion

        /*** Public Methods ***/

        #region Public Methods

        protected virtual void InitializeClass()
        {
            // Forwards connection changes of the master held at construction time. This is the
            // only place a subscription is made, so a master assigned later through SPDrv is never
            // subscribed.
            _SPDrv.SlaveConnectionChanged += new SlaveConnectionChangedEventHandler(SPDrv_SlaveConnectionChanged);
        }

        /// <summary>
        /// Sends command R with a 6-byte payload in this order: TimeOn (2 bytes), TimeOff (2
        /// bytes), Speed (1 byte) and a flag byte. GetAutomaticAgition reads the same layout back
        /// with lower-case r, so the two must change together.
        /// </summary>
        public virtual SHDCmdResult SetAutomaticAgitation(CmdAutomaticAgitationArgs pAutoAgitation)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "R"; // SET AUTO AGITATION OPTIONS
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                // The speed clamp runs before the demo check, so the argument's Speed is adjusted
                // even in demo mode. With MinSpeed 15 and MaxDispensingSpeed 204, a requested 5
                // becomes 15 and 250 becomes 204.
                if (pAutoAgitation.Speed < _MinSpeed) // Check range
                {
                    pAutoAgitation.Speed = _MinSpeed;
                }
                if (pAutoAgitation.Speed > MaxDispensingSpeed)
                {
                    pAutoAgitation.Speed = MaxDispensingSpeed;
                }
                
                // Demo mode returns success without sending. CmdExecuted and the send fields stay
                // unassigned, and each command below takes the same shortcut.
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
                // The 2-byte times are packed ahead of the speed, which is the order
                // GetAutomaticAgition expects when it parses the reply.
                SPMessage MsgToSend = new SPMessage(CommandName);
                MsgToSend.Add(Conversion.IntToByteArray(pAutoAgitation.TimeOn, 2)); // Time On [ms] if applies
                MsgToSend.Add(Conversion.IntToByteArray(pAutoAgitation.TimeOff, 2)); // Time Off [ms] if applies
                MsgToSend.Add(pAutoAgitation.Speed); // Speed
                
                SendMessageResult msgSendResults;

                // Flag
                byte flag = 0;
                // NOfGroups is forced into 1..3 before the flag is built, so 0 becomes 1 and 5
                // becomes 3. The count itself is never sent; it is only encoded as bits 1 and 2 of
                // the flag.
                if (pAutoAgitation.NOfGroups < 1)
                {
                    pAutoAgitation.NOfGroups = 1;
                }
                if (pAutoAgitation.NOfGroups > 3)
                {
                    pAutoAgitation.NOfGroups = 3;
                }
                if (pAutoAgitation.Enable) // Flag bit 0 => enable/disable
                {
                    flag = 1;
                }
                else
                {
                    flag = 0;
                }
                // Group bits are cumulative: 2 groups set bit 1, and 3 groups set bits 1 and 2.
                // With Enable true and 3 groups the flag is 1+2+4 = 7, and with Enable false and 2
                // groups it is 2.
                if (pAutoAgitation.NOfGroups > 1) // Flag bit 1 => stir group 2
                {
                    flag = (byte)(flag + 2);
                }
                if (pAutoAgitation.NOfGroups > 2) // Flag bit 2 => stir group 3
                {
                    flag = (byte)(flag + 4);
                }
                MsgToSend.Add(flag);

                // Send message and verify response
                msgSendResults = _SPDrv.SendMessage(MsgToSend);
                // Copies the transfer outcome into the result. CmdExecuted is true only when the
                // master reports MsgTransSuccess, and the board's NACK code is cast to the mixer
                // NACK enum unchanged. Every command below ends with the same mapping.
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                // Any exception thrown while packing or sending ends here and is returned inside
                // the result rather than propagated. CmdExecuted is left unassigned on this path.
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Sends bare command T with no payload and parses no response, so only the transfer
        /// outcome is reported.
        /// </summary>
        public virtual SHDCmdResult DoTare()
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "T"; // TARE/ZERO
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// The lift enum is cast to a single byte, so only the low 8 bits of its value reach the
        /// board.
        /// </summary>
        public virtual SHDCmdResult DoLift(E_SMSPLiftArg pMovementType)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "L"; // ELEVATOR COMMAND
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
                SPMessage MsgToSend = new SPMessage(CommandName);
                MsgToSend.Add((byte)pMovementType); // Elevator movement
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }      
        
        /// <summary>
        /// Command V's payload is speed (1 byte), initial recirculation time (2 bytes), then
        /// exactly 8 slots of a 3-byte step count plus a 1-byte circuit. That is 35 bytes in all,
        /// however many components were given.
        /// </summary>
        public virtual SHDCmdResult SetVolumetricDispenseData(CmdVolumetricDispenseArgs pComps)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "V"; // SET DISPENSING OPTIONS
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                // Check range
                if (pComps.Count == 0 || pComps.Count > 8)
                {
                    // A count of 0 or more than 8 is rejected before the demo check. Even demo
                    // mode then reports MessageBoardArgumentsError with NotValidArg, and nothing
                    // is sent.
                    result.eResult = E_MessageResult.MessageBoardArgumentsError;
                    result.NACKErrorCode = E_SMSPMixerNackErrorCodes.NotValidArg;
                    result.CmdExecuted = false;
                    return result;
                }
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }

                // Unlike SetAutomaticAgitation, the speed here is clamped only after the demo
                // check, so in demo mode Speed is left as passed.
                if (pComps.Speed < _MinSpeed) // Check range
                {
                    pComps.Speed = _MinSpeed;
                }
                if (pComps.Speed > MaxDispensingSpeed)
                {
                    pComps.Speed = MaxDispensingSpeed;
                }
               
                SPMessage MsgToSend = new SPMessage(CommandName);
                MsgToSend.Add(pComps.Speed); // speed
                MsgToSend.Add(Conversion.IntToByteArray(pComps.InitRecTime, 2)); // Int recirculation time
                // Real components fill the first Count slots in index order, and each Steps value
                // is packed into 3 bytes.
                for (int i = 0; i < pComps.Count; i++)
                {
                    MsgToSend.Add(Conversion.IntToByteArray(pComps[i].Steps, 3)); // Stepper counter
                    MsgToSend.Add(pComps[i].Circuit); // Select Dispensing circuit
                }
                // Unused slots are padded with zero steps and circuit 0, so the board always
                // receives 8 slots. With Count 3, slots 3 to 7 are all zeros.
                for (int i = pComps.Count; i < 8; i++)
                {
                    MsgToSend.Add(Conversion.IntToByteArray(0, 3)); // Stepper counter
                    MsgToSend.Add((byte)0); // Select Dispensing circuit
                }
                
                SendMessageResult msgSendResults;
                // Send message and verify response
                msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// Command P's payload is circuit (1), low-speed threshold weight (3), low speed (1), high
        /// speed (1), initial recirculation time (2), target weight (3) and flags (1), 12 bytes in
        /// all. Both weights are packed with DoubleToByteArray(x, 3, 2), the same form GetStatus
        /// uses to read weight back.
        /// </summary>
        public virtual SHDCmdResult SetGravimetricDispenseData(CmdGravimetricDispenseArgs pComp)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "P"; // DispenSe Gravimetric
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }

                // Check range
                if (pComp.LowSpeed < _MinSpeed) 
                {
                    pComp.LowSpeed = _MinSpeed;
                }
                if (pComp.HighSpeed < _MinSpeed)
                {
                    pComp.HighSpeed = _MinSpeed;
                }
                // Each speed is clamped on its own, and LowSpeed and HighSpeed are not compared
                // with each other. As in SetVolumetricDispenseData, clamping happens only after
                // the demo check.
                if (pComp.LowSpeed > MaxDispensingSpeed)
                {
                    pComp.LowSpeed = MaxDispensingSpeed;
                }
				if (pComp.HighSpeed > MaxDispensingSpeed)
                {
                    pComp.HighSpeed = MaxDispensingSpeed;
                }

                SPMessage MsgToSend = new SPMessage(CommandName);
                MsgToSend.Add(pComp.Circuit); // Select Dispensing circuit
                MsgToSend.Add(Conversion.DoubleToByteArray(pComp.LowSpeedThresholdG, 3, 2)); // Restart weight

                MsgToSend.Add(pComp.LowSpeed); // Speed
                MsgToSend.Add(pComp.HighSpeed); // Speed at init of weighment
                MsgToSend.Add(Conversion.IntToByteArray(pComp.InitRecTime, 2)); // Int recirculation time
                MsgToSend.Add(Conversion.DoubleToByteArray(pComp.WeightG, 3, 2)); // Dispense Weight
               
                // Only bit 0 of the flag byte is used: it is 1 when StopMotor is set and 0
                // otherwise.
                byte flags = 0;
                if (pComp.StopMotor)
                {
                    flags= 1;
                }
                MsgToSend.Add(flags); // Dispensing flags

                SendMessageResult msgSendResults;
                // Send message and verify response
                msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        public virtual SHDCmdResult StartDispense()
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "S"; // START DISPENSING
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
               
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Sends bare command A through the three-argument SendMessage overload with both flags
        /// true. GetStatus, GetVersion, GetAutomaticAgition and GetFreeRunningCounter use the same
        /// form; every other command uses the single-argument form.
        /// </summary>
        public virtual SHDCmdResult Abort()
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "A"; // ABORT
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
              
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend, true, true);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Sends bare command Y with no payload, so only the transfer outcome is reported.
        /// </summary>
        public virtual SHDCmdResult RestoreAlarm()
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "Y"; // Restore Alarm
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
              
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Command s is lower case and distinct from S in StartDispense. Its payload is elevator up
        /// timeout (2), elevator down timeout (2), option flags (1), then scale type, scale end
        /// character and scale timeout as one byte each, 8 bytes in all.
        /// </summary>
        public virtual SHDCmdResult Setup(CmdSetupArgs pSetupCmd)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "s"; // SETUP
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
               
                SPMessage MsgToSend = new SPMessage(CommandName);
                ////////////////////
                ///GENERAL SETUP///
                //////////////////
                byte OptionFlags = 0;
                // Each enabled option sets one bit: can sensor bit 0, cup sensor bit 1, elevator
                // bit 2, scale bit 3 and encoder bit 4. Enabling the can sensor and the scale
                // gives 1+8 = 9, and enabling all five gives 31.
                if (pSetupCmd.CanSensorEnable) // Options Flag for sensors and dispensing type (volumetric or gravimetric)
                {
                    OptionFlags++;
                }
                if (pSetupCmd.CupSensorEnable)
                {
                    OptionFlags = (byte)(OptionFlags + 2);
                }
                if (pSetupCmd.ElevatorEnable) // Elevator present
                {
                    OptionFlags = (byte)(OptionFlags + 4);
                }
                if (pSetupCmd.ScaleEnable)
                {
                    OptionFlags = (byte)(OptionFlags + 8);
                }
                if (pSetupCmd.EncoderEnable)
                {
                    OptionFlags = (byte)(OptionFlags + 16);
                }
                MsgToSend.Add(Conversion.IntToByteArray(pSetupCmd.TimeOutElevatorUp, 2)); // Elevator up time [ms]
                MsgToSend.Add(Conversion.IntToByteArray(pSetupCmd.TimeOutElevatorDown, 2)); // Elevator down time [ms]
                MsgToSend.Add(OptionFlags); // Options Flag
                // The three scale values are cast to byte, so only their low 8 bits are sent.
                MsgToSend.Add((byte)pSetupCmd.ScaleType); // Scale
                MsgToSend.Add((byte)pSetupCmd.ScaleEndChar); // Scale endchar
                MsgToSend.Add((byte)pSetupCmd.ScaleTimeOut); // Scale timeout

                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// Sends the fixed text through Print with pSync false, so the sync byte is 0. It inherits
        /// Print's demo handling and result. Print has its own catch, so the catch here only sees
        /// failures outside that call.
        /// </summary>
        public SHDCmdResult PrintSIRForMettlerScale()
        {
           SHDCmdResult result= new SHDCmdResult();
           try
           {
               SPMessage msg = new SPMessage("SIR\r\n");
               result= Print(false, msg);
           }
           catch (Exception ex)
           {
               result.eResult = E_MessageResult.MessageRunTimeException;
               result.RunTimeException = ex;
           }
           return result;
        }

        /// <summary>
        /// Command p's payload is a sync byte (1 when pSync is true, else 0), one length byte, then
        /// the bytes of pMsg.
        /// </summary>
        public virtual SHDCmdResult Print(bool pSync, SPMessage pMsg)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "p"; // PRINT
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
                SPMessage MsgToSend = new SPMessage(CommandName);
                byte pSyncPrint = 0;
                if (pSync) // sinchronizated with slave response
                {
                    pSyncPrint = 1;
                }
                MsgToSend.Add(pSyncPrint);
                // The size travels as a single byte, so it matches the payload only for messages
                // of up to 255 bytes.
                MsgToSend.Add((byte)(pMsg.MsgByteArray.Length)); // size of printing string
                MsgToSend.Add(pMsg); // printing message         
                
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Command M's payload is the OpenEv flags packed by BoolBitArrayToByteArray with length 3,
        /// then motor speed (1 byte), the agitator and motor flag byte (1 byte) and the AuxOut flag
        /// byte (1 byte).
        /// </summary>
        public virtual SHDCmdResult ManualCommands(CmdManualCommandsArgs pManCmd)
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "M"; // MANUAL
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
               
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Open EV flags to byte
                MsgToSend.Add(Conversion.BoolBitArrayToByteArray(pManCmd.OpenEv, 3));
                
                // Motor speed   
                if (pManCmd.MotorSpeed < _MinSpeed && pManCmd.MotorOn)
                {
                    pManCmd.MotorSpeed = _MinSpeed;
                }
                if (pManCmd.MotorSpeed > _MaxSpeed && pManCmd.MotorOn)
                {
                    pManCmd.MotorSpeed = _MaxSpeed;
                }
                // The speed is clamped to MinSpeed..MaxSpeed only when MotorOn is true, and the
                // upper limit here is MaxSpeed, not MaxDispensingSpeed. With the motor off the
                // value is sent as passed, for example 0.
                MsgToSend.Add(pManCmd.MotorSpeed);

                // Agitator flags and motor on
                SendMessageResult msgSendResults;
                byte agitatorFlag = Conversion.BoolBitArrayToByte(pManCmd.AgitatorOn);
                if (pManCmd.MotorOn)
                {
                    // Bit 5 (value 32) of the agitator byte carries the motor-on state and is
                    // combined with OR. Agitator flags 3 with the motor on become 35.
                    agitatorFlag = (byte)(agitatorFlag | 32);
                }
                MsgToSend.Add(agitatorFlag);

                // aux out flags to byte
                MsgToSend.Add(Conversion.BoolBitArrayToByte(pManCmd.AuxOut));
               
                // Send message and verify response
                msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
        
        /// <summary>
        /// Parses the layout SetAutomaticAgitation writes (TimeOn, TimeOff, Speed, then the flag
        /// byte), starting at FirstDataPosition. AgitationData is filled only on MsgTransSuccess
        /// and otherwise keeps the values SHDGetAutomaticAgitationResult starts with.
        /// </summary>
        public virtual SHDGetAutomaticAgitationResult GetAutomaticAgition()
        {
            SHDGetAutomaticAgitationResult result=new SHDGetAutomaticAgitationResult();
            try
            {
                string CommandName = "r"; // GET AUTO AGITATION OPTIONS
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;

                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;

                }
                SPMessage MsgToSend = new SPMessage(CommandName);
                
                SendMessageResult msgRcvResults=_SPDrv.SendMessage(MsgToSend, true, true);
                if (msgRcvResults.eResult == E_MessageResult.MsgTransSuccess)
                {
                    SPMessage rcvMsg = msgRcvResults.MsgDataSlaveResponse;
                    int i = _SPDrv.FirstDataPosition;
                    result.AgitationData.TimeOn = Conversion.ByteArrayToInt(rcvMsg.GetMsgByteArray(i, 2)); // uC Time On [ms] if applies
                    i = i + 2;
                    result.AgitationData.TimeOff = Conversion.ByteArrayToInt(rcvMsg.GetMsgByteArray(i, 2)); // uC Time Off [ms] if applies
                    i = i + 2;
                    result.AgitationData.Speed = rcvMsg.MsgByteArray[i];
                    i++;
                    // Bit 2 takes priority over bit 1 when decoding the group count. A flag of 7
                    // gives 3 groups, 3 gives 2, 4 gives 3 even without bit 1, and 0 or 1 gives 1.
                    // Enable comes from bit 0.
                    result.AgitationData.NOfGroups = 1;
                    if ((rcvMsg.MsgByteArray[i] & 2) > 0)
                    {
                        result.AgitationData.NOfGroups= 2;
                    }
                    if ((rcvMsg.MsgByteArray[i] & 4) > 0)
                    {
                        result.AgitationData.NOfGroups = 3;
                    }
                    result.AgitationData.Enable = (rcvMsg.MsgByteArray[i] & 1) > 0; 
                }

                // Send message and verify response
                result.SendMsgResult = msgRcvResults;
                result.eResult = msgRcvResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgRcvResults.NackErrorCode;
                result.RunTimeException = msgRcvResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// Returns 24 boolean flags decoded from a 3-byte value in the response to command G.
        /// </summary>
        public virtual SHDGetAvailableEvResult GetAvailalbeEv()
        {
            SHDGetAvailableEvResult result=new SHDGetAvailableEvResult();
            try
            {
                string CommandName = "G"; // EV AVAILABLE
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }

                SPMessage MsgToSend = new SPMessage(CommandName);
                SendMessageResult msgRcvResults;
                // Saves the master's inter-frame time and receive timeout, raises them to at least
                // 500 and 1000 for this one exchange, and restores the saved values once
                // SendMessage returns. Values already above those floors are kept, so an
                // inter-frame time of 800 stays 800.
                int tInterF = _SPDrv.TimeInterFrame;
                int tTimeOutOnRcv = _SPDrv.TimeOutOnReceive;
                if (_SPDrv.TimeInterFrame < 500)
                {
                    _SPDrv.TimeInterFrame = 500;
                }
                if(_SPDrv.TimeOutOnReceive  < 1000)
                {
                    _SPDrv.TimeOutOnReceive=1000;
                }
                msgRcvResults = _SPDrv.SendMessage(MsgToSend);
                _SPDrv.TimeInterFrame = tInterF;
                _SPDrv.TimeOutOnReceive = tTimeOutOnRcv;
                if (msgRcvResults.eResult == E_MessageResult.MsgTransSuccess)
                {
                    SPMessage rcvMsg = msgRcvResults.MsgDataSlaveResponse;
                    int i = _SPDrv.FirstDataPosition;
                    // The 3 bytes give an integer in 0..16777215, which IntToBoolBitArray spreads
                    // over 24 flags, one per bit.
                    int evCounter = Conversion.ByteArrayToInt(rcvMsg.MsgByteArray, i, 3);
                    result.Ev = Conversion.IntToBoolBitArray(evCounter, 24);
                }

                // Send message and verify response
                result.SendMsgResult = msgRcvResults;
                result.eResult = msgRcvResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgRcvResults.NackErrorCode;
                result.RunTimeException = msgRcvResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;

        }

        /// <summary>
        /// Parses seven consecutive response bytes from FirstDataPosition, turning each into a bit
        /// array with ByteToBoolBitArray. The order is P1 upper inputs, 74HC244 inputs, four
        /// expansion output bytes, then the CPU port byte. The arrays stay unassigned when the
        /// transfer fails.
        /// </summary>
        public virtual SHDGetIOResult GetIOStatus()
        {
            SHDGetIOResult result = new SHDGetIOResult();
            try
            {
                string CommandName = "i"; // GET I/O
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }

                SPMessage MsgToSend = new SPMessage(CommandName);
                SendMessageResult msgSendResults;
                msgSendResults = _SPDrv.SendMessage(MsgToSend);
                if (msgSendResults.eResult == E_MessageResult.MsgTransSuccess)
                {

                    SPMessage rcvMsg = msgSendResults.MsgDataSlaveResponse;
                    int i = _SPDrv.FirstDataPosition;
                    result.P1upInputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // P1 Upper Inputs
                    i++;
                    result.HC244Inputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // 74HC244 Inputs
                    i++;
                    result.Exp0Outputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // Expansion 0 Outputs
                    i++;
                    result.Exp1Outputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // Expansion 1 Outputs
                    i++;
                    result.Exp2Outputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // Expansion 2 Outputs
                    i++;
                    result.Exp3Outputs = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // Expansion 3 Outputs
                    i++;
                    result.P0CPU = Conversion.ByteToBoolBitArray(rcvMsg.MsgByteArray[i]); // Upper Port CPU Outputs
                }
                
                // Send message and verify response
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// Demo mode returns a fixed idle picture: StandBy, no alarm flags and both sensors true.
        /// Weight, Encoder and ScaleImage are not set on that path.
        /// </summary>
        public virtual SHDGetStatusResult GetStatus()
        {
            SHDGetStatusResult result = new SHDGetStatusResult();
            try
            {
                string CommandName = "F"; // GET STATUS
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;

                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    result.StatusEnum = E_SMSPStatus.StandBy;
                    result.AlarmFlags = 0;
                    result.CanSensor = true;
                    result.CupSensor = true;
                    return result;

                }
                SPMessage MsgToSend = new SPMessage(CommandName);
                SendMessageResult msgRcvResults;
                msgRcvResults = _SPDrv.SendMessage(MsgToSend, true,true);
                if (msgRcvResults.eResult == E_MessageResult.MsgTransSuccess)
                {
                    SPMessage rcvMsg = msgRcvResults.MsgDataSlaveResponse;
                    // Layout relative to FirstDataPosition f: status at f, alarm flags at
                    // f+1..f+2, weight at f+3..f+5, encoder at f+6..f+8, P1 inputs at f+9, HC244
                    // inputs at f+10, scale buffer length at f+11, and that many scale bytes from
                    // f+12.
                    int i = _SPDrv.FirstDataPosition;
                    result.Status = rcvMsg.MsgByteArray[i]; // Status
                    i++;
                    result.AlarmFlags = Conversion.ByteArrayToInt(rcvMsg.MsgByteArray, i, 2); // Alarm flags
                    i = i + 2;
                    result.Weight = Conversion.ByteArrayToDouble(rcvMsg.MsgByteArray, i, 3, 2); // weight
                    i = i + 3;
                    result.Encoder = Conversion.ByteArrayToInt(rcvMsg.MsgByteArray, i, 3); // encoder pulses
                    i = i + 3;
                    result.P1InputFlags = rcvMsg.MsgByteArray[i];//Port 1 inputs flags
                    i++;
                    result.Hc244InputFlags = rcvMsg.MsgByteArray[i];//HC244 inputs flags
                    i++;
                    // The single length byte sizes the scale image, so the image holds from 0 to
                    // 255 bytes.
                    int ScaleBufferSize = rcvMsg.MsgByteArray[i];
                    i++;
                    result.ScaleImage.Add(rcvMsg.GetMsgByteArray(i,ScaleBufferSize));
                    // The weight check runs after parsing. A weight whose value times 100,
                    // truncated to int, equals 0xFFFFFF (all 24 bits of the 3-byte field set) is
                    // reported as 0 instead.
                    if ((int)(result.Weight * 100) == 0xFFFFFF ) // indication of weighment error
                    {
                        result.Weight = 0;
                    }
                }

                // Send message and verify response
                result.SendMsgResult = msgRcvResults;
                result.eResult = msgRcvResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgRcvResults.NackErrorCode;
                result.RunTimeException = msgRcvResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }
              
        /// <summary>
        /// Reads five single-byte fields in order: number, release, day, month and year. The year
        /// is one byte, so it arrives as a value in 0..255.
        /// </summary>
        public virtual SHDGetVersionResult GetVersion()
        {
            SHDGetVersionResult result = new SHDGetVersionResult();
            try
            {
                string CommandName = "w"; // GET VERSION
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;

                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;

                }
                SPMessage MsgToSend = new SPMessage(CommandName);

                SendMessageResult msgRcvResults = _SPDrv.SendMessage(MsgToSend, true, true);
                if (msgRcvResults.eResult == E_MessageResult.MsgTransSuccess)
                {
                    SPMessage rcvMsg = msgRcvResults.MsgDataSlaveResponse;
                    int i = _SPDrv.FirstDataPosition;
                    result.VersionNumber = rcvMsg.MsgByteArray[i]; // Version number
                    i++;
                    result.VersionRelease = rcvMsg.MsgByteArray[i]; // Release number
                    i++;
                    result.VersionDay = rcvMsg.MsgByteArray[i]; // Date (Day)
                    i++;
                    result.VersionMonth = rcvMsg.MsgByteArray[i]; // Date (Month)
                    i++;
                    result.VersionYear = rcvMsg.MsgByteArray[i]; // Date (Year)
                    i++;
                }
                // Send message and verify response
                result.SendMsgResult = msgRcvResults;
                result.eResult = msgRcvResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgRcvResults.NackErrorCode;
                result.RunTimeException = msgRcvResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
            
        }

        /// <summary>
        /// Upper-case Q here and lower-case q in GetFreeRunningCounter differ only in case, so the
        /// command letter must keep its case.
        /// </summary>
        public virtual SHDCmdResult ResetFreeRunningCounter()
        {
            SHDCmdResult result = new SHDCmdResult();
            try
            {
                string CommandName = "Q"; // RESET FREE RUNNING TMR
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode; 
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
               
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend);
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }

        /// <summary>
        /// Reads a 4-byte counter from FirstDataPosition. When the transfer fails,
        /// FreeRunningCounter keeps its default.
        /// </summary>
        public virtual SHDGetFreeRunningCounterResult GetFreeRunningCounter()
        {
            SHDGetFreeRunningCounterResult result = new SHDGetFreeRunningCounterResult();
            try
            {
                string CommandName = "q"; // GET FREE RUNNING TMR
                result.stCmd = CommandName;
                result.InDemoMode = _DemoMode;
                
                if (_DemoMode) // DemoMode
                {
                    result.eResult = E_MessageResult.MsgTransSuccess;
                    return result;
                }
                
                SPMessage MsgToSend = new SPMessage(CommandName);
                // Send message and verify response
                SendMessageResult msgSendResults = _SPDrv.SendMessage(MsgToSend, true, true);
                if (msgSendResults.eResult == E_MessageResult.MsgTransSuccess)
                {
                    SPMessage rcvMsg = msgSendResults.MsgDataSlaveResponse;
                    int i = _SPDrv.FirstDataPosition;
                    result.FreeRunningCounter = Conversion.ByteArrayToInt(rcvMsg.MsgByteArray, i, 4); // Counter                    
                }
                // Send message and verify response
                result.SendMsgResult = msgSendResults;
                result.eResult = msgSendResults.eResult;
                result.NACKErrorCode = (E_SMSPMixerNackErrorCodes)msgSendResults.NackErrorCode;
                result.RunTimeException = msgSendResults.RunTimeException;
                result.CmdExecuted = (result.eResult == E_MessageResult.MsgTransSuccess);
            }
            catch (Exception ex)
            {
                result.eResult = E_MessageResult.MessageRunTimeException;
                result.RunTimeException = ex;
            }
            return result;
        }


        /// <summary>
        /// Keeps the current DemoMode; call the two-argument overload to change it while opening.
        /// </summary>
        public virtual bool OpenConnection(string pSerialPortName)
        {
            return OpenConnection(pSerialPortName,_DemoMode);
        }

        /// <summary>
        /// Sets DemoMode before anything else. When the flag is true, this returns true without
        /// opening a port and all later commands skip the port. Otherwise the master's result is
        /// returned, and exceptions propagate to the caller.
        /// </summary>
        public virtual bool OpenConnection(string pPortName, bool pDemoMode)
        {
            try
            {
                _DemoMode = pDemoMode;
                if (!_DemoMode)
                {
                    return _SPDrv.OpenConnection(pPortName);
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public virtual bool OpenConnection(int pSerialPortNNumber)
        {
            return OpenConnection(pSerialPortNNumber,_DemoMode);
        }

        /// <summary>
        /// Same as the string overload, except that the master opens the port by number.
        /// </summary>
        public virtual bool OpenConnection(int pPortNumber, bool pDemoMode)
        {
            try
            {
                _DemoMode = pDemoMode;
                if (!_DemoMode)
                {
                    return _SPDrv.OpenConnection(pPortNumber);
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public virtual bool OpenConnection()
        {
            return OpenConnection( _DemoMode);
        }

        /// <summary>
        /// Opens the master's port with no name or number given, using the same demo handling as
        /// the other overloads.
        /// </summary>
        public virtual bool OpenConnection(bool pDemoMode)
        {
            try
            {
                _DemoMode = pDemoMode;
                if (!_DemoMode)
                {
                    return _SPDrv.OpenConnection();
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Goes straight to the master with no demo check, so the message is sent even when
        /// DemoMode is true.
        /// </summary>
        public virtual SendMessageResult SendSyncMessage()
        {
            return _SPDrv.SendSyncMessage();
        }

        /// <summary>
        /// Closes the master regardless of DemoMode and passes any exception on to the caller.
        /// </summary>
        public virtual void CloseConnection()
        {
            try
            {
                _SPDrv.CloseConnection();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        /*** Events ***/

        #region Events

        //SlaveConnectionChanged
        public virtual event SlaveConnectionChangedEventHandler SlaveConnectionChanged;
        /// <summary>
        /// Re-raises the master's event with this driver as sender; the null check skips raising
        /// when nothing is subscribed.
        /// </summary>
        protected virtual void OnSlaveConnectionChanged(SlaveConnectionChangedEventArgs e)
        {
            if (SlaveConnectionChanged != null)
            {
                SlaveConnectionChanged(this, e);
            }
        }
        /// <summary>
        /// Attached in InitializeClass. It drops the master's sender and keeps only the event args.
        /// </summary>
        protected void SPDrv_SlaveConnectionChanged(object sender, SlaveConnectionChangedEventArgs e)
        {
            OnSlaveConnectionChanged(e);
        }

        #endregion

        /// <summary>
        /// Closes the connection and then disposes the master, swallowing any exception from either
        /// step. If CloseConnection throws, _SPDrv.Dispose is skipped.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                CloseConnection();
                _SPDrv.Dispose();
            }
            catch { }
        }

        

    }
}
