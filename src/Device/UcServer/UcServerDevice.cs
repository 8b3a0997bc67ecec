/*
 * Connects a device to a UC server over a UcClient session and exposes telephony, call history and
 * peer features on top of it. A keep-alive loop calls TryConnect every 15 seconds; TryConnect
 * builds, logs in and subscribes a new client under the writer lock, and the loop then reports the
 * device ready and pings. Any failure in that loop tears the session down through Disconnect. The
 * three nested features send commands under the reader lock, using the shared ucClient and the
 * monitored device packet dev. Server pushes arrive through client_Packet and are routed by the
 * topic prefix of their monitor reference to dev, the call hub or the monitored peers.
 */
using Device.UcServer.Client;
using Device.UcServer.Client.EventArgs;
using Localization;
using Nito.AsyncEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telephony;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Device.Json;
using UC.Common.Extensions;
using UC.Common.Graphics;
using UC.Common.Logging;
using UC.Common.Misc;

namespace Device.UcServer
{
	[DeviceDescription("UcServer", DeviceType = DeviceType.Static)]
	public class UcServerDevice : DeviceBase, IDisposable
	{
		/// <summary>
		/// Returns true when v equals the table string or any casing of "True", such as "true" or
		/// "TRUE". A null v that fails the first comparison reaches the Equals call and throws.
		/// </summary>
		public static bool IsTrue(string v)
		{
			return v == StringTable.GetString0() || v.Equals(true.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		private const string MyDeviceTopic = "MyDevice";
		private const string MyCallsTopic = "MyCalls";
		private const string PeerTopic = "Peer";

		/// <summary>
		/// Connect and disconnect take the writer lock because they replace ucClient. Every command
		/// takes the reader lock, so commands can run together but never while the client is being
		/// swapped or torn down.
		/// </summary>
		private readonly AsyncReaderWriterLock deviceLock = new AsyncReaderWriterLock();
		private UcClient ucClient;
		/// <summary>
		/// Result of GetMyUser. FetchPeerProfile reads its picture id when asked for the owner's
		/// own profile.
		/// </summary>
		private DbPacket my;
		/// <summary>
		/// Monitored device packet. Every command is addressed with its Id, and ApplyUpdate
		/// replaces it whenever a device-topic update arrives.
		/// </summary>
		private DbPacket dev;
		private DbPacket equipment;
		private readonly UcTelephonyFeature tele;
		private readonly UcCallHistoryFeature callHistory;
		private readonly UcPeerFeature peer;

		public UcServerDevice() : base(DeviceType.Static)
		{
			tele = new UcTelephonyFeature(this);
			callHistory = new UcCallHistoryFeature(this);
			peer = new UcPeerFeature(this);
		}

		/// <summary>
		/// FeatureType.None maps to the telephony feature. Any type other than the three listed
		/// gets null.
		/// </summary>
		public override IFeature GetFeature(FeatureType type)
		{
			switch (type)
			{
				case FeatureType.None: return tele;
				case FeatureType.CallHistory: return callHistory;
				case FeatureType.Peer: return peer;
				default: return null;
			}
		}
        
		protected override async Task KeepAliveProc(KeepAliveState arg)
		{
			// Both delays are 15000 ms, so the next iteration starts 15 seconds later whether or
			// not this one throws.
			arg.NextIterationDelay = 15000;
			arg.NextIterationDelayOnException = 15000;
			
			try
			{
				bool reset = await TryConnect(arg.InitialState, arg.CancellationToken);
				// reset is true only when TryConnect built a new session. An already connected
				// client skips the ready report and only pings.
				if (reset)
				{
					// The hook state comes from the device packet that was just monitored. A value
					// missing from hookStates falls back to default(HookState).
					ReadyState(true, DictionaryExtensions.GetValueOrDefault<string, HookState>(UcServerDevice.hookStates, this.dev.get_Value(StringTable.GetString58()), default(HookState)));
				}
				await this.Ping();
			}
			catch (Exception)
			{
				// The session is dropped with hook state L6 before the exception is rethrown, so
				// the next iteration starts from a null client and reconnects.
				await this.Disconnect(HookState.L6);
				throw;
			}
		}
        
		protected async Task Ping()
		{
			using (await deviceLock.ReaderLockAsync())
			{
				// No command is sent while disconnected, so a ping between sessions is a silent
				// no-op.
				if (ucClient != null)
				{
					await ucClient.SendCommand(dev.Id, "PING", "", "", null, "", null, "", null, "", null);
				}
			}
		}

		private async Task Disconnect(HookState newState)
		{
			try
			{
				// The writer lock waits for in-flight commands under the reader lock to finish
				// before the client is torn down.
				using (await deviceLock.WriterLockAsync())
				{
					if (ucClient == null)
					{
						return;
					}
					try
					{
						await ucClient.Disconnect();
					}
					finally
					{
						// The field is cleared even if Disconnect throws, so TryConnect never
						// reuses a half-closed client.
						ucClient = null;
					}
				}
			}
			finally
			{
				// This runs even on the early return for a null client, so the not-ready state and
				// newState are always reported.
				ReadyState(false, newState);
			}
		}

		private async Task<bool> TryConnect(object state, CancellationToken cancellationToken)
		{
			using (await deviceLock.WriterLockAsync())
			{
				// A live connection is left alone, and false tells KeepAliveProc not to report
				// ready again.
				if (ucClient != null && ucClient.TcpClient.Connected)
				{
					return false;
				}

				// A client that exists but is no longer connected is disposed before a fresh one
				// is built.
				ucClient?.Dispose();
				ucClient = null;
                    
				UcClient client = null;
				try
				{
					client = new UcClient();
					// Handlers are attached before Connect so the traffic logging and packet
					// routing also see the login exchange.
					client.Sent += this.client_Sent;
					client.Received += this.client_Received;
					client.Packet += this.client_Packet;
					client.Host = Config.Host;
					if (Config.Port.HasValue)
					{
						// Without a configured port, UcClient keeps its own default port.
						client.Port = (int)Config.Port.Value;
					}
					await client.Connect();

					await client.Login("YOUR_APP_KEY", Config.Username, Config.Password);

					string location = Config.CustomData.GetValueOrDefault("Configurator.LastLocation", null);
					if (location != null)
					{
						await client.RequestResource(location);
					}

					my = await client.GetMyUser();

					// The topic string passed here is the one ApplyUpdate compares against to
					// recognise device updates. The same holds for the call topic in MonitorCalls
					// below.
					dev = await client.MonitorDevice(Config.Extension, StringTable.GetString8());
					equipment = await client.GetEquipment(dev.get_Value("equipmentid"));

					this.SetOwnerContacts(my, dev, equipment.get_Value("name"));

					await client.MonitorCalls(Config.Extension, StringTable.GetString9());
				}
				catch (Exception)
				{
					// A partly set-up client is disconnected before the error propagates; a
					// failure in the constructor leaves client null and awaits a completed task
					// instead.
					await (client?.Disconnect() ?? Task.CompletedTask);
					throw;
				}

				// The field is set only after every login and monitor step has succeeded.
				this.ucClient = client;
			}
			return true;
		}

		private void SetOwnerContacts(DbPacket user, DbPacket device, string equipmentName)
		{
			// The internal contact takes its name from the device packet. The external contact
			// takes the DDI. Both share the user's owner number.
			string name = device.get_Value(StringTable.GetString2());
			string number = user.get_Value("ownernumber");
			string email = user.get_Value("email");
			string department = user.get_Value("department");
			string ddi = user.get_Value("ddi");
			// Missing user fields fall back in turn. For example, a user with an empty department
			// and a device department of Sales yields Sales, and an empty DDI becomes the
			// equipment name.
			if (department.IsNullOrEmpty())
			{
				department = device.get_Value("department");
			}
			if (ddi.IsNullOrEmpty())
			{
				ddi = equipmentName;
			}
			this.OwnerContactInt = this.CreateContact(new ContactInfo(name, number, null)
			{
				InternalInfo = new ContactInfo.InternalContactInfo
				{
					Email = email,
					Department = department
				}
			});
			this.OwnerContactExt = this.CreateContact(new ContactInfo(ddi, number, null));
		}

		private void client_Packet(object sender, UcPacketEventArgs e)
		{
			string monitorRef = e.Packet.get_Value(StringTable.GetString7());
			// Packets with an empty monitor reference are not tied to a subscription and are
			// dropped.
			if (monitorRef.Length > 0)
			{
				this.ApplyUpdate(monitorRef, e.Packet);
			}
		}

		private void ApplyUpdate(string monitorRef, DbPacket packet)
		{
			// The topic is the text before the first colon. For example, "abc:42" gives "abc", and
			// a reference with no colon is taken whole. Topics that match none of the branches are
			// ignored.
			string topic = monitorRef.Split(new char[]
			{
				':'
			})[0];
			if (topic == StringTable.GetString8())
			{
				// The device packet is replaced wholesale by the update's sub-packet. Later
				// commands use its Id, and KeepAliveProc reads its hook state on reconnect.
				this.dev = packet.SubPacket(StringTable.GetString11());
			}
			else if (topic == StringTable.GetString9())
			{
				this.tele.ApplyCallUpdate(packet);
			}
			else if (topic == StringTable.GetString10())
			{
				this.peer.ApplyPeerUpdate(packet);
			}
		}

		private void client_Received(object sender, UcDataEventArgs e)
		{
			// Raw buffers are logged in both directions under the device type name and decoded
			// with Encoding.Default.
			DataLogger.Log(this.DeviceType.ToString(), DataDirection.Received, e.Buffer, Encoding.Default);
		}

		private void client_Sent(object sender, UcDataEventArgs e)
		{
			DataLogger.Log(this.DeviceType.ToString(), DataDirection.Sent, e.Buffer, Encoding.Default);
		}

		protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
		{
			// Loading only stores the configuration. The connection is made later by
			// KeepAliveProc.
			Config = cfg;
			return Task.FromResult<object>(cfg);
		}

		protected override Task InnerUnload(bool reset)
		{
			// Unloading always disconnects with hook state L5, whatever the value of reset.
			return Disconnect(HookState.L5);
		}

		public DeviceLoadInfo Config { get; private set; }

		public void Dispose()
		{
			peer?.Dispose();
		}

		/// <summary>
		/// All three maps compare keys case-insensitively, so "incall" and "INCALL" both give
		/// Incoming. The lookup sites fall back to Unknown or default(HookState) for strings not
		/// listed here.
		/// </summary>
		private static readonly Dictionary<string, CallDirection> callDirections = new Dictionary<string, CallDirection>(StringComparer.OrdinalIgnoreCase) {
                	{"INCALL",   CallDirection.Incoming},
                	{"OUTCALL",  CallDirection.Outgoing},
                	{"INTERNAL", CallDirection.Internal},
                };

		private static readonly Dictionary<string, HookState> hookStates = new Dictionary<string, HookState>(StringComparer.OrdinalIgnoreCase) {
                    {"DND",      HookState.L6},
                    {StringTable.GetString16(), HookState.L4},
                    {"LUNCH",    HookState.L7},
                    {"MEETING",  HookState.L8},
                    {"OUT",      HookState.L9},
                    {"OUTLUNCH", HookState.L2},
                    {"OUTSICK",  HookState.L5},
                    {"ONLINE",   HookState.L1},
                    {StringTable.GetString23(), HookState.L3},
                };

		/// <summary>
		/// Server call states are translated into hub states. For example, "call_ringing" gives
		/// Alerting2 and "CALL_DISCONNECTED" gives Idle.
		/// </summary>
		private static readonly Dictionary<string, CallState> callStates = new Dictionary<string, CallState>(StringComparer.OrdinalIgnoreCase) {
                    {"CALL_ACCEPTED",       CallState.Connected1},
                    {"CALL_CONNECTED",      CallState.Connected2},
                    {"CALL_DIALING",        CallState.Dialing},
                    {"CALL_DISCONNECTED",   CallState.Idle},
                    {"CALL_IN_QUEUE",       CallState.St3},
                    {"CALL_OFFERED",        CallState.Offered},
                    {"CALL_ONHOLD",         CallState.Held1},
                    {StringTable.GetString16(), CallState.Online},
                    {"CALL_PARKED",         CallState.Held2},
                    {"CALL_RECORDED_VM",    CallState.St7},
                    {"CALL_RINGBACK",       CallState.Alerting1},
                    {"CALL_RINGING",        CallState.Alerting2},
                    {"CALL_SETUP",          CallState.Ringing},
                    {StringTable.GetString23(), CallState.Waiting},
                    {"CALL_WAITING_RETURN", CallState.St9},
                    {StringTable.GetString37(), CallState.None},
                };

		private class UcTelephonyFeature : TelephonyFeature<UcServerDevice>
		{
			public UcTelephonyFeature(UcServerDevice device) : base(device) { }

			public override Call CreateCall(CallUpdateInfo info) => new TelephonyCall(this, info);

			/// <summary>
			/// Each command below follows the same steps: take the reader lock, throw if there is
			/// no client, then send against dev.Id. After the command name come the call's host id
			/// and name/value pairs, with empty strings and nulls filling the unused slots.
			/// </summary>
			public override async Task Conference(Call heldcall, Call consultcall)
			{
				Logger.Trace(string.Format(StringTable.GetString259(), StringTable.GetString260(), heldcall, StringTable.GetString261(), consultcall));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, StringTable.GetString263(), heldcall.HostId, StringTable.GetString264(), consultcall.HostId, "", null, "", null, "", null);
				}
			}

			public override async Task Deflect(Call call, PreparedNumber destination)
			{
				Logger.Trace(string.Format(StringTable.GetString259(), StringTable.GetString265(), call, StringTable.GetString266(), destination));
				string dialString = destination.DialString;
				// An empty dial string is refused before the lock is taken, so the call fails
				// without waiting on a reconnect.
				if (dialString.Length == 0)
				{
					throw new InvalidOperationException("DialString must not be empty");
				}
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, StringTable.GetString267(), call.HostId, StringTable.GetString269(), dialString, "", null, "", null, "", null);
				}
			}

