// Stand-in du lien du SDK RsiDotNet vers le lecteur : une connexion TCP à hostIp:hostPort,
// chaque commande sur une ligne de texte précédée de l'adresse du lecteur, une ligne de réponse
// "OK ..." ou "ERR ...".
using System;
using System.IO;
using System.Net.Sockets;

namespace RsiDotNet
{
    public class RsiReaderLink
    {
        private TcpClient mClient;
        private StreamReader mReader;
        private StreamWriter mWriter;
        private byte mAddress;

        public RsiReaderLink(String pHostIp, int pHostPort, byte pAddress)
        {
            mClient = new TcpClient(pHostIp, pHostPort);
            mClient.ReceiveTimeout = 5000;
            mReader = new StreamReader(mClient.GetStream());
            mWriter = new StreamWriter(mClient.GetStream());
            mWriter.AutoFlush = true;
            mAddress = pAddress;
        }

        /// <summary>
        /// Envoie une commande : retourne ce qui suit "OK", null si le lecteur refuse, IOException si le lien est rompu
        /// </summary>
        public String send(String pCommand)
        {
            mWriter.WriteLine(String.Format("{0} {1}", mAddress, pCommand));
            String sReply = mReader.ReadLine();
            if (sReply == null)
            {
                throw new IOException("le lecteur a fermé la connexion");
            }
            return sReply.StartsWith("OK") ? sReply.Substring(2).Trim() : null;
        }

        public void close()
        {
            mClient.Close();
        }
    }
}
