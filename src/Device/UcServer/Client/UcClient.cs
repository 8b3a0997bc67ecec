/*
 * Runs a request/response client over one TCP stream in which each request is an XML packet tagged
 * with a fresh reference string, and replies are matched back to callers by that reference.
 * Connect opens the socket and starts a background listener. The listener decodes incoming bytes
 * as UTF-8, splits them into complete XML documents and either completes the pending request with
 * the same reference or raises Packet for unsolicited traffic. The public fetch, monitor and
 * command methods each build a packet with CreateRequest, fill in fields and await ExecuteRequest.
 * Login must succeed first because GetMyUser and GetMyUserProfile read the UserId it stores.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using UC.Common.Graphics;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.Extensions;
using System.Net.Sockets;
using Device.UcServer.Client.EventArgs;
using Localization;

namespace Device.UcServer.Client
{
    public class UcClient : IDisposable
    {
        /// <summary>
        /// Milliseconds that ExecuteRequest passes to GetResultWithin for each reply, so 15000 is
        /// fifteen seconds per request.
        /// </summary>
        public const int WaitTimeout = 15000;
        /// <summary>
        /// Port used when Port is not set before Connect.
        /// </summary>
        public const int DefaultPort = 21050;
        private const string Peer = "Peer";
        private const int PageSize = 50;
        public string SessionId { get; private set; }
        public string UserId { get; private set; }
        public string PolicyId { get; private set; }
        /// <summary>
        /// Host and Port are read only inside Connect, so changing them afterwards has no effect
        /// until the next Connect.
        /// </summary>
        public string Host { get; set; } = StringTable.GetString39();
        public int Port { get; set; } = DefaultPort;
        /// <summary>
        /// Set by Connect and cleared by Disconnect; Stream being null is what EnsureNotDisposed
        /// treats as not connected.
        /// </summary>
        public TcpClient TcpClient { get; private set; }
        public Stream Stream { get; private set; }

        /// <summary>
        /// Raised after each request's bytes are written and flushed, with the exact UTF-8 bytes
        /// sent; it is not raised if the write throws.
        /// </summary>
        public event EventHandler<UcDataEventArgs> Sent;
        /// <summary>
        /// Raised once per socket read with a copy of just the bytes read, before they are decoded,
        /// so a chunk may hold part of a document or several documents.
        /// </summary>
        public event EventHandler<UcDataEventArgs> Received;
        /// <summary>
        /// Raised for each parsed packet whose reference matches no pending request, such as
        /// server-pushed monitor events or replies that arrive after their caller stopped waiting.
        /// </summary>
        public event EventHandler<UcPacketEventArgs> Packet;

        /// <summary>
        /// Holds text between reads until it forms whole XML documents; Connect resets it so a
        /// partial document left from an earlier connection is not joined to the new stream.
        /// </summary>
        private readonly ContinuousXmlReader2 _xmlReader = new();
        /// <summary>
        /// Stateful UTF-8 decoder that carries incomplete multi-byte sequences across reads; it is
        /// reset in Connect for the same reason as the XML reader.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// One-slot semaphore that serializes writes, so the bytes of two requests sent from
        /// different threads never interleave on the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Pending requests keyed by their reference string; written by callers in SendRequest and
        /// ExecuteRequest and read by the listener in DispatchPacket, which is why a concurrent
        /// dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<DbPacket>> _transaction = new();

        /// <summary>
        /// Background read loop started by Connect; Disconnect cancels, waits for and disposes it,
        /// while Dispose only cancels it.
        /// </summary>
        private RunningTask _packetListener;

        /// <summary>
        /// Establishing TCP Connection
        /// </summary>
        /// <returns></returns>
        public async Task Connect()
        {
            // Both parsers are cleared before the new stream exists, so no data from a previous
            // session can reach the new listener.
            _xmlReader.Reset();
            _decoder.Reset();
            (TcpClient, Stream) = await TcpClientFactory.Default.Connect(Host,Port,TimeSpan.FromSeconds(10));
            _packetListener = RunningTask.Start(PacketListener);
        }

        /// <summary>
        /// Disconect from a server
        /// </summary>
        /// <returns></returns>
        public async Task Disconnect()
        {
            // Listener errors during shutdown are swallowed so the finally block always releases
            // the stream and socket and clears the properties, which makes later sends fail in
            // EnsureNotDisposed.
            try
            {
                if (_packetListener != null)
                {
                    // The listener is stopped and awaited before the stream is disposed, so the
                    // read loop is not left reading from a disposed stream.
                    await _packetListener.CancelAndWait();
                    _packetListener.Dispose();
                    _packetListener = null;
                }
            }
            catch
            {
            }
            finally
            {
                Stream?.Dispose();
                TcpClient?.Dispose();
                Stream = null;
                TcpClient = null;
            }
        }

        /// <summary>
        /// Login Application Server via TCP
        /// </summary>
        /// <param name="application"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task<DbPacket> Login(string application, string username, string password)
        {
            // Builds a login packet whose password field is an MD5 hex digest of the lower-cased
            // username, Key and password joined by the same table separator, while the username
            // field itself is sent upper-cased.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString118(), StringTable.GetString196());
            request.set_Value(StringTable.GetString197(), StringTable.GetString0());
            request.set_Value(StringTable.GetString198(), application);
            request.set_Value(StringTable.GetString179(), username.ToUpper());
            request.set_Value(StringTable.GetString199(), MD5(username.ToLower() + StringTable.GetString200() + Key + StringTable.GetString200() + password));
            request.set_Value(StringTable.GetString201(), StringTable.GetString202());
            // Session, user and policy identifiers are stored only when the reply status is
            // accepted; on failure ExecuteRequest throws and these properties keep their previous
            // values.
            var response = await ExecuteRequest(request, CancellationToken.None);
            SessionId = response.get_Value(StringTable.GetString203());
            UserId = response.get_Value(StringTable.GetString204());
            PolicyId = response.get_Value(StringTable.GetString86());
            return response;
        }

        /// <summary>
        /// Fetch External Resource
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        public async Task<DbPacket> RequestResource(string resource)
        {
            // Sends a resource request and returns the whole reply packet rather than a
            // sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString118(), StringTable.GetString217());
            request.set_Value(StringTable.GetString218(), resource);
            request.set_Value(StringTable.GetString219(), StringTable.GetString220());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Start Device Monitoring
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="monitorRef"></param>
        /// <returns></returns>
        public async Task<DbPacket> MonitorDevice(string extension, string monitorRef)
        {
            // Starts a device monitor under the caller's monitorRef and returns only the
            // sub-packet read from the reply, like the other single-record fetches; the caller
            // keeps monitorRef to relate later Packet events to this monitor.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString168());
            request.set_Value(StringTable.GetString118(), StringTable.GetString206());
            request.set_Value(StringTable.GetString7(), monitorRef);
            request.set_Value(StringTable.GetString185(), extension);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            request.set_Value(StringTable.GetString210(), StringTable.GetString39());
            request.set_Value(StringTable.GetString211(), StringTable.GetString39());
            request.set_Value(StringTable.GetString212(), StringTable.GetString39());
            request.set_Value(StringTable.GetString213(), StringTable.GetString0());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Fetch Device From Cache
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetDevice(string extension)
        {
            // Looks up one device by extension and returns the same reply sub-packet as the other
            // single-record fetches.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString168());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString185(), extension);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Fetch logged in user profile;
        /// </summary>
        /// <returns></returns>
        public Task<DbPacket> GetMyUserProfile() => GetUserProfile(UserId);

        /// <summary>
        /// Fetch a user profile associated with specified user identifier.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetUserProfile(string userId)
        {
            // Same lookup shape as GetUser but against a different table string, keyed by userId,
            // returning the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString194());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString195(), userId);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Fetch a picture associated with specified file name.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public async Task<RawImage> GetPicture(string filename)
        {
            // The image arrives as Base64 text in one reply field; a missing field makes
            // Convert.FromBase64String throw ArgumentNullException and malformed text throws
            // FormatException, both surfacing to the caller.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString189());
            request.set_Value(StringTable.GetString118(), StringTable.GetString190());
            request.set_Value(StringTable.GetString191(), filename);
            var result = await ExecuteRequest(request, CancellationToken.None);
            return new RawImage(Convert.FromBase64String(result.get_Value(StringTable.GetString192())));
        }

        /// <summary>
        /// Fetch contacts matching specified search word.
        /// </summary>
        /// <param name="search"></param>
        /// <param name="what"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public async Task<DbPacket> FetchContacts(string search, string what, string where)
        {
            // Search request that sends the search word plus fixed table values for the other
            // fields; the what and where arguments are not placed in the packet, and the whole
            // reply is returned.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString117());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString163(), StringTable.GetString164());
            request.set_Value(StringTable.GetString161(), StringTable.GetString165());
            request.set_Value(StringTable.GetString166(), search);
            request.set_Value(StringTable.GetString167(), StringTable.GetString39());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch contact document associated with specified identifier.
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetContact(string contactId)
        {
            // Fetches one contact by id and returns the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString117());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString121(), contactId);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Delete contact document asscoiated with specified identifier.
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        public async Task<DbPacket> DeleteContact(string contactId)
        {
            // Sends a delete operation for the contact id and returns the whole reply.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString117());
            request.set_Value(StringTable.GetString118(), StringTable.GetString134());
            request.set_Value(StringTable.GetString121(), contactId);
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Create or update a contact document.
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="contactName"></param>
        /// <param name="companyName"></param>
        /// <param name="contactType"></param>
        /// <param name="phone1"></param>
        /// <param name="phone2"></param>
        /// <param name="phone3"></param>
        /// <param name="address"></param>
        /// <param name="town"></param>
        /// <param name="postalCode"></param>
        /// <param name="web"></param>
        /// <param name="email"></param>
        /// <param name="notes"></param>
        /// <returns></returns>
        public async Task<DbPacket> CreateOrUpdateContact(
            string contactId = null,
            string contactName = null,
            string companyName = null,
            string contactType = null,
            string phone1 = null,
            string phone2 = null,
            string phone3 = null,
            string address = null,
            string town = null,
            string postalCode = null,
            string web = null,
            string email = null,
            string notes = null)
        {
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString117());
            // A null contactId selects the create operation and omits the id; any other value,
            // even an empty string, selects the update operation and sends the id.
            if (contactId == null)
            {
                request.set_Value(StringTable.GetString118(), StringTable.GetString119());
            }
            else
            {
                request.set_Value(StringTable.GetString118(), StringTable.GetString120());
                request.set_Value(StringTable.GetString121(), contactId);
            }
            // Every one of the twelve fields is written whether or not its argument was given, so
            // an update call sends all of them.
            request.set_Value(StringTable.GetString122(), contactName.ToSafeString());
            request.set_Value(StringTable.GetString123(), companyName.ToSafeString());
            request.set_Value(StringTable.GetString124(), contactType.ToSafeString());
            request.set_Value(StringTable.GetString125(), phone1.ToSafeString());
            request.set_Value(StringTable.GetString126(), phone2.ToSafeString());
            request.set_Value(StringTable.GetString127(), phone3.ToSafeString());
            request.set_Value(StringTable.GetString128(), address.ToSafeString());
            request.set_Value(StringTable.GetString129(), town.ToSafeString());
            request.set_Value(StringTable.GetString130(), postalCode.ToSafeString());
            request.set_Value(StringTable.GetString131(), web.ToSafeString());
            request.set_Value(StringTable.GetString132(), email.ToSafeString());
            request.set_Value(StringTable.GetString133(), notes.ToSafeString());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch logged in user document.
        /// </summary>
        /// <returns></returns>
        public Task<DbPacket> GetMyUser() => GetUser(UserId);

        /// <summary>
        /// Fetch a user document asscoiated with specified user identifier.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetUser(string id)
        {
            // Fetches one user record by id and returns the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString179());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString121(), id);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Fetch policy document asscoiated with specified policy identifier.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetPolicy(string id)
        {
            // Fetches one policy record by id, typically the PolicyId stored by Login, and returns
            // the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString193());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString121(), id);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Fetch equipement document asscoiated with specified identifier.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DbPacket> GetEquipment(string id)
        {
            // Equipment lookup that requests two extra fields beyond the common single-record
            // shape before returning the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString186());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString121(), id);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            request.set_Value(StringTable.GetString187(), StringTable.GetString39());
            request.set_Value(StringTable.GetString188(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Start monitoring of call activities on a device.
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="monitorRef"></param>
        /// <returns></returns>
        public async Task MonitorCalls(string extension, string monitorRef)
        {
            // Starts call monitoring for an extension; the reply is discarded, but a rejected
            // status still throws from ExecuteRequest.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString205());
            request.set_Value(StringTable.GetString118(), StringTable.GetString206());
            request.set_Value(StringTable.GetString7(), monitorRef);
            request.set_Value(StringTable.GetString207(), extension);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            request.set_Value(StringTable.GetString208(), StringTable.GetString39());
            request.set_Value(StringTable.GetString209(), StringTable.GetString0());
            await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch a call history.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public async Task<DbPacket> FetchCallHistory(string deviceId, int page)
        {
            // Builds a call history query that names many result fields, marks one of them with an
            // attribute and asks for one page of PageSize rows.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString135());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString137(), deviceId);
            request.set_Value(StringTable.GetString138(), StringTable.GetString39());
            request.set_Value(StringTable.GetString139(), StringTable.GetString39());
            request.set_Value(StringTable.GetString140(), StringTable.GetString39());
            request.set_Value(StringTable.GetString141(), StringTable.GetString39());
            request.set_Value(StringTable.GetString142(), StringTable.GetString39());
            request.set_Value(StringTable.GetString143(), StringTable.GetString39());
            request.set_Value(StringTable.GetString144(), StringTable.GetString39());
            request.set_Value(StringTable.GetString145(), StringTable.GetString39());
            request.set_Value(StringTable.GetString146(), StringTable.GetString39());
            request.set_Value(StringTable.GetString147(), StringTable.GetString39());
            request.set_Value(StringTable.GetString148(), StringTable.GetString39());
            request.set_Value(StringTable.GetString149(), StringTable.GetString39());
            request.set_Value(StringTable.GetString150(), StringTable.GetString39());
            request.set_Value(StringTable.GetString151(), StringTable.GetString39());
            request.set_Value(StringTable.GetString152(), StringTable.GetString39());
            request.set_Value(StringTable.GetString153(), StringTable.GetString39());
            request.set_Value(StringTable.GetString154(), StringTable.GetString39());
            request.set_Value(StringTable.GetString155(), StringTable.GetString39());
            request.set_Value(StringTable.GetString156(), StringTable.GetString39());
            request.set_Value(StringTable.GetString157(), StringTable.GetString39());
            request.set_Value(StringTable.GetString158(), StringTable.GetString39());
            // set_Value has just added this field, and SubPacket then fetches it to attach the
            // attribute pair.
            request.SubPacket(StringTable.GetString158()).SetAttribute(StringTable.GetString159(), StringTable.GetString160());
            // Page size and page number travel as decimal strings, so page 3 is sent as "3"
            // together with a page size of "50".
            request.set_Value(StringTable.GetString161(), PageSize.ToString());
            request.set_Value(StringTable.GetString162(), page.ToString());
            request.set_Value(StringTable.GetString163(), StringTable.GetString164());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch a peer status for a logged in user and device the application is running from.
        /// </summary>
        /// <returns></returns>
        public async Task<DbPacket> FetchDevicePeers()
        {
            // Peer query that nests child packets under one field and tags another sub-packet with
            // an attribute; the whole reply is returned.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString168());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString169(), StringTable.GetString170());
            request.set_Value(StringTable.GetString171(), StringTable.GetString39());
            request.SubPacket(StringTable.GetString171()).CreatePackets(StringTable.GetString172());
            request.SubPacket(StringTable.GetString173()).SetAttribute(StringTable.GetString174(), StringTable.GetString175());
            request.set_Value(StringTable.GetString176(), StringTable.GetString0());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch a peer status for a logged in user.
        /// </summary>
        /// <returns></returns>
        public async Task<DbPacket> FetchUserPeers()
        {
            // User peer query that builds the same nested shape as FetchDevicePeers but tags three
            // sub-packets with the same attribute pair.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString179());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString180(), StringTable.GetString39());
            request.set_Value(StringTable.GetString171(), StringTable.GetString39());
            request.SubPacket(StringTable.GetString171()).CreatePackets(StringTable.GetString181());
            request.SubPacket(StringTable.GetString182()).SetAttribute(StringTable.GetString174(), StringTable.GetString175());
            request.SubPacket(StringTable.GetString183()).SetAttribute(StringTable.GetString174(), StringTable.GetString175());
            request.SubPacket(StringTable.GetString184()).SetAttribute(StringTable.GetString174(), StringTable.GetString175());
            request.set_Value(StringTable.GetString176(), StringTable.GetString0());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Fetch a peer status for a specified user or device identifier.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DbPacket> FetchPeer(string id)
        {
            // Fetches a single peer record by id and returns the reply sub-packet.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), StringTable.GetString168());
            request.set_Value(StringTable.GetString118(), StringTable.GetString136());
            request.set_Value(StringTable.GetString121(), id);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            return (await ExecuteRequest(request, CancellationToken.None)).SubPacket(StringTable.GetString178());
        }

        /// <summary>
        /// Start new monitoring of a user or device activity.
        /// </summary>
        /// <param name="peerId"></param>
        /// <param name="isUser"></param>
        /// <returns></returns>
        public async Task<DbPacket> MonitorPeer(string peerId, bool isUser)
        {
            // The monitor reference is a fixed table prefix followed by peerId, and isUser selects
            // which of two table values goes in the first field.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString116(), (isUser ? StringTable.GetString179() : StringTable.GetString168()));
            request.set_Value(StringTable.GetString118(), StringTable.GetString206());
            // UnmonitorPeer rebuilds this same prefix-plus-id string, so both methods must keep
            // the same prefix for a stop request to match the monitor it started.
            request.set_Value(StringTable.GetString7(), StringTable.GetString214() + peerId);
            request.set_Value(StringTable.GetString121(), peerId);
            request.set_Value(StringTable.GetString177(), StringTable.GetString39());
            request.set_Value(StringTable.GetString215(), StringTable.GetString39());
            request.SubPacket(StringTable.GetString215()).CreatePackets(StringTable.GetString216());
            request.set_Value(StringTable.GetString209(), StringTable.GetString0());
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Stop monitoring of a user or device activity.
        /// </summary>
        /// <param name="peerId"></param>
        /// <returns></returns>
        public async Task<DbPacket> UnmonitorPeer(string peerId)
        {
            // Sends only an operation and the monitor reference, which is rebuilt from peerId
            // exactly as in MonitorPeer.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString118(), StringTable.GetString232());
            request.set_Value(StringTable.GetString7(), StringTable.GetString214() + peerId);
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Send a command to a device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="sCommand"></param>
        /// <param name="connectionId"></param>
        /// <param name="commandName1"></param>
        /// <param name="commandValue1"></param>
        /// <param name="commandName2"></param>
        /// <param name="commandValue2"></param>
        /// <param name="commandName3"></param>
        /// <param name="commandValue3"></param>
        /// <param name="commandName4"></param>
        /// <param name="commandValue4"></param>
        /// <returns></returns>
        public async Task<DbPacket> SendCommand(
            string deviceId,
            string sCommand,
            string connectionId,
            string commandName1 = "",
            string commandValue1 = null,
            string commandName2 = "",
            string commandValue2 = null,
            string commandName3 = "",
            string commandValue3 = null,
            string commandName4 = "",
            string commandValue4 = null)
        {
            // The command is sent in its original case, while the upper-cased copy is used only to
            // choose which target field to add.
            var request = CreateRequest();
            request.set_Value(StringTable.GetString118(), sCommand);
            var command = sCommand.ToUpper();
            // Eight listed commands address the device and send deviceId; one other command gets
            // no target field at all; every remaining command addresses the connection and sends
            // connectionId.
            if (command == StringTable.GetString221() ||
                command == StringTable.GetString222() ||
                command == StringTable.GetString226() ||
                command == StringTable.GetString227() ||
                command == StringTable.GetString223() ||
                command == StringTable.GetString224() ||
                command == StringTable.GetString225() ||
                command == StringTable.GetString228())
            {
                request.set_Value(StringTable.GetString116(), StringTable.GetString230());
                request.set_Value(StringTable.GetString53(), deviceId);
            }
            else if (command != StringTable.GetString229())
            {
                request.set_Value(StringTable.GetString116(), StringTable.GetString231());
                request.set_Value(StringTable.GetString53(), connectionId);
            }
            // Each optional extra field is added only when its name is non-empty; the names
            // default to empty strings, and passing null for one throws NullReferenceException at
            // Length.
            if (commandName1.Length > 0)
            {
                request.set_Value(commandName1, commandValue1);
            }
            if (commandName2.Length > 0)
            {
                request.set_Value(commandName2, commandValue2);
            }
            if (commandName3.Length > 0)
            {
                request.set_Value(commandName3, commandValue3);
            }
            if (commandName4.Length > 0)
            {
                request.set_Value(commandName4, commandValue4);
            }
            return await ExecuteRequest(request, CancellationToken.None);
        }

        /// <summary>
        /// Execute a request - send it to a server and wait for response asynchronously.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DbPacket> ExecuteRequest(DbPacket request, CancellationToken ct)
        {
            // SendRequest registers the completion source before writing, so a reply that arrives
            // before the await below is still matched.
            var tcs = await SendRequest(request);
            try
            {
                // WaitTimeout and ct are handed to GetResultWithin; a rejected reply surfaces here
                // as the UcException set by DispatchPacket.
                return await tcs.Task.GetResultWithin(WaitTimeout,ct);
            }
            finally
            {
                // Removing the entry on every exit means a reply arriving after the wait ended
                // finds no transaction and is raised through the Packet event instead.
                _transaction.TryRemove(request.get_Value(StringTable.GetString42()), out _);
            }
        }

        /// <summary>
        /// Prepares and send request asynchronously.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private async Task<TaskCompletionSource<DbPacket>> SendRequest(DbPacket request)
        {
            // The reference was set by CreateRequest and is the key DispatchPacket uses to find
            // this request's completion source.
            var reference = request.get_Value(StringTable.GetString42());
            // RunContinuationsAsynchronously keeps SetResult in DispatchPacket from running the
            // awaiting caller's code inline on the listener's read loop.
            var tcs = new TaskCompletionSource<DbPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            _transaction.TryAdd(reference, tcs);

            try
            {
                var bytes = Encoding.UTF8.GetBytes(request.OuterXml);
                await SendBytes(bytes);
            }
            catch
            {
                // If the write fails, the entry is removed before rethrowing so a failed send
                // leaves no pending transaction behind.
                _transaction.TryRemove(reference, out _);
                throw;
            }

            return tcs;
        }

        /// <summary>
        /// Creates pipe xml document with reference attribute.
        /// </summary>
        /// <returns></returns>
        public static DbPacket CreateRequest()
        {
            // Each request gets a new GUID as its reference, so references from separate
            // CreateRequest calls never collide in the transaction map.
            string reference = Guid.NewGuid().ToString(StringTable.GetString12());
            // Static so a packet can be built and filled before any connection exists; every
            // public request method starts from this.
            DbPacket returnValue = new DbPacket(StringTable.GetString41());
            returnValue.SetValue(StringTable.GetString42(), reference, false);
            return returnValue;
        }

        /// <summary>
        /// Send bytes, flush the stream and execute OnSent event.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private async Task SendBytes(byte[] bytes)
        {
            // Throws InvalidOperationException before Connect or after Disconnect, because both
            // leave Stream null.
            EnsureNotDisposed();
            await _sendLock.WaitAsync();
            try
            {
                // The write and flush both happen under the lock, so one request's bytes are fully
                // flushed before the next caller can write.
                await Stream.WriteAsync(bytes, 0, bytes.Length);
                await Stream.FlushAsync();
            }
            finally
            {
                _sendLock.Release();
            }
            // Raised outside the lock so event handlers cannot delay other senders.
            Sent?.Invoke(this, new UcDataEventArgs(bytes));
        }

        /// <summary>
        /// Check an instance of the client against disposing.
        /// </summary>
        private void EnsureNotDisposed()
        {
            // Checks only the Stream property, which Connect sets and Disconnect clears.
            if (Stream == null)
            {
                throw new InvalidOperationException(StringTable.GetString43());
            }
        }

        /// <summary>
        /// Release all unamanaged memory.
        /// </summary>
        public void Dispose()
        {
            // Unlike Disconnect, this cancels the listener without waiting for it to finish and
            // does not clear the Stream or TcpClient properties.
            _packetListener?.Cancel();
            _packetListener?.Dispose();
            TcpClient?.Dispose();
            Stream?.Dispose();
        }

        /// <summary>
        /// Converts a string to MD5 string.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string MD5(string s)
        {
            // Empty input returns a table string without hashing.
            if (s.Length == 0)
            {
                return StringTable.GetString39();
            }
            else
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // The input is encoded as UTF-16 and one zero byte is appended before hashing, so
                // the digest differs from an MD5 of the encoded text alone and any change here
                // alters every login hash.
                byte[] bytearrayinput = Encoding.Unicode.GetBytes(s);
                Array.Resize(ref bytearrayinput, bytearrayinput.Length + 1);
                byte[] hashedbytearray = md5.ComputeHash(bytearrayinput);
                StringBuilder sb = new StringBuilder();
                // Each of the 16 digest bytes is formatted with the same table format string and
                // appended in order to form the result.
                for (int i = 0; i <= hashedbytearray.Length - 1; i++)
                {
                    sb.Append(hashedbytearray[i].ToString(StringTable.GetString40()));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A key used for creation of MD5 password encryptions.
        /// </summary>
        private static readonly string Key = StringTable.GetString49();

        /// <summary>
        /// Receives TCP data.
        /// </summary>
        /// <param name="ct"></param>
        private Task PacketListener(CancellationToken ct)
            => Stream.ReadForeverAsync(ct, OnData);

        /// <summary>
        /// Raises the Received event and dispatches every complete xml document found in the data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private Task OnData(byte[] data, int count)
        {
            // Copies just the count bytes read, so Received handlers get their own array of exact
            // length instead of the read buffer.
            var response = new byte[count];
            Array.Copy(data, response, count);
            Received?.Invoke(this, new UcDataEventArgs(response));
            // The decoder keeps a character that is cut between two reads until its last bytes come.
            var chars = new char[_decoder.GetCharCount(response, 0, count)];
            // The chunk's characters, plus any held-over bytes the decoder completes, are appended
            // to the XML reader's text.
            _decoder.GetChars(response, 0, count, chars, 0);
            var xml = new string(chars);

            // A chunk can yield zero, one or several complete documents, and each one is
            // dispatched in arrival order on the listener's thread.
            foreach (var doc in _xmlReader.Append(xml))
            {
                DispatchPacket(doc);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Processes Xml document. If document has reference, and corresponds to any running transactions, than it's executed with
        /// SetResult method of TaskCompletionSource. In other cases, packet is dispatched over OnPacket event method.
        /// </summary>
        /// <param name="xml"></param>
        private void DispatchPacket(XmlDocument xml)
        {
            // The document is serialized and reparsed into an XElement so DbPacket can wrap it.
            var packet = new DbPacket(XElement.Parse(xml.OuterXml));
            var reference = packet.get_Value(StringTable.GetString42());

            // TryRemove both finds and claims the pending request, so a reply completes its source
            // at most once even while ExecuteRequest's finally removes the same key.
            if (_transaction.TryRemove(reference, out var tcs))
            {
                var status = packet.get_Value(StringTable.GetString44());

                // Two status values, compared ignoring case, count as success; any other status
                // completes the request with an exception instead.
                if (status.Equals(StringTable.GetString45(), StringComparison.OrdinalIgnoreCase) |
                    status.Equals(StringTable.GetString46(), StringComparison.OrdinalIgnoreCase))
                {
                    // its a success
                    tcs.SetResult(packet);
                }
                else
                {
                    // The exception carries a message read from the packet through GetString and
                    // the whole packet, so callers can inspect the server's reply.
                    tcs.SetException(new Exception.UcException(packet.GetString(StringTable.GetString47(), packet.get_Value(StringTable.GetString48())),packet));
                }
            }
            else
            {
                // Packets with no matching pending request, including late replies and
                // server-initiated events, are raised to subscribers on the listener's thread.
                Packet?.Invoke(this, new UcPacketEventArgs(packet));
            }
        }
    }
}
