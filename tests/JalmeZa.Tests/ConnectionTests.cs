/*
 * Checks the connection life cycle against a Rig board. Opening writes the setup, reads the board
 * version and fills 24 calibration and 24 canister entries. Closing returns the mode to Undefined
 * and writes Diagnostic.log. Opening fails where no board answers, while autodetect finds the Rig
 * port. Status refreshes are checked for decoded fields and alarm handling, including the resend
 * of a setup the board reports as lost, and the free-running counter is checked for counting and
 * reset.
 */
using System;
using System.IO;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenWritesSetupAndCloseLogsDiagnostic()
        {
            using (Rig rig = new Rig())
            {
                // A successful open leaves the dispenser in StandBy.
                Assert.Equal(E_DispenserMode.StandBy, rig.Drv.Mode);
                Assert.Equal(1.11, rig.Drv.BoardVersion.GetVersion(), 3);
                Assert.Equal("1.11 (14/03/2025)", rig.Drv.BoardVersion.GetVersionString());
                Assert.NotEmpty(rig.Received('s'));
                Assert.Equal(24, rig.Drv.Calibration.Count);
                Assert.Equal(24, rig.Drv.Canisters.Count);

                rig.Drv.CloseConnection();
                Assert.Equal(E_DispenserMode.Undefined, rig.Drv.Mode);
                string log = File.ReadAllText(Path.Combine(rig.Drv.DiagnosticLogPath, "Diagnostic.log"));
                Assert.Contains("w Ok 1", log);
            }
        }

        [Fact]
        public void OpenFailsWithoutBoardAndAutodetectFindsIt()
        {
            using (Rig rig = new Rig(false))
            {
                // A second driver on a port with no board fails to open and stays Undefined.
                SHDDispenser other = new SHDDispenser();
                Assert.False(other.OpenConnection(6, false));
                Assert.Equal(E_DispenserMode.Undefined, other.Mode);

                bool connected = false;
                rig.Drv.SlaveConnectionChanged += (s, e) => connected = e.SlaveConnected;
                // Autodetect starts from port 3, lands on Rig.Port and raises
                // SlaveConnectionChanged with true.
                Assert.True(rig.Drv.OpenConnectionWithAutodetect(3, false));
                Assert.Equal(Rig.Port, rig.Drv.ComPortNumber);
                Assert.True(connected);
            }
        }

        [Fact]
        public void StatusReadsFlagsAndRestoreAlarmResetsOnlyListedAlarms()
        {
            using (Rig rig = new Rig())
            {
                rig.Board.Weight = 12.34;
                rig.Board.Encoder = 300;
                rig.Board.P1Inputs = 0x08; // can absent
                rig.Board.AlarmFlags = 1 << (int)E_SMSPAlarmFlags.FuseOnCPU;
                Assert.True(rig.Drv.RefreshStatus());
                SHDGetStatusResult status = rig.Drv.Status;
                Assert.Equal(12.34, status.Weight, 2);
                Assert.Equal(300, status.Encoder);
                // Bit 0x08 of P1 clears CanSensor, while the cup still reads as present.
                Assert.False(status.CanSensor);
                Assert.True(status.CupSensor);
                Assert.Equal("StandBy", status.StatusDescription());
                Assert.Equal("FuseOnCPU", status.AlarmDescription());
                // FuseOnCPU counts as an alarm for IsInAlarm(false).
                Assert.True(rig.Drv.IsInAlarm(false));

                // FuseOnCPU is not one the board can reset: no Y is sent
                Assert.True(rig.Drv.RestoreAlarm());
                Assert.Empty(rig.Received('Y'));

                rig.Board.AlarmFlags = (1 << (int)E_SMSPAlarmFlags.TimeOutScale) | (1 << (int)E_SMSPAlarmFlags.CupCanSensor);
                // IsInAlarm(true) reads fresh status, since the new flags show up without
                // RefreshStatus. The CupCanSensor alarm also clears CupSensor.
                Assert.True(rig.Drv.IsInAlarm(true));
                Assert.False(rig.Drv.Status.CupSensor);
                // A resettable alarm makes RestoreAlarm send one Y, after which the board reports
                // no alarm.
                Assert.True(rig.Drv.RestoreAlarm());
                Assert.Single(rig.Received('Y'));
                Assert.False(rig.Drv.IsInAlarm(true));
            }
        }

        [Fact]
        public void LostSetupIsSentAgain()
        {
            using (Rig rig = new Rig())
            {
                int setups = rig.Received('s').Length;
                // The SetupNotSent flag makes the refresh resend the setup once and follow it with
                // one agitation R frame. It also counts one board initialisation and clears the
                // flag.
                rig.Board.AlarmFlags = 1 << (int)E_SMSPAlarmFlags.SetupNotSent;
                Assert.True(rig.Drv.RefreshStatus());
                Assert.Equal(setups + 1, rig.Received('s').Length);
                Assert.Single(rig.Received('R'));
                Assert.Equal(1, rig.Drv.BoardInitializationCounter);
                Assert.False(rig.Drv.Status.SetupNotSent);
            }
        }

        [Fact]
        public void FreeRunningCounterCountsAndResets()
        {
            using (Rig rig = new Rig())
            {
                // After 300 ms the counter must have reached 3, and a reset makes the next reading
                // lower.
                System.Threading.Thread.Sleep(300);
                SHDGetFreeRunningCounterResult before = rig.Drv.GetFreeRunningCounter();
                Assert.True(before.CmdExecuted);
                Assert.True(before.FreeRunningCounter >= 3);
                Assert.True(rig.Drv.ResetFreeRunningCounter().CmdExecuted);
                Assert.True(rig.Drv.GetFreeRunningCounter().FreeRunningCounter < before.FreeRunningCounter);
            }
        }
    }
}
