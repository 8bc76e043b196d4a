/*
 * A volumetric threshold entry that leaves all data and construction to the base class. It
 * overrides only MaxSpeed and DefaultVolumetricCalibration, returning the same SHDConstants values
 * as SHDCalibrationData and SHDCalibrationDataList. A threshold's speed percentage is therefore
 * measured against the same maximum that SingleVolumetricDispensing uses to build its speed byte.
 */
using System;
using System.Xml.Serialization;
using HERO_VirtualDrv;

namespace JalmeZa
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("1D53A3E8-E51A-69C8-944E-E7AA2163F938")]
	public class SHDVolumetricThresholdData : VolumetricThresholdData, ComVolumetricThresholdDataInterface
	{

		#region Constructors
		/// <summary>
		/// SHDVolumetricThresholdData class constructor
		/// </summary>
		public SHDVolumetricThresholdData() : base ()
		{
		}

		public SHDVolumetricThresholdData(double pML, double pSpeedPerc, double pTolerancePerc, double pFactor,
		 bool pHasPoints) : base (pML, pSpeedPerc, pTolerancePerc, pFactor, pHasPoints)
		{
		}
		#endregion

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
