// Stand-in for the UC server, which can't be had here: a small exchange on loopback TCP that answers
// UcClient's requests from the records of its data file, names fields by the program's string table,
// keeps monitors per connection and sends them what changes. It grants no licence: every licence
// resource in data.json stands at count 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using UC.Common.Extensions;
using UC.Common.Misc;
using static Localization.StringTable;

namespace UcServer
{
	public class Server
	{
		/// <summary>
		/// Arguments: [port (default 21050)] [data file (default data.json beside the program)].
		/// </summary>
		public static void Main(string[] args)
		{
			var server = new Server(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json"));
			server.Start(args.Length > 0 ? int.Parse(args[0]) : 21050);
			Console.WriteLine($"UC server stand-in listening on 127.0.0.1:{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}

		private const string CallsMonitor = "calls", DeviceMonitor = "device", PeerMonitor = "peer";
		private readonly object _gate = new();
		private readonly List<Session> _sessions = new();
		private readonly Dictionary<string, CallRecord> _calls = new();
		private readonly List<(Session, DbPacket)> _outbox = new();
		private TcpListener _listener;

		public Server(string dataFile)
		{
			Records = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(File.ReadAllText(dataFile));
		}

		/// <summary>
		/// The records by object type; each record is its fields by name.
		/// </summary>
		public Dictionary<string, List<Dictionary<string, string>>> Records { get; }

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		/// <summary>
		/// Listens on 127.0.0.1 at the port (0 takes a free one).
		/// </summary>
		public void Start(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			_ = AcceptAsync();
		}

		private async Task AcceptAsync()
		{
			while (true)
			{
				_ = ServeAsync(await _listener.AcceptTcpClientAsync());
			}
		}

		private async Task ServeAsync(TcpClient client)
		{
			var session = new Session(client.GetStream());
			var reader = new ContinuousXmlReader2();
			var decoder = Encoding.UTF8.GetDecoder();
			lock (_gate)
			{
				_sessions.Add(session);
			}
			try
			{
				await session.Stream.ReadForeverAsync(CancellationToken.None, (data, count) =>
				{
					var chars = new char[decoder.GetCharCount(data, 0, count)];
					decoder.GetChars(data, 0, count, chars, 0);
					foreach (var document in reader.Append(new string(chars)))
					{
						lock (_gate)
						{
							Handle(session, new DbPacket(XElement.Parse(document.OuterXml)));
						}
					}
					return Task.CompletedTask;
				});
			}
			catch (IOException)
			{
			}
			finally
			{
				lock (_gate)
				{
					_sessions.Remove(session);
				}
				client.Dispose();
			}
		}

		/// <summary>
		/// Every request gets one reply with its reference: the success status, or a failure status
		/// with the message. What the request changed goes to the monitors after the reply.
		/// </summary>
		private void Handle(Session session, DbPacket request)
		{
			var reply = new DbPacket(GetString41());
			reply[GetString42()] = request[GetString42()];
			try
			{
				Execute(session, request, reply);
				reply[GetString44()] = GetString45();
			}
			catch (Exception ex)
			{
				_outbox.Clear();
				reply[GetString44()] = "ERROR";
				reply[GetString47()] = ex.Message;
			}
			session.Send(reply);
			foreach (var (target, packet) in _outbox)
			{
				target.Send(packet);
			}
			_outbox.Clear();
		}

		private void Execute(Session session, DbPacket request, DbPacket reply)
		{
			string type = request[GetString116()], action = request[GetString118()];
			if (action == GetString196())
			{
				Login(request, reply);
			}
			else if (action == GetString217())
			{
				reply[GetString90()] = V(Find(GetString217(), GetString218(), request[GetString218()]), GetString90());
			}
			else if (action == GetString190())
			{
				reply[GetString192()] = V(Find(type, GetString191(), request[GetString191()]), GetString192());
			}
			else if (action == GetString136() && type == GetString135())
			{
				int size = int.Parse(request[GetString161()]), page = int.Parse(request[GetString162()]);
				AddList(reply, type, Table(type).Where(r => V(r, GetString137()) == request[GetString137()]).OrderByDescending(r => V(r, "timeofcall")).Skip((page - 1) * size).Take(size));
			}
			else if (action == GetString136() && new[] { GetString166(), GetString169(), GetString180() }.Any(f => request.GetString(f, null) != null))
			{
				// Contacts by search text (any field holds it), or the device or user peer list.
				AddList(reply, type, Table(type).Where(r => r.Values.Any(v => v.Contains(request[GetString166()], StringComparison.OrdinalIgnoreCase))));
			}
			else if (action == GetString136())
			{
				Fill(reply.SubPacket(GetString178()), Match(type, request));
			}
			else if (action == GetString119() || action == GetString120())
			{
				SaveContact(request, reply);
			}
			else if (action == GetString134())
			{
				Table(GetString117()).Remove(Find(GetString117(), GetString53(), request[GetString121()]));
			}
			else if (action == GetString206())
			{
				Monitor(session, type, request, reply);
			}
			else if (action == GetString232())
			{
				if (!session.Monitors.Remove(request[GetString7()]))
				{
					throw new InvalidOperationException("no such monitor");
				}
			}
			else
			{
				Command(session, action, request);
			}
		}

		private void Login(DbPacket request, DbPacket reply)
		{
			var user = Table(GetString179()).FirstOrDefault(u => V(u, GetString179()).Equals(request[GetString179()], StringComparison.OrdinalIgnoreCase) &&
				Hash(V(u, GetString179()).ToLower() + GetString200() + GetString49() + GetString200() + V(u, "password")) == request[GetString199()]);
			if (user == null)
			{
				throw new InvalidOperationException(GetString84());
			}
			reply[GetString203()] = Guid.NewGuid().ToString("N");
			reply[GetString204()] = V(user, GetString53());
			reply[GetString86()] = V(user, GetString86());
		}

		/// <summary>
		/// The password hash as the client makes it: MD5 of the UTF-16 text and one zero byte, in hex.
		/// </summary>
		private static string Hash(string s) => Convert.ToHexStringLower(MD5.HashData([.. Encoding.Unicode.GetBytes(s), 0]));

		private void SaveContact(DbPacket request, DbPacket reply)
		{
			Dictionary<string, string> contact;
			if (request[GetString118()] == GetString119())
			{
				Table(GetString117()).Add(contact = new() { [GetString53()] = Guid.NewGuid().ToString("N") });
			}
			else
			{
				contact = Find(GetString117(), GetString53(), request[GetString121()]);
			}
			foreach (var field in request.Where(f => !IsMeta(f.Name) && f.Name != GetString121()))
			{
				contact[field.Name] = request[field.Name];
			}
			Fill(reply.SubPacket(GetString178()), contact);
		}

		private void Monitor(Session session, string type, DbPacket request, DbPacket reply)
		{
			string reference = request[GetString7()];
			if (request.GetString(GetString121(), null) is string id)
			{
				session.Monitors[reference] = (PeerMonitor, id);
				if (FindPeer(id) != null)
				{
					reply["R"] = "n";
				}
			}
			else if (type == GetString205())
			{
				session.Monitors[reference] = (CallsMonitor, session.Extension = Find(GetString168(), GetString185(), request[GetString207()])[GetString185()]);
			}
			else
			{
				var device = Find(GetString168(), GetString185(), request[GetString185()]);
				session.Monitors[reference] = (DeviceMonitor, session.Extension = device[GetString185()]);
				Fill(reply.SubPacket(GetString178()), device);
			}
		}

		/// <summary>
		/// Commands change calls as a small exchange would. The acting device is the one that the
		/// connection monitors; a call is named by its id.
		/// </summary>
		private void Command(Session session, string command, DbPacket request)
		{
			string ext = session.Extension, number = request[GetString269()];
			bool Is(string name) => command.Equals(name, StringComparison.OrdinalIgnoreCase);
			if (Is("PING"))
			{
				return;
			}
			if (ext == null)
			{
				throw new InvalidOperationException("no device is monitored");
			}
			if (Is("SETHOOKSTATE"))
			{
				var device = FindDevice(ext);
				device[GetString58()] = request[GetString58()];
				foreach (var (target, reference) in Monitors(DeviceMonitor, ext))
				{
					Fill(Packet(target, reference).SubPacket(GetString11()), device);
				}
				NotifyPeers(ext, null);
				return;
			}
			if ((Is(".MAKECALL") || Is("CPICKUP") || Is(GetString267())) && number.Length == 0)
			{
				throw new InvalidOperationException("no number");
			}
			if (Is(".MAKECALL"))
			{
				var made = new CallRecord(request.GetString("NEW", Guid.NewGuid().ToString("N")), ext, number);
				made.States[ext] = FindDevice(number) != null ? "CALL_RINGBACK" : "CALL_DIALING";
				Offer(_calls[made.Id] = made, number);
				return;
			}
			if (Is("CPICKUP"))
			{
				var ringing = _calls.Values.FirstOrDefault(c => c.States.GetValueOrDefault(number) == "CALL_OFFERED") ?? throw new InvalidOperationException("no call rings at " + number);
				Leave(ringing, number);
				ringing.Called = ext;
				Connect(ringing);
				return;
			}
			var call = Party(request[GetString53()], ext);
			if (Is(".ANSWERCALL") && call.States[ext] == "CALL_OFFERED")
			{
				Connect(call);
			}
			else if (Is(GetString273()) || Is(".UNHOLDCALL"))
			{
				call.States[ext] = Is(GetString273()) ? "CALL_ONHOLD" : "CALL_CONNECTED";
				NotifyAll(call);
			}
			else if (Is(".DTMFCALL") && request[".SENDDTMF"].Length > 0)
			{
				call.Digits += request[".SENDDTMF"];
			}
			else if (Is(GetString272()))
			{
				foreach (var side in call.States.Keys.ToList())
				{
					call.States[side] = "CALL_DISCONNECTED";
					AddHistory(call, side);
				}
				NotifyAll(call);
				_calls.Remove(call.Id);
			}
			else if (Is(GetString267()) && call.States[ext] == "CALL_OFFERED")
			{
				Leave(call, ext);
				call.Called = number;
				Offer(call, number);
			}
			else if (Is(GetString263()) || Is(GetString286()))
			{
				var consult = Party(request[GetString264()], ext);
				if (Is(GetString263()))
				{
					Connect(call);
					Connect(consult);
					return;
				}
				// Transfer: the other party of the consult call takes this device's place in the held
				// call, and this device leaves both calls.
				string other = consult.Other(ext);
				call.States[ext] = consult.States[ext] = "CALL_DISCONNECTED";
				Notify(call, ext, "CURRENTSTATE");
				Notify(consult, ext, "CURRENTSTATE");
				call.States.Remove(ext);
				_calls.Remove(consult.Id);
				Leave(consult, other);
				if (call.Caller == ext)
				{
					call.Caller = other;
				}
				else
				{
					call.Called = other;
				}
				Connect(call);
			}
			else
			{
				throw new InvalidOperationException("command not possible: " + command);
			}
		}

		private CallRecord Party(string callId, string ext)
		{
			var call = _calls.GetValueOrDefault(callId);
			return call != null && call.States.ContainsKey(ext) ? call : throw new InvalidOperationException("no such call: " + callId);
		}

		/// <summary>
		/// Offers the call at the number when it is one of the server's devices.
		/// </summary>
		private void Offer(CallRecord call, string number)
		{
			if (FindDevice(number) != null)
			{
				call.States[number] = "CALL_OFFERED";
			}
			NotifyAll(call);
		}

		private void Connect(CallRecord call)
		{
			foreach (var side in new[] { call.Caller, call.Called }.Where(s => FindDevice(s) != null))
			{
				call.States[side] = "CALL_CONNECTED";
			}
			call.Connected ??= DateTime.Now;
			NotifyAll(call);
		}

		/// <summary>
		/// The call leaves the device without ending: its calls monitor hears QUERYCALLS.
		/// </summary>
		private void Leave(CallRecord call, string ext)
		{
			call.States.Remove(ext);
			Notify(call, ext, "QUERYCALLS");
		}

		private void NotifyAll(CallRecord call)
		{
			foreach (var side in call.States.Keys)
			{
				Notify(call, side, "CURRENTSTATE");
			}
		}

		private void Notify(CallRecord call, string ext, string kind)
		{
			foreach (var (target, reference) in Monitors(CallsMonitor, ext))
			{
				var packet = Packet(target, reference);
				packet[GetString53()] = call.Id;
				packet[GetString54()] = kind;
				var state = packet.SubPacket(GetString11());
				state[GetString58()] = call.States.GetValueOrDefault(ext, "");
				state[GetString71()] = call.Direction(ext);
				(state[GetString73()], state[GetString74()], state[GetString75()]) = Who(call.Caller);
				(state[GetString76()], state[GetString77()], state[GetString78()]) = Who(call.Called);
			}
			NotifyPeers(ext, call);
		}

		/// <summary>
		/// Sends the state of a device, and of the call it is in, to the monitors of the device and
		/// of its users.
		/// </summary>
		private void NotifyPeers(string ext, CallRecord call)
		{
			var device = FindDevice(ext);
			var ids = Table(GetString179()).Where(u => V(u, GetString92()) == ext).Select(u => V(u, GetString53())).Append(V(device, GetString53())).ToList();
			foreach (var (target, reference) in ids.SelectMany(id => Monitors(PeerMonitor, id)))
			{
				string id = target.Monitors[reference].Key;
				var packet = Packet(target, reference);
				packet.SetAttribute("id", id);
				packet[GetString53()] = id;
				packet[GetString54()] = "CURRENTSTATE";
				packet[GetString64()] = call?.Other(ext) ?? "";
				packet[GetString66()] = V(FindPeer(id), "pictureid");
				var state = packet.SubPacket(GetString11());
				state[GetString58()] = V(device, GetString58());
				state[GetString59()] = call?.Direction(ext) ?? "";
			}
		}

		private void AddHistory(CallRecord call, string ext)
		{
			var entry = new Dictionary<string, string>
			{
				[GetString53()] = Guid.NewGuid().ToString("N"),
				[GetString137()] = V(FindDevice(ext), GetString53()),
				[GetString71()] = call.Direction(ext),
				["duration"] = call.Connected == null ? "0" : ((int)(DateTime.Now - call.Connected.Value).TotalSeconds).ToString(),
				["timeofcall"] = call.Start.ToString("yyyyMMddHHmmss"),
				["ismissed"] = call.Connected == null ? "true" : "false",
				["isexternal"] = FindDevice(call.Other(ext)) == null ? "true" : "false",
			};
			(entry[GetString236()], entry[GetString237()], entry[GetString238()]) = Who(call.Caller);
			(entry[GetString239()], entry[GetString240()], entry[GetString241()]) = Who(call.Called);
			Table(GetString135()).Add(entry);
		}

		/// <summary>
		/// Name, number and id of a party: a device's own, or the bare number.
		/// </summary>
		private (string, string, string) Who(string number)
		{
			var device = FindDevice(number);
			return (V(device, GetString2()), number, V(device, GetString53()));
		}

		private IEnumerable<(Session, string)> Monitors(string kind, string key) =>
			_sessions.SelectMany(s => s.Monitors.Where(m => m.Value == (kind, key)).Select(m => (s, m.Key))).ToList();

		private DbPacket Packet(Session target, string reference)
		{
			var packet = new DbPacket(GetString41());
			packet[GetString7()] = reference;
			_outbox.Add((target, packet));
			return packet;
		}

		private List<Dictionary<string, string>> Table(string type) =>
			Records.TryGetValue(type, out var table) ? table : throw new InvalidOperationException("unknown object: " + type);

		private Dictionary<string, string> Find(string type, string field, string value) =>
			Table(type).FirstOrDefault(r => V(r, field) == value) ?? throw new InvalidOperationException($"no {type} record with {field} {value}");

		private Dictionary<string, string> FindDevice(string ext) => Table(GetString168()).FirstOrDefault(d => V(d, GetString185()) == ext);

		private Dictionary<string, string> FindPeer(string id) => Table(GetString179()).Concat(Table(GetString168())).FirstOrDefault(r => V(r, GetString53()) == id);

		/// <summary>
		/// The record of that type whose fields hold the request's filled values; a value of
		/// GetString39() only asks for its field, and an id (GetString121()) names the record's
		/// GetString53().
		/// </summary>
		private Dictionary<string, string> Match(string type, DbPacket request)
		{
			var filters = request.Select(f => f.Name).Where(n => !IsMeta(n) && request[n] != GetString39()).ToList();
			return Table(type).FirstOrDefault(r => filters.All(n => V(r, n == GetString121() ? GetString53() : n) == request[n]))
				?? throw new InvalidOperationException($"no {type} record matches");
		}

		private static bool IsMeta(string name) => name == GetString42() || name == GetString116() || name == GetString118() || name == GetString7();

		private static string V(Dictionary<string, string> record, string field) => record?.GetValueOrDefault(field) ?? "";

		private static void AddList(DbPacket reply, string type, IEnumerable<Dictionary<string, string>> records)
		{
			var list = reply.SubPacket(GetString235());
			foreach (var record in records)
			{
				list.CreatePackets(type);
				Fill(list.Last(), record);
			}
		}

		/// <summary>
		/// Writes a record into a packet, its id as the packet's id; passwords stay on the server.
		/// </summary>
		private static void Fill(DbPacket packet, Dictionary<string, string> record)
		{
			packet.SetAttribute("id", V(record, GetString53()));
			foreach (var field in record.Where(f => f.Key != "password"))
			{
				packet[field.Key] = field.Value;
			}
		}

		private class Session
		{
			public Session(Stream stream)
			{
				Stream = stream;
			}

			public Stream Stream { get; }
			public string Extension { get; set; }

			/// <summary>
			/// Kind and key (extension or peer id) by monitor reference.
			/// </summary>
			public Dictionary<string, (string Kind, string Key)> Monitors { get; } = new();

			public void Send(DbPacket packet)
			{
				try
				{
					Stream.Write(Encoding.UTF8.GetBytes(packet.OuterXml));
				}
				catch (Exception)
				{
					// A connection that is gone leaves with its reader.
				}
			}
		}

		private class CallRecord
		{
			public CallRecord(string id, string caller, string called)
			{
				Id = id;
				Caller = caller;
				Called = called;
			}

			public string Id { get; }
			public string Caller { get; set; }
			public string Called { get; set; }
			public string Digits { get; set; } = "";
			public DateTime Start { get; } = DateTime.Now;
			public DateTime? Connected { get; set; }

			/// <summary>
			/// The state of each of the server's devices in the call, by extension.
			/// </summary>
			public Dictionary<string, string> States { get; } = new();

			public string Other(string ext) => Caller == ext ? Called : Caller;

			public string Direction(string ext) => Caller == ext ? "OUTCALL" : "INCALL";
		}
	}
}
