// Stand-in du lecteur de main HandKey (un appareil) : écoute sur IP PORT les commandes du lien RsiDotNet,
// garde en mémoire ses utilisateurs et ses logs en attente. Son entrée standard tient lieu de la personne
// au lecteur : "enroll ID" enrôle un utilisateur, "hand ID" présente sa main.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class HandReader
{
    // ID -> "autorité seuil timezone b1 .. b9"
    static Dictionary<String, String> sUsers = new Dictionary<String, String>();
    static Queue<String> sLogs = new Queue<String>();
    static String sLastLog = null;
    static TimeSpan sClockOffset = TimeSpan.Zero;

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
        listener.Start();
        Console.WriteLine("Lecteur HandKey en écoute sur {0}:{1}", args[0], args[1]);
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)).Start();
            }
        }).Start();

        String line;
        while ((line = Console.ReadLine()) != null)
        {
            String[] words = line.Trim().Split(' ');
            lock (sUsers)
            {
                if (words.Length == 2 && words[0] == "enroll")
                {
                    byte[] template = new byte[9];
                    Random.Shared.NextBytes(template);
                    sUsers[words[1]] = "0 100 0 " + String.Join(" ", template);
                    Console.WriteLine("Enrôlé: {0} {1}", words[1], sUsers[words[1]]);
                }
                else if (words.Length == 2 && words[0] == "hand")
                {
                    String format = "IDENTITY_VERIFIED";
                    if (!sUsers.ContainsKey(words[1]))
                    {
                        format = "IDENTITY_REFUSED_INVALID";
                    }
                    else if (sUsers[words[1]].Split(' ')[2] == "61")
                    {
                        format = "IDENTITY_REFUSE_DENIED";
                    }
                    String log = String.Format("{0} {1} {2:yy M d H m s}", format, words[1], DateTime.Now + sClockOffset);
                    sLogs.Enqueue(log);
                    Console.WriteLine("Log: {0}", log);
                }
            }
        }
    }

    static void serve(TcpClient pClient)
    {
        try
        {
            StreamReader reader = new StreamReader(pClient.GetStream());
            StreamWriter writer = new StreamWriter(pClient.GetStream());
            writer.AutoFlush = true;
            String line;
            while ((line = reader.ReadLine()) != null)
            {
                writer.WriteLine(execute(line));
            }
        }
        catch (IOException)
        {
        }
        pClient.Close();
    }

    // Ligne "adresse COMMANDE arguments" -> ligne de réponse
    static String execute(String pLine)
    {
        String[] parts = pLine.Split(' ', 3);
        String command = parts.Length > 1 ? parts[1] : "";
        String arg = parts.Length > 2 ? parts[2] : "";
        String xResult = "OK";
        lock (sUsers)
        {
            switch (command)
            {
                case "GET":
                    xResult = sUsers.ContainsKey(arg) ? String.Format("OK {0} {1}", arg, sUsers[arg]) : "ERR utilisateur inconnu";
                    break;
                case "PUT":
                    sUsers[arg.Split(' ')[0]] = arg.Substring(arg.IndexOf(' ') + 1);
                    break;
                case "DELETE":
                    xResult = sUsers.Remove(arg) ? "OK" : "ERR utilisateur inconnu";
                    break;
                case "CLEAR":
                    sUsers.Clear();
                    break;
                case "STATUS":
                    xResult = "OK " + sLogs.Count;
                    break;
                case "LOG":
                    if (sLogs.Count == 0)
                    {
                        xResult = "ERR aucun log";
                        break;
                    }
                    sLastLog = sLogs.Dequeue();
                    xResult = "OK " + sLastLog;
                    break;
                case "PREVIOUS":
                    xResult = sLastLog != null ? "OK " + sLastLog : "ERR aucun log";
                    break;
                case "INFO":
                    xResult = "OK " + sUsers.Count;
                    break;
                case "IDLE":
                case "DISPLAY":
                    break;
                case "TIME":
                    int[] t = Array.ConvertAll(arg.Split(' '), int.Parse);
                    sClockOffset = new DateTime(2000 + t[0], t[1], t[2], t[3], t[4], t[5]) - DateTime.Now;
                    break;
                default:
                    xResult = "ERR commande inconnue";
                    break;
            }
            if (command != "GET" && command != "STATUS" && command != "LOG" && command != "PREVIOUS" && command != "INFO")
            {
                Console.WriteLine("[adresse {0}] {1} {2} -> {3}", parts[0], command, arg, xResult);
            }
        }
        return xResult;
    }
}
