/*
 * Plain holder with public mutable fields and no behaviour of its own.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ObdeVel.Bridge
{
    internal class Peer
    {
        public TcpClient Tcp;
        public Stream Stream;
        /// <summary>
        /// Count one, maximum one: each Release must follow a successful Wait.
        /// </summary>
        public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    }
}
