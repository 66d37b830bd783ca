// Stand-in for the noise figure analyzer: takes the program's SCPI commands on 127.0.0.1:8888 and
// answers its queries. The noise figure rises linearly from 1 dB at 0 Hz to 4 dB at 12 GHz.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Analyzer
{
    class Program
    {
        static List<string> parameters = new List<string>();
        static double start = 100e6, stop = 12e9, userStart = 0, userStop = 12e9;
        static int points = 201;
        static bool swapped;

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 8888);
            listener.Start();
            Console.Out.WriteLine("Analyzer stand-in listening on 127.0.0.1:8888");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string path = "";
                        foreach (string part in line.Split(';'))
                        {
                            // Without a leading ':' or '*' a command goes on in the subsystem of the one before.
                            string command = part.Trim();
                            if (command.StartsWith(":") || command.StartsWith("*"))
                                path = "";
                            command = path + command.TrimStart(':');
                            string[] words = command.Split(' ', 2);
                            path = words[0].Substring(0, words[0].LastIndexOf(':') + 1);
                            byte[] reply = Execute(words[0], words.Length > 1 ? words[1].Trim() : "");
                            if (reply != null)
                                client.GetStream().Write(reply);
                        }
                    }
                }
            }
        }

        static byte[] Execute(string header, string argument)
        {
            double[] frequencies = Enumerable.Range(0, points).Select(i => start + i * (stop - start) / (points - 1)).ToArray();
            double[] noise = frequencies.Select(f => 1 + 3 * f / 12e9).ToArray();
            switch (header)
            {
                // *RST here only empties the trace list and leaves start, stop, points, the marker
                // span and byte order as they were, whereas *RST on an IEEE 488.2 instrument
                // returns its settings to their defaults.
                case "*RST":
                case "CALCulate:PARameter:DELete:ALL":
                    parameters.Clear();
                    break;
                case "CALCulate:PARameter:DEFine":
                    parameters.Add(argument.Replace("\"", ""));
                    break;
                case "CALCulate:PARameter:CATalog?":
                    return Reply("\"" + string.Join(",", parameters) + "\"");
                // This always answers no error, and headers this switch doesn't know are dropped
                // silently, where a SCPI instrument would queue an undefined-header error for this
                // query to report.
                case "SYSTem:ERRor?":
                    return Reply("0,\"No error\"");
                case "*OPC?":
                    return Reply("1");
                case "SENSe:FREQuency:STARt":
                    start = Number(argument);
                    break;
                case "SENSe:FREQuency:STOP":
                    stop = Number(argument);
                    break;
                case "SENSe:SWEEp:POINts":
                    points = (int)Number(argument);
                    break;
                case "CALCulate:MARKer1:FUNCtion:DOMain:USER:STARt":
                    userStart = Number(argument);
                    break;
                case "CALCulate:MARKer1:FUNCtion:DOMain:USER:STOP":
                    userStop = Number(argument);
                    break;
                case "FORMat:BORDer":
                    swapped = argument.ToUpperInvariant().StartsWith("SWAP");
                    break;
                case "CALCulate:MARKer1:Y?":
                    return Reply(noise.Where((value, i) => frequencies[i] >= userStart && frequencies[i] <= userStop).Max().ToString("R", CultureInfo.InvariantCulture));
                case "CALCulate:DATA?":
                    // IEEE 488.2 definite-length block of doubles, big-endian unless FORMat:BORDer SWAPped
                    byte[] data = new byte[points * 8];
                    for (int i = 0; i < points; i++)
                        if (swapped)
                            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(i * 8), noise[i]);
                        else
                            BinaryPrimitives.WriteDoubleBigEndian(data.AsSpan(i * 8), noise[i]);
                    string length = data.Length.ToString();
                    return Encoding.ASCII.GetBytes("#" + length.Length + length).Concat(data).Append((byte)'\n').ToArray();
            }
            return null;
        }

        static byte[] Reply(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\n");
        }

        // Reads a value such as 100MHz, 9GHz or 21.
        static double Number(string text)
        {
            string unit = text.TrimStart("0123456789.".ToCharArray()).ToUpperInvariant();
            double scale = unit == "GHZ" ? 1e9 : unit == "MHZ" ? 1e6 : 1;
            return double.Parse(text.Substring(0, text.Length - unit.Length), CultureInfo.InvariantCulture) * scale;
        }
    }
}
