/*
 * Typed wrapper over VolumetricThresholdDataList that admits only SHDVolumetricThresholdData
 * entries and exposes them to COM through index-based methods. The overloads of Add and Insert
 * that take IVolumetricThresholdData reject any other implementation with InvalidCastException,
 * and the indexer casts base items back to the concrete type. Lookups by millilitres use the
 * inherited GetIndexFromML and return a fresh default entry, not stored in the list, when no index
 * is found. ValidateData repairs factors, removes entries with non-positive ML and seeds three
 * defaults when the list ends up empty. MaxSpeed and DefaultVolumetricCalibration supply the
 * values from SHDConstants.
 */
using System;
using System.Runtime.InteropServices;
using HERO_VirtualDrv;
using System.Xml.Serialization;
using System.Windows.Forms;


namespace JalmeZa
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1D53a668-e51a-6997-988e-E72a2773F938")]
    public class SHDVolumetricThresholdDataList : VolumetricThresholdDataList,ComVolumetricThresholdDataListInterface
    {
        /// <summary>
        /// pParent is passed to the base list unchanged.
        /// </summary>
        public SHDVolumetricThresholdDataList(SHDCalibrationData pParent)
            : base(pParent)
        {
        }
        /// <summary>
        /// Hides the base indexer. The getter throws InvalidCastException if the base list holds an
        /// entry of another type, for example one added through a base-typed reference.
        /// </summary>
        public new SHDVolumetricThresholdData this[int index]
        {
            get
            {
                try
                {
                    return (SHDVolumetricThresholdData)base[index];
                }
                catch (Exception ex)
                {
                    throw ex;
                }

            }
            set
            {
                base[index] = value;
            }
        }
        public void Add(SHDVolumetricThresholdData item)
        {
            try
            {
                base.Add(item);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Hides the base Add. Any IVolumetricThresholdData that is not SHDVolumetricThresholdData
        /// is refused before it reaches the base list.
        /// </summary>
        public new void Add(IVolumetricThresholdData item)
        {
            try
            {
                if (item is SHDVolumetricThresholdData)
                {
                    base.Add(item);
                }
                else
                {
                    throw new System.InvalidCastException();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void Insert(int index, SHDVolumetricThresholdData item)
        {
            try
            {
                base.Insert(index, item);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Applies the same type check as the Add overload, for insertion at an index.
        /// </summary>
        public new void Insert(int index, IVolumetricThresholdData item)
        {
            try
            {
                if (item is SHDVolumetricThresholdData)
                {
                    base.Insert(index, item);
                }
                else
                {
                    throw new System.InvalidCastException();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public new void Clear()
        {
            base.Clear();
        }
        /// <summary>
        /// Marked XmlIgnore so the serializer does not write the count as data.
        /// </summary>
        [XmlIgnore]
        public new int Count
        {
            get
            {
                return base.Count;
            }
        }
        /// <summary>
        /// Goes through the typed indexer, so it returns the concrete type or throws on an
        /// out-of-range index.
        /// </summary>
        public SHDVolumetricThresholdData GetItem(int pIndex)
        {
            return this[pIndex];
        }
        public void SetItem(SHDVolumetricThresholdData pComp, int pIndex)
        {
            this[pIndex] = pComp;
        }
        /// <summary>
        /// Calls base.Add directly. The parameter type already guarantees the element type, so no
        /// runtime check is needed.
        /// </summary>
        public void AddItem(SHDVolumetricThresholdData pComp)
        {
            base.Add(pComp);
        }
        public void RemoveItem(int pIndex)
        {
            base.RemoveAt(pIndex);
        }
        /// <summary>
        /// Computed on every read from _FastCalibrationML, not stored, and ignored by XML
        /// serialization. When no index matches, the returned object is new and not in the list, so
        /// changes made to it are not kept.
        /// </summary>
        [XmlIgnore]
        public SHDVolumetricThresholdData GlobalThreshold
        {
            get
            {
                int index = GetIndexFromML(this._FastCalibrationML);
                if (index >= 0)
                {
                    return this[index];
                }

                return new SHDVolumetricThresholdData();
            }
        }
        /// <summary>
        /// Ritorna la soglia di calibrazione volumetrica
        /// associata alla quantità di ML passata in ingresso
        /// </summary>
        /// <param name="pML"></param>
        /// <returns></returns>
        public SHDVolumetricThresholdData GetThresholdFromML(double pML)
        {
            // Follows the same fallback as GlobalThreshold: a miss returns a new default entry
            // that is not added to the list.
            try
            {
                int index=GetIndexFromML(pML);
                if (index >= 0)
                {
                    return this[index];
                }
                return new SHDVolumetricThresholdData();

            }
            catch (Exception ex)
            {

                throw ex;
            }

        }
        /// <summary>
        /// Controlla e corregge possibili errori
        /// nei dati
        /// </summary>
        public override void ValidateData()
        {
            try
            {
                // Runs backwards so that RemoveAt is safe inside the loop. The factor is corrected
                // before the ML check, so entries about to be removed are also touched.
                for (int i = this.Count - 1; i >= 0; i--)
                {
                    //Verifica validità fattore di correzione
                    if (this[i].Factor <= 0)
                    {
                        this[i].Factor = 1;
                    }

                    //Rimuove le soglie con quantità di ML pari a 0
                    if (this[i].ML <= 0)
                    {
                        this.RemoveAt(i);
                    }
                }
                //Se non è presente nessun elemento, inserisce
                //quelli di default
                if (this.Count == 0)
                {
                    // Reached when every entry was removed or the list was empty. Three fixed
                    // entries are added so that later ML lookups have something to match.
                    this.Add(new SHDVolumetricThresholdData(1, 8, 10, 1,false));
                    this.Add(new SHDVolumetricThresholdData(10, 30, 5, 1,false));
                    this.Add(new SHDVolumetricThresholdData(100, 80, 1, 1,false));
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary>
        /// Returns SHDConstants.C_MAXSPEED, which is 255.
        /// </summary>
        public override double MaxSpeed
        {
            get
            {
                return SHDConstants.C_MAXSPEED;
            }
        }
        /// <summary>
        /// Returns SHDConstants.C_VOLCAL_DEFAULT, which is 80.
        /// </summary>
        public override double DefaultVolumetricCalibration
        {
            get
            {
                return SHDConstants.C_VOLCAL_DEFAULT;
            }
        }


    }
}
