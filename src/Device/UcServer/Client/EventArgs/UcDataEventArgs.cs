using System;
using System.Text;

namespace Device.UcServer.Client.EventArgs
{    
    /// <summary>
    /// Event args including received data
    /// </summary>
    public class UcDataEventArgs : System.EventArgs
    {
        /// <summary>
        /// The array is kept by reference, not copied, so changes made by the producer or by any
        /// handler are seen by every other holder.
        /// </summary>
        private readonly byte[] _buffer;
        /// <summary>
        /// Encoding is fixed to UTF-8 for every instance; nothing passed in can change it.
        /// </summary>
        private readonly Encoding _encoding = Encoding.UTF8;

        /// <summary>
        /// Constructor
        /// </summary>
        public UcDataEventArgs(byte[] buffer)
        {
            _buffer = buffer;
        }

        /// <summary>
        /// Returns the buffer
        /// </summary>
        public byte[] Buffer => _buffer;

        /// <summary>
        /// Returns encoding
        /// </summary>
        public Encoding Encoding => _encoding;
    }
}
