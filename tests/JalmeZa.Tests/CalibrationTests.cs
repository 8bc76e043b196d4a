/*
 * Exercises the calibration side of SHDDispenser, against a Rig board or the driver alone. It
 * reads the speeds, steps and stop weights derived from stored calibration data. It runs the
 * gravimetric, volumetric, fast and drop calibrations that rewrite that data, then saves it so
 * that a new SHDCalibrationDataList loaded from the same driver sees the new values. Calibration
 * runs need ChangeMode(ReadyToDispense) first. Expected steps follow 80 steps per ml, and expected
 * speeds are 8, 30 and 80 % of 255.
 */
using System.IO;
using System.Threading.Tasks;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class CalibrationTests
    {
        [Fact]
        public void CalibrationGivesSpeedsStepsAndStopWeights()
        {
            using (Rig rig = new Rig())
            {
                // A gravimetric request for 100 g on circuit 1; as the next asserts show, the call
                // also switches the component's DispensingType to Gravimetric and keeps the same
                // object in the result.
                DispensingFormulaComp comp = new DispensingFormulaComp(1, 100, true);
                SHDGetGravimetricCalibrationResult gravimetric = rig.Drv.GetGravimetricCalibration(comp);
                Assert.Same(comp, gravimetric.FormulaComp);
                Assert.Equal(E_DispensingType.Gravimetric, comp.DispensingType);
                // 20.4 and 204 are 8 % and 80 % of 255.
                Assert.Equal(20.4, gravimetric.LowSpeed, 3);
                Assert.Equal(204, gravimetric.HighSpeed, 3);
                Assert.Equal(88, gravimetric.StopAtG, 3);     // 100 - tail 4 x 3
                Assert.Equal(10, gravimetric.ChangeSpeedAtG, 3); // 100 - 15 x 6

                // 5 ml falls under the 10 ml threshold: 30 % speed, 80 steps per ml
                SHDGetVolumetricCalibrationResult volumetric = rig.Drv.GetVolumetricCalibration(1, 5);
                // 76.5 is 30 % of 255, and 400 steps are 5 ml × 80.
                Assert.Equal(76.5, volumetric.Speed, 3);
                Assert.Equal(400, volumetric.Steps);
                // A minimum above the computed 400 steps replaces them, so 5 ml now gives 500.
                rig.Drv.Calibration.GetItemFromCircuit(1).VolumetricMinSteps = 500;
                Assert.Equal(500, rig.Drv.GetVolumetricCalibration(1, 5).Steps);
                // Outside 1..24: 80 steps per ml at full speed
                Assert.Equal(400, rig.Drv.GetVolumetricCalibration(30, 5).Steps);

                // Circuit 2 is split over canisters 2 and 3, and each canister gets its own steps
                // and speed in the order added: 0.5 ml × 80 = 40 steps at 20.4, and 19.5 ml × 80 =
                // 1560 steps at 204.
                DispensingFormulaComp multi = new DispensingFormulaComp(2, 20, false);
                multi.CanisterList = new DispensingCanisterList();
                multi.CanisterList.Add(new DispensingCanister(multi.CanisterList, 2, 0.5));
                multi.CanisterList.Add(new DispensingCanister(multi.CanisterList, 3, 19.5));
                SHDGetVolumetricCalibrationResult perCanister = rig.Drv.GetVolumetricCalibration(multi);
                Assert.Equal(new[] { 40, 1560 }, perCanister.StepsList.ToArray());
                Assert.Equal(new[] { 20.4, 204 }, perCanister.SpeedList.ToArray());
            }
        }

        [Fact]
        public void GravimetricCalibrationStoresTheTailAndReloads()
        {
            using (Rig rig = new Rig(true, true))
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                SHDCalibrationData cal = rig.Drv.Calibration.GetItemFromCircuit(3);
                // Counts CalibrationStart events; one calibration run raises it once.
                int starts = 0;
                cal.CalibrationStart += (s, e) => starts++;
                // 10 ml at SW 1.2: the board stops 0.3 g above 12 g
                Assert.True(cal.CalibrateGravimetricLowSpeed(1.2));
                Assert.Equal(1, starts);
                Assert.Equal(0.3, cal.GravimetricLowSpeed.Tail, 2);
                // DispensedML grows by the weighed 12.3 g divided by the specific weight: 12.3 /
                // 1.2 = 10.25 ml.
                Assert.Equal(12.3 / 1.2, cal.DispensedML, 2);
                // Save writes the circuit's XML file, and the new list loaded from the same driver
                // reads it back with the three default thresholds intact.
                Assert.True(cal.Save());
                Assert.True(File.Exists(cal.GetXmlFullFileName()));

                SHDCalibrationDataList reloaded = new SHDCalibrationDataList(rig.Drv);
                Assert.True(reloaded.LoadAll());
                Assert.Equal(0.3, reloaded.GetItemFromCircuit(3).GravimetricLowSpeed.Tail, 2);
                Assert.Equal(3, reloaded.GetItemFromCircuit(3).VolumetricThresholds.Count);
            }
        }

        [Fact]
        public void VolumetricCalibrationCorrectsTheFactorAndReloads()
        {
            using (Rig rig = new Rig(true, true))
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                SHDCalibrationData cal = rig.Drv.Calibration.GetItemFromCircuit(4);
                // The threshold that covers 10 ml is the one this run corrects.
                SHDVolumetricThresholdData threshold = cal.VolumetricThresholds.GetThresholdFromML(10);
                // 800 steps give 10 g, 8 ml at SW 1.25: 1000 steps are tried next and are right
                Assert.True(cal.CalibrateVolumetricThr(threshold, 1.25));
                Assert.Equal(1.25, threshold.Factor, 3);
                // Substring(0, 20) keeps seven bytes of each V frame. Bytes 03-20 and 03-E8 are
                // the step counts 800 and 1000, followed by circuit 04. The new factor 1.25 is
                // 1000 / 800.
                Assert.Equal(new[] { "4C-00-04-00-03-20-04", "4C-00-04-00-03-E8-04" },
                    System.Array.ConvertAll(rig.Received('V'), v => v.Substring(0, 20)));
                Assert.True(rig.Drv.Calibration.SaveAll());

                SHDCalibrationDataList reloaded = new SHDCalibrationDataList(rig.Drv);
                Assert.True(reloaded.LoadAll());
                Assert.Equal(1.25, reloaded.GetItemFromCircuit(4).VolumetricThresholds.GetThresholdFromML(10).Factor, 3);
                // The live driver now computes 10 ml × 80 × 1.25 = 1000 steps.
                Assert.Equal(1000, rig.Drv.GetVolumetricCalibration(4, 10).Steps);
            }
        }

        [Fact]
        public void FastAndDropCalibrationsSetFactorsAndMinimumSteps()
        {
            using (Rig rig = new Rig(true, true))
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                SHDCalibrationData cal = rig.Drv.Calibration.GetItemFromCircuit(5);
                // The fast run updates the factor of more than one threshold; entries 0 and 2 are
                // checked here.
                Assert.True(cal.CalibrateFastVolumetric(1.25));
                foreach (SHDVolumetricThresholdData threshold in new[] { cal.VolumetricThresholds[0], cal.VolumetricThresholds[2] })
                    Assert.Equal(1.25, threshold.Factor, 3);

                // The smallest shot, 0.078 ml, takes 8 steps at the new factor
                Assert.True(cal.CalibrateDrop(1));
                // 0.078 × 80 × 1.25 = 7.8, stored as 8 steps.
                Assert.Equal(8, cal.VolumetricMinSteps);
                Assert.True(cal.Save());
                SHDCalibrationDataList reloaded = new SHDCalibrationDataList(rig.Drv);
                Assert.True(reloaded.LoadAll());
                Assert.Equal(8, reloaded.GetItemFromCircuit(5).VolumetricMinSteps);
            }
        }

        [Fact]
        public async Task DemoCalibrationWeighsGramsAtTheSpecificWeight()
        {
            SHDDispenser drv = new SHDDispenser();
            // Runs without a Rig, in a fresh temporary data folder, so calibration files saved by
            // other tests are never loaded.
            drv.DataPath = Path.Combine(Path.GetTempPath(), "JalmeZaTests", System.Guid.NewGuid().ToString());
            drv.Settings.ScaleEnable = true;
            Assert.True(drv.OpenConnection(0, true));
            Assert.True(drv.ChangeMode(E_DispenserMode.ReadyToDispense));
            SHDCalibrationData cal = drv.Calibration.GetItemFromCircuit(1);
            double detMl = 0;
            // CalibrationStop reports the ml the run determined. 10 ml at the given specific
            // weight leaves the factor at 1.
            cal.CalibrationStop += (s, e) => detMl = e.DetML;
            // The faked weight is right, so no correction is needed
            Assert.False(cal.CalibrateVolumetricThr(cal.VolumetricThresholds.GetThresholdFromML(10), 1.5));
            Assert.Equal(10, detMl, 3);
            Assert.Equal(1, cal.VolumetricThresholds.GetThresholdFromML(10).Factor);

            // A full pail ends the calibration
            cal.DispensedML = cal.CanCapacityML;
            Task<bool> calibrate = Task.Run(() => cal.CalibrateVolumetricThr(cal.VolumetricThresholds.GetThresholdFromML(10), 1.5));
            Assert.Same(calibrate, await Task.WhenAny(calibrate, Task.Delay(10000)));
            Assert.False(await calibrate);
        }

        [Fact]
        public void ThresholdsAreValidatedAndLookedUpByML()
        {
            // A new SHDCalibrationData starts with three thresholds, and validating these defaults
            // keeps all of them.
            SHDCalibrationData cal = new SHDCalibrationData();
            SHDVolumetricThresholdDataList list = cal.VolumetricThresholds;
            list.ValidateData();
            Assert.Equal(3, list.Count);

            list.Clear();
            list.Add(new SHDVolumetricThresholdData(50, 60, 2, -1, false));
            list.Add(new SHDVolumetricThresholdData(0, 10, 2, 1, false));
            list.Add(new SHDVolumetricThresholdData(5, 20, 2, 2, false));
            // Validation drops one of the three added entries and leaves list[0] with factor 1.
            list.ValidateData();
            Assert.Equal(2, list.Count);
            Assert.Equal(1, list[0].Factor);

            // Each threshold covers ML up to its own limit: 5 maps to list[1], 5.01 already maps
            // to list[0], and 51 lies past every entry, giving index -1 and a result that is not
            // one of the entries.
            Assert.Same(list[1], list.GetThresholdFromML(5));
            Assert.Same(list[0], list.GetThresholdFromML(5.01));
            Assert.Equal(-1, list.GetIndexFromML(51));
            Assert.DoesNotContain(list.GetThresholdFromML(51), list);
            // 160 steps for 1 ml is twice the 80 steps per ml used above.
            Assert.Equal(160, list[1].CalculateSteps(1));
            list.FastCalibrationML = 40;
            // 40 ml falls in list[0]'s range, so that entry becomes the global threshold.
            Assert.Same(list[0], list.GlobalThreshold);
            // Sorting ascending puts the 5 ml entry first.
            Assert.True(list.OrderByML(E_SortingMode.Seq_ASC));
            Assert.Equal(5, list[0].ML);
        }
    }
}
