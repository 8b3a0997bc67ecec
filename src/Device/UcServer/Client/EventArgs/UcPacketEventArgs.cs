using System;
using UC.Common.Misc;

namespace Device.UcServer.Client.EventArgs
{
    /// <summary>
    /// Event args for DbPacket
    /// </summary>    
    public class UcPacketEventArgs : System.EventArgs
    {
        /// <summary>
        /// The packet is stored as given without a null check, so handlers should allow for null.
        /// </summary>
        private readonly DbPacket _packet;

        /// <summary>
        /// Returns the packet
        /// </summary>
        public DbPacket Packet => _packet;

        /// <summary>
        /// Constructor
        /// </summary>
        public UcPacketEventArgs(DbPacket packet)
        {
            _packet = packet;
        }
    }
}
