using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        [Fact]
        public void EmptyAddressPrintsTheOpenErrorAndAKeyEndsTheProgram()
        {
            using (Terminal program = new Terminal("dotnet run --project src"))
            {
                program.WaitFor("Enter instrument address: ");
                program.Type("\n");
                program.WaitFor("viOpen: VI_ERROR_INV_RSRC_NAME: the resource name is malformed");
                program.Type("x");
                Assert.True(program.Ended());
            }
        }

        [Fact]
        public void MeasurementPrintsTheNoiseTraceAndTheMarker()
        {
            using (Terminal analyzer = new Terminal("dotnet run --project stubs/Analyzer"))
            using (Terminal program = new Terminal("dotnet run --project src"))
            {
                analyzer.WaitFor("listening on 127.0.0.1:8888");
                program.WaitFor("Enter instrument address: ");
                program.Type("127.0.0.1\n");
                string output = program.WaitFor("Press any key to exit...");
                Assert.Contains("Traces: \"Noise,NOISe,Gain,TRANsmit\"", output);
                Assert.Contains("*OPC? 1, status = VI_SUCCESS\nData ready\n", output);

                string[] trace = output.Split('\n').Where(line => line.Contains(" MHz\tNF: ")).ToArray();
                Assert.Equal(21, trace.Length);
                for (int i = 0; i < 21; i++)
                {
                    double frequency = 100 + i * 595;
                    Assert.StartsWith(frequency + " MHz\tNF: ", trace[i]);
                    Assert.Equal(1 + 3 * frequency / 12000, double.Parse(trace[i].Split(' ').Last()), 9);
                }
                Assert.Contains("Marker #1 value: " + trace[14].Split(' ').Last() + "\n", output);
                Assert.StartsWith("8430 MHz", trace[14]);

                program.Type("x");
                Assert.True(program.Ended());
            }
        }

        /// <summary>
        /// A command run in a terminal from the repository's root, as its users run it
        /// </summary>
        class Terminal : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            public Terminal(string command)
            {
                // BaseDirectory is the test build folder, tests/bin/<configuration>/<framework>/,
                // so four levels up is the repository root, where src and stubs lie.
                string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
                // script -qec runs the command quietly on a pseudo-terminal and returns its exit
                // code, and /dev/null discards the typescript.
                process = Process.Start(new ProcessStartInfo("script", "-qec \"" + command + "\" /dev/null")
                {
                    WorkingDirectory = root,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                Task.Run(() =>
                {
                    int c;
                    // Output is read one character at a time so that a prompt with no line feed
                    // shows up at once, and it is locked because WaitFor reads it on the test
                    // thread.
                    while ((c = process.StandardOutput.Read()) >= 0)
                        lock (output) output.Append((char)c);
                });
            }

            public string WaitFor(string text)
            {
                DateTime deadline = DateTime.Now.AddMinutes(2);
                string seen;
                while (!(seen = Output()).Contains(text))
                {
                    Assert.True(DateTime.Now < deadline, "No \"" + text + "\" in:\n" + seen);
                    Thread.Sleep(100);
                }
                return seen;
            }

            public void Type(string text)
            {
                process.StandardInput.Write(text);
                process.StandardInput.Flush();
            }

            public bool Ended()
            {
                return process.WaitForExit(30000);
            }

            string Output()
            {
                // The pseudo-terminal turns each line feed into a carriage return and line feed,
                // so dropping \r lets the tests match plain \n.
                lock (output) return output.ToString().Replace("\r", "");
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, including any processes that script and
                // dotnet run have started.
                process.Kill(true);
            }
        }
    }
}
