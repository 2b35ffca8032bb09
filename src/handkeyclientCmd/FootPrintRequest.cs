/*
 * Records one pending request: its id, the TcpClient that sent it, a timeout, and a stopwatch
 * measuring time since the object was created.
 */
using System.Net.Sockets;
using System.Diagnostics;
namespace handkeyclientcmd
{
    class FootPrintRequest
    {
        public string            mId;
        public Stopwatch         mElapsed;
        public int               mTimeout;
        public TcpClient         mSender;
        public FootPrintRequest(string pId, int pTimeout, TcpClient pSender)
        {
            mId      = pId;
            mTimeout = pTimeout;
            mSender  = pSender;
            mElapsed = new Stopwatch();
            // Timing starts here, so the elapsed time counts from construction rather than from
            // any later step.
            mElapsed.Start();
        }
    }
}
