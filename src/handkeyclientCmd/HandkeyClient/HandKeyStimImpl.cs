/*
 * Stands in for a reader so the client can run without one. Most commands go through stim, which
 * logs the command with the reader address and returns true. The connected flag simply follows
 * connectHost and disconnectFromHost. The methods that would return a user or a log report
 * failure, and the status read reports that no log is waiting.
 */
using System;
using RecogSys.RdrAccess;

namespace HandkeyClient
{
    /// <summary>
    /// Lecteur simulé, pour tester le monitoring sans contact physique avec l'unité : les commandes
    /// sont tracées et réussissent, aucun log ni utilisateur n'est lu
    /// </summary>
    class HandKeyStimImpl : IHandkeyInterface
    {
        private LoggerNotifier mLogger = null;

        private HandkeyClientParams mParams = null;

        private bool mConnected = false;

        public HandKeyStimImpl(LoggerNotifier pLogger, HandkeyClientParams pParams)
        {
            mLogger = pLogger;
            mParams = pParams;
        }

        public bool readerConnected()
        {
            return mConnected;
        }

        public bool connectHost()
        {
            mConnected = true;
            return stim("connectHost");
        }

        public bool disconnectFromHost()
        {
            mConnected = false;
            return stim("disconnectFromHost");
        }

        public bool reinitAll()
        {
            return stim("reinitAll");
        }

        public bool putDisplayMessage(String pMessage)
        {
            return stim("putDisplayMessage " + pMessage);
        }

        public bool putDateTime(DateTime pDateTime)
        {
            // The date is added in DateTime's default string form, which depends on the current
            // culture.
            return stim("putDateTime " + pDateTime);
        }

        public bool deleteUser(String pId)
        {
            return stim("deleteUser " + pId);
        }

        /// <summary>
        /// Always fails and leaves the record untouched, so no user is ever read back.
        /// </summary>
        public bool getUserRecord(String pId, ref RSI_USER_RECORD pUserRecord)
        {
            return false;
        }

        public bool putUserRecord(RSI_USER_RECORD pUserRecord)
        {
            return stim("putUserRecord " + pUserRecord.pID.GetID());
        }

        public bool enterIdleMode()
        {
            return stim("enterIdleMode");
        }

        public bool exitIdleMode()
        {
            return stim("exitIdleMode");
        }

        public bool clearUserDatabase()
        {
            return stim("clearUserDatabase");
        }

        /// <summary>
        /// Logs and succeeds, but leaves pReaderInfo exactly as the caller passed it.
        /// </summary>
        public bool getReaderInfo(ref RSI_READER_INFO pReaderInfo)
        {
            return stim("getReaderInfo");
        }

        public bool getReaderStatus(ref RSI_STATUS pStatus)
        {
            // A zero dlog_rdy reports that no log is waiting. This is the only command here that
            // succeeds without logging anything.
            pStatus.dlog_rdy = 0;
            return true;
        }

        public bool getDataLog(ref RSI_DATALOG pDataLog)
        {
            return false;
        }

        public bool getPreviousDataLog(ref RSI_DATALOG pDataLog)
        {
            return false;
        }

        /// <summary>
        /// Used by the simulated commands: it writes one line naming the command and
        /// mParams.readerAddress, then reports success.
        /// </summary>
        private bool stim(String pCommand)
        {
            mLogger.log(string.Format("Stimulation: {0} sur le lecteur {1}", pCommand, mParams.readerAddress), true);
            return true;
        }
    }
}
