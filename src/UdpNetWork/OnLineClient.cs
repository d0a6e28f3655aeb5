/*
 * Holds one connected peer as UdpServer records it: ClientKey is the remote endpoint text used as
 * the dictionary key, IP and Port are split from it, OnLineTime is set on first contact, and
 * LastAccessTime is refreshed on each valid datagram and checked against a 20-second timeout.
 */
using System;

namespace XNetFramework
{
    public class OnLineClient
    {
         private string _ClientID;
         private string _ClientKey;
         private DateTime _LastAccessTime;
         private DateTime _OnLineTime;
         private string _IP;
         private int _Port;

         public string ClientID
         {
             get { return _ClientID; }
             set { _ClientID = value; }
         }
         public string ClientKey
         {
             get { return _ClientKey; }
             set { _ClientKey = value; }
         }
         public DateTime LastAccessTime
         {
             get { return _LastAccessTime; }
             set { _LastAccessTime = value; }
         }
         public DateTime OnLineTime
         {
             get { return _OnLineTime; }
             set { _OnLineTime = value; }
         }
         public string IP
         {
             get { return _IP; }
             set { _IP = value; }
         }
         public int Port
         {
             get { return _Port; }
             set { _Port = value; }
         }
    }
}
