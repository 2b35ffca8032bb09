/*
 * Writes each message to standard output, adding the platform newline when asked, and flushes
 * output on close.
 */
using System;

namespace HandkeyClient
{
    class ConsoleLogger : ILogger
    {
        public void log(String pMessage, bool pNewLine)
        {
            Console.Write(pNewLine ? pMessage + Environment.NewLine : pMessage);
        }

        public void close()
        {
            Console.Out.Flush();
        }
    }
}
