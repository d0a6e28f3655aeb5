/*
 * Runs a console chat as either a UDP server or a client, picked by the command-line arguments.
 * The server prints every event and echoes each message it receives back to the sender. The client
 * prints state changes, incoming messages and send failures, then sends each console line with the
 * confirm flag set. All handlers are attached before RunServer or Start is called.
 */
using System;
using System.Threading;
using XNetFramework;

// UdpChat server PORT | UdpChat client IP PORT CLIENTID
class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "server")
        {
            var server = new UdpServer(int.Parse(args[1]));
            server.ProcException = e => Console.WriteLine("error: " + e.Message);
            server.ClientAdd += (client, clientID) => Console.WriteLine("ClientAdd " + client + " id=" + clientID);
            server.OffLine += client => Console.WriteLine("OffLine " + client.ClientKey + " id=" + client.ClientID);
            server.RecevieData += (headerType, msg, sender, clientID) =>
            {
                Console.WriteLine(headerType + " '" + msg + "' from " + sender + " id=" + clientID);
                // The sender's ToString form is the same key that SendMsgToClient looks clients up
                // by, so the echo goes to whoever sent the message.
                server.SendMsgToClient(sender.ToString(), msg);
            };
            server.RunServer();
            Console.WriteLine("listening on " + args[1]);
            // RunServer returns, since the next line prints right after it, so this sleep keeps
            // the process alive for the server.
            Thread.Sleep(Timeout.Infinite);
        }
        else if (args.Length == 4 && args[0] == "client")
        {
            var client = new UdpClient(args[1], int.Parse(args[2]), args[3]);
            client.ProcException = e => Console.WriteLine("error: " + e.Message);
            client.ConnectedStateChanged += state => Console.WriteLine("state " + state);
            client.RecevieData += (headerType, msg, sender, clientID) => Console.WriteLine(headerType + " '" + msg + "' from " + sender);
            client.SendMsgFailure += (p, e) => Console.WriteLine("failed to send '" + p.Content + "' to " + e);
            client.Start();
            string line;
            // ReadLine returns null at end of input, which ends the loop and lets Main return.
            while ((line = Console.ReadLine()) != null)
                client.SendMsg(line, true);
        }
        else
            Console.WriteLine("usage: UdpChat server PORT | UdpChat client IP PORT CLIENTID");
    }
}
