using System;
using UC.Common.Misc;

namespace Device.UcServer.Client.Exception
{
    /// <summary>
    /// Report the UC error
    /// </summary>
    public class UcException : System.Exception
    {
        /// <summary>
        /// The packet is stored as given, with no null check, so handlers must allow for a null
        /// packet.
        /// </summary>
        private readonly DbPacket _packet;

        /// <summary>
        /// Returns the response packet from the receiver
        /// </summary>
        public DbPacket Packet => _packet;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public UcException(string message, DbPacket packet) : base(message)
        {
            _packet = packet;
        }
    }
}