			public override async Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString266(), destination));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, "SETHOOKSTATE", "", "SETHOOKSTATE", "", StringTable.GetString58(), "", "", null, "", null);
				}
				// No Call object is created or returned for this request.
				return null;
			}

			public override async Task Hangup(Call call)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString265(), call));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, StringTable.GetString272(), call.HostId, "", null, "", null, "", null, "", null);
				}
			}

			public override async Task Hold(Call call)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString265(), call));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, StringTable.GetString273(), call.HostId, "", null, "", null, "", null, "", null);
				}
			}

			protected override async Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString266(), destination));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					// A fresh lowercase GUID becomes the call's host id. It is sent as the value
					// paired with "NEW" in the command below.
					string hostId = Guid.NewGuid().ToString().ToLower();
					string dialString = destination.DialString;
					if (dialString.Length == 0)
					{
						throw new InvalidOperationException("DialString must not be empty");
					}
					// The call is registered before the command goes out, so that no server update
					// comes before it.
					Call call = this.CallHub.UpdateCall(new CallUpdateInfo(hostId, CallState.Dialing)
					{
						Direction = CallDirection.Internal,
						IsCallerOwner = true,
						Called = this.Device.CreateContact(new ContactInfo(dialString, null, null))
					}, UpdateCallAction.None);
					try
					{
						await this.Device.ucClient.SendCommand(this.Device.dev.Id, ".MAKECALL", "", StringTable.GetString269(), dialString, "NEW", hostId, "", null, "", null);
					}
					catch
					{
						// A refused or failed command leaves no call behind.
						this.CallHub.RemoveCallByHostId(hostId, true);
						throw;
					}
					return call;
				}
			}

			public override async Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString266(), destination));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					string dialString = destination.DialString;
					if (dialString.Length == 0)
					{
						throw new InvalidOperationException("DialString must not be empty");
					}
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, "CPICKUP", "", StringTable.GetString269(), dialString, "", null, "", null, "", null);
					// A pickup returns no Call here.
					return null;
				}
			}

			public override async Task SendDigits(Call call, string digits)
			{
				Logger.Trace(string.Format(StringTable.GetString259(), StringTable.GetString265(), call, StringTable.GetString282(), digits));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    // The call's host id goes with .DTMFCALL, and the digits go with .SENDDTMF.
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, ".DTMFCALL", call.HostId, ".SENDDTMF", digits, "", null, "", null, "", null);
				}
			}

			public override async Task TransferComplete(Call heldcall, Call consultcall)
			{
				Logger.Trace(string.Format(StringTable.GetString259(), StringTable.GetString260(), heldcall, StringTable.GetString261(), consultcall));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, StringTable.GetString286(), heldcall.HostId, StringTable.GetString264(), consultcall.HostId, "", null, "", null, "", null);
				}
			}

			protected override async Task InnerUnhold(Call call)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString265(), call));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, ".UNHOLDCALL", call.HostId, "", null, "", null, "", null, "", null);
				}
			}

			protected override async Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString265(), call));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
                    await this.Device.ucClient.SendCommand(this.Device.dev.Id, ".ANSWERCALL", call.HostId, "", null, "", null, "", null, "", null);
				}
			}

			internal void ApplyCallUpdate(DbPacket packet)
			{
				Logger.Trace(string.Format(StringTable.GetString67(), StringTable.GetString68(), packet));
				string hostId = packet.get_Value(StringTable.GetString53());
				// The kind is upper-cased before the checks, so "notifycall" is treated as
				// NOTIFYCALL.
				string kind = packet.get_Value(StringTable.GetString54()).ToUpper();
				if (kind != "CURRENTSTATE" && kind != "NOTIFYCALL" && kind != StringTable.GetString37())
				{
					// QUERYCALLS removes the call with this host id. Any other kind outside the
					// three accepted ones is ignored.
					if (kind == "QUERYCALLS")
					{
						CallHub.RemoveCallByHostId(hostId, true);
					}
				}
				else
				{
					DbPacket state = packet.SubPacket(StringTable.GetString11());
					// An unmapped state gives Unknown, and the update is then skipped. An unmapped
					// direction gives Unknown but is still applied.
					CallState callState = DictionaryExtensions.GetValueOrDefault<string, CallState>(UcServerDevice.callStates, state.get_Value(StringTable.GetString58()), CallState.Unknown);
					CallDirection callDirection = DictionaryExtensions.GetValueOrDefault<string, CallDirection>(UcServerDevice.callDirections, state.get_Value(StringTable.GetString71()), CallDirection.Unknown);

					// Updates are also skipped when the telephony cause equals the table string.
					// For example, a NOTIFYCALL with CALL_RINGING and any other cause reaches
					// UpdateCall as Alerting2.
					if (callState != CallState.Unknown && state.get_Value("telephonycause") != StringTable.GetString0())
					{
                        ContactInfo caller = new ContactInfo(state.get_Value(StringTable.GetString73()), state.get_Value(StringTable.GetString74()), state.get_Value(StringTable.GetString75())); 
						ContactInfo called = new ContactInfo(state.get_Value(StringTable.GetString76()), state.get_Value(StringTable.GetString77()), state.get_Value(StringTable.GetString78()));
                        CallUpdateInfo args = new CallUpdateInfo(hostId, callState) { Caller = Device.CreateContact(caller), Called = Device.CreateContact(called), Direction = callDirection };
						this.CallHub.UpdateCall(args, UpdateCallAction.None);
					}
				}
			}
		}

		private class UcCallHistoryFeature : CallHistoryFeature<UcServerDevice>
		{
			public UcCallHistoryFeature(UcServerDevice device) : base(device) { }

			public override async Task<CallHistoryItem[]> FetchCallHistory()
			{
				Logger.Trace("");
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					// The returned packet's list sub-packet holds one entry per history record.
					DbPacket packet = await this.Device.ucClient.FetchCallHistory(this.Device.dev.Id, 1);

					var items = new List<CallHistoryItem>();
					foreach (DbPacket entry in packet.SubPacket(StringTable.GetString235()))
					{
						try
						{
							ContactInfo caller = new ContactInfo(entry.get_Value(StringTable.GetString236()), entry.get_Value(StringTable.GetString237()), entry.get_Value(StringTable.GetString238()));
							ContactInfo called = new ContactInfo(entry.get_Value(StringTable.GetString239()), entry.get_Value(StringTable.GetString240()), entry.get_Value(StringTable.GetString241()));
							// A missing or non-numeric duration counts as 0 seconds.
							if (!int.TryParse(entry.get_Value("duration"), out int duration))
							{
								duration = 0;
							}
                            // The time must match yyyyMMddHHmmss exactly (14 digits), or
                            // ParseExact throws and the entry is dropped. The parsed value has
                            // unspecified kind, so ToUniversalTime treats it as local time.
                            DateTime startTime = DateTime.ParseExact(entry.get_Value("timeofcall"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
							items.Add(new CallHistoryItem(entry.get_Value(StringTable.GetString53())) {
								CallerContact = Device.CreateContact(caller), 
                                CalledContact = Device.CreateContact(called), 
                                Direction = DictionaryExtensions.GetValueOrDefault<string, CallDirection>(UcServerDevice.callDirections, entry.get_Value(StringTable.GetString71()), CallDirection.Unknown), 
                                Duration = TimeSpan.FromSeconds(duration), 
                                IsAnswered = !UcServerDevice.IsTrue(entry.get_Value("ismissed")), 
                                IsExternal = (entry.GetString("isexternal", "false") != "false"), 
                                StartTimeUtc = startTime.ToUniversalTime() });
						} 
						catch (Exception) 
						{
						}
					}
					// Entries that threw while being parsed are missing from the result, so the
					// array can be shorter than the server's list.
					return items.ToArray();
				}
			}
		}
        
		private class UcPeerFeature : PeerFeature<UcServerDevice>
		{
			private readonly UcServerDevice device;

			public override int PeerCacheInterval => 60;

			/// <summary>
			/// Maps peer ids to picture ids. FetchPeers and ApplyPeerUpdate fill it, and
			/// FetchPeerProfile reads it.
			/// </summary>
			private readonly ConcurrentDictionary<string, string> picIds = new ConcurrentDictionary<string, string>();

			public UcPeerFeature(UcServerDevice device) : base(device)
			{
				this.device = device;
			}

			public override async Task<Peer> FetchPeerById(string id)
			{
				Logger.Trace(StringTable.GetString248() + id);
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					var packet = await this.Device.ucClient.FetchPeer(id);
					return new Peer(this, packet.get_Value(StringTable.GetString53()), UcPeerFeature.ToContact(packet), null, null, false, null);
				}
			}

			public override async Task<PeerProfile> FetchPeerProfile(Peer peer)
			{
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					// A null peer means the owner's own picture, taken from my. Any other peer
					// gets a picture only if its id was cached earlier.
					string picId = (peer == null) ? Device.my.get_Value("pictureid") : this.picIds.GetValueOrDefault(peer.Id, null);
					if (string.IsNullOrEmpty(picId))
					{
						// With no picture id, null is returned and the server is not asked.
						return null;
					}
					RawImage picture = await this.Device.ucClient.GetPicture(picId);
					return new PeerProfile
					{
						Photo = picture
					};
				}
			}

			public override Task<PeerProfile> FetchMyProfile()
			{
				return this.FetchPeerProfile(null);
			}

			public override async Task<Peer[]> FetchPeers()
			{
				Logger.Trace("");
				// Only the device whose configured id equals this fixed value lists peers. Every
				// other instance gets an empty array without contacting the server.
				if (Device.Config.Id != "YOUR_DEVICE_ID")
				{
					return new Peer[0];
				}
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					var devicePeers = await this.Device.ucClient.FetchDevicePeers();
					var userPeers = await this.Device.ucClient.FetchUserPeers();
					var list = new List<Peer>();
					var keys = new HashSet<string>();
					// Users are processed first. Each visible user's macaddress goes into keys so
					// devices can be checked against it.
					foreach (DbPacket user in userPeers.SubPacket(StringTable.GetString235()))
					{
						try
						{
							if (!IsTrue(user.get_Value("hidden")))
							{
								keys.Add(user.get_Value("macaddress"));
								this.picIds[user.get_Value(StringTable.GetString53())] = user.get_Value("pictureid");
								list.Add(new Peer(this, user.get_Value(StringTable.GetString53()), UcPeerFeature.ToContact(user), null, user.get_Value("online"), false, null));
							}
						}
						catch (Exception)
						{
						}
					}
					foreach (DbPacket devicePeer in devicePeers.SubPacket(StringTable.GetString235()))
					{
						try
						{
							if (!IsTrue(devicePeer.get_Value("hidden")))
							{
								// A device is added only if its name is not already in keys. For
								// example, a user with macaddress X hides a device named X, and a
								// second device named X is also dropped.
								if (keys.Add(devicePeer.get_Value(StringTable.GetString2())))
								{
									list.Add(new Peer(this, devicePeer.get_Value(StringTable.GetString53()), UcPeerFeature.ToContact(devicePeer), null, null, false, null));
								}
							}
						}
						catch (Exception)
						{
						}
					}
					return list.ToArray();
				}
			}

			private static Contact ToContact(DbPacket packet)
			{
				// A dn beginning with "I" marks a device entry, such as "I100". Such entries are
				// named by their macaddress and typed as Device.
				bool isDevice = packet.get_Value("dn").Left(1) == "I";
				return Contact.Create(new ContactInfo(isDevice ? packet.get_Value("macaddress") : packet.get_Value(StringTable.GetString2()), packet.get_Value("ownernumber"), packet.get_Value(StringTable.GetString53()))
				{
					InternalInfo = new ContactInfo.InternalContactInfo
					{
						Type = (isDevice ? InternalContactType.Device : InternalContactType.Regular),
						Email = packet.get_Value("email"),
						Department = packet.get_Value("department"),
						Ddi = packet.get_Value("ddi")
					}
				});
			}

			protected override async Task<MonitorResult> InnerMonitorPeer(Peer peer)
			{
				Logger.Trace(string.Format(StringTable.GetString254(), StringTable.GetString255(), peer));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					// Unlike the other methods, a missing client returns Detached here instead of
					// throwing.
					if (this.Device.ucClient == null)
					{
						return MonitorResult.Detached;
					}
					// The cast requires the peer's contact to be an InternalContact. Its Type
					// tells the server whether to monitor a device or a user.
					var reply = await this.Device.ucClient.MonitorPeer(peer.Id, ObjectExtensions.Cast<InternalContact>(peer.Contact).Type == InternalContactType.Device);
					// Only a reply field R equal to "n" counts as a valid monitor.
					return (reply.get_Value("R") == "n") ? MonitorResult.Valid : MonitorResult.Invalid;
				}
			}

			protected override async Task InnerUnmonitorPeer(Peer peer)
			{
				Logger.Trace(string.Format(StringTable.GetString254(), StringTable.GetString255(), peer));
				using (await this.Device.deviceLock.ReaderLockAsync())
				{
					this.Device.ucClient.ThrowIfNull(StringTable.GetString234());
					await this.Device.ucClient.UnmonitorPeer(peer.Id);
				}
			}

			internal void ApplyPeerUpdate(DbPacket packet)
			{
				string id = packet.get_Value(StringTable.GetString53());
                string kind = packet.get_Value(StringTable.GetString54()).ToUpper();
                // The same three kinds as in ApplyCallUpdate are accepted here. Any other kind is
                // dropped without touching the picture cache.
                if (kind != "CURRENTSTATE" && kind != "NOTIFYCALL" && kind != StringTable.GetString37())
                {
                    return;
                }
                var newStateDbPacket = packet.SubPacket(StringTable.GetString11());
                HookState hookState = DictionaryExtensions.GetValueOrDefault<string, HookState>(UcServerDevice.hookStates, newStateDbPacket.get_Value(StringTable.GetString58()), default(HookState));
                var updateDict = new Dictionary<string, object>
                {
                    { StringTable.GetString59(), DictionaryExtensions.GetValueOrDefault<string, CallDirection>(UcServerDevice.callDirections, newStateDbPacket.get_Value(StringTable.GetString59()), CallDirection.Unknown) },
                    { StringTable.GetString60(), hookState },
                    { StringTable.GetString61(), packet.get_Value(StringTable.GetString62()) == StringTable.GetString63() }
                };
                // A caller contact is added to the update only when that field is non-empty, so an
                // empty value leaves the peer's existing contact as it is.
                if (packet.get_Value(StringTable.GetString64()).Length > 0)
                {
                    ContactInfo contactInfo = new ContactInfo("", packet.get_Value(StringTable.GetString64()), null);
                    updateDict[StringTable.GetString65()] = this.Device.CreateContact(contactInfo);
                }
                MonitoredPeer monitoredPeer = this.GetMonitoredPeerById(id);
                // The picture id is cached under packet.Id before the monitor check, so it is
                // refreshed even for peers that are not monitored.
                this.picIds[packet.Id] = packet.get_Value(StringTable.GetString66());
                if (monitoredPeer == null)
                {
                    return;
                }
                monitoredPeer.Info.UpdateFrom(updateDict);
			}
		}

	}
}
