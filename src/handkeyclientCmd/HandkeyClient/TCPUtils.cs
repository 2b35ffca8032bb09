using System;
using System.Net.Sockets;
using System.Text;

namespace HandkeyClient
{
    static class TCPUtils
    {
        /// <summary>
        /// Envoi d'une trame UTF-8 au client FA
        /// </summary>
        public static void sendString(String pData, TcpClient pClient)
        {
            byte[] packet = Encoding.UTF8.GetBytes(pData);
            pClient.GetStream().Write(packet, 0, packet.Length);
            pClient.GetStream().Flush();
        }
    }
}
