/*
 * Plain record of one connected TCP client: remote address, remote port and slot index.
 */
namespace EZBPi.Classes
{
    public class TCPServerClient
    {
        public string HostIP;
        public int RemotePort;
        public int Id;

        public TCPServerClient(string hostIP, int remotePort, int id)
        {
            HostIP = hostIP;
            RemotePort = remotePort;
            Id = id;
        }
    }
}
