// The host's part, as the tinting program does it: open the dispenser, dispense a volumetric
// formula and print the report. Usage: mono Example.exe <n> [circuit:ml ...]  (n = 0: demo mode)
using System;
using System.Globalization;
using System.IO;
using HERO_VirtualDrv;
using JalmeZa;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            // Exit code 2 marks bad arguments or a formula that fails the check, 1 a board that
            // does not open, does not get ready or does not dispense with result Ok, and 0 a
            // dispense with result Ok.
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 0)
            {
                Console.WriteLine("Usage: mono Example.exe <COM port number, 0 for demo mode> [circuit:ml ...]");
                return 2;
            }
            DispensingFormula formula = new DispensingFormula();
            formula.DispensingType = E_DispensingType.Volumetric;
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].Split(':');
                int circuit;
                double ml;
                // Each component must be exactly circuit:ml. The ml part is parsed with the
                // invariant culture, so 3:12.5 works under any system locale, while 3:12,5 and
                // 3:12:5 are rejected.
                if (parts.Length != 2 || !int.TryParse(parts[0], out circuit)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ml))
                {
                    Console.WriteLine("Not a component: " + args[i] + " (write circuit:ml, e.g. 3:12.5)");
                    return 2;
                }
                // Components keep the order of the arguments, and that order is the index that
                // control.WrongComponents refers back to.
                formula.Add(new DispensingFormulaComp(circuit, ml, false));
            }

            SHDDispenser dispenser = new SHDDispenser();
            dispenser.DataPath = Path.Combine(Environment.CurrentDirectory, "Data");
            // A port of 0 passes true as the second argument, which the usage text calls demo
            // mode. On false the method returns before the try block, so its finally does not run
            // for this dispenser.
            if (!dispenser.OpenConnection(port, port == 0))
            {
                Console.WriteLine("No board answers on COM" + port);
                return 1;
            }
            // From here on, the finally closes and disposes the dispenser on every return and on
            // any exception.
            try
            {
                Console.WriteLine("Board version: " + dispenser.BoardVersion.GetVersionString());
                dispenser.RefreshStatus();
                Console.WriteLine("Status: " + dispenser.Status.StatusDescription() + ", alarms: " + dispenser.Status.AlarmDescription());

                // The formula is checked before any mode change. WrongComponents holds indices
                // into formula, so each rejected component is printed with its circuit and
                // requested ml.
                ControlFormulaResult control = dispenser.ControlFormula(formula);
                foreach (int i in control.WrongComponents)
                {
                    Console.WriteLine("Cannot dispense circuit " + formula[i].Circuit + ": " + formula[i].ReqMl + " ml");
                }
                if (!control.IsOk) return 2;

                // Dispensing is tried only when the switch to ReadyToDispense returns true.
                if (!dispenser.ChangeMode(E_DispenserMode.ReadyToDispense))
                {
                    Console.WriteLine("The dispenser is not ready: " + dispenser.Mode);
                    return 1;
                }
                DispensingFormulaReport report = dispenser.DispenseFormula(formula);
                foreach (DispensingFormulaComp comp in report)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Circuit {0}: requested {1:0.###} ml, dispensed {2:0.###} ml",
                        comp.Circuit, comp.ReqMl, comp.DispMl));
                }
                Console.WriteLine("Result: " + report.eResult);
                // The mode goes back to StandBy whatever the result, and the return value of this
                // call is not checked.
                dispenser.ChangeMode(E_DispenserMode.StandBy);
                return report.eResult == E_DispenseResult.Ok ? 0 : 1;
            }
            finally
            {
                dispenser.CloseConnection();
                dispenser.Dispose();
            }
        }
    }
}
