/*
 * Drives a real reader over an RsiReaderLink by sending short text commands and parsing the
 * space-separated replies into the SDK structures. Every command passes through command, which
 * returns the reply or null. When a call throws, command logs the error and closes the link, so
 * readerConnected turns false and a later connectHost can reopen it. Write methods succeed
 * whenever any reply comes back. Read methods split the reply and parse its fields by position.
 */
using System;
using RecogSys.RdrAccess;
using RsiDotNet;

namespace HandkeyClient
{
    /// <summary>
    /// Accès au lecteur HandKey hostIp:hostPort, adresse readerAddress, par le lien du SDK RsiDotNet
    /// </summary>
    class HandkeyImpl : IHandkeyInterface
    {
        private LoggerNotifier mLogger = null;

        private HandkeyClientParams mParams = null;

        // null tant que le lecteur n'est pas connecté
        private RsiReaderLink mLink = null;

        public HandkeyImpl(LoggerNotifier pLogger, HandkeyClientParams pParams)
        {
            mLogger = pLogger;
            mParams = pParams;
        }

        public bool readerConnected()
        {
            return mLink != null;
        }

        /// <summary>
        /// Ouvre le lien et vérifie que le lecteur répond
        /// </summary>
        public bool connectHost()
        {
            bool xResult = false;
            try
            {
                mLink = new RsiReaderLink(mParams.hostIp, mParams.hostPort, mParams.readerAddress);
                // The STATUS exchange checks that the reader answers. If it throws, command has
                // already closed the link and reset mLink.
                xResult = command("STATUS") != null;
            }
            catch (Exception e)
            {
                // Errors while creating the link are caught here, so connectHost returns false
                // instead of throwing.
                mLogger.log(string.Format("Lecteur {0}:{1} injoignable: {2}", mParams.hostIp, mParams.hostPort, e.Message), true);
            }
            if (xResult)
            {
                mLogger.log(string.Format("Connecté au lecteur {0}:{1}", mParams.hostIp, mParams.hostPort), true);
            }
            return xResult;
        }

        public bool disconnectFromHost()
        {
            if (mLink != null)
            {
                // Resetting mLink after close is what makes readerConnected report false. Calling
                // this again when already disconnected does nothing and still returns true.
                mLink.close();
                mLink = null;
                mLogger.log("Déconnexion du lecteur", true);
            }
            return true;
        }

        public bool reinitAll()
        {
            // Reinitialising only drops the link; reopening it is left to a later connectHost.
            return disconnectFromHost();
        }

        public bool putDisplayMessage(String pMessage)
        {
            return command("DISPLAY " + pMessage) != null;
        }

        /// <summary>
        /// Mise à l'heure du lecteur, années comptées depuis 2000
        /// </summary>
        public bool putDateTime(DateTime pDateTime)
        {
            // The year is sent as an offset from 2000. The rest uses the custom format M d H m s,
            // which writes month, day, 24-hour hour, minute and second without leading zeros, so
            // hour 9, minute 5, second 0 give "9 5 0".
            return command(string.Format("TIME {0} {1:M d H m s}", pDateTime.Year - 2000, pDateTime)) != null;
        }

        public bool deleteUser(String pId)
        {
            return command("DELETE " + pId) != null;
        }

        /// <summary>
        /// Réponse du lecteur : "id autorité seuil timezone b1 .. b9", false si l'id est inconnu
        /// </summary>
        public bool getUserRecord(String pId, ref RSI_USER_RECORD pUserRecord)
        {
            bool xResult = false;
            String sReply = command("GET " + pId);
            if (sReply != null)
            {
                // Parsing happens outside command's try, so a reply with fewer than four fields or
                // a non-numeric value throws to the caller.
                String[] fields = sReply.Split(' ');
                pUserRecord.pID.SetID(fields[0]);
                pUserRecord.authorityLevel = (RSI_AUTHORITY_LEVEL)int.Parse(fields[1]);
                pUserRecord.rejectThreshold = ushort.Parse(fields[2]);
                pUserRecord.timeZone = byte.Parse(fields[3]);
                // Every field from the fifth on becomes a template byte, so the vector length
                // follows the reply.
                pUserRecord.pTemplateVector.Set(Array.ConvertAll(fields[4..], byte.Parse));
                xResult = true;
            }
            return xResult;
        }

