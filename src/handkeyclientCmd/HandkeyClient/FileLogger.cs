/*
 * Appends messages to a log file opened once when the logger is built, and flushes after every
 * write so each entry reaches the file at once.
 */
using System;
using System.IO;

namespace HandkeyClient
{
    /// <summary>
    /// Ajoute les messages au fichier handkeyclientcmd.log du dossier de travail
    /// </summary>
    class FileLogger : ILogger
    {
        /// <summary>
        /// Append mode keeps what earlier runs wrote, and FileShare.ReadWrite lets other processes
        /// open the file while this writer holds it.
        /// </summary>
        private StreamWriter mWriter = new StreamWriter(new FileStream("handkeyclientcmd.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite));

        public FileLogger()
        {
            mWriter.AutoFlush = true;
        }

        public void log(String pMessage, bool pNewLine)
        {
            mWriter.Write(pNewLine ? pMessage + Environment.NewLine : pMessage);
        }

        public void close()
        {
            mWriter.Close();
        }
    }
}
