/*
 * Bridges a hand reader, reached through IHandkeyInterface, with TCP clients accepted on a local
 * listener. run repeats passes until a CLOSE command arrives or every client has left after one
 * connected. Each pass accepts connections, reads '#'-delimited commands from each client, then
 * either reconnects the reader or drains its data logs and pending record requests, and sleeps.
 * Reader events become '#a' or '#i' frames sent to all clients; backup, restore, delete and
 * authorisation commands read or rewrite user records and report '#n%#' progress to the requesting
 * client. activateStim, called before run, swaps in a simulated reader and timed fake events.
 */
using HandkeyClient;
using RecogSys.RdrAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace handkeyclientcmd
{
    /// <summary>
    /// All state here is used without locks, and run drives every step from a single loop on one
    /// thread.
    /// </summary>
    class HandkeyClient
    {
        /// <summary>
        /// Receive buffer of 8,388,608 bytes (8 MiB) shared by every client. manageInputs reads one
        /// client at a time into it and turns the bytes into a string before moving on, so nothing
        /// in it is kept between reads.
        /// </summary>
        byte[] mData = new byte[8388608];

        /// <summary>
        /// Loop flag of run. It is cleared by a CLOSE command or when the last client disappears,
        /// and it is only checked between passes, so the current pass always finishes first.
        /// </summary>
        private bool mContinue;

        private LoggerNotifier mLogger = null;

        private HandkeyClientParams mParams = null;

        /// <summary>
        /// Every reader call in this class goes through this field; it starts as HandkeyImpl and is
        /// replaced by HandKeyStimImpl in activateStim.
        /// </summary>
        private IHandkeyInterface mHandKey = null;

        /// <summary>
        /// manageInputs rebuilds this list on every pass. It keeps only clients that are still
        /// Connected and whose commands were handled without an exception. Broadcast frames go to
        /// every entry.
        /// </summary>
        private List<TcpClient> mFaClients = new List<TcpClient>();

        //Fin de trame reçue sans son # par client FA, en attente de la suite
        private Dictionary<TcpClient, String> mPendingCommands = new Dictionary<TcpClient, String>();

        /// <summary>
        /// REQUEST commands waiting for a record; manageFootPrintRequests polls the reader for each
        /// one on every pass until the record is sent or the request times out.
        /// </summary>
        private List<FootPrintRequest> mFootPrintRequests = new List<FootPrintRequest>();

        //Paramètres de la stimulation
        private bool mStim;
        /// <summary>
        /// Measures the time between simulated events; stimulate restarts it after each event.
        /// </summary>
        private Stopwatch mStimWatch;
        /// <summary>
        /// Alternates between simulated granted and denied access. It starts true, so the first
        /// toggle in stimulate produces a denied frame.
        /// </summary>
        private bool mStimToggle;

        //TCPListener serveur 
        private TcpListener mTcpServeur = null;

        //TimeZone
        public static byte sTimeZoneNever = 61;
        /// <summary>
        /// updateBank writes sTimeZoneAlways into a user's record for a true authorisation and
        /// sTimeZoneNever for a false one; simulated records use sTimeZoneNever.
        /// </summary>
        public static byte sTimeZoneAlways = 0;

        /// <summary>
        /// Sets up logging before anything else so later steps can log, then starts listening and
        /// builds the real reader implementation. No reader connection is made here; run calls
        /// connectHost while readerConnected reports false.
        /// </summary>
        public HandkeyClient(HandkeyClientParams pParams)
        {
            mLogger = new LoggerNotifier();
            mLogger.addLogger(new FileLogger());
            mLogger.addLogger(new ConsoleLogger());

            IPAddress ip;
            // The TryParse result is not checked: if faIp does not parse, ip stays null and the
            // TcpListener constructor throws ArgumentNullException.
            IPAddress.TryParse(pParams.faIp, out ip);
           
            mTcpServeur = new TcpListener(ip, pParams.faPort);
            // Start binds the port during construction, so Pending can be polled from the first
            // pass; closeAllConnexions holds the matching Stop.
            mTcpServeur.Start();

            mStimToggle = true;
            mParams = pParams;
            mStimWatch = new Stopwatch();
            mStim = false;
            mHandKey = new HandkeyImpl(mLogger, mParams);
        }

        /// <summary>
        /// Classe permettant la simulation des accés à l'unité, afin de tester le monitoring sans contact physique avec l'unité
        /// </summary>
        public void activateStim()
        {
            // Switches the object to simulation. run then calls stimulate on each pass, and
            // footPrintDbBackupString fabricates records instead of reading them. The HandkeyImpl
            // built in the constructor is replaced, so call this before run so that every pass
            // sees the simulated reader.
            mStim = true;
            mStimWatch.Start();
            mHandKey = new HandKeyStimImpl(mLogger, mParams);
        }

        /// <summary>
        /// Gestion des connexions entrantes
        /// </summary>
        public bool managePendingConnexions()
        {
            bool result = false;

            try
            {
                // Pending does not block, so this accepts every connection waiting at call time
                // and then returns, and AcceptTcpClient returns at once for each one. Pending
                // throws InvalidOperationException on a stopped listener, which the outer handler
                // logs.
                while (mTcpServeur.Pending())
                {
                    
                    try
                    {
                        // A failed accept is logged, and the loop goes on to the next pending
                        // connection.
                        TcpClient client = mTcpServeur.AcceptTcpClient();
                        
                        
                        mLogger.log(string.Format("Prise en compte d'une nouvelle connexion from {0}", client.Client.RemoteEndPoint.ToString()), true);
                        mFaClients.Add(client);
                        
                    }
                    catch (SocketException e)
                    {
                        mLogger.log(string.Format("Socket SocketException  {0}", e.ToString()), true);
                    }
                    catch (InvalidOperationException e)
                    {
                        mLogger.log(string.Format("Socket InvalidOperationException  {0}", e.ToString()), true);
                    }
                }
            }catch(InvalidOperationException e)
            {
                mLogger.log(string.Format("Socket exception {0}", e.ToString()), true);
            }

            return result;
        }

        /// <summary>
        /// Ferme toutes les connections
        /// </summary>
        public bool closeAllConnexions()
        {
            bool result = true;

            foreach (TcpClient client in mFaClients)
            {
                client.Close();
            }

            // Client sockets are closed first, then the listener is stopped so no new connection
            // is accepted.
            mTcpServeur.Stop();
            

            return result;
        }

        public void run()
        {
            mLogger.log("Démarrage de la boucle\n", true);
            //Process des input prise en compte des input
            mContinue = true;
            // oneClient records whether any client has ever been seen. Until then passes just wait
            // for a first connection; after that, an empty client list ends the loop, so run
            // returns once its last client leaves.
            bool oneClient = false;
            while (mContinue)
            {
                try
                {
                    //Lors du premier passage on vérifie que le client FA c'est connecté
                    mLogger.log("Boucle\n", true);


                    //Prise en compte des demandes de nouvelles connexions
                    managePendingConnexions();

                    if (!oneClient)
                    {
                        oneClient = mFaClients.Count > 0;
                    }
                    else if (mFaClients.Count == 0)
                    {
                        mContinue = false;
                    }

                    if (mContinue)
                    {
                        try
                        {
                            // A failure while reading commands is logged here, so the reader and
                            // simulation steps below still run in this pass.
                            manageInputs();
                        }
                        catch (Exception e)
                        {
                            mLogger.log(string.Format("Exception survenue dans manage imputs {0}", e.ToString()), true);
                        }

                        // While the reader link is down, a pass only calls connectHost. Once it is
                        // up, logs and record requests are handled, but only when at least one
                        // client can receive the results.
                        if (!mHandKey.readerConnected())
                        {

                            mHandKey.connectHost();

                        }
                        else if (mFaClients.Count > 0)
                        {
                            manageLogs();

                            manageFootPrintRequests();
                        }

                        if (mStim)
                        {
                            stimulate();
                        }
                    }


                    // mainLoopTemp sets the pause between passes, and so the delay before
                    // commands, log events and request polls are handled.
                    Thread.Sleep(mParams.mainLoopTemp);

                    GC.Collect();
                }
                catch (Exception e)
                {
                    // Any exception is logged and the next pass starts, so only mContinue can end
                    // the loop.
                    mLogger.log(string.Format("Exception survenue dans la boucle principale {0}", e.ToString()), true);
                }
            }
            mLogger.log("Sortie de la boucle (mContinue=false)\n", true);

            // Shutdown order: client sockets and listener first, then the reader reset, then the
            // logger last so the steps before it can still log.
            closeAllConnexions();
            mHandKey.reinitAll();


            mLogger.log("Fermeture du logger", true);
            mLogger.close();
        }

        private void stimulate()
        {
            // Fires once the watch shows more than 15 seconds, then restarts it, giving one
            // simulated event per interval.
            if (mStimWatch.Elapsed.Seconds > 15)
            {
                mStimToggle = !mStimToggle;

                // Granted branch: sends an access frame for ID 1000 to all clients, then pushes a
                // fabricated user record with timezone sTimeZoneNever and a five-byte template to
                // each client.
                if (mStimToggle)
                {
                    RSI_TIME_DATE timestamp1 = new RSI_TIME_DATE();
                    timestamp1.year = 15;
                    timestamp1.month = 1;
                    timestamp1.day = 1;
                    timestamp1.hour = 16;
                    timestamp1.minute = 45;
                    timestamp1.second = 35;
                    transmitAccess("1000", timestamp1);

                    RSI_USER_RECORD userRecord = new RSI_USER_RECORD();
                    userRecord.pID.SetID("1234");

                    byte[] fp = {1,11,111,2,22 };
                    userRecord.pTemplateVector.Set(fp);
                    userRecord.rejectThreshold = 1;
                    userRecord.timeZone = sTimeZoneNever;
                    userRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_NONE;



                    

                    // backupUserData writes straight to each stream with no catch, so a failing
                    // client stops this loop and the exception is logged by run.
                    foreach (TcpClient client in mFaClients)
                    {
                        backupUserData(userRecord,client);
                    } 
                }
                else
                {
                    // Denied branch: sends a '#d' frame for ID 1000 through transmisAccessDenied.
                    RSI_TIME_DATE timestamp1 = new RSI_TIME_DATE();
                    timestamp1.year = 15;
                    timestamp1.month = 10;
                    timestamp1.day = 11;
                    timestamp1.hour = 20;
                    timestamp1.minute = 32;
                    timestamp1.second = 12;
                    transmisAccessDenied("1000", timestamp1);
                }
                // Stop, Reset and Start together restart the interval from zero.
                mStimWatch.Stop();
                mStimWatch.Reset();
                mStimWatch.Start();

            }
        }

        /// <summary>
        /// Prise en compte des commandes de controle hors temps réel
        /// </summary>
        public void manageInputs()
        {
            // A client is copied into toKeep only after its data was handled without an exception.
            // Any client missing from toKeep at the end, whether disconnected or failing, leaves
            // mFaClients.
            List<TcpClient> toKeep = new List<TcpClient>();
            foreach (TcpClient client in mFaClients)
            {
                try
                {
                    if (client.Connected)
                    {
                        NetworkStream stream = client.GetStream();
                        // Only a readable stream with waiting data is read, so the Read below does
                        // not block. A connected client with nothing waiting is still kept.
                        if (stream != null && stream.CanRead)
                        {
                            if (stream.DataAvailable)
                            {
                                String commands = String.Empty;
                                // One Read takes whatever the socket holds, up to the buffer size,
                                // so a command can arrive split across reads; the pending logic
                                // below handles that.
                                int bytesRead = stream.Read(mData, 0, mData.Length);



                                String pending;
                                // TryGetValue leaves pending null for a client with no leftover
                                // text, and concatenating null with a string yields the string
                                // itself.
                                mPendingCommands.TryGetValue(client, out pending);
                                commands = pending + System.Text.Encoding.ASCII.GetString(mData, 0, bytesRead);
                                //Une commande coupée entre deux segments TCP attend son #
                                int commandsEnd = commands.LastIndexOf('#') + 1;
                                // Only text up to and including the last '#' is handled now; the
                                // tail is saved for the next read. Example: 'AUTHS#12-true#3' is
                                // cut at index 14, leaving '3' pending and 'AUTHS#12-true#' to
                                // handle. With no '#' at all the cut is 0, so everything waits.
                                mPendingCommands[client] = commands.Substring(commandsEnd);
                                commands = commands.Substring(0, commandsEnd);
                                // Collects 'id-bool' entries from this read. Each keyword command
                                // first flushes them through traiterAutorisations, so
                                // authorisations sent before a command are applied before it runs.
                                // Anything left is flushed after the loop.
                                Dictionary<String, Boolean> authorisations = new Dictionary<string, bool>();

                                

                                // Splitting on '#' yields empty strings between consecutive
                                // separators and after the final one; the null-or-empty test skips
                                // them.
                                foreach (string command in commands.Split('#'))
                                {
                                    if (!String.IsNullOrEmpty(command))
                                    {
                                        //Fermeture demandée
                                        if (command == "CLOSE")
                                        {
                                            //On envoi les autorisations en attentes par précaution
                                            traiterAutorisations(ref authorisations, client);
                                            //Montage du flag de fin de boucle
                                            mLogger.log("Demande de Fermeture", true);

                                            // Setting mContinue does not stop the remaining
                                            // commands of this read or the rest of this pass; run
                                            // ends after the pass.
                                            mContinue = false;
                                        }
                                        //Gestion des demandes d'autorisations
                                        else if (command == "AUTHS")
                                        {
                                            traiterAutorisations(ref authorisations, client);
                                        }
                                        //Gestion des demandes de sauvegarde
                                        else if (command.StartsWith("BACKUP") && mHandKey.readerConnected())
                                        {
                                            // BACKUP, DELETE, RESTORE and REQUEST are recognised
                                            // only while the reader is connected. Otherwise they
                                            // fall to the last branch, which also requires a
                                            // connected reader, so they are ignored.
                                            traiterAutorisations(ref authorisations, client);
                                            mHandKey.putDisplayMessage("SAUVEGARDE EN COURS");
                                            mLogger.log(string.Format("BACKUP REQUESTED {0}", command), true);
                                            
                                            //Découpe de la requête
                                            String[] commandArray = command.Split(new[]{ '\n' });

                                            
                                            mLogger.log(commandArray.ToString(), true);
                                            

                                            //génération de la liste des paramètres
                                            List<String> ids = new List<String>();
                                            // A BACKUP command carries one user ID per line after
                                            // the keyword, e.g. 'BACKUP\n12\n13'. Element 0 is the
                                            // keyword and is skipped.
                                            for (int iArg = 1; iArg < commandArray.Length; iArg++)
                                            {
                                                ids.Add(commandArray[iArg]);
                                            }

                                            // Progress frames reach the client while records are
                                            // read; the joined record frames go out only
                                            // afterwards, followed by the 100% and FINISHED
                                            // frames.
                                            String metaData = footPrintDbBackupString(ids, client);

                                            mLogger.log(metaData, true);

                                            TCPUtils.sendString(metaData, client);
                                            TCPUtils.sendString("#100%##FINISHED#", client);

                                            mHandKey.putDisplayMessage("EN SERVICE");
                                        }
                                        //Suppression d'users
                                        else if (command.StartsWith("DELETE") && mHandKey.readerConnected())
                                        {
                                            traiterAutorisations(ref authorisations, client);

                                            String[] commandArray = command.Split(new[] { '\n' });

                                            // A DELETE with no ID line is ignored and gets no
                                            // FINISHED reply. Otherwise each ID is deleted in
                                            // order, with no per-ID progress.
                                            if (commandArray.Length >= 2)
                                            {
                                                for (int iArg = 1; iArg < commandArray.Length; iArg++)
                                                {
                                                    mHandKey.deleteUser(commandArray[iArg]);
                                                }
                                                TCPUtils.sendString("#100%##FINISHED#", client);
                                            }
                                        }
                                        //Restauration de la BDD
                                        else if (command.StartsWith("RESTORE") && mHandKey.readerConnected())
                                        {
                                            traiterAutorisations(ref authorisations, client);
                                            mHandKey.putDisplayMessage("RESTAURATION EN COURS");

                                            //Découpe de la requête
                                            String[] commandArray = command.Split(new[] { '\n' });


                                            mLogger.log(commandArray.ToString(), true);


                                            //génération de la liste des paramètres
                                            List<String> users = new List<String>();
                                            // Each line after RESTORE is one record of the form
                                            // 'id:b0 … b8:auth:threshold:timezone'. That is the
                                            // backup frame without its '#' delimiters, which
                                            // cannot appear inside a command because '#' ends it.
                                            for (int iArg = 1; iArg < commandArray.Length; iArg++)
                                            {
                                                users.Add(commandArray[iArg]);
                                            }

                                            restoreFootPrintDb(users, client);

                                            // FINISHED is sent whatever restoreFootPrintDb
                                            // reports, including when idle mode or the clear
                                            // failed.
                                            TCPUtils.sendString("#100%##FINISHED#", client);

                                            mHandKey.putDisplayMessage("EN SERVICE");

                                        }
                                        //Request d'un fichier biométrique récemment enrollés
                                        else if (command.StartsWith("REQUEST") && mHandKey.readerConnected())
                                        {
                                            traiterAutorisations(ref authorisations, client);

                                            String[] commandArray = command.Split(new[] { '\n' });

                                            // REQUEST needs exactly an ID and a timeout in
                                            // milliseconds, e.g. 'REQUEST\n42\n30000'; any other
                                            // shape is ignored. int.Parse throws on a non-numeric
                                            // timeout, which ends handling of this client's read
                                            // in the catch below.
                                            if (commandArray.Length == 3)
                                            {
                                                String id = commandArray[1];
                                                int timeout = int.Parse(commandArray[2]);

                                                FootPrintRequest fpRequest = new FootPrintRequest(id, timeout, client);

                                                mFootPrintRequests.Add(fpRequest);
                                            }
                                        }
                                        //Gestion des autorisations d'accès
                                        else if (mHandKey.readerConnected())
                                        {
                                            // Any other text is read as 'id-true' or 'id-false',
                                            // and text without exactly one '-' is ignored.
                                            // bool.Parse throws on any other value, and Add throws
                                            // on an ID repeated in the same batch. Either
                                            // exception drops this client through the catch below.
                                            String[] args = command.Split('-');

                                            if (args.Length == 2)
                                            {
                                                authorisations.Add(args[0], bool.Parse(args[1]));
                                            }
                                        }

                                    }
                                }

                                // Applies authorisations that came after the last keyword command.
                                traiterAutorisations(ref authorisations, client);

                            }
                        }
                        toKeep.Add(client);
                    }
                }
                catch (Exception e)
                {
                    mLogger.log(string.Format("Exception survenue dans la manageInputs {0}", e.ToString()), true);
                }

            }
            mFaClients.Clear();
            mFaClients = toKeep;
        }

        /// <summary>
        /// Traitement des autorisations
        /// </summary>
        /// <param name="pAutorisations"></param>
        /// <returns></returns>
        private void traiterAutorisations(ref Dictionary<String, Boolean> pAutorisations, TcpClient pFaClient)
        {
            // An empty batch does nothing, so the many calls in manageInputs cost nothing when no
            // authorisation is waiting. After updateBank the dictionary is cleared, so the same
            // entries are never applied twice.
            if (pAutorisations.Count > 0)
            {
                mLogger.log(pAutorisations.ToString(), true);

                updateBank(pAutorisations, pFaClient);

                pAutorisations.Clear();
            }
        }

        private void manageFootPrintRequests()
        {
            // A request survives to the next pass only if it is added to toKeep. An expired
            // request is not added, so it is dropped after its sender is closed.
            List<FootPrintRequest> toKeep = new List<FootPrintRequest>();
            // One record object is reused across all requests in this pass.
            RSI_USER_RECORD userRecord = new RSI_USER_RECORD();
            foreach (FootPrintRequest request in mFootPrintRequests)
            {
                try
                {
                    mLogger.log(string.Format("Données du request {0},{1},{2},{3}",request.mId, request.mTimeout,request.mElapsed.ElapsedMilliseconds,request.mSender), true);
                    // The timeout, in milliseconds, is compared with the request's own stopwatch.
                    if (request.mElapsed.ElapsedMilliseconds > request.mTimeout)
                    {
                        if (request.mSender != null)
                        {
                            request.mSender.Close();
                            request.mSender = null;
                        }
                    }else if(mHandKey.getUserRecord(request.mId, ref userRecord))
                    {
                        // Data is sent only if the sender is still among the live clients. Setting
                        // mTimeout to 0 makes the next pass treat the request as expired, which
                        // closes the sender and drops the request.
                        if (mFaClients.Contains(request.mSender) && request.mSender != null)
                        {
                            String data = backupUserDataString(userRecord);
                            mLogger.log(string.Format("Transmission des données pour sauvegarde {0}", data), true);

                            TCPUtils.sendString(data, request.mSender);

                            request.mTimeout = 0;
                        }
                        toKeep.Add(request);
                    }
                    else
                    {
                        // The record is not on the reader yet, so the request is retried on later
                        // passes until its timeout.
                        toKeep.Add(request);
                    }
                }catch(Exception e)
                {
                    mLogger.log(string.Format("Exception survenue dans la manageFootPrintRequests {0}", e.ToString()), true);
                }

            }

            mFootPrintRequests.Clear();
            mFootPrintRequests = toKeep;
        }

        /// <summary>
        /// Teste des fonctionnalités : 
        /// </summary>
        public void runTests()
        {

            // Up to ten connection attempts, stopping as soon as readerConnected reports true.
            for (int i = 0; !mHandKey.readerConnected() && i < 10; i++)
            {
                mHandKey.connectHost();
            }

            if (mHandKey.readerConnected())
            {
                mLogger.log(string.Format("Connecté au reader, lancement des tests"), true);

                Stopwatch sw = new Stopwatch();
                sw.Start();

                testGetBank2();

                sw.Stop();
                TimeSpan ts = sw.Elapsed;
                // Milliseconds / 10 gives hundredths, so 1.234 s prints as 00:00:01.23.
                String elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                Console.WriteLine("RunTime GetBank " + elapsedTime);

                sw.Restart();

                testGetLogs();

                sw.Stop();
                ts = sw.Elapsed;
                elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                Console.WriteLine("RunTime GetLogs " + elapsedTime);


                mHandKey.disconnectFromHost();
            }
            else
            {
                mLogger.log(string.Format("Impossible de se connecter au reader, abandon"), true);
            }
            Thread.Sleep(250);
        }

        /// <summary>
        /// Test de la récupération des données d'un box en faisant dans un premier temps un getReaderInfo
        /// </summary>
        /// <returns></returns>
        public bool testGetBank()
        {
            int xResult = 0;
            mLogger.log(string.Format("Début du test de get de bdd utilisateur"), true);

            // Idle mode wraps the reads, and it is exited afterwards whether or not getReaderInfo
            // succeeded.
            if (mHandKey.enterIdleMode())
            {
                mHandKey.putDisplayMessage("Veuillez patienter -- Sauvegarde en cours");

                RSI_READER_INFO readerInfo = new RSI_READER_INFO();
                if (mHandKey.getReaderInfo(ref readerInfo))
                {
                    mLogger.log(string.Format("Model du reader: {0}, {1}", readerInfo.model, readerInfo.usersEnrolled), true);
                    //Calcul du nombre de banks

                    int nbBank = 0;
                    // The bank count is only logged. For example, 300 enrolled users give
                    // ceiling(300/53) = 6 on the RSCANNER model and ceiling(300/256) = 2 on other
                    // models.
                    if (RSI_MODEL.RSI_RDR_MODEL_RSCANNER == readerInfo.model)
                    {
                        nbBank = (int)Math.Ceiling(readerInfo.usersEnrolled / 53.0);
                    }
                    else
                    {
                        nbBank = (int)Math.Ceiling(readerInfo.usersEnrolled / 256.0);
                    }
                    mLogger.log(string.Format("Nombre de bank: {0}", nbBank), true);

                    CRsiDataBank databank = new CRsiDataBank();
                    // Probes the fixed ID range 1000 to 1149, 150 lookups in all, and logs each
                    // one as found with its timezone or as null.
                    for (int userId = 1000; userId < 1150; userId++)
                    {
                        RSI_USER_RECORD userRecord = new RSI_USER_RECORD();
                        if (mHandKey.getUserRecord(userId.ToString(), ref userRecord))
                        {
                            userRecord.pID.GetID();

                            mLogger.log(string.Format("{0}:Valide{1},", userId, userRecord.timeZone), false);
                        }
                        else
                        {
                            mLogger.log(string.Format("{0}:null,", userId), false);
                        }
                    }
                }

                if (mHandKey.exitIdleMode())
                {
                    mLogger.log("Sortie du mode idle", true);
                }
                else
                {
                    mLogger.log("Echec de la sortie du mode idle", true);
                }


                mHandKey.putDisplayMessage("Prêt");
            }
            else
            {
                mLogger.log("Echec à l'entrée en mode idle", true);
            }

            return (xResult == 1) ? true : false;
        }

        /// <summary>
        /// Test rapide getbank
        /// </summary>
        public bool testGetBank2()
        {
            bool xResult = false;

            RSI_USER_RECORD userRecord = new RSI_USER_RECORD();
            // Reads one fixed ID and logs it in the same frame format used for backups.
            if (mHandKey.getUserRecord("6868", ref userRecord))
            {
                mLogger.log(string.Format("UserDatas {0}", backupUserDataString(userRecord)), true);
            }
            return xResult;
        }



        /// <summary>
        /// Récupération des données, avec boucle de temps, pour calcul de temps de traitement
        /// </summary>
        /// <returns></returns>
        public bool testGetLogs()
        {
            int xResult = 0;
            RSI_STATUS status = new RSI_STATUS();
            RSI_DATALOG datalog = new RSI_DATALOG();
            bool logReady = false;

            int i = 0;
            int max = 200;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Polls the status up to 200 times, stopping early if getReaderStatus fails. With the
            // 250 ms pause below, a full run lasts at least 50 seconds.
            while (mHandKey.getReaderStatus(ref status) && i < max)
            {
                xResult = 1;
                // A positive dlog_rdy is taken as logs waiting to be read.
                logReady = 0 < status.dlog_rdy;
                mLogger.log(string.Format("Disponibilité des logs: {0}", logReady), true);

                while (logReady && xResult == 1)
                {
                    bool okLog = false;

                    //On vérifie si l'on a pas de dénonciations, les opérations précédentes n'ayant pas été dénoncée successivememnt

                    int triesCount = 0;
                    // triesCount is reset only at the start of each drain round and shared by
                    // every read within it, so a round has at most three getPreviousDataLog
                    // fallbacks in total, not three per log.
                    okLog = mHandKey.getDataLog(ref datalog);
                    while (triesCount < 3 && !okLog)
                    {
                        okLog = mHandKey.getPreviousDataLog(ref datalog);
                        triesCount++;
                    }

                    while (okLog)
                    {
                        mLogger.log(string.Format("Message received {0}", datalog.format), true);

                        switch (datalog.format)
                        {
                            case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_LOG_ON:
                                // A SYSTEM_LOG_ON record sets xResult to 0. That ends the drain
                                // loop after the current batch, and the method returns false
                                // unless a later poll sets xResult back to 1.
                                xResult = 0;
                                break;
                            case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_REFUSED_INVALID:
                                mLogger.log(string.Format("Access denied {0}", datalog.pOperand.GetID()), true);
                                break;
                            case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_VERIFIED:
                                mLogger.log(string.Format("Identity verified {0}", datalog.pOperand.GetID()), true);
                                break;
                            case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_REFUSE_DENIED:
                                mLogger.log(string.Format("Identity refused denied {0}", datalog.pOperand.GetID()), true);
                                break;
                            case RSI_DATALOG_FORMAT.RSI_DLF_DOOR_FORCED_OPEN:
                                mLogger.log(string.Format("RSI_DLF_DOOR_FORCED_OPEN {0}", datalog.pOperand.GetID()), true);
                                break;
                            case RSI_DATALOG_FORMAT.RSI_DLF_DOOR_OPEN_TOO_LONG:
                                mLogger.log(string.Format("RSI_DLF_DOOR_OPEN_TOO_LONG {0}", datalog.pOperand.GetID()), true);
                                break;
                            default:
                                mLogger.log(string.Format("Message received {0}", datalog.format), true);
                                break;
                        }


                        okLog = mHandKey.getDataLog(ref datalog);

                        //On vérifie si l'on a pas de dénonciations, les opérations précédentes n'ayant pas été dénoncée successivememnt
                        while (triesCount < 3 && !okLog)
                        {
                            okLog = mHandKey.getPreviousDataLog(ref datalog);
                            triesCount++;
                        }

                    }
                    // The status is read again after each batch, and a failed read ends draining
                    // for this poll.
                    logReady = mHandKey.getReaderStatus(ref status) && 0 < status.dlog_rdy;
                }
                i++;
                sw.Stop();
                TimeSpan ts = sw.Elapsed;
                String elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                mLogger.log(string.Format("CmdGetStatus {0}", elapsedTime), true);
                Thread.Sleep(250);
                sw.Reset();
            }

            return (xResult == 1) ? true : false;
        }

        /// <summary>
        /// Transmission des logs en cas d'access valid de ou invalid suivant la configuration
        /// </summary>
        public void manageLogs()
        {
            try
            {

                RSI_STATUS status = new RSI_STATUS();
                List<RSI_DATALOG> datalogs = new List<RSI_DATALOG>();

                if (mHandKey.getReaderStatus(ref status))
                {
                    mLogger.log(string.Format("Has Logs {0}", status.dlog_rdy), true);
                    bool logReady = 0 < status.dlog_rdy;

                    if (logReady)
                    {

                        // Every waiting log is read from the reader first and only then turned
                        // into frames, so reader reads are not interleaved with client writes.
                        while (logReady)
                        {
                            RSI_DATALOG datalog = new RSI_DATALOG();

                            // getNewDataLog makes up to three attempts. If all fail even though
                            // the status reported logs, draining stops for this pass and the logs
                            // already read are still handled.
                            if (getNewDataLog(ref datalog))
                            {
                                mLogger.log(string.Format("Message to manage {0}", datalog.format), true);
                                datalogs.Add(datalog);

                                if (mHandKey.getReaderStatus(ref status))
                                {
                                    logReady = (0 < status.dlog_rdy);
                                }
                                else
                                {
                                    logReady = false;
                                }
                            }
                            else
                            {
                                mLogger.log("Anomalie, on a eu un flag data log available mais impossible de le récupérer", true);
                                logReady = false;
                            }

                        }


                        mLogger.log(string.Format("Traitement de {0} datalogs.", datalogs.Count), true);
                        // Each datalog is passed to traiterDataLog, which may broadcast a frame to
                        // all clients.
                        foreach (RSI_DATALOG datalog in datalogs)
                        {
                            traiterDataLog(datalog);
                        }
                    }
                }
                else
                {
                    mLogger.log(string.Format("ManageLogs: Echec à l'obtention du status du lecteur"), true);
                    // A failed status read is treated as a lost link. After the disconnect, run
                    // calls connectHost on a later pass if readerConnected reports false.
                    mHandKey.disconnectFromHost();
                }
            }catch(Exception e)
            {
                mLogger.log(string.Format("Exception survenue dans la manageLogs {0}", e.ToString()), true);
            }
        }

        protected bool getNewDataLog(ref RSI_DATALOG pDataLog)
        {
            // One getDataLog, then at most two getPreviousDataLog fallbacks (i = 1 and 2), three
            // attempts in all.
            bool result = mHandKey.getDataLog(ref pDataLog);

            for (int i = 1; !result && i < 3; i++)
            {
                mLogger.log(string.Format("Occurance d'un getPreviousDataLog {0}",i), true);
                result = mHandKey.getPreviousDataLog(ref pDataLog);
            }

            return result;
        }
        /// <summary>
        /// Met à jour la banque utilisateur en mettant à jour les autorisations d'accés depuis le bock d'autorisation
        /// </summary>
        public bool updateBank(Dictionary<string, bool> pAutorisations, TcpClient pFaClient)
        {
            bool xResult = false;
            try
            {

                // A batch of exactly one authorisation skips idle mode: a message is shown, the
                // reader clock is set to local time, and the record is updated while the reader
                // stays in service. Larger batches need enterIdleMode to succeed, otherwise
                // nothing is applied.
                bool quickAccess = (pAutorisations.Count == 1);

                RSI_DISPLAY_MESSAGE message = new RSI_DISPLAY_MESSAGE();
                mLogger.log(string.Format("Début de la mise à jour de la bdd utilisateur"), true);

                mLogger.log(string.Format("Entrée en mode idle"), true);
                //Si l'on a qu'une autorisation on ne patiente pas pour mettre à jour
                if (quickAccess || (!quickAccess && mHandKey.enterIdleMode()))
                {
                    if (quickAccess)
                    {
                        mHandKey.putDisplayMessage("MAJ DROITS EN COURS");
                        mHandKey.putDateTime(DateTime.Now);
                    }

                    int percentage = 0;
                    RSI_USER_RECORD userRecord = new RSI_USER_RECORD();
                    foreach (String id in pAutorisations.Keys)
                    {
                        mLogger.log(string.Format("Obtention de l'adhérent {0}", id), true);
                        if (mHandKey.getUserRecord(id, ref userRecord))
                        {
                            // true maps to sTimeZoneAlways and false to sTimeZoneNever; an unknown
                            // ID is skipped without error.
                            byte timezone = pAutorisations[id] ? sTimeZoneAlways : sTimeZoneNever;
                            userRecord.timeZone = timezone;
                            mLogger.log(string.Format("Obtention de l'adhérent {0} avec succés. Positionnement de la timezone {1}.", id, timezone), true);

                            mHandKey.putUserRecord(userRecord);
                            // The updated record is sent back to the requesting client as a backup
                            // frame.
                            backupUserData(userRecord, pFaClient);
                        }
                        percentage++;
                        // Progress counts every ID, found or not, rounded half up. With 3 IDs the
                        // frames are #33%#, #67%# and #100%#.
                        TCPUtils.sendString(String.Format("#{0}%#", Math.Floor((percentage * 100.0 / pAutorisations.Count) + 0.5)), pFaClient);

                    }


                    // Only the idle-mode path exits idle mode and resets the display message.
                    if (!quickAccess)
                    {
                        if (mHandKey.exitIdleMode())
                        {
                            mLogger.log("Sortie du mode idle", true);
                        }
                        else
                        {
                            mLogger.log("Echec de la sortie du mode idle", true);
                        }
                        mHandKey.putDisplayMessage("EN SERVICE");

                    }
                }
                else
                {

                    mLogger.log(string.Format("Echec à l'entrée en mode idle"), true);

                }
            }catch(Exception e)
            {
                mLogger.log(string.Format("Exception survenue dans la updateBank {0}", e.ToString()), true);
            }

            return xResult;
        }


        private void backupUserData(RSI_USER_RECORD pUserRecord, TcpClient pFaClient)
        {
            String data = backupUserDataString(pUserRecord);
            mLogger.log(string.Format("Transmission des données pour sauvegarde {0}", data), true);
            byte[] data_packet = Encoding.UTF8.GetBytes(data);
            // Writes one UTF-8 frame straight to the client's stream; any socket exception reaches
            // the caller.
            pFaClient.GetStream().Write(data_packet, 0, data_packet.Length);

        }

        private bool traiterDataLog(RSI_DATALOG pDataLog)
        {
            bool xResult = false;

            // Only REFUSED_INVALID and VERIFIED produce frames ('#i' and '#a'). Every other
            // format, listed or not, is consumed with no effect.
            switch (pDataLog.format)
            {
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_REFUSE_DENIED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_REFUSED_INVALID:
                    transmisAccessInvalid(pDataLog.pOperand.GetID(), pDataLog.pTimestamp);
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_VERIFIED:
                    transmitAccess(pDataLog.pOperand.GetID(), pDataLog.pTimestamp);
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_LOG_OFF:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_LOG_ON:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_FATAL_EXCEPTION:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_OUT_OF_MEMORY:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_FLASH_ERROR:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_SYSTEM_ASSERT:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_ACTIVITY_IGNORED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_OFF_POWER_SAVER_ON:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_OFF_POWER_SAVER_OFF:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_ON_POWER_SAVER_ON:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_ON_POWER_SAVER_OFF:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_OFF_POWER_SAVER_ON_FINGER:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_OFF_POWER_SAVER_ON_ALARMED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_ON_POWER_SAVER_ON_ALARMED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_POWER_ON_POWER_SAVER_ON_FINGER:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_CLOCK_YEAR_2000:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_CARD_USER_IDENTIFIED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_CARD_USER_VERIFIED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_VERIFIED_BROADCAST:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_IDENTIFIED_BROADCAST:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_VERIFIED_RETAINED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_IDENTITY_IDENTIFIED_RETAINED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_STATION_ACTIVITY:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_STATION_ACTIVITY_RETAINED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_STATION_ALARM:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_STATION_ALARM_RETAINED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_DOOR_FORCED_OPEN:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_DOOR_OPEN_TOO_LONG:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_GUEST_PASS_TIME_UP:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_GUEST_PASS_USE_LIMIT:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_ADMIN_ENROLL:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_ADMIN_DELETE:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_DATABASE_CLEAR:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_CARD_EXPIRED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_CARD_LIFE_EXCEEDED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_ATM_SUSPENDED:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_PASSWORD_LIMIT_WARNING:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_PASSWORDS_INCORRECT:
                    break;
                case RSI_DATALOG_FORMAT.RSI_DLF_NOTIFY_UNAUTHORIZED_PASSAGE_COMPLETE:
                    break;


            }

            return xResult;
        }

        private bool transmisAccessDenied(String pId, RSI_TIME_DATE pDateTime)
        {
            bool xResult = false;

            //Génération des trames
            mLogger.log(string.Format("Transmit access denied #d{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)), true);
            // Frame '#d<id>:<yyyyMMddHHmmss>#'. int.Parse drops leading zeros, so ID '0042' is
            // sent as 42, and a non-numeric ID throws before anything is sent.
            byte[] packet = System.Text.Encoding.UTF8.GetBytes(string.Format("#d{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)));

            //Connexion au destinataire
            foreach (TcpClient client in mFaClients)
            {
                // There is no Connected check or catch here, so an exception on one client stops
                // the broadcast to the rest and goes back to the caller.
                client.GetStream().Write(packet, 0, packet.Length);
                client.GetStream().Flush();
            }

            return xResult;
        }

        private bool transmisAccessInvalid(String pId, RSI_TIME_DATE pDateTime)
        {
            bool xResult = false;

            //Génération des trames
            mLogger.log(string.Format("Transmit access denied #i{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)), true);
            // Same frame layout and broadcast as transmisAccessDenied with the 'i' prefix;
            // traiterDataLog uses it for REFUSED_INVALID data logs.
            byte[] packet = System.Text.Encoding.UTF8.GetBytes(string.Format("#i{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)));

            //Connexion au destinataire
            foreach (TcpClient client in mFaClients)
            {
                client.GetStream().Write(packet, 0, packet.Length);
                client.GetStream().Flush();
            }

            return xResult;
        }

        private bool transmitAccess(String pId, RSI_TIME_DATE pDateTime)
        {
            bool xResult = false;

            //Génération des trames
            mLogger.log(string.Format("Transmit access #a{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)), true);
            // Frame '#a<id>:<timestamp>#', sent for verified identities and for simulated access.
            byte[] packet = System.Text.Encoding.UTF8.GetBytes(string.Format("#a{0}:{1}#", int.Parse(pId), timestampToString(pDateTime)));

            //Connexion au destinataire
            foreach (TcpClient client in mFaClients)
            {
                // Unlike the two methods above, each client is guarded, so a closed or failing
                // client is logged and the others still receive the frame.
                try
                {
                    if (client.Connected)
                    {
                        client.GetStream().Write(packet, 0, packet.Length);
                        client.GetStream().Flush();
                    }
                    else
                    {
                        mLogger.log(string.Format("1 client non connecté {0}", client.ToString()), true);
                    }
                }
                catch(Exception e)
                {
                    mLogger.log(e.ToString(), true);
                }
            }

            return xResult;
        }

        private String timestampToString(RSI_TIME_DATE pDateTime)
        {
            // The reader's year field is an offset from 2000. Invalid fields, such as month 0,
            // make the DateTime constructor throw ArgumentOutOfRangeException.
            DateTime dt = new DateTime(2000 + pDateTime.year, pDateTime.month, pDateTime.day, pDateTime.hour, pDateTime.minute, pDateTime.second);
            return dt.ToString("yyyyMMddHHmmss");
        }

        private String footPrintDbBackupString(List<String> pUserIds, TcpClient pTcpClient)
        {
            String metaData = "";

            int percentage = 0;
            RSI_USER_RECORD userRecord = new RSI_USER_RECORD();


            foreach (String id in pUserIds)
            {

                // In simulation no reader call is made, and each ID gets a fabricated record.
                if (!mStim)
                {
                    bool retVal = mHandKey.getUserRecord(id, ref userRecord);

                    if (retVal && userRecord != null)
                    {
                        metaData += String.Format("{0}", backupUserDataString(userRecord));
                    }
                    else
                    {
                        // An unreadable ID yields '#Introuvable:<id>#' in place of a record, so
                        // the output still has one frame per requested ID.
                        metaData += String.Format("#Introuvable:{0}#", id);
                    }
                }
                else
                {
                    stimUserRecord(id, ref userRecord);
                    metaData += String.Format("{0}",backupUserDataString(userRecord));
                }
                percentage++;
                // One progress frame per ID, rounded half up; e.g. 2 of 8 gives #25%#. An empty ID
                // list sends no progress and returns an empty string.
                TCPUtils.sendString(String.Format("#{0}%#", Math.Floor((percentage * 100.0 / pUserIds.Count) + 0.5)), pTcpClient);
            }

            return metaData;

        }

        private unsafe void stimUserRecord(String pUserId, ref RSI_USER_RECORD pUserRecord)
        {
            // Writes the ID, threshold 1, timezone sTimeZoneNever and nine fixed template bytes
            // through raw pointer writes; authorityLevel keeps whatever value it had.
            pUserRecord.pID.SetID(pUserId);
            pUserRecord.rejectThreshold = 1;
            pUserRecord.timeZone = sTimeZoneNever;

            *(pUserRecord.pTemplateVector.str + 0) = 1;
            *(pUserRecord.pTemplateVector.str + 1) = 10;
            *(pUserRecord.pTemplateVector.str + 2) = 100;
            *(pUserRecord.pTemplateVector.str + 3) = 2;
            *(pUserRecord.pTemplateVector.str + 4) = 20;
            *(pUserRecord.pTemplateVector.str + 5) = 3;
            *(pUserRecord.pTemplateVector.str + 6) = 30;
            *(pUserRecord.pTemplateVector.str + 7) = 4;
            *(pUserRecord.pTemplateVector.str + 8) = 40;
        }

        /// <summary>
        /// Formate la string pour la sauvegarde
        /// </summary>
        /// <param name="pUserRecord"></param>
        /// <returns></returns>
        private unsafe String backupUserDataString(RSI_USER_RECORD pUserRecord)
        {

            // Only the first nine template bytes are written out, matching the nine bytes that
            // stringToUserRecord writes back.
            String fpByteString = String.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}", *(pUserRecord.pTemplateVector.str + 0),
                        *(pUserRecord.pTemplateVector.str + 1),
                        *(pUserRecord.pTemplateVector.str + 2),
                        *(pUserRecord.pTemplateVector.str + 3),
                        *(pUserRecord.pTemplateVector.str + 4),
                        *(pUserRecord.pTemplateVector.str + 5),
                        *(pUserRecord.pTemplateVector.str + 6),
                        *(pUserRecord.pTemplateVector.str + 7),
                        *(pUserRecord.pTemplateVector.str + 8));


            int auth = 0;
            // Authority is encoded as 0 to 5, the inverse of the switch in stringToUserRecord; a
            // level not listed leaves auth at 0.
            switch (pUserRecord.authorityLevel)
            {
                case RSI_AUTHORITY_LEVEL.RSI_AL_NONE:
                    auth = 0;
                    break;
                case RSI_AUTHORITY_LEVEL.RSI_AL_USER:
                    auth = 1;
                    break;
                case RSI_AUTHORITY_LEVEL.RSI_AL_INTERMEDIATE:
                    auth = 2;
                    break;
                case RSI_AUTHORITY_LEVEL.RSI_AL_ADMINISTRATOR:
                    auth = 3;
                    break;
                case RSI_AUTHORITY_LEVEL.RSI_AL_CARD_ADMIN:
                    auth = 4;
                    break;
                case RSI_AUTHORITY_LEVEL.RSI_AL_SUPER_USER:
                    auth = 5;
                    break;


            }

            // Frame '#id:bytes:auth:threshold:timezone#'. For the simulated record of ID '0042'
            // with authority RSI_AL_NONE this gives '#42:1 10 100 2 20 3 30 4 40:0:1:61#'.
            // int.Parse throws on a non-numeric ID.
            String metaData = String.Format("#{0}:{1}:{2}:{3}:{4}#",
                                                        int.Parse(pUserRecord.pID.GetID()),
                                                        fpByteString,
                                                        auth,
                                                        pUserRecord.rejectThreshold.ToString(),
                                                        pUserRecord.timeZone.ToString()
                                                        );


            return metaData;
        }

        /// <summary>
        /// On place en mode idle mode on efface la banque de donnée et on la reconstitue à patir du fichier de backup
        /// </summary>
        private bool restoreFootPrintDb(List<String> pFootPrintsDataList, TcpClient pTcpClient)
        {
            bool result = false;
            // If idle mode cannot be entered, nothing is cleared and no progress is sent; the
            // caller still sends FINISHED.
            if (mHandKey.enterIdleMode())
            {
                if (mHandKey.clearUserDatabase())
                {
                    // The 20-second pause follows the clear and blocks the whole loop, so no
                    // client or reader work happens during it.
                    Thread.Sleep(20000);
                    mLogger.log("Base nettoyée avec succés.", true);

                    int percentage = 0;
                    RSI_ID id = new RSI_ID();

                    foreach (String footPrintData in pFootPrintsDataList)
                    {
                        RSI_USER_RECORD newUser = new RSI_USER_RECORD();
                        // A line that fails to parse is skipped but still counted in the progress.
                        if (stringToUserRecord(footPrintData, ref newUser))
                        {
                            if (mHandKey.putUserRecord(newUser))
                            {
                                mLogger.log(string.Format("Succés du put user record {0}", newUser.pID.GetID()), true);
                            }
                            else
                            {
                                mLogger.log(string.Format("ECHEC du put user record {0}", newUser.pID.GetID()), true);
                            }
                        }
                        percentage++;
                        // Progress frames go to the client that sent RESTORE, rounded half up;
                        // e.g. 1 of 4 lines gives #25%#.
                        TCPUtils.sendString(String.Format("#{0}%#", Math.Floor((percentage * 100.0 / pFootPrintsDataList.Count) + 0.5)), pTcpClient);

                    }


                    if (mHandKey.exitIdleMode())
                    {
                        mLogger.log(string.Format("Sortie du mode idle"), true);
                    }
                    else
                    {
                        mLogger.log(string.Format("Echec de la sortie du mode idle"), true);
                    }

                }
                else
                {
                    mLogger.log("Le nettoyage de la base a échoué.", true);
                    // After a failed clear, idle mode is left so the reader returns to service
                    // without a restore.
                    mHandKey.exitIdleMode();
                }

            }


            return result;
        }

        private unsafe bool stringToUserRecord(String pFootPrintData, ref RSI_USER_RECORD pUserRecord)
        {
            bool result = false;

            // Expects exactly five ':'-separated fields; any other count returns false and leaves
            // the record untouched.
            String[] foodPrintFields = pFootPrintData.Split(':');

            if (foodPrintFields.Length == 5)
            {
                pUserRecord.pID.SetID(foodPrintFields[0]);
                // The template field holds space-separated decimal byte values.
                String[] rawByteArray = foodPrintFields[1].Split(' ');
                // The Parse calls throw FormatException or OverflowException on bad or
                // out-of-range numbers, e.g. a timezone of 300, and the exception leaves the
                // restore loop.
                pUserRecord.rejectThreshold = ushort.Parse(foodPrintFields[3]);
                pUserRecord.timeZone = byte.Parse(foodPrintFields[4]);

                byte authorityLevel = byte.Parse(foodPrintFields[2]);
                switch (authorityLevel)
                {
                    case 0:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_NONE;
                        break;
                    case 1:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_USER;
                        break;
                    case 2:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_INTERMEDIATE;
                        break;
                    case 3:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_ADMINISTRATOR;
                        break;
                    case 4:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_CARD_ADMIN;
                        break;
                    case 5:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_SUPER_USER;
                        break;
                    default:
                        pUserRecord.authorityLevel = RSI_AUTHORITY_LEVEL.RSI_AL_NONE;
                        break;
                }            

                // The template is written only when there are exactly nine tokens. Otherwise false
                // is returned even though ID, threshold, timezone and authority are already set,
                // and the caller discards the record.
                if (rawByteArray.Length == 9)
                {
                    *(pUserRecord.pTemplateVector.str + 0) = byte.Parse(rawByteArray[0]);
                    *(pUserRecord.pTemplateVector.str + 1) = byte.Parse(rawByteArray[1]);
                    *(pUserRecord.pTemplateVector.str + 2) = byte.Parse(rawByteArray[2]);
                    *(pUserRecord.pTemplateVector.str + 3) = byte.Parse(rawByteArray[3]);
                    *(pUserRecord.pTemplateVector.str + 4) = byte.Parse(rawByteArray[4]);
                    *(pUserRecord.pTemplateVector.str + 5) = byte.Parse(rawByteArray[5]);
                    *(pUserRecord.pTemplateVector.str + 6) = byte.Parse(rawByteArray[6]);
                    *(pUserRecord.pTemplateVector.str + 7) = byte.Parse(rawByteArray[7]);
                    *(pUserRecord.pTemplateVector.str + 8) = byte.Parse(rawByteArray[8]);

                    result = true;
                }
            }

            return result;
        }

    }
}
