/*
 * Serializable set of public fields describing one connection: its protocol type, credentials,
 * server and port, a secure flag, and the location and manifest paths.
 */
using System;

namespace CyteTia
{
    [Serializable]
    public class ConnectionSettings
    {
        public ConnectionType ConnectionType;

        public string UserName;
        public string Password;
        public string Server;
        public int Port;
        public bool Secure;
        public string Location;
        public string Manifest;
    }
}