        public unsafe bool putUserRecord(RSI_USER_RECORD pUserRecord)
        {
            // Fields are written in the order getUserRecord reads them: id, authority as its
            // integer value, threshold, then time zone.
            String sRecord = string.Format("{0} {1} {2} {3}", pUserRecord.pID.GetID(), (int)pUserRecord.authorityLevel, pUserRecord.rejectThreshold, pUserRecord.timeZone);
            // Exactly nine template values are read through the str pointer, each appended after a
            // space.
            for (int i = 0; i < 9; i++)
            {
                sRecord += " " + *(pUserRecord.pTemplateVector.str + i);
            }
            return command("PUT " + sRecord) != null;
        }

        public bool enterIdleMode()
        {
            // The argument 1 enters idle mode, and exitIdleMode sends 0 to leave it.
            return command("IDLE 1") != null;
        }

        public bool exitIdleMode()
        {
            return command("IDLE 0") != null;
        }

        public bool clearUserDatabase()
        {
            return command("CLEAR") != null;
        }

        public bool getReaderInfo(ref RSI_READER_INFO pReaderInfo)
        {
            String sReply = command("INFO");
            if (sReply != null)
            {
                // Only usersEnrolled is filled. The reply must be a single integer, or int.Parse
                // throws.
                pReaderInfo.usersEnrolled = int.Parse(sReply);
            }
            return sReply != null;
        }

        public bool getReaderStatus(ref RSI_STATUS pStatus)
        {
            String sReply = command("STATUS");
            if (sReply != null)
            {
                // dlog_rdy takes the integer that the reader returns for STATUS, the same command
                // connectHost uses to check that the reader answers.
                pStatus.dlog_rdy = int.Parse(sReply);
            }
            return sReply != null;
        }

        public bool getDataLog(ref RSI_DATALOG pDataLog)
        {
            // A null reply from a failed command reaches readDataLog, which then returns false
            // without touching pDataLog.
            return readDataLog(command("LOG"), pDataLog);
        }

        /// <summary>
        /// Le dernier log remis par le lecteur, à nouveau
        /// </summary>
        public bool getPreviousDataLog(ref RSI_DATALOG pDataLog)
        {
            return readDataLog(command("PREVIOUS"), pDataLog);
        }

        /// <summary>
        /// Réponse du lecteur : "FORMAT id aa M j H m s"
        /// </summary>
        private bool readDataLog(String pReply, RSI_DATALOG pDataLog)
        {
            bool xResult = false;
            if (pReply != null)
            {
                String[] fields = pReply.Split(' ');
                // The first token, prefixed with RSI_DLF_, must name a member of
                // RSI_DATALOG_FORMAT, or Enum.Parse throws.
                pDataLog.format = Enum.Parse<RSI_DATALOG_FORMAT>("RSI_DLF_" + fields[0]);
                pDataLog.pOperand.SetID(fields[1]);
                // Timestamp parts are parsed as bytes, in the order year, month, day, hour,
                // minute, second. A value above 255 or one that is not a number throws.
                pDataLog.pTimestamp.year = byte.Parse(fields[2]);
                pDataLog.pTimestamp.month = byte.Parse(fields[3]);
                pDataLog.pTimestamp.day = byte.Parse(fields[4]);
                pDataLog.pTimestamp.hour = byte.Parse(fields[5]);
                pDataLog.pTimestamp.minute = byte.Parse(fields[6]);
                pDataLog.pTimestamp.second = byte.Parse(fields[7]);
                xResult = true;
            }
            return xResult;
        }

        /// <summary>
        /// Envoi d'une commande au lecteur : null s'il la refuse ; si le lien tombe, on se déconnecte
        /// pour que la boucle principale se reconnecte
        /// </summary>
        private String command(String pCommand)
        {
            String xResult = null;
            try
            {
                // If no link is open, the call on the null mLink throws and is handled like a lost
                // link: it is logged, the disconnect does nothing, and the result is null.
                xResult = mLink.send(pCommand);
            }
            catch (Exception e)
            {
                mLogger.log(string.Format("Lien avec le lecteur perdu ({0}): {1}", pCommand, e.Message), true);
                // Disconnecting resets mLink, so readerConnected reports false after any failed
                // exchange.
                disconnectFromHost();
            }
            return xResult;
        }
    }
}
