/*
 * Holds one circuit's calibration settings and runs the calibration dispenses for that circuit.
 * Load deserializes the XML file into a temporary instance, copies it in with CloneInfoFrom, and
 * then ValidateData replaces missing or out-of-range values with defaults; Save writes the whole
 * object back. PrepareToCalibrate and EndOfCalibration attach and detach the forwarding of the
 * dispenser's scale requests around a run. Gravimetric and volumetric runs both reach the
 * SHDDispenser through _Parent.Parent. Each run tares, dispenses, reads a steady weight and adds
 * the converted volume to _DispensedML.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using HERO_VirtualDrv;
using System.Collections.Generic;

namespace JalmeZa
{
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("1699A3E8-E51A-69C7-933E-E72A2121F938")]
	[System.Runtime.InteropServices.ComSourceInterfaces(typeof(ComCalibrationDataEvents))]
	public class SHDCalibrationData : VolumetricCalibrationData, ComCalibrationDataInterface
	{
		/// <summary>
		/// Constructor arguments are tail, security factor, speed percent and quantity in ml.
		/// ValidateData takes the same defaults in a different order.
		/// </summary>
		private SHDGravimetricCalibrationData _GravimetricHighSpeed = new SHDGravimetricCalibrationData(15, 6, 80, 50);
		private SHDGravimetricCalibrationData _GravimetricLowSpeed = new SHDGravimetricCalibrationData(4, 3, 8, 10);
		private double _GravimetricVolumetricThrNTails = 10;

		#region Constructors
		/// <remarks>
		/// Creates a new instance of the class. 
		/// </remarks>
		public SHDCalibrationData() : base() {}

		public SHDCalibrationData(SHDCalibrationDataList pParent, int pCircuit) : base(pParent, pCircuit) {}
		#endregion

        /// <summary>
        /// Swaps in the SHD-specific threshold list so the cast in VolumetricThresholds succeeds,
        /// and clears _Parent. While _Parent is null, Save, CalibrateGravimetric and the
        /// scale-event wiring do nothing, so SetParent is needed before any of them can work.
        /// </summary>
        protected override void OnInizialize()
        {
            base.OnInizialize();
			this._VolumetricThresholds = new SHDVolumetricThresholdDataList(this);
            this._Parent = null;
        }

		#region Properties

		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public SHDGravimetricCalibrationData GravimetricHighSpeed 
		{
			get
			{
				return this._GravimetricHighSpeed;
			}
			set
			{
				this._GravimetricHighSpeed = value;
			}
		}

		public SHDGravimetricCalibrationData GravimetricLowSpeed 
		{
			get
			{
				return this._GravimetricLowSpeed;
			}
			set
			{
				this._GravimetricLowSpeed = value;
			}
		}
		public SHDVolumetricThresholdDataList VolumetricThresholds 
		{
			get
			{
				return (SHDVolumetricThresholdDataList)this._VolumetricThresholds;
			}
			set
			{
				this._VolumetricThresholds = value;
			}
		}

		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public double GravimetricVolumetricThrNTails 
		{
			get
			{
				return this._GravimetricVolumetricThrNTails;
			}
			set
			{
				this._GravimetricVolumetricThrNTails= value;
			}
		}
		#endregion

		/// <summary>
		/// A missing file counts as success because the current values serve as defaults. A read or
		/// deserialize failure is swallowed and leaves the result false, but ValidateData still
		/// runs, so the fields end up usable either way.
		/// </summary>
		public override bool Load() 
		{
			bool result = false;
			try
			{
				try
				{
					if (File.Exists(this.GetXmlFullFileName()))
					{

						// Deserializes into a separate instance and copies its fields across, so
						// this object and its parent link are kept.
						XmlSerializer reader = new XmlSerializer(typeof(SHDCalibrationData));
						SHDCalibrationData tmp;
						using (TextReader textReader = new StreamReader (this.GetXmlFullFileName()))
						{
							tmp = (SHDCalibrationData)reader.Deserialize(textReader);
						}
						this.CloneInfoFrom(tmp);
						result = true;
					}
					else
					{
						result = true;  // sono OK come opzioni di default
					}
				}
				catch
				{
				}
				this.ValidateData();
    		}
			catch
			{
				result = false;
			}
			return result;
		}
		
		/// <summary>
		/// Writes only when a parent with a non-empty CalibrationPath is set, creating the folder
		/// first. Otherwise, or on any I/O or serialization error, it returns false.
		/// </summary>
		public override bool Save()
		{
			bool result = false;
			try
			{
				if (this._Parent != null && this._Parent.CalibrationPath != "")
				{
					if (!Directory.Exists(this._Parent.CalibrationPath))
					{
						Directory.CreateDirectory(this._Parent.CalibrationPath);
					}
					XmlSerializer writer = new XmlSerializer(typeof(SHDCalibrationData));
					using (TextWriter textWriter = new StreamWriter(this.GetXmlFullFileName()))
					{
						writer.Serialize(textWriter, this);
					}
					result = true;
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>Get Calibrator instance.</summary>
		/// <returns>the Calibrator instance</returns>
		public SHDCalibrationDataList GetParent()
		{
			return (SHDCalibrationDataList)this._Parent ;
		}

		/// <summary>Set Calibrator instance.</summary>
		/// <param name="pParent">the Calibrator instance</param>
		public void SetParent(SHDCalibrationDataList pParent)
		{
			this._Parent = pParent;
		}

		/// <summary>
		/// The gravimetric and threshold objects are assigned by reference, so this instance shares
		/// them with pSource.
		/// </summary>
		public void CloneInfoFrom(SHDCalibrationData pSource)
		{
			try
			{
				this._GravimetricHighSpeed = pSource.GravimetricHighSpeed;
				this._GravimetricLowSpeed = pSource.GravimetricLowSpeed;

				this._GravimetricVolumetricThrNTails = pSource.GravimetricVolumetricThrNTails;
				this._GravimetricVolumetricSecurityPerc = pSource.GravimetricVolumetricSecurityPerc;
				this._GravimetricAutoCalibrationThrG = pSource.GravimetricAutoCalibrationThrG;
				this._GravimetricAutocalibrationTolerance = pSource.GravimetricAutocalibrationTolerance;

				this._VolumetricMinML = pSource.VolumetricMinML;
				this._VolumetricMinSteps = pSource.VolumetricMinSteps;
				this._VolumetricThresholds = pSource.VolumetricThresholds;
                this._MaximumTolerance = pSource.MaximumTolerance;
                this._AdviseTolerance = pSource.AdviseTolerance;
                

			}
			catch (Exception e)
			{
				throw (e);
			}
		}
		/// <summary>
		/// Controlla la validità dei dati ed eventualmente li imposta con i valori di default.
		/// </summary>
		public override void ValidateData()
		{
			try
			{
				// Arguments are speed, quantity, tail and security factor, so the high-speed
				// defaults (80, 50, 15, 6) match the field initializer.
				this._GravimetricHighSpeed.ValidateData(80, 50, 15, 6);
				this._GravimetricLowSpeed.ValidateData(8, 10, 4, 3);

				// A security percentage or auto-calibration threshold of exactly 0 is replaced
				// only when the tails count is also being reset. Negative values are replaced
				// regardless. Example: tails 10 with security 0 leaves security at 0; tails 0 with
				// security 0 sets both to 10.
				if (this._GravimetricVolumetricThrNTails < 1) 
				{
					this._GravimetricVolumetricThrNTails = 10;
					if (this._GravimetricVolumetricSecurityPerc == 0)
					{
						this._GravimetricVolumetricSecurityPerc = 10;
					}
					if (this._GravimetricAutoCalibrationThrG == 0)
					{
						this._GravimetricAutoCalibrationThrG = 10;
					}
				}

				if (this._GravimetricVolumetricSecurityPerc < 0 )
				{
					this._GravimetricVolumetricSecurityPerc = 10;
				}
				if (this._GravimetricAutoCalibrationThrG < 0 )
				{
					this._GravimetricAutoCalibrationThrG = 10;
				}
				this._GravimetricAutocalibrationTolerance.ValidateData();

				if (this._VolumetricMinML <= 0) 
				{
					this._VolumetricMinML = 0.078;
				}
				this._VolumetricThresholds.ValidateData();
				this._MaximumTolerance.ValidateData();

                this._AdviseTolerance.ValidateData();
            }
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <summary>
		/// Detaching first keeps repeated calls from subscribing the handlers twice; errors are
		/// swallowed.
		/// </summary>
		public override void PrepareToCalibrate()
		{
			try
			{
				this.DeHandleDrvScaleEvents();
				this.HandleDrvScaleEvents();
			}
			catch
			{
			}
		}

		public override void EndOfCalibration()
		{
			try
			{
				this.DeHandleDrvScaleEvents();
			}
			catch
			{
			}
		}

		/// <param name="pSW"></param>
		public bool CalibrateGravimetricLowSpeed (double pSW)
		{
			try
			{
				return this.CalibrateGravimetric(this._GravimetricLowSpeed, pSW);
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <param name="pSW"></param>
		public bool CalibrateGravimetricHighSpeed (double pSW)
		{
			try
			{
				return this.CalibrateGravimetric(this._GravimetricHighSpeed, pSW);
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <param name="pData"></param>
		/// <param name="pSW"></param>
		public bool CalibrateGravimetric (SHDGravimetricCalibrationData pData, double pSW)
		{
			// Returns true only when a new tail was measured into pData, telling the caller to
			// save. Any other outcome, including an exception, returns false.
			bool succeded = false;
			bool toSave = false;
			try
			{
				// pSW converts ml to grams; a non-positive value becomes 1 so the later divisions
				// stay defined.
				if (pSW <= 0)
				{
					pSW = 1;
				}
				if (this._Parent != null && this._Parent.Parent != null)
				{
					SHDDispenser drvToUse = (SHDDispenser)this._Parent.Parent;
					
					if (drvToUse.Settings.ScaleEnable && drvToUse.IsReadyToDispense(true))
					{
						drvToUse._AbortSent = false;
						SHDCmdResult tmpResult;
						// Example: CalQuantityML 50 and pSW 1.2 give a 60 g target, SpeedPerc 80
						// gives 80% of C_MAXSPEED, and ControlPail receives 60 / 1.2 = 50 ml.
						double mass = pData.CalQuantityML * pSW;
						byte bSpeedSteps = (byte)(pData.SpeedPerc * SHDConstants.C_MAXSPEED / 100);
						if (this.ControlPail(mass / pSW))
						{
							tmpResult = drvToUse.BoardCmdDrv.SetGravimetricDispenseData(new CmdGravimetricDispenseArgs((byte)this.Circuit, mass, bSpeedSteps, bSpeedSteps, drvToUse.InitRecTime, (mass + 10), true));
							// The scale is tared only after the board accepts the dispense data
							// and before the start event, so the final reading covers just this
							// run.
							if (tmpResult.eResult == E_MessageResult.OK && drvToUse.TareScale(new GetSteadyWeightArgs()).Succesful)
							{
								CalibrationStartEventArgs evStart = new CalibrationStartEventArgs(E_DispensingType.Gravimetric, pData.CalQuantityML, pData.CalQuantityML, mass, mass);
								this.OnCalibrationStart(evStart);
								tmpResult = drvToUse.BoardCmdDrv.StartDispense();
								if (tmpResult.eResult == E_MessageResult.OK && !drvToUse._AbortSent)
								{
									//wait for standby
									succeded = !drvToUse.WaitForStandBy();
									if ( succeded )
									{
										try
										{
											drvToUse.Abort();
										}
										catch
										{
										}
									}
									succeded = succeded || drvToUse._AbortSent ;
									GetSteadyWeightResult steadyWeight = drvToUse.GetSteadyWeight(new GetSteadyWeightArgs());
									if (steadyWeight.Succesful)
									{
										this.OnCalibrationStop(new CalibrationStopEventArgs(steadyWeight.Weight/pSW, steadyWeight.Weight, evStart));
										// The overshoot beyond the target becomes the tail, but
										// only when succeded is false. Example: 63 g read against
										// a 60 g target stores Tail 3.
										if (steadyWeight.Weight > mass)
										{
											if (!succeded)
											{
												pData.Tail = steadyWeight.Weight - mass;
												toSave = true;
											}
										}
										this._DispensedML += steadyWeight.Weight / pSW;
									}
								}
							}
						}
					}
				}
			}
			catch 
			{
				toSave = false;
			}
			return toSave;
		}

		/// <param name="pData"></param>
		/// <param name="pSW"></param>
		public bool CalibrateVolumetricThr(SHDVolumetricThresholdData pData, double pSW)
		{
			return base.CalibrateVolumetricThr(pData, pSW);
		}

		/// <summary>
		/// Dispenses pData.Steps, weighs the result and, when pAllowMoreTime is set, retries with
		/// rescaled steps until the per-shot volume falls inside the tolerance window. Returns true
		/// only if the last round recorded a measurement. A null parent lands in the catch and
		/// returns false.
		/// </summary>
		public override bool SingleVolumetricDispensing(SingleVolumetricDispensingArgs pData, bool pAllowMoreTime)
		{
			bool result = false;
			try
			{
				SHDDispenser drvToUse = (SHDDispenser)this._Parent.Parent;
				int steps = pData.Steps;
				pData.OriginalSteps = steps;
				int iter = 0;
				bool evaluateRecalcSteps = true;
				List<double> detMLs = new List<double>();
				List<int> detSteps = new List<int>();
				int shootsNr = 1;
				bool succeded = false;
				// Small volumes are shot several times and averaged: four shots below 0.5 ml,
				// three up to 1 ml, two up to 2 ml, one above.
				if (pData.ExpML < 0.5)
				{
					shootsNr = 4;
				}
				else if (pData.ExpML <= 1)
				{
					shootsNr = 3;
				}
				else if (pData.ExpML <= 2)
				{
					shootsNr = 2;
				}
				else
				{
					shootsNr = 1;
				}

				SHDCmdResult tmpResult;
				byte bSpeedSteps = (byte)(pData.ThrData.SpeedPerc * SHDConstants.C_MAXSPEED / 100);
				// Example: ExpML 0.8 and TolerancePerc 5 give 0.04 ml. If
				// MaximumTolerance.Physical is 0.05 the floor wins, giving a window of 0.75 to
				// 0.85 ml that pData.SW turns into grams.
				double tolerance = pData.ExpML * pData.ThrData.TolerancePerc / 100;
				if (tolerance < this._MaximumTolerance.Physical) 
				{
					tolerance = this._MaximumTolerance.Physical;
				}
				if (pData.SW <= 0)
				{
					pData.SW = 1;
				}
				CalibrationStartEventArgs evStart =new CalibrationStartEventArgs();
				evStart.CalibrationType = E_DispensingType.Volumetric;
				evStart.MinML = pData.ExpML - tolerance;
				evStart.MaxML = pData.ExpML + tolerance;
				evStart.MinG = evStart.MinML * pData.SW;
				evStart.MaxG = evStart.MaxML * pData.SW;

				CmdVolumetricDispenseArgs cmdArgs = new CmdVolumetricDispenseArgs();
				cmdArgs.Speed = bSpeedSteps;
				cmdArgs.InitRecTime = drvToUse.InitRecTime;
				cmdArgs.Add(new CmdVolumetricDispenseComp((byte)this.Circuit, pData.Steps));

				evaluateRecalcSteps = !drvToUse._AbortSent;
				while (evaluateRecalcSteps)
				{
					result = false;
					iter++;
					// ControlPail receives the upper volume for every shot of the round. A failure
					// there or in the tare ends the loop.
					if (this.ControlPail(evStart.MaxML * shootsNr) && drvToUse.TareScale(new GetSteadyWeightArgs()).Succesful)
					{
						this.OnCalibrationStart(evStart);
						for (int i=0; i< shootsNr && !succeded ; i++)
						{
							cmdArgs[0].Steps = pData.Steps;
							tmpResult = drvToUse.BoardCmdDrv.SetVolumetricDispenseData(cmdArgs);
							if (tmpResult.eResult == E_MessageResult.OK)
							{
								tmpResult = drvToUse.BoardCmdDrv.StartDispense();
								if (tmpResult.eResult == E_MessageResult.OK && !drvToUse._AbortSent)
								{
									//wait for standby
									succeded = !drvToUse.WaitForStandBy();
									if ( succeded	)
									{
										try
										{
											drvToUse.Abort();
										}
										catch
										{
										}
									}
								}
							}
						}
						succeded = succeded || drvToUse._AbortSent ;
						GetSteadyWeightResult steadyWeight = drvToUse.GetSteadyWeight(new GetSteadyWeightArgs());
						if (steadyWeight.Succesful)
						{
							if (drvToUse.DemoMode)
							{
								// In demo mode the weight is made up from the expected ml, in
								// grams.
								steadyWeight.Weight = pData.ExpML * pData.SW * shootsNr;
							}
							// Per-shot average: 2.16 g over 3 shots with SW 1.2 gives DetG 0.72
							// and DetML 0.6.
							pData.DetG = steadyWeight.Weight / shootsNr;
							pData.DetML = pData.DetG / pData.SW;
							this.OnCalibrationStop(new CalibrationStopEventArgs(pData.DetML, pData.DetG, evStart));
							if (steadyWeight.Weight >= 0 )
							{
								this._DispensedML += (steadyWeight.Weight / pData.SW);
								// A measurement is recorded and result set only when succeded is
								// false. Otherwise result stays false and the loop ends.
								if (!succeded)
								{
									pData.DetInTolerance = ( pData.DetML <= evStart.MaxML && pData.DetML >= evStart.MinML);

									detMLs.Add(pData.DetML);
									detSteps.Add(pData.Steps);

									result = true;
								}
							}
						}
						if (pData.DetInTolerance)
						{
							evaluateRecalcSteps = false;
						}
						else if (!result || drvToUse._AbortSent || !pAllowMoreTime)
						{
							evaluateRecalcSteps = false;
						}
						else
						{
							// Takes the recorded round closest to ExpML with a positive volume and
							// scales its steps linearly. Example: 100 steps that gave 0.72 ml
							// against 0.8 expected become round(111.1) = 111. With no positive
							// reading and DetML 0, two steps are added instead.
							int stepIndex = -1;
							double minDeltaML = double.MaxValue;
							double maxDeltaML = double.MinValue;
							for (int i = 0; i < detMLs.Count; i++)
							{
								double deltaML = Math.Abs(detMLs[i] - pData.ExpML);
								if (deltaML < minDeltaML && detMLs[i] > 0)
								{
									minDeltaML = deltaML;
									stepIndex = i;
								}
								if (deltaML > maxDeltaML)
								{
									maxDeltaML = deltaML;
								}
							}
							int newSteps = pData.Steps;
							if (stepIndex >= 0)
							{
								pData.Steps = detSteps[stepIndex];
								pData.DetML = detMLs[stepIndex];
								newSteps = (int)Math.Round((decimal)(pData.Steps * pData.ExpML / pData.DetML), 0) ;
							}
							else if ( pData.DetML == 0 ) 
							{
								newSteps = pData.Steps + 2;
							}

							// Caps the run at four rounds. On the last round pData.Steps keeps the
							// best recorded steps rather than the new estimate.
							if (iter > 3)
							{
								evaluateRecalcSteps = false;
							}
							else
							{
								pData.Steps = newSteps ;
								evaluateRecalcSteps = true;
							}
						}
					}
					else
					{
						evaluateRecalcSteps = false;
					}
				}
				pData.RecalculatedSteps = !(pData.Steps == steps);
			}
			catch
			{
				result = false;
			}
			return result;
		}

		#region Private Subroutines
		/// <summary>
		/// While calibrating, the dispenser's steady-weight and tare requests are re-raised through
		/// this object's own events.
		/// </summary>
		private void HandleDrvScaleEvents()
		{
			try
			{
				if (this._Parent != null && this._Parent.Parent != null)
				{
					SHDDispenser myDrv = (SHDDispenser)this._Parent.Parent;
					myDrv.SteadyWeightRequest += myDrv_SteadyWeightRequest;
					myDrv.TareScaleRequest += myDrv_TareScaleRequest;
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <summary>
		/// Each removal has its own try, so a failure on the first still lets the second run.
		/// </summary>
		private void DeHandleDrvScaleEvents()
		{
			try
			{
				if (this._Parent != null && this._Parent.Parent != null)
				{
					SHDDispenser myDrv = (SHDDispenser)this._Parent.Parent;
					try
					{
						myDrv.SteadyWeightRequest -= myDrv_SteadyWeightRequest;
					}
					catch
					{
					}
					try
					{
						myDrv.TareScaleRequest -= myDrv_TareScaleRequest;
					}
					catch
					{
					}
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		private void myDrv_TareScaleRequest(object sender, SteadyWeightRequestEventArgs e)
		{
			try
			{
				OnTareScaleRequest(e);
			}
			catch (Exception ex)
			{
				throw (ex);
			}
		}

		private void myDrv_SteadyWeightRequest(object sender, SteadyWeightRequestEventArgs e)
		{
			try
			{
				OnSteadyWeightRequest(e);
			}
			catch (Exception ex)
			{
				throw (ex);
			}
		}		
		#endregion

		/// <summary>
		/// The list and threshold classes return the same constant, so speed percentages scale
		/// against one maximum.
		/// </summary>
		public override double MaxSpeed
		{
			get
			{
				return SHDConstants.C_MAXSPEED;
			}
		}

		/// <summary>DefaultVolumetricCalibration property</summary>
		/// <value>the default volumetric calibration</value>
		/// <returns>the default volumetric calibration</returns>
		public override double DefaultVolumetricCalibration
		{
			get
			{
				return SHDConstants.C_VOLCAL_DEFAULT;
			}
		}
    }
}
