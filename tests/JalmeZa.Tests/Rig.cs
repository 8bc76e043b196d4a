using System;
using System.IO;
using System.Linq;
using HERO_VirtualDrv;
using JalmeZa;
using SHDBoard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalmeZa.Tests
{
    /// <summary>
    /// A board stand-in on its own port and a dispenser joined to it as a host joins it
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const int Port = 5;
        private static int _Next = 0;

        public Board Board;
        public SHDDispenser Drv = new SHDDispenser();

        public Rig(bool pOpen = true, bool pScale = false)
        {
            Environment.SetEnvironmentVariable("SMSP_TCP_BASE", (42000 + 20 * _Next++).ToString());
            Board = new Board(Port);
            Board.Start();
            Drv.DataPath = Path.Combine(Path.GetTempPath(), "JalmeZaTests", Guid.NewGuid().ToString());
            Drv.Settings.ScaleEnable = pScale;
            if (pOpen) Assert.True(Drv.OpenConnection(Port, false));
        }

        /// <summary>Opens with these canisters in the canister file</summary>
        public void OpenWithCanisters(string pCanisters)
        {
            Directory.CreateDirectory(Drv.DataPath);
            File.WriteAllText(Path.Combine(Drv.DataPath, "Canisters.xml"), "<Canisters>" + pCanisters + "</Canisters>");
            Assert.True(Drv.OpenConnection(Port, false));
        }

        /// <summary>Commands the board received with this letter, data as hex</summary>
        public string[] Received(char pCmd)
        {
            return Board.Received.ToArray().Where(l => l[0] == pCmd).Select(l => l.Substring(2)).ToArray();
        }

        public static DispensingFormula Formula(E_DispensingType pType, params DispensingFormulaComp[] pComps)
        {
            DispensingFormula formula = new DispensingFormula();
            formula.DispensingType = pType;
            formula.AddRange(pComps);
            return formula;
        }

        public void Dispose()
        {
            Drv.CloseConnection();
            Drv.Dispose();
            Board.Stop();
        }
    }
}
