// Stand-in for the MiVisa VISA library: only the calls that the program makes, done for real for a
// TCPIP::<host>::<port>::SOCKET resource over a TCP socket. Every reply comes from the other end.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MiVisa
{
    public enum ViStatus
    {
        VI_SUCCESS = 0,
        VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011),
        VI_ERROR_INV_RSRC_NAME = unchecked((int)0xBFFF0012),
        VI_ERROR_TMO = unchecked((int)0xBFFF0015),
        VI_ERROR_CONN_LOST = unchecked((int)0xBFFF00A6)
    }

    public enum ViAccessMode
    {
        VI_EXCLUSIVE_LOCK = 1
    }

    public enum ViAttr
    {
        VI_ATTR_TMO_VALUE = 0x3FFF001A
    }

    // The resource manager (no socket) or an open instrument session
    public class ViSession
    {
        internal Socket Socket;
        internal int Timeout = 2000;
    }

    public static class Visa
    {
        public static ViStatus GetDefaultRM(out ViSession rm)
        {
            rm = new ViSession();
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Open(ViSession rm, string resource, ViAccessMode mode, uint timeout, out ViSession vi)
        {
            // The resource manager and access mode are ignored, so no exclusive lock is taken,
            // unlike viOpen, which locks the session when given VI_EXCLUSIVE_LOCK.
            vi = null;
            // The program adds a fifth field after SOCKET, which is taken and not used.
            Match match = Regex.Match(resource, @"^TCPIP\d*::([^:]+)::(\d+)::SOCKET(::[^:]*)?$", RegexOptions.IgnoreCase);
            if (!match.Success)
                return ViStatus.VI_ERROR_INV_RSRC_NAME;
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (!socket.ConnectAsync(match.Groups[1].Value, int.Parse(match.Groups[2].Value)).Wait((int)timeout))
                    throw new TimeoutException();
            }
            catch (Exception)
            {
                socket.Dispose();
                return ViStatus.VI_ERROR_RSRC_NFOUND;
            }
            vi = new ViSession { Socket = socket };
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus StatusDesc(ViSession session, ViStatus status, StringBuilder buff)
        {
            string text = status switch
            {
                ViStatus.VI_ERROR_RSRC_NFOUND => "no device answers at the address of the resource",
                ViStatus.VI_ERROR_INV_RSRC_NAME => "the resource name is malformed",
                ViStatus.VI_ERROR_TMO => "the timeout expired before the operation completed",
                _ => "the connection to the device is lost"
            };
            buff.Clear().Append(status + ": " + text);
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus SetAttribute(ViSession vi, ViAttr attribute, int value)
        {
            // Any attribute passed sets the read timeout here, while viSetAttribute sets the
            // attribute that is named.
            vi.Timeout = value;
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Printf(ViSession vi, string format, params object[] args)
        {
            int next = 0;
            string text = Regex.Replace(format, "%[a-zA-Z]", m => Convert.ToString(args[next++], CultureInfo.InvariantCulture));
            try
            {
                vi.Socket.Send(Encoding.ASCII.GetBytes(text));
            }
            catch (SocketException)
            {
                return ViStatus.VI_ERROR_CONN_LOST;
            }
            return ViStatus.VI_SUCCESS;
        }

        // Reads one reply, up to and including its line feed, into buff.
        public static ViStatus Scanf(ViSession vi, string format, StringBuilder buff)
        {
            // The format string is not applied and the text is kept unconverted, where viScanf
            // parses the input as its format directs.
            StringBuilder line = new StringBuilder();
            byte[] one = new byte[1];
            do
            {
                ViStatus status = Read(vi, one, 1, out uint count);
                if (status < ViStatus.VI_SUCCESS)
                    return status;
                line.Append((char)one[0]);
            } while (one[0] != '\n');
            buff.Clear().Append(line);
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Queryf(ViSession vi, string writeFormat, string readFormat, StringBuilder buff)
        {
            ViStatus status = Printf(vi, writeFormat);
            return status < ViStatus.VI_SUCCESS ? status : Scanf(vi, readFormat, buff);
        }

        public static ViStatus Read(ViSession vi, byte[] buffer, uint count, out uint retCount)
        {
            for (retCount = 0; retCount < count; )
            {
                try
                {
                    if (!vi.Socket.Poll(TimeSpan.FromMilliseconds(vi.Timeout), SelectMode.SelectRead))
                        return ViStatus.VI_ERROR_TMO;
                    int received = vi.Socket.Receive(buffer, (int)retCount, (int)(count - retCount), SocketFlags.None);
                    if (received == 0)
                        return ViStatus.VI_ERROR_CONN_LOST;
                    retCount += (uint)received;
                }
                catch (SocketException)
                {
                    return ViStatus.VI_ERROR_CONN_LOST;
                }
            }
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Close(ViSession session)
        {
            session.Socket?.Close();
            return ViStatus.VI_SUCCESS;
        }
    }
}
