using System;

namespace HandkeyClient
{
    /// <summary>
    /// Destination des messages du LoggerNotifier
    /// </summary>
    interface ILogger
    {
        void log(String pMessage, bool pNewLine);

        void close();
    }
}
