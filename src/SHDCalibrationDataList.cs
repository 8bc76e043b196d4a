using System;

using System.Collections.Generic ;
using System.Runtime.InteropServices;
using HERO_VirtualDrv;

namespace JalmeZa
{
	/// <summary>
	/// Classe che incapsula una lista di oggetti di tipo SHDCalibrationData. <br></br>
	/// </summary>
	/// <remarks>Definisce ed implementa i metodi e i campi necessari per l'accesso, l'aggiornamento e 
	/// la persistenza dei dati di calibrazione dei circuiti del dispenser.
	/// </remarks>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("1D53A338-E51A-69C7-944E-E72A21244438")]
	public class SHDCalibrationDataList : VolumetricCalibrationDataList, ComCalibrationDataListInterface
	{
		#region constructors

		/// <summary>
		/// Crea una istanza di SHDCalibrationDataList.
		/// </summary>
		/// <remarks>Default constructor. Non cambia il parent.</remarks>
		public SHDCalibrationDataList() : base()
		{
		}

		/// <param name="pParent"></param>
		public SHDCalibrationDataList(SHDDispenser pParent)  : base (pParent)
		{
		}
		#endregion

		#region Properties

		/// <summary>Access a SHDCalibrationData object.</summary>
		/// <param name="index">index dell'elemento da leggere.</param>
		/// <remarks>
		/// <para>Permette di leggere e di impostare il valore di un oggetto della collezione.</para>
		/// <para>Example:
		/// myList[0]</para>
		/// </remarks>
		public SHDCalibrationData this[int index]
		{
			get
			{
				try
				{
					return (SHDCalibrationData)base[index];
				}
				catch (Exception e)
				{
					throw (e);
				}
			}
			set
			{
				base[index] = value ;
			}
		}

		/// <param name="item"></param>
		public void Add(SHDCalibrationData item)
		{
			try
			{
				base.Add(item);
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <summary>
		/// Hides the base Add. Only SHDCalibrationData items are accepted, and any other item
		/// throws InvalidCastException.
		/// </summary>
		public new void Add(IVolumetricCalibrationData item)
		{
			try
			{
				if (item is SHDCalibrationData)
				{
					base.Add(item);
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <param name="index"></param>
		/// <param name="item"></param>
		public void Insert (int index, SHDCalibrationData item)
		{
			try
			{
				base.Insert (index, item);
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <param name="index"></param>
		/// <param name="item"></param>
		public new void Insert (int index, IVolumetricCalibrationData item)
		{
			try
			{
				if (item is SHDCalibrationData)
				{
					base.Insert (index, item);
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <summary>Get Number of items in List.</summary>
		/// <returns>the number of items </returns>
		public new int Count 
		{
			get
			{
				return base.Count;
			}
		}
		#endregion

		#region Public Functions
		/// <param name="pIndex"></param>
		public SHDCalibrationData GetItem(int pIndex) 
		{
			return this[pIndex];
		}

		/// <param name="pComp"></param>
		/// <param name="pIndex"></param>
		public void SetItem(SHDCalibrationData pComp, int pIndex)
		{
			this[pIndex] = pComp ;
		}

	

		/// <summary>Set Dispenser instance.</summary>
		/// <param name="pParent">the Dispenser instance</param>
		public void SetParent(SHDDispenser pParent)
		{
			this._Parent = pParent;
		}

		/// <summary>Set Dispenser instance.</summary>
		/// <param name="pParent">the Dispenser instance</param>
		public override void SetParent(VDispenser pParent)
		{
			try
			{
				if (pParent is SHDDispenser)
				{
					this._Parent = pParent;
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			catch (Exception e)
			{
				throw (e);
			}
		}

		/// <remarks>Carica le calibrazioni di tutti i comparti da XML.</remarks>
		public override bool LoadAll()
		{
			bool result = false;
			try
			{
				this.Clear();
				result = true;
                // The list always holds 24 circuits, numbered 1 to 24 at indexes 0 to 23. One
                // failed load marks the whole result as failed, but the remaining circuits are
                // still loaded.
                for (int i = 0; i < 24; i++)
				{
					this.Add(new SHDCalibrationData(this, i + 1));
					if (!this[i].Load())
					{
						result = false;
					}
				}

                if (result)
                {
                    // Multi-canister data is loaded only if every circuit loaded.
                    result = _MultiCanister.Load();
                }
			}
			catch
			{
				result = false;
			}
			return result;
		}

        public override bool SaveAll()
        {
            return base.SaveAll();
        }

        /// <summary>
        /// Circuits start at 1, so circuit n is at index n-1. A circuit outside 1..24 throws.
        /// </summary>
        public SHDCalibrationData GetItemFromCircuit(int pCircuit)
		{
			try
			{
				return this[pCircuit - 1];
			}
			catch (Exception e)
			{
				throw (e);
			}
		}
		#endregion

        /// <summary>
        /// Speeds are sent to the board as a byte, so the maximum is 255.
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
