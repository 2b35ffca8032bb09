/*
 * Lists the reader operations shared by the real and simulated readers. Each returns true on
 * success, and the read methods fill their ref parameters.
 */
using System;
using RecogSys.RdrAccess;

namespace HandkeyClient
{
    /// <summary>
    /// Commandes du lecteur HandKey utilisées par le client
    /// </summary>
    interface IHandkeyInterface
    {
        /// <summary>
        /// Reports whether a link is open without exchanging anything with the reader.
        /// </summary>
        bool readerConnected();
        bool connectHost();
        bool disconnectFromHost();
        bool reinitAll();
        bool putDisplayMessage(String pMessage);
        bool putDateTime(DateTime pDateTime);
        bool deleteUser(String pId);
        bool getUserRecord(String pId, ref RSI_USER_RECORD pUserRecord);
        bool putUserRecord(RSI_USER_RECORD pUserRecord);
        bool enterIdleMode();
        bool exitIdleMode();
        bool clearUserDatabase();
        bool getReaderInfo(ref RSI_READER_INFO pReaderInfo);
        bool getReaderStatus(ref RSI_STATUS pStatus);
        bool getDataLog(ref RSI_DATALOG pDataLog);
        bool getPreviousDataLog(ref RSI_DATALOG pDataLog);
    }
}
