/*
 * Entry point for the command-line client: it exits with -1 if another process with the same name
 * is running, otherwise it reads key/value arguments into a HandkeyClientParams, validates them
 * and starts a HandkeyClient. Control goes from checkProcessAlreadyLaunched to analyseArguments,
 * then isValid gates building the client, and runMode chooses run, runTests, or activateStim
 * followed by run. The exit code is -1 for a duplicate process or invalid parameters, and 0
 * otherwise, including when an exception is caught and printed.
 */
using System;

using RsiDotNet;
using HandkeyClient;

namespace handkeyclientcmd
{
    class handkeyclientcmd
    {
        static int Main(string[] args)
        {
            // valeur retournée par la fonction main
            int nReturn = 0;

            // controle d'un process lancé
            if (checkProcessAlreadyLaunched())
            {
                // Nothing else runs in this case: no parsing and no client.
                nReturn = -1;
            }
            else
            {
                //******************************
                // Valeurs par défaut 
                //******************************
                HandkeyClientParams pParams = new HandkeyClientParams();
                try
                {
                    //******************************
                    // Analyse ligne de commande
                    //******************************

                    Console.Write(String.Format("HandKey Cmd Client\n"));
                    // As written, analyseArguments returns true in every case, so parse errors
                    // reach the catch below as exceptions instead of taking this branch.
                    if (analyseArguments(args, ref pParams))
                    {
                        //******************************
                        // Validation des paramètres principaux
                        //******************************
                        string sErr = "";
                        // isValid can write its own message into sErr through ref, and the usage
                        // text is appended after it.
                        if (true == pParams.isValid(ref sErr))
                        {
                            HandkeyClient pClient = new HandkeyClient(pParams);
                            // Matching is exact and case-sensitive; any other runMode value builds
                            // the client but calls nothing on it, and Main returns 0.
                            if (pParams.runMode == "exec")
                            {
                                //****************************************************
                                // Lancement et/ou test de tâche de fond
                                //****************************************************
                                pClient.run();
                            }
                            else if (pParams.runMode == "test")
                            {
                                //***********************************************************
                                // Tests de transactions avec envoi des requêtes un à un
                                //***********************************************************
                                pClient.runTests();
                            }
                            else if (pParams.runMode == "stim")
                            {
                                //***********************************************************
                                // Stimulation
                                //***********************************************************
                                pClient.activateStim();
                                // activateStim is called before run, so whatever it sets is
                                // already in place when run starts.
                                pClient.run();
                            }

                            pClient = null;
                            // Dropping the reference first lets this forced collection reclaim the
                            // client before Main returns.
                            GC.Collect();
                        }
                        else
                        {
                            // There is no separator or newline between isValid's message and this
                            // usage line.
                            sErr += "Utilisation: handkeyclientcmd -readerAddr x -hostIp ip -hostPort port -faIp ip -faPort port -pushMode false|true -runMode exec|test|stim";
                            nReturn = -1;
                            Console.Write(sErr);
                        }
                    }
                }
                catch(Exception e)
                {
                    // Parse failures land here, such as FormatException or OverflowException for
                    // "-faPort 70000", and nReturn stays 0.
                    Console.Write(e.ToString());
                }
            }
            return nReturn;
        }

        //****************************************************
        // Analyse des arguments de ligne de commande
        //****************************************************
        private static bool analyseArguments(string[] args, ref HandkeyClientParams pParams)
        {
            bool bReturn = true;
            // Arguments are read as key/value pairs, so a trailing key with no value is skipped.
            // With 5 arguments, i=0 and i=2 run and i=4 stops because 5 < 5 is false. Unknown keys
            // are ignored, and a repeated key overwrites the earlier value.
            for (int i = 0; (i + 1) < args.Length; i += 2)
            {
                string sKey = args[i];
                string sVal = args[i + 1];
                switch (sKey)
                {
                    case "-hostIp": pParams.hostIp = sVal; break;
                    case "-faIp": pParams.faIp = sVal; break;
                    case "-faPort": pParams.faPort = UInt16.Parse(sVal); break;
                    case "-hostPort": pParams.hostPort = UInt16.Parse(sVal); break;
                    // bool.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else.
                    case "-pushMode": pParams.pushMode = bool.Parse(sVal); break;
                    case "-runMode": pParams.runMode = sVal; break;
                    // byte.Parse limits the reader address to 0–255.
                    case "-readerAddr": pParams.readerAddress = byte.Parse(sVal); break;
                    // This option is accepted even though the usage text does not list it.
                    case "-loopTemp": pParams.mainLoopTemp = UInt16.Parse(sVal); break;
                }
                        
            }

            return bReturn;
        }

        //****************************************************
        // Si un processus est encore en vie, on retourne true
        //****************************************************
        private static bool checkProcessAlreadyLaunched()
        {
            bool bReturn = false;
            System.Diagnostics.Process[] pProcesses = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process pProcess in pProcesses)
            {
                // Only the process name is compared, so any other process with the same name
                // counts, not only a second copy of this program.
                if (System.Diagnostics.Process.GetCurrentProcess().ProcessName == pProcess.ProcessName)
                {
                    if (System.Diagnostics.Process.GetCurrentProcess().Id != pProcess.Id)
                    {
                        // The loop does not stop at the first match, so each matching process is
                        // reported.
                        Console.WriteLine("Le process {0}/{1} est déjà lancé ({2}/{3})",
                            System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                            System.Diagnostics.Process.GetCurrentProcess().Id,
                            pProcess.ProcessName,
                            pProcess.Id
                            );
                        bReturn = true;
                    }
                }
            }
            // True if at least one other process with the same name was found.
            return bReturn;
        }
        
    }
}
