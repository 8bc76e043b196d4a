/*
 * Declares the COM view of the calibration data list: a count, indexed read and write of entries,
 * and lookup of an entry by circuit, on top of IVolumetricCalibrationDataList.
 */
using System;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    #region Calibration

    
    [Guid("DA23972A-43C3-A2D5-BC4B-E4741544C83F")]
    public interface ComCalibrationDataListInterface : IVolumetricCalibrationDataList
    {
        int Count { get; }

        SHDCalibrationData GetItem(int pIndex);

        void SetItem(SHDCalibrationData pComp, int pIndex);

        SHDCalibrationData GetItemFromCircuit(int pCircuit);

    }
    #endregion
}
