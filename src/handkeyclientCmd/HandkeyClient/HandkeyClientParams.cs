using System;
using System.Net;

namespace HandkeyClient
{
    /// <summary>
    /// Paramètres du client, lus sur la ligne de commande
    /// </summary>
    class HandkeyClientParams
    {
        public string hostIp = "";
        public UInt16 hostPort = 0;
        public string faIp = "";
        public UInt16 faPort = 0;
        public bool pushMode = false;
        public string runMode = "exec";
        public byte readerAddress = 0;
        // Pause de la boucle principale en millisecondes
        public UInt16 mainLoopTemp = 500;

        /// <summary>
        /// Validation des paramètres principaux, une ligne dans sErr par anomalie
        /// </summary>
        public bool isValid(ref string sErr)
        {
            string sFaults = "";
            IPAddress ip;
            if (!IPAddress.TryParse(hostIp, out ip))
            {
                sFaults += String.Format("hostIp invalide: '{0}'\n", hostIp);
            }
            if (!IPAddress.TryParse(faIp, out ip))
            {
                sFaults += String.Format("faIp invalide: '{0}'\n", faIp);
            }
            if (hostPort == 0)
            {
                sFaults += "hostPort manquant\n";
            }
            if (faPort == 0)
            {
                sFaults += "faPort manquant\n";
            }
            if (runMode != "exec" && runMode != "test" && runMode != "stim")
            {
                sFaults += String.Format("runMode invalide: '{0}'\n", runMode);
            }
            sErr += sFaults;
            return sFaults.Length == 0;
        }
    }
}
