using System;

namespace JalmeZa
{
    /// <summary>
	/// Classe per la gestione dei dati di calibrazione gravimetrica del dispenser.
	/// </summary>
	/// <remarks>
	/// Definisce ed implementa i metodi e i campi necessari per l'accesso, l'aggiornamento e 
	/// la persistenza dei dati di calibrazione gravimetrica del dispenser.
	/// </remarks>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("1D53A3E8-E51A-69A7-944E-E72A2555F938")]
	public class SHDGravimetricCalibrationData : ComGravimetricCalibrationDataInterface
	{

		#region Private non-static and non-constant fields

		/// <summary>
		/// The defaults are tail 3, security factor 1.2, speed 80 % and quantity 30 ml.
		/// SHDCalibrationData overrides them for each speed.
		/// </summary>
		private double _Tail = 3;
		private double _SecurityFactor = 1.2;
		private double _SpeedPerc = 80;
		private double _CalQuantityML = 30;
		#endregion

		#region Constructors
		/// <remarks>
		/// Crea una nuova istanza della classe. 
		/// </remarks>
		public SHDGravimetricCalibrationData() : base() {}

		public SHDGravimetricCalibrationData(double pTail, double pSecurityFactor, double pSpeedPerc, double pCalQuantityML) : base()
		{
			this._Tail = pTail;
			this._SecurityFactor = pSecurityFactor;
			this._SpeedPerc = pSpeedPerc;
			this._CalQuantityML = pCalQuantityML;
		}
		#endregion
		#region Properties

		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public double Tail 
		{
			get
			{
				return this._Tail;
			}
			set
			{
				this._Tail = value;
			}
		}
		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public double SecurityFactor 
		{
			get
			{
				return this._SecurityFactor;
			}
			set
			{
				// Values below 1 are ignored silently and the previous value is kept.
				if (value >= 1)
				{
					this._SecurityFactor = value;
				}
			}
		}
		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public double SpeedPerc 
		{
			get
			{
				return this._SpeedPerc;
			}
			set
			{
				this._SpeedPerc = value;
			}
		}
		/// <remarks>
		/// <para>Get/Set valore</para>
		/// </remarks>
		public double CalQuantityML 
		{
			get
			{
				return this._CalQuantityML;
			}
			set
			{
				this._CalQuantityML = value;
			}
		}
		#endregion

		#region Public Subroutines
		/// <param name="pSpeedPercDefault"></param>
		/// <param name="pCalQuantityMLDefault"></param>
		/// <param name="pTailDefault"></param>
		/// <param name="pSecurityFactorDefault"></param>
		/// <remarks>Controlla la validità dei dati ed eventualmente li reimposta con un loro valore di default.</remarks>
		public void ValidateData (double pSpeedPercDefault, double pCalQuantityMLDefault, double pTailDefault, double pSecurityFactorDefault)
		{
			// Only values of zero or less are replaced by the defaults. Positive values are kept
			// even if they are out of range.
			try
			{
				if (this._Tail <= 0)
				{
					this._Tail = pTailDefault;
				}
				if (this._SecurityFactor <= 0)
				{
					this._SecurityFactor = pSecurityFactorDefault;
				}
				if (this._SpeedPerc <= 0)
				{
					this._SpeedPerc = pSpeedPercDefault;
				}
				if (this._CalQuantityML <= 0)
				{
					this._CalQuantityML = pCalQuantityMLDefault;
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		#endregion
	}
}
