using System.Collections.Generic;
using HERO_VirtualDrv;

namespace JalmeZa
{
    /// <summary>
    /// Volumetric steps and speed (0..255) for one component; a multi-canister component has one
    /// entry per canister in SpeedList and StepsList.
    /// </summary>
    public class SHDGetVolumetricCalibrationResult
    {
        public double Speed;
        public int Steps;
        public List<double> SpeedList;
        public List<int> StepsList;
        public DispensingFormulaComp FormulaComp;

        public SHDGetVolumetricCalibrationResult(DispensingFormulaComp pFormulaComp)
        {
            this.FormulaComp = pFormulaComp;
        }

        public SHDGetVolumetricCalibrationResult Clone()
        {
            SHDGetVolumetricCalibrationResult myCopy = (SHDGetVolumetricCalibrationResult)this.MemberwiseClone();
            if (this.SpeedList != null) myCopy.SpeedList = new List<double>(this.SpeedList);
            if (this.StepsList != null) myCopy.StepsList = new List<int>(this.StepsList);
            return myCopy;
        }

        /// <summary>
        /// A copy whose component is a copy with the given original index
        /// </summary>
        public SHDGetVolumetricCalibrationResult Clone(int pOriginalIndex)
        {
            SHDGetVolumetricCalibrationResult myCopy = this.Clone();
            myCopy.FormulaComp = (DispensingFormulaComp)this.FormulaComp.Clone();
            myCopy.FormulaComp.OriginalIndex = pOriginalIndex;
            return myCopy;
        }

        public static int CompareBySpeedASC(SHDGetVolumetricCalibrationResult pA, SHDGetVolumetricCalibrationResult pB)
        {
            return pA.Speed.CompareTo(pB.Speed);
        }

        public static int CompareBySpeedDESC(SHDGetVolumetricCalibrationResult pA, SHDGetVolumetricCalibrationResult pB)
        {
            return pB.Speed.CompareTo(pA.Speed);
        }
    }
}
