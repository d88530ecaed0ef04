/*
 * Fixed address and port of one grouping target, chosen by its 1-based position in BluOsPlayer.
 */
using System;

namespace LORDARIO.BluOS
{
    public class SlavePlayer
    {
        public String IPAddress { get; }
        public int Port { get; }

        public SlavePlayer(String ipAddress, int port)
        {
            IPAddress = ipAddress;
            Port = port;
        }
    }
}
