/*
 * Carries gravimetric figures (tail, stop and speed-change weights, the two speeds) for one
 * formula component. Every constructor ends in the one taking a DispensingFormulaComp, which
 * replaces the initializer's component and marks it as gravimetric.
 */
using HERO_VirtualDrv;

namespace JalmeZa
{
    public class SHDGetGravimetricCalibrationResult
    {
        public double TailG;
        public double StopAtG;
        public double ChangeSpeedThreshold;
        public double ChangeSpeedAtG;
        public double HighSpeed;
        public double LowSpeed;
        public DispensingFormulaComp FormulaComp = new DispensingFormulaComp();

		public SHDGetGravimetricCalibrationResult() : this(new DispensingFormulaComp()) { }
		public SHDGetGravimetricCalibrationResult(int pCircuit) : this(new DispensingFormulaComp(pCircuit)) { }
		public SHDGetGravimetricCalibrationResult(int pCircuit, double pReqG) : this(new DispensingFormulaComp(pCircuit, pReqG, true)) { }
		public SHDGetGravimetricCalibrationResult(DispensingFormulaComp pFormulaComp)
        {
            this.FormulaComp = pFormulaComp;
            this.InitClass();
        }

        private void InitClass()
        {
            this.FormulaComp.DispensingType = E_DispensingType.Gravimetric;
        }
    }
}
