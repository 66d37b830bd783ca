/*
 * Runs one noise-figure sweep on a network instrument over a VISA raw socket session and prints
 * the results. Main opens the resource manager and an exclusive session, resets the instrument,
 * defines "Noise" and "Gain" measurements, configures the sweep and a maximum-seeking marker, then
 * triggers a single sweep. WaitOPC blocks until the sweep ends, after which the trace is read as a
 * binary block of 64-bit doubles and printed per frequency point. CheckError reads the instrument
 * error queue after each configuration group, and one StringBuilder is reused for every text
 * reply.
 */
using System;
using System.Linq;
using System.Text;
using MiVisa;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            // Shared reply buffer with room for 1000 characters, passed to every query and status
            // description.
            StringBuilder buff = new StringBuilder(1000);
            ViStatus status;
            ViSession rm, vi;

            // Values are in MHz because they are sent with an MHz suffix, and they also label each
            // printed point.
            double freqStart = 100;
            double freqStop = 12000;

            // Open resource manager
            status = Visa.GetDefaultRM(out rm);
            // Open instrument session       
            Console.Write("Enter instrument address: ");
            string adr = Console.In.ReadLine().Trim();
            // Entering "host" gives "TCPIP::host::8888::SOCKET::NFSA".
            string str_vi = string.Concat("TCPIP::", adr, "::8888::SOCKET::NFSA");
            status = Visa.Open(rm, str_vi, ViAccessMode.VI_EXCLUSIVE_LOCK, 10000, out vi);
            // Negative VISA statuses are errors. Only rm is closed here because vi was never
            // opened.
            if (status < ViStatus.VI_SUCCESS)
            {
                Visa.StatusDesc(rm, status, buff);
                Console.Out.WriteLine("viOpen: " + buff.ToString());
                Console.ReadKey();
                status = Visa.Close(rm);
                return;
            }
            // Reads time out after 5000 ms, but CheckError and WaitOPC keep retrying on timeout,
            // so longer operations are still awaited.
            Visa.SetAttribute(vi, ViAttr.VI_ATTR_TMO_VALUE, 5000);

            status = Visa.Printf(vi, "*RST\r\n");
            status = Visa.Printf(vi, "*CLS\r\n");

            status = Visa.Printf(vi, ":CALCulate:PARameter:DELete:ALL \n");
            status = Visa.Printf(vi, ":CALCulate:PARameter:DEFine \"Noise\",NOISe\n");
            status = Visa.Printf(vi, ":CALCulate:PARameter:DEFine \"Gain\",TRANsmit\n");

            status = Visa.Queryf(vi, "CALCulate:PARameter:CATalog?\n", "%T", buff);
            Console.Out.WriteLine("Traces: " + buff.ToString());
            status = CheckError(vi, ref buff);

            status = Visa.Printf(vi, ":CALCulate:PARameter:SELect \"Noise\"\n");

            status = Visa.Printf(vi, ":CALCulate:FORMat MLOGarithmic\n");
            status = Visa.Printf(vi, ":SENSe:BANDwidth %d\n", 1000000);
            status = Visa.Printf(vi, ":SENSe:NOISe:AVERage 10\n");
            status = Visa.Printf(vi, ":SENSe:NOISe:DELay 250US\n");

            status = Visa.Printf(vi, String.Format(":SENSe:FREQuency:STARt {0}MHz;STOP {1}MHz\r\n", 
                freqStart,
                freqStop));

            // Also sizes the data array and sets the label step: (12000 - 100) / (21 - 1) = 595
            // MHz.
            int points = 21;
            status = Visa.Printf(vi, ":SENSe:SWEEp:POINts %d\n", points);

            status = Visa.Printf(vi, ":CALCulate:MARKer1:STATe ON\n");
            status = Visa.Printf(vi, "CALCulate:MARKer1:FUNCtion:TRACking:SOURce \"Noise\"\n");
            status = Visa.Printf(vi, "CALCulate:MARKer1:FUNCtion:DOMain:USER:RANGe 1\n");
            status = Visa.Printf(vi, "CALCulate:MARKer1:FUNCtion:DOMain:USER:STARt 1GHz\n");
            status = Visa.Printf(vi, "CALCulate:MARKer1:FUNCtion:DOMain:USER:STOP 9GHz\n");
            status = Visa.Printf(vi, "CALCulate:MARKer1:FUNCtion:SELect MAXimum\n");
            status = CheckError(vi, ref buff);
            // Continuous triggering is turned off so INITiate:IMMediate runs exactly one sweep
            // that *OPC? can wait for.
            status = Visa.Printf(vi, "INITiate:CONTinuous OFF\n");
            status = Visa.Printf(vi, ":INITiate:IMMediate\n");
     
            Print("Waiting for data");
            if (WaitOPC(vi, ref buff))
            {
                Console.Out.WriteLine("Data ready");

                status = Visa.Printf(vi, "FORMat REAL,64\n");
                status = Visa.Printf(vi, "FORMat:BORDer SWAPped\n");
                status = Visa.Printf(vi, ":CALCulate:PARameter:SELect \"Noise\"\n");

                status = Visa.Printf(vi, ":CALCulate:DATA? FDATA\n");

                byte[] resBytes = new byte[2];
                uint res;

                // The block header starts with '#' and one digit that gives how many length digits
                // follow, so "#3" means three digits.
                if (Visa.Read(vi, resBytes, 2, out res) < 0) { Visa.Close(vi); Visa.Close(rm); return; }
                // The count is a single ASCII digit, so a header digit of 0 ends the program
                // without reading data.
                uint nChars = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(resBytes, 1, 1));
                if (nChars == 0) { Visa.Close(vi); Visa.Close(rm); return; }

                resBytes = new byte[nChars];
                if (Visa.Read(vi, resBytes, nChars, out res) < 0) { Visa.Close(vi); Visa.Close(rm); return; }
                // For example, "168" means 168 data bytes, which is 21 doubles of 8 bytes each.
                uint nBytes = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(resBytes, 0, (int)nChars));
                if (nBytes == 0) { Visa.Close(vi); Visa.Close(rm); return; }

                // One extra byte is read so the terminator after the data block is consumed too.
                resBytes = new byte[nBytes + 1];
                if (Visa.Read(vi, resBytes, nBytes + 1, out res) < 0) { Visa.Close(vi); Visa.Close(rm); return; }

                double[] data = new double[points];
                for (int i = 0; i < points; i++)
                {
                    try
                    {
                    // Each value is 8 bytes starting at offset i * 8, in the little-endian order
                    // requested above.
                    data[i] = BitConverter.ToDouble(resBytes, i * 8);
                    // At i = 1 this prints 100 + 1 * 11900 / 20 = 695 MHz.
                    Console.Out.WriteLine(String.Format("{0} MHz\tNF: {1}", freqStart + i * (freqStop - freqStart) / (points - 1), data[i]));
                    }
                    catch 
                    {
                        Console.Out.WriteLine("Incorrect data");
                    }
                    

                }

                // Marker 1 result
                status = Visa.Printf(vi, "CALCulate:MARKer1:Y? \"Noise\"\n");
                // The marker value is returned as text, and the marker was set to track the
                // maximum between 1 and 9 GHz.
                status = Visa.Scanf(vi, "%T", buff);
                Console.Out.WriteLine(String.Format("Marker #1 value: {0}\r\n", buff.ToString()));

            }
            else
                Print("Data timeout\r\n");

            Print("Press any key to exit...");
            Console.ReadKey();

            // The session is closed before the resource manager that owns it.
            status = Visa.Close(vi);
            status = Visa.Close(rm);
        }

        /// <summary>
        /// Check command error
        /// </summary>
        /// <param name="vi">instrument</param>
        /// <param name="buff">answer</param>
        static ViStatus CheckError(ViSession vi, ref StringBuilder buff)
        {
            ViStatus status = Visa.Printf(vi, "SYSTem:ERRor?\n");
            // Only a timeout repeats the read, so a slow reply is waited for with no limit, and
            // any other status ends the loop and is returned.
            do
            {
                status = Visa.Scanf(vi, "%T", buff);

            } while (status == ViStatus.VI_ERROR_TMO);
            Print(String.Format("SYSTem:ERRor? {0}, status = {1}", Trim(buff), status));
            return status;
        }

        /// <summary>
        /// Wait complete operation by *OPC? query
        /// </summary>
        /// <param name="vi">instrument</param>
        /// <param name="buff">answer</param>
        static bool WaitOPC(ViSession vi, ref StringBuilder buff)
        {
            // The reply arrives only once pending operations such as the sweep are done.
            ViStatus status = Visa.Printf(vi, "*OPC?\n");
            do
            {
                status = Visa.Scanf(vi, "%T", buff);
                // Each dot marks one 5000 ms read timeout spent waiting.
                Console.Out.Write(".");

            } while (status == ViStatus.VI_ERROR_TMO);
            Print(String.Format("\n*OPC? {0}, status = {1}", Trim(buff), status));
            // Any status other than VI_SUCCESS, including a non-timeout error, is reported as no
            // data.
            return (status == ViStatus.VI_SUCCESS);
        }

        /// <summary>
        /// Write text information to console
        /// </summary>
        static void Print(string text)
        {
            Console.Out.WriteLine(text);
        }

        /// <summary>
        /// Remove line feeds from string
        /// </summary>
        /// <param name="buff">string</param>
        static string Trim(StringBuilder buff)
        {
            // Only "\n" is removed, so any "\r" stays in the text.
            return buff.ToString().Replace("\n", "");
        }
    }



}
