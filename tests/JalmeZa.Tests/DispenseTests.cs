/*
 * Runs DispenseFormula on Rig formulas of each dispensing type and checks the result, the reported
 * quantities and the board frames. Volumetric formulas need ReadyToDispense and go out as one V
 * command with steps per component. Gravimetric ones send a P command for a circuit, close the gap
 * with volumetric shots and raise OverDispensed beyond tolerance. Combined ones store a result in
 * CombinedOk and reuse it. Further tests cover multi-canister splits, Abort from a status handler,
 * refilling external canisters, demo mode and the plan that reuses cached canisters.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class DispenseTests
    {
        /// <summary>
        /// Builds a formula component from a circuit and a quantity; pGrams marks the quantity as
        /// grams.
        /// </summary>
        private static DispensingFormulaComp Comp(int pCircuit, double pQty, bool pGrams)
        {
            return new DispensingFormulaComp(pCircuit, pQty, pGrams);
        }

        [Fact]
        public void VolumetricDispensesEachComponentsSteps()
        {
            using (Rig rig = new Rig())
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Volumetric, Comp(1, 10, false), Comp(3, 2.5, false)));
                Assert.Equal(E_DispenseResult.Ok, report.eResult);
                Assert.Equal(10, report[0].DispMl, 3);
                Assert.Equal(2.5, report[1].DispMl, 3);
                // Both thresholds are at 30 %: one command, 800 and 200 steps
                Assert.Equal(new[] { "4C-00-04-00-03-20-01-00-00-C8-03" }, rig.Received('V').Select(v => v.Substring(0, 32)).ToArray());
                // The board weight rises by 12.5 for the 12.5 ml dispensed.
                Assert.Equal(12.5, rig.Board.Weight, 2);
            }
        }

        [Fact]
        public void VolumetricWithoutReadyModeIsRefused()
        {
            using (Rig rig = new Rig())
            {
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Volumetric, Comp(1, 10, false)));
                // Without ChangeMode the formula fails with WrongInit before any V frame is sent.
                Assert.Equal(E_DispenseResult.WrongInit, report.eResult);
                Assert.Empty(rig.Received('V'));
            }
        }

        [Fact]
        public void GravimetricRunsToTheWeightThenCorrectsVolumetrically()
        {
            using (Rig rig = new Rig(true, true))
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Gravimetric, Comp(2, 100, true)));
                Assert.Equal(E_DispenseResult.Ok, report.eResult);
                // Stops at 100 - 4 x 3 g tail, then volumetric shots close the gap
                Assert.Single(rig.Received('P'));
                // The single P frame starts with circuit 02; the V shots sent after it make up the
                // tail.
                Assert.StartsWith("02-00-23-28", rig.Received('P')[0]);
                Assert.NotEmpty(rig.Received('V'));
                Assert.True(report[0].IsInTolerance());
                Assert.Equal(rig.Board.Weight, report[0].DispG, 2);
            }
        }

        [Fact]
        public void OutOfToleranceRaisesOverDispensed()
        {
            using (Rig rig = new Rig(true, true))
            {
                SHDCalibrationData cal = rig.Drv.Calibration.GetItemFromCircuit(2);
                cal.GravimetricLowSpeed.Tail = 0.05;
                cal.GravimetricLowSpeed.SecurityFactor = 1;
                cal.MaximumTolerance.Perc = 0.1;
                cal.MaximumTolerance.Physical = 0;
                bool raised = false;
                // The handler asks for an interrupt, so circuit 3 is never started and only one P
                // frame is sent.
                rig.Drv.OverDispensed += (s, e) => { raised = e.Component.Circuit == 2; e.InterruptFormula = true; };
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                // Stops at 44.95 g and the board overshoots by 0.3 g: beyond 0.045 g
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Gravimetric, Comp(2, 45, true), Comp(3, 40, true)));
                Assert.True(raised);
                Assert.Equal(E_DispenseResult.Interrupted, report.eResult);
                Assert.Single(rig.Received('P'));
            }
        }

        [Fact]
        public void CombinedCachesTheStepsAndThenDispensesVolumetrically()
        {
            using (Rig rig = new Rig(true, true))
            {
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                DispensingFormulaReport first = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Combined, Comp(4, 30, true)));
                Assert.Equal(E_DispenseResult.Ok, first.eResult);
                // The first combined run weighs its dispense and stores one CombinedOk entry.
                Assert.Single(rig.Drv.CombinedOk);
                Assert.Equal(30, first[0].DispG, 1);

                int tares = rig.Received('T').Length;
                DispensingFormulaReport second = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Combined, Comp(4, 30, true)));
                Assert.Equal(E_DispenseResult.Ok, second.eResult);
                // The second run sends no tare and reports the cached DispG, so it does not weigh
                // again.
                Assert.Equal(tares, rig.Received('T').Length);
                Assert.Equal(rig.Drv.CombinedOk[0].DispG, second[0].DispG);
            }
        }

        [Fact]
        public void MultiCanisterSplitsTheWeightOverItsCanisters()
        {
            using (Rig rig = new Rig(true, true))
            {
                DispensingFormulaComp comp = Comp(5, 100, true);
                comp.CanisterList = new DispensingCanisterList();
                comp.CanisterList.Add(new DispensingCanister(comp.CanisterList, 5, 30));
                comp.CanisterList.Add(new DispensingCanister(comp.CanisterList, 6, 30));
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Gravimetric, comp));
                Assert.Equal(E_DispenseResult.Ok, report.eResult);
                // One command for both canisters, 2400 steps each
                Assert.StartsWith("CC-00-04-00-09-60-05-00-09-60-06", rig.Received('V')[0]);
                Assert.Equal(30, report[0].CanisterList[0].DispG, 2);
                Assert.Equal(30, report[0].CanisterList[1].DispG, 2);
                // The gravimetric top-up brings the rest
                Assert.Equal(100, report[0].DispG, 0);
            }
        }

        [Fact]
        public void AbortInterruptsTheDispense()
        {
            using (Rig rig = new Rig())
            {
                rig.Drv.StatusRefreshed += (s, e) =>
                {
                    // Aborting as soon as volumetric dosing is seen leaves only part of the 90 ml
                    // dispensed and sends an A frame.
                    if (((SHDGetStatusResult)e.Status).StatusEnum == E_SMSPStatus.VolumetricDosing) rig.Drv.Abort();
                };
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                DispensingFormulaReport report = rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Volumetric, Comp(1, 90, false)));
                Assert.Equal(E_DispenseResult.Interrupted, report.eResult);
                Assert.NotEmpty(rig.Received('A'));
                Assert.True(report[0].DispMl > 0 && report[0].DispMl < 90);
            }
        }

        [Fact]
        public void ExternalCanisterGroupIsRefilledOnConfirmation()
        {
            using (Rig rig = new Rig(false))
            {
                rig.Drv.ManageCanisters = true;
                // Two external canisters in group 2: circuit 1 at 40 of 100 and circuit 2 at 40 of
                // 50, both pumping 30 ml/s.
                rig.OpenWithCanisters("<Canister><Circuit>1</Circuit><Settings><IsExternal>true</IsExternal><ExtData>" +
                    "<AgitationGroup>2</AgitationGroup><InternalCapacity>100</InternalCapacity><InternalCurrentLevel>40</InternalCurrentLevel>" +
                    "<PumpMlPerSec>30</PumpMlPerSec></ExtData></Settings><Association><ColorantCode>K1</ColorantCode></Association></Canister>" +
                    "<Canister><Circuit>2</Circuit><Settings><IsExternal>true</IsExternal><ExtData>" +
                    "<AgitationGroup>2</AgitationGroup><InternalCapacity>50</InternalCapacity><InternalCurrentLevel>40</InternalCurrentLevel>" +
                    "<PumpMlPerSec>30</PumpMlPerSec></ExtData></Settings></Canister>");
                int asked = 0;
                rig.Drv.ConfirmRequest += (s, e) => asked++;

                Assert.True(rig.Drv.ControlForExtCanisterFull());
                // One confirmation covers the whole group.
                Assert.Equal(1, asked);
                ExternalCanisterData ext = rig.Drv.Canisters.GetItemFromCircuit(1).Settings.ExtData;
                Assert.Equal(100, ext.InternalCurrentLevelPerc);
                // The canister of the group that needs less time stops at its capacity
                Assert.Equal(50, rig.Drv.Canisters.GetItemFromCircuit(2).Settings.ExtData.InternalCurrentLevel);
                string[] manual = rig.Received('M');
                Assert.Contains("00-00-00-00-02-00", manual); // group 2 pump on, then off
                Assert.Equal("00-00-00-00-00-00", manual[manual.Length - 1]);

                // Dispensing lowers the level, and closing saves it
                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                // 10 ml from circuit 1 lowers its level from 100 to 90, and CloseConnection writes
                // that level to Canisters.xml.
                rig.Drv.DispenseFormula(Rig.Formula(E_DispensingType.Volumetric, Comp(1, 10, false)));
                rig.Drv.CloseConnection();
                Assert.Contains("<InternalCurrentLevel>90</InternalCurrentLevel>", File.ReadAllText(Path.Combine(rig.Drv.DataPath, "Canisters.xml")));
            }
        }

        [Fact]
        public void DemoModeDispensesEveryFormulaType()
        {
            SHDDispenser drv = new SHDDispenser();
            // A fresh temporary data folder keeps data stored by other runs from being read.
            drv.DataPath = Path.Combine(Path.GetTempPath(), "JalmeZaTests", Guid.NewGuid().ToString());
            drv.Settings.ScaleEnable = true;
            Assert.True(drv.OpenConnection(0, true));
            Assert.True(drv.ChangeMode(E_DispenserMode.ReadyToDispense));
            foreach (E_DispensingType type in new[] { E_DispensingType.Volumetric, E_DispensingType.Gravimetric, E_DispensingType.Combined })
            {
                // One driver serves all three types, and each report must match the requested
                // grams to one decimal.
                DispensingFormulaReport report = drv.DispenseFormula(Rig.Formula(type, Comp(1, 50, true), Comp(2, 5, true)));
                Assert.Equal(E_DispenseResult.Ok, report.eResult);
                Assert.Equal(50, report[0].DispG, 1);
                Assert.Equal(5, report[1].DispG, 1);
            }
        }

        [Fact]
        public void MultiCanisterPlanReusesTheCanistersOfACachedCombinedResult()
        {
            SHDDispenser drv = new SHDDispenser();
            drv.DataPath = Path.Combine(Path.GetTempPath(), "JalmeZaTests", Guid.NewGuid().ToString());
            Assert.True(drv.OpenConnection(0, true));
            DispensingFormulaComp cached = Comp(2, 20, false);
            cached.ColorantCode = "K";
            cached.CanisterList = new DispensingCanisterList();
            cached.CanisterList.Add(new DispensingCanister(cached.CanisterList, 2, 10));
            cached.CanisterList.Add(new DispensingCanister(cached.CanisterList, 7, 10));
            // A cached combined result for colorant K, on canisters 2 and 7.
            drv.CombinedOk.Add(new CombinedDispenseData(new SHDGetVolumetricCalibrationResult(cached), cached, 20, 20, null));

            DispensingFormulaComp comp = Comp(9, 20, false);
            comp.ColorantCode = "K";
            DispensingFormula formula = Rig.Formula(E_DispensingType.Combined, comp);
            int favorite = 0;
            // Component 9 finds the cached entry by its colorant code, takes over its canisters
            // and sets favorite to the first of them, 2.
            Assert.True(drv.DispenserMultiCanisterCustomOptimization(drv, formula, 0, ref favorite, new List<int> { 1, 6 }));
            Assert.Equal(2, favorite);
            Assert.Equal(new[] { 2, 7 }, comp.CanisterList.Select(c => c.Circuit).ToArray());
            // Canister 7 is not among the available ones
            comp.CanisterList = null;
            Assert.False(drv.DispenserMultiCanisterCustomOptimization(drv, formula, 0, ref favorite, new List<int> { 1, 2 }));
        }
    }
}
