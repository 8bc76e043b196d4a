/*
 * Drives SHDDispenser commands through a Rig board. It checks either the frames the board
 * received, which Received lists per command letter as dash-separated hex bytes, or the values the
 * board reads back. The tests cover mode changes that set the cup and agitation outputs, and
 * writes of settings, agitation and manual outputs. They also cover clamping and bit packing
 * inside command frames, elevator moves that wait for StandBy, and weights read from the board's
 * scale or asked of the host through SteadyWeightRequest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class CommandTests
    {
        [Fact]
        public void ChangeModeSetsCupAndAgitation()
        {
            using (Rig rig = new Rig())
            {
                List<E_DispenserMode> changes = new List<E_DispenserMode>();
                rig.Drv.DispenserModeChanged += (s, e) => changes.Add(e.NewMode);
                // With the cup sensor enabled, entering ReadyToDispense opens the cup. Bit 0 of
                // byte 5 in the board's manual and agitation data tracks the cup and agitation.
                rig.Drv.Settings.CupSensorEnable = true;

                Assert.True(rig.Drv.ChangeMode(E_DispenserMode.ReadyToDispense));
                Assert.True(rig.Drv.IsReadyToDispense(true));
                Assert.Equal(1, rig.Board.Manual[5] & 1);    // cup open
                Assert.Equal(0, rig.Board.Agitation[5] & 1); // agitation off

                // Setting Mode directly has the same effect as ChangeMode: the cup closes,
                // agitation restarts and DispenserModeChanged fires again.
                rig.Drv.Mode = E_DispenserMode.StandBy;
                Assert.Equal(0, rig.Board.Manual[5] & 1);
                Assert.Equal(1, rig.Board.Agitation[5] & 1);
                Assert.Equal(new[] { E_DispenserMode.ReadyToDispense, E_DispenserMode.StandBy }, changes.ToArray());
            }
        }

        [Fact]
        public void WritesReachTheBoardAndReadBack()
        {
            using (Rig rig = new Rig())
            {
                rig.Drv.Settings.SetValues(2000, 3000, true, false, true, true, false, E_SMSPScales.Gibertini6, 0x0A, 7);
                Assert.True(rig.Drv.WriteSettings().CmdExecuted);
                // The frame holds 2000 and 3000 as big-endian 16-bit values, then 0x0D with flags
                // in bits 0, 2 and 3, and ends with the last two arguments, 0A and 07.
                Assert.Equal("07-D0-0B-B8-0D-06-0A-07", rig.Received('s')[rig.Received('s').Length - 1]);

                rig.Drv.Agitation = new CmdAutomaticAgitationArgs(100, 200, 50, 3, true);
                Assert.True(rig.Drv.WriteAgitation().CmdExecuted);
                // Reading back from the board shows that every field of the agitation write
                // arrived.
                SHDGetAutomaticAgitationResult agitation = rig.Drv.BoardCmdDrv.GetAutomaticAgition();
                Assert.Equal(100, agitation.AgitationData.TimeOn);
                Assert.Equal(200, agitation.AgitationData.TimeOff);
                Assert.Equal(50, agitation.AgitationData.Speed);
                Assert.Equal(3, agitation.AgitationData.NOfGroups);
                Assert.True(agitation.AgitationData.Enable);

                rig.Drv.ManualCommands.SetOpenEV(0, true);
                // EV 0 shows as output 0 of Exp0 and EV 9 as output 1 of Exp1. Agitator 1 is read
                // on HC244 input 1, and aux 3 on Exp3 output 3.
                rig.Drv.ManualCommands.SetOpenEV(9, true);
                rig.Drv.ManualCommands.SetAgitatorOn(1, true);
                rig.Drv.ManualCommands.SetAuxOut(3, true);
                Assert.True(rig.Drv.WriteManualCommands().CmdExecuted);
                SHDGetIOResult io = rig.Drv.BoardCmdDrv.GetIOStatus();
                Assert.True(io.Exp0Outputs[0]);
                Assert.True(io.Exp1Outputs[1]);
                Assert.True(io.HC244Inputs[1]);
                Assert.True(io.Exp3Outputs[3]);
                Assert.True(rig.Drv.BoardCmdDrv.GetAvailalbeEv().Ev[23]);
            }
        }

        [Fact]
        public void CommandFramesClampValuesAndPackBits()
        {
            using (Rig rig = new Rig())
            {
                SHDBoardCmdDrv drv = rig.Drv.BoardCmdDrv;
                // Before sending, speed 10 is raised to 15 and five groups are cut to three; the
                // args object itself is changed.
                CmdAutomaticAgitationArgs agitation = new CmdAutomaticAgitationArgs(1, 2, 10, 5, true);
                drv.SetAutomaticAgitation(agitation);
                Assert.Equal(15, agitation.Speed);
                Assert.Equal(3, agitation.NOfGroups);
                // The frame holds TimeOn 1 and TimeOff 2 as 16-bit values, speed 0F, then 07. With
                // speed 230 the speed byte becomes CC (204), and zero groups with agitation
                // disabled give 00.
                Assert.Equal("00-01-00-02-0F-07", rig.Received('R')[rig.Received('R').Length - 1]);
                agitation = new CmdAutomaticAgitationArgs(1, 2, 230, 0, false);
                drv.SetAutomaticAgitation(agitation);
                Assert.Equal("00-01-00-02-CC-00", rig.Received('R')[rig.Received('R').Length - 1]);

                CmdManualCommandsArgs manual = new CmdManualCommandsArgs();
                manual.MotorOn = true;
                // Speed 3 is raised to 15 (0F). In the frame, 0x21 is the motor bit 0x20 plus
                // agitator 1 at 0x01, and the last 01 is the open cup.
                manual.MotorSpeed = 3;
                manual.SetAgitatorOn(0, true);
                manual.OpenCup = true;
                drv.ManualCommands(manual);
                Assert.Equal(15, manual.MotorSpeed);
                Assert.Equal("00-00-00-0F-21-01", rig.Received('M')[rig.Received('M').Length - 1]);

                CmdVolumetricDispenseArgs empty = new CmdVolumetricDispenseArgs();
                // An empty volumetric request is rejected with an argument error. A request with
                // nine components is rejected as well, here with DemoMode on.
                Assert.Equal(E_MessageResult.MessageBoardArgumentsError, drv.SetVolumetricDispenseData(empty).eResult);
                drv.DemoMode = true;
                for (int i = 0; i < 9; i++) empty.Add(new CmdVolumetricDispenseComp((byte)(i + 1), 10));
                Assert.Equal(E_MessageResult.MessageBoardArgumentsError, drv.SetVolumetricDispenseData(empty).eResult);
                drv.DemoMode = false;

                // 1.5 is packed as 00-00-96 and 12.34 as 00-04-D2, both in hundredths. 5 and 250
                // clamp to 0F and CC as with agitation, 4 becomes 00-04 and true becomes 01.
                CmdGravimetricDispenseArgs gravimetric = new CmdGravimetricDispenseArgs(2, 12.34, 5, 250, 4, 1.5, true);
                Assert.True(drv.SetGravimetricDispenseData(gravimetric).CmdExecuted);
                Assert.Equal("02-00-00-96-0F-CC-00-04-00-04-D2-01", rig.Received('P')[0]);
            }
        }

        [Fact]
        public void MoveElevatorWaitsForStandBy()
        {
            using (Rig rig = new Rig())
            {
                List<E_SMSPStatus> seen = new List<E_SMSPStatus>();
                rig.Drv.StatusRefreshed += (s, e) => seen.Add(((SHDGetStatusResult)e.Status).StatusEnum);
                // With true, MoveElevator returns only after the status seen through
                // StatusRefreshed has passed ElevatorMoving and come back to StandBy.
                Assert.True(rig.Drv.MoveElevator(E_SMSPLiftArg.Down, true));
                Assert.Equal(new[] { "02" }, rig.Received('L'));
                Assert.Contains(E_SMSPStatus.ElevatorMoving, seen);
                Assert.Equal(E_SMSPStatus.StandBy, rig.Drv.Status.StatusEnum);
            }
        }

        [Fact]
        public async Task TareZeroesAndSteadyWeightReadsTheScale()
        {
            using (Rig rig = new Rig(true, true))
            {
                rig.Board.Weight = 5;
                // Taring a 5 g load sends one T and reports 0.
                GetSteadyWeightResult tare = rig.Drv.TareScale(new GetSteadyWeightArgs());
                Assert.True(tare.Succesful);
                Assert.Equal(0, tare.Weight);
                Assert.Single(rig.Received('T'));

                rig.Board.Weight = 12.34;
                GetSteadyWeightResult weight = rig.Drv.GetSteadyWeight(new GetSteadyWeightArgs());
                Assert.True(weight.Succesful);
                Assert.Equal(12.34, weight.Weight, 2);
                // The result carries the driver's current status object itself.
                Assert.Same(rig.Drv.Status, weight.LastStatus);

                // With no status refresh interval no weight is taken: the wait still times out
                rig.Drv.RefreshStatusInterval = 0;
                // The 10 s race guards against a wait that never ends; the 1000 ms timeout is the
                // one that must trip.
                GetSteadyWeightArgs args = new GetSteadyWeightArgs();
                args.TimeOutMSec = 1000;
                Task<GetSteadyWeightResult> read = Task.Run(() => rig.Drv.GetSteadyWeight(args));
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
                Assert.True((await read).IsInTimeOut);
            }
        }

        [Fact]
        public void WithoutScaleTheHostIsAskedForTheWeight()
        {
            using (Rig rig = new Rig())
            {
                // Without a scale the driver raises SteadyWeightRequest and returns what the
                // handler filled in, and sends no T to the board.
                rig.Drv.SteadyWeightRequest += (s, e) => { e.Result.Weight = 7.5; e.Result.Succesful = true; };
                GetSteadyWeightResult weight = rig.Drv.GetSteadyWeight(new GetSteadyWeightArgs());
                Assert.True(weight.Succesful);
                Assert.Equal(7.5, weight.Weight);
                Assert.Empty(rig.Received('T'));
            }
        }
    }
}
