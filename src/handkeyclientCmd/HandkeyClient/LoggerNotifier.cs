using System;
using System.Collections.Generic;

namespace HandkeyClient
{
    /// <summary>
    /// Transmet chaque message à tous les loggers
    /// </summary>
    class LoggerNotifier
    {
        private List<ILogger> mLoggers = new List<ILogger>();

        public void addLogger(ILogger pLogger)
        {
            mLoggers.Add(pLogger);
        }

        /// <summary>
        /// pNewLine à false laisse la ligne ouverte pour le message suivant
        /// </summary>
        public void log(String pMessage, bool pNewLine)
        {
            foreach (ILogger logger in mLoggers)
            {
                logger.log(pMessage, pNewLine);
            }
        }

        public void close()
        {
            foreach (ILogger logger in mLoggers)
            {
                logger.close();
            }
        }
    }
}
