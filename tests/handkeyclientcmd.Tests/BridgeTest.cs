using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using HandkeyClient;

namespace handkeyclientcmd.Tests
{
    /// <summary>
    /// Le lecteur stand-in sur un port libre et un HandkeyClient construit comme Main le fait
    /// </summary>
    public abstract class BridgeTest : IDisposable
    {
        internal HandkeyClientParams mParams = new HandkeyClientParams();
        internal HandkeyClient mClient;
        internal Process mReader;
        internal Task mRun;

        protected BridgeTest()
        {
            mParams.hostIp = "127.0.0.1";
            mParams.hostPort = freePort();
            mParams.faIp = "127.0.0.1";
            mParams.faPort = freePort();
            mParams.mainLoopTemp = 50;
            mReader = startReader();
            mClient = new HandkeyClient(mParams);
        }

        /// <summary>
        /// The reader is killed first. A client loop still running is then ended with CLOSE# over a
        /// fresh FA connection, waiting at most 5 s.
        /// </summary>
        public void Dispose()
        {
            mReader.Kill();
            if (mRun != null && !mRun.IsCompleted)
            {
                send(connectFa(), "CLOSE#");
                mRun.Wait(5000);
            }
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port. It is released before returning, so the
        /// caller binds it later.
        /// </summary>
        internal static UInt16 freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UInt16 port = (UInt16)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static Process start(String pProgram, String pArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, pProgram), pArguments);
            info.RedirectStandardInput = true;
            // Standard input feeds atReader, and standard output feeds readUntil.
            info.RedirectStandardOutput = true;
            // un processus resté en vie ne garde pas la sortie d'erreur du testhost, que dotnet test attend
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        internal Process startReader()
        {
            Process reader = start("HandReader", String.Format("127.0.0.1 {0}", mParams.hostPort));
            readUntil(reader, "en écoute");
            return reader;
        }

        /// <summary>
        /// Lit la sortie d'un processus jusqu'à la ligne qui contient pExpected
        /// </summary>
        internal static String readUntil(Process pProcess, String pExpected)
        {
            String line = "";
            // Stops at the first line containing pExpected, or gives null at end of output. An
            // empty pExpected returns "" without reading.
            while (line != null && !line.Contains(pExpected))
            {
                line = pProcess.StandardOutput.ReadLine();
            }
            return line;
        }

        /// <summary>
        /// La personne au lecteur : "enroll ID" ou "hand ID"
        /// </summary>
        internal String atReader(String pCommand)
        {
            mReader.StandardInput.WriteLine(pCommand);
            // Waits for the reader's echo, so the enrolment or log exists before the test goes on.
            // Any command not starting with "hand" waits for "Enrôlé:".
            return readUntil(mReader, pCommand.StartsWith("hand") ? "Log:" : "Enrôlé:");
        }

        internal TcpClient connectFa()
        {
            TcpClient fa = new TcpClient("127.0.0.1", mParams.faPort);
            // A Read blocked longer than 40 s throws an IOException.
            fa.ReceiveTimeout = 40000;
            return fa;
        }

        internal static void send(TcpClient pFa, String pCommands)
        {
            byte[] packet = Encoding.ASCII.GetBytes(pCommands);
            pFa.GetStream().Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// Lit les trames reçues jusqu'à la trame qui contient pEnd, ou jusqu'à la fermeture de la connexion, 60 s au plus
        /// </summary>
        internal static String receive(TcpClient pFa, String pEnd)
        {
            String received = "";
            byte[] buffer = new byte[4096];
            int count = 1;
            Stopwatch watch = Stopwatch.StartNew();
            // Ends on a closed connection (Read gives 0), or once pEnd is seen and the data ends
            // on '#', so a frame split across reads is not cut. The 60 s bound is checked between
            // reads only, and count starts at 1 to enter the loop.
            while (count > 0 && !(received.Contains(pEnd) && received.EndsWith("#")) && watch.ElapsedMilliseconds < 60000)
            {
                count = pFa.GetStream().Read(buffer, 0, buffer.Length);
                received += Encoding.UTF8.GetString(buffer, 0, count);
            }
            return received;
        }
    }
}
