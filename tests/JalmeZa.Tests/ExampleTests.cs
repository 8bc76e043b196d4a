/*
 * Runs the example console program in-process against a board on a test port and checks both its
 * exit code and its printed text. Run swaps the process-wide Console.Out for a StringWriter around
 * the call to Main, so the tests cannot run in parallel.
 */
using System;
using System.IO;
using Xunit;

namespace JalmeZa.Tests
{
    public class ExampleTests
    {
        private static int Run(out string pOutput, params string[] pArgs)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Example.Program.Main(pArgs);
            }
            finally
            {
                // Console.Out is restored and the captured text handed back in finally, so output
                // is kept even if Main throws.
                Console.SetOut(console);
                pOutput = output.ToString();
            }
        }

        [Fact]
        public void ExampleDispensesTheGivenComponentsOnTheBoard()
        {
            // Passing false starts the board but leaves the driver closed, so the example program
            // can open the port itself.
            using (Rig rig = new Rig(false))
            {
                string output;
                Assert.Equal(0, Run(out output, Rig.Port.ToString(), "1:10", "3:2.5"));
                Assert.Contains("Board version: 1.11", output);
                Assert.Contains("Circuit 1: requested 10 ml, dispensed 10 ml", output);
                Assert.Contains("Circuit 3: requested 2.5 ml, dispensed 2.5 ml", output);
                Assert.Contains("Result: Ok", output);
            }
        }

        [Fact]
        public void ExampleReportsWrongArguments()
        {
            string output;
            // Bad input exits with code 2, as with circuit 30 or "3-1" without a colon; a port
            // with no board exits with code 1.
            Assert.Equal(2, Run(out output, "0", "30:1"));
            Assert.Contains("Cannot dispense circuit 30", output);
            Assert.Equal(2, Run(out output, "0", "3-1"));
            Assert.Contains("Not a component: 3-1", output);
            Assert.Equal(1, Run(out output, "7", "1:1"));
            Assert.Contains("No board answers on COM7", output);
        }
    }
}
