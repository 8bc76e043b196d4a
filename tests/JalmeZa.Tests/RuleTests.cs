/*
 * Checks how volumetric calibration results are grouped into dispense runs, and how combined
 * dispense data is matched to formula components and aged out. Small builders make results and
 * data entries with chosen circuits, speeds, steps and canisters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a result for a 1-unit component on one circuit with the given speed, steps and
        /// formula index.
        /// </summary>
        private static SHDGetVolumetricCalibrationResult Result(int pCircuit, double pSpeed, int pSteps, int pOriginalIndex)
        {
            DispensingFormulaComp comp = new DispensingFormulaComp(pCircuit, 1, false);
            comp.OriginalIndex = pOriginalIndex;
            SHDGetVolumetricCalibrationResult result = new SHDGetVolumetricCalibrationResult(comp);
            result.Speed = pSpeed;
            result.Steps = pSteps;
            return result;
        }

        /// <summary>
        /// Prints each run as speed and circuits, such as "200:2 | 50:1,3", so that the order and
        /// grouping can be compared as one string.
        /// </summary>
        private static string Describe(List<CmdVolumetricDispenseArgs> pList)
        {
            return string.Join(" | ", pList.Select(a => a.Speed + ":" + string.Join(",", a.Select(c => c.Circuit))));
        }

        [Fact]
        public void DispensingListGroupsSpeedsAndSplitsDuplicatesAndNines()
        {
            // The 6 passed here comes back as InitRecTime on the runs, as the check on runs[1]
            // shows.
            SHDVolumetricCalibrationList list = new SHDVolumetricCalibrationList(6);
            list.Add(Result(1, 50, 100, 0));
            list.Add(Result(2, 200, 100, 1));
            list.Add(Result(3, 50, 100, 2));
            // With Seq_DESC the faster run comes first, and circuits 1 and 3 share speed 50, so
            // they form one run. Their formula indexes 0 and 2 are kept.
            List<CmdVolumetricDispenseArgs> runs = list.GetDispensingList(E_SortingMode.Seq_DESC);
            Assert.Equal("200:2 | 50:1,3", Describe(runs));
            Assert.Equal(6, runs[1].InitRecTime);
            Assert.Equal(new[] { 0, 2 }, runs[1].Select(c => c.OriginaFormulaIndex).ToArray());
            Assert.Equal("50:1,3 | 200:2", Describe(list.GetDispensingList(E_SortingMode.Seq_ASC)));

            list = new SHDVolumetricCalibrationList();
            // A circuit cannot appear twice in one run, so circuits 3 and 5 go in the first run
            // and each extra 3 gets a run of its own.
            foreach (int circuit in new[] { 3, 5, 3, 3 }) list.Add(Result(circuit, 80, 10, 0));
            Assert.Equal("80:3,5 | 80:3 | 80:3", Describe(list.GetDispensingList(E_SortingMode.Seq_ASC)));

            list = new SHDVolumetricCalibrationList();
            // Nine circuits at the same speed give runs of 8 and 1, so in this case a run holds at
            // most eight circuits.
            for (int i = 1; i <= 9; i++) list.Add(Result(i, 80, 10, i - 1));
            runs = list.GetDispensingList(E_SortingMode.Seq_ASC);
            Assert.Equal(new[] { 8, 1 }, runs.Select(r => r.Count).ToArray());
        }

        [Fact]
        public void DispensingListSplitsMultiCanisterComponentsPerCanister()
        {
            // One component spread over canisters 7 and 8 takes a speed and step count from
            // SpeedList and StepsList for each canister. It becomes two runs, and the second keeps
            // MultiCanisterIndex 1, formula index 4 and 900 steps.
            DispensingFormulaComp comp = new DispensingFormulaComp(7, 20, false);
            comp.OriginalIndex = 4;
            comp.CanisterList = new DispensingCanisterList();
            comp.CanisterList.Add(new DispensingCanister(comp.CanisterList, 7, 10));
            comp.CanisterList.Add(new DispensingCanister(comp.CanisterList, 8, 10));
            SHDGetVolumetricCalibrationResult result = new SHDGetVolumetricCalibrationResult(comp);
            result.SpeedList = new List<double> { 100, 60 };
            result.StepsList = new List<int> { 800, 900 };
            SHDVolumetricCalibrationList list = new SHDVolumetricCalibrationList();
            list.Add(result);
            List<CmdVolumetricDispenseArgs> runs = list.GetDispensingList(E_SortingMode.Seq_ASC);
            Assert.Equal("100:7 | 60:8", Describe(runs));
            Assert.Equal(1, runs[1][0].MultiCanisterIndex);
            Assert.Equal(4, runs[1][0].OriginaFormulaIndex);
            Assert.Equal(900, runs[1][0].Steps);
        }

        /// <summary>
        /// Builds a combined entry for a 10-unit component, splitting the 10 equally over any
        /// canisters given.
        /// </summary>
        private static CombinedDispenseData Data(string pCode, int pCircuit, params int[] pCanisters)
        {
            DispensingFormulaComp comp = new DispensingFormulaComp(pCircuit, 10, false);
            comp.ColorantCode = pCode;
            if (pCanisters.Length > 0)
            {
                comp.CanisterList = new DispensingCanisterList();
                foreach (int canister in pCanisters) comp.CanisterList.Add(new DispensingCanister(comp.CanisterList, canister, 10.0 / pCanisters.Length));
            }
            return new CombinedDispenseData(new SHDGetVolumetricCalibrationResult(comp), 100, 50, comp, 10, 10);
        }

        [Fact]
        public void CombinedResultsAreFoundByComponentAndAged()
        {
            CombinedDispenseDataList list = new CombinedDispenseDataList();
            list.Add(Data("K", 1));
            list.Add(Data("K", 2, 2, 3, 4));
            list.Add(Data("K", 2, 2, 3));
            list.Add(Data("R", 1));
            Assert.Equal(0, list.FindFormulaComp(list[0].FormulaComp));
            Assert.Equal(-1, list.FindDispensedQuantity(1, 10, 9));
            // A match needs the same code, the same circuit and the same canister set, so
            // canisters {2,4} match no entry.
            Assert.Equal(2, list.FindFormulaComp(Data("K", 2, 2, 3).FormulaComp));
            Assert.Equal(1, list.FindFormulaComp(Data("K", 2, 2, 3, 4).FormulaComp));
            Assert.Equal(-1, list.FindFormulaComp(Data("K", 2, 2, 4).FormulaComp));
            // Multi-canister entries first, the ones with more canisters before
            Assert.Equal(new[] { 1, 2, 0 }, list.FindDispensedQuantity("K", 10, 10).ToArray());

            // Backdating entry 2 by 30 minutes puts it past the 20 given to RemoveOldItems, so
            // only it is removed. After that its component is no longer found.
            list[2].LastDateTime = DateTime.Now.AddMinutes(-30);
            list.RemoveOldItems(20);
            Assert.Equal(3, list.Count);
            Assert.Equal(-1, list.FindFormulaComp(Data("K", 2, 2, 3).FormulaComp));
        }
    }
}
