/*
 * Drives UcServerDevice instances through sign-in, calls, call history, peers and refusals, each
 * test against its own server. The helpers wrap the telephony feature: Dial places a call,
 * OnlyCall reads the single call in the hub, and Connected dials and answers so that a test starts
 * from two connected legs. Call state changes reach the devices after each command returns, so
 * most checks await TestServer.Until instead of asserting at once. The one test that removes a
 * record set from server.Records puts it back before its last check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Device.UcServer;
using Device.UcServer.Client.Exception;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Specialized;
using UcServer;
using Xunit;
using static Localization.StringTable;

namespace Device.UcServer.Tests
{
	public class DeviceTests
	{
		/// <summary>
		/// xUnit builds a new class instance for each test, so every test gets its own server and
		/// may edit its Records freely.
		/// </summary>
		private readonly Server server = TestServer.Start();

		private Task<UcServerDevice> Alice() => TestServer.Device(server, "alice", "alice-pw", "1001");

		private Task<UcServerDevice> Bob() => TestServer.Device(server, "bob", "bob-pw", "1002");

		private Task<UcServerDevice> Lobby() => TestServer.Device(server, "service", "service-pw", "2000");

		/// <summary>
		/// The explicit cast throws InvalidCastException if GetFeature returns another feature type
		/// for FeatureType.None.
		/// </summary>
		private static TelephonyFeature<UcServerDevice> Tele(UcServerDevice device) => (TelephonyFeature<UcServerDevice>)device.GetFeature(FeatureType.None);

		/// <summary>
		/// SingleOrDefault returns null when the hub is empty and throws when it holds more than
		/// one call, so each use also asserts at most one call.
		/// </summary>
		private static Call OnlyCall(UcServerDevice device) => Tele(device).CallHub.Calls.SingleOrDefault();

		private static Task<Call> Dial(UcServerDevice device, string number) => Tele(device).MakeCallAsync(new PreparedNumber(number), DialingEndpoint.Default);

		/// <summary>
		/// A call from the first device to the second, answered there.
		/// </summary>
		private static async Task<(Call, Call)> Connected(UcServerDevice from, UcServerDevice to, string number)
		{
			// The count is taken before dialing, so the wait below still detects the new call when
			// the receiving device already holds others.
			int calls = Tele(to).CallHub.Calls.Length;
			var call = await Dial(from, number);
			await TestServer.Until(() => Tele(to).CallHub.Calls.Length > calls);
			// The incoming leg is matched by HostId, which both legs of one call share, rather
			// than being taken as the only call.
			var incoming = Tele(to).CallHub.Calls.Single(c => c.HostId == call.HostId);
			await Tele(to).Answer(incoming, DialingEndpoint.Default);
			// Both legs must reach Connected2 before returning, so callers can hold, transfer or
			// hang up without racing the answer.
			await TestServer.Until(() => call.CallState == CallState.Connected2 && incoming.CallState == CallState.Connected2);
			return (call, incoming);
		}

		[Fact]
		public async Task SignsInReportsReadyWithHookStateAndUnloads()
		{
			// Signs in with a location in CustomData; the asserts then check hook state L1 and the
			// internal and external owner contacts for extension 1001.
			var device = await TestServer.Device(server, "alice", "alice-pw", "1001", new() { ["Configurator.LastLocation"] = "HQ" });
			Assert.Equal(HookState.L1, device.HookState);
			Assert.Equal("DESK-1001", device.OwnerContactInt.Name);
			Assert.Equal("1001", device.OwnerContactInt.Number);
			Assert.Equal("Sales", device.OwnerContactInt.Info.InternalInfo.Department);
			Assert.Equal("Desk phone 1001", device.OwnerContactExt.Name);
			// Unload(false) leaves the device not ready with hook state L5, unlike the L6 that a
			// failed sign-in reports.
			await device.Unload(false);
			Assert.False(device.IsReady);
			Assert.Equal(HookState.L5, device.HookState);
		}

		[Fact]
		public async Task FailedRoundReportsNotReady()
		{
			// Two failing rounds, a wrong password and an unknown location, must report the same
			// first ready-state change.
			foreach (var (password, location) in new[] { ("wrong", "HQ"), ("alice-pw", "NOWHERE") })
			{
				var device = new UcServerDevice();
				var states = new List<(bool, HookState)>();
				// The handler captures IsReady and HookState at each change, and only the first
				// entry is asserted.
				device.ReadyStateChanged += (s, e) => states.Add((device.IsReady, device.HookState));
				// Load itself does not throw for these failures; they show up only through
				// ReadyStateChanged.
				await device.Load(new() { Id = "YOUR_DEVICE_ID", Host = "127.0.0.1", Port = server.Port, Username = "alice", Password = password, Extension = "1001", CustomData = new() { ["Configurator.LastLocation"] = location } });
				await TestServer.Until(() => states.Count > 0);
				Assert.Equal((false, HookState.L6), states[0]);
				await device.Unload(false);
			}
		}

		[Fact]
		public async Task OutgoingCallIsRegisteredAndMovedOnByTheServer()
		{
			var alice = await Alice();
			var call = await Dial(alice, "+442079460999");
			// Dial returns the same Call object the hub holds, so later state seen on call
			// reflects the hub's updates.
			Assert.Same(call, OnlyCall(alice));
			await TestServer.Until(() => call.CallState == CallState.Dialing && call.Direction == CallDirection.Outgoing);
			Assert.Equal("+442079460999", call.Called.Number);

			// A call that the server refuses is not registered.
			var devices = server.Records[GetString168()];
			// Removing the GetString168() record set makes the server refuse the next dial; the
			// set is restored at once so the following assert sees normal data.
			server.Records.Remove(GetString168());
			await Assert.ThrowsAsync<UcException>(() => Dial(alice, "1002"));
			server.Records[GetString168()] = devices;
			Assert.Same(call, OnlyCall(alice));
		}

		[Fact]
		public async Task IncomingCallIsOfferedAndAnswered()
		{
			var alice = await Alice();
			var bob = await Bob();
			var call = await Dial(alice, "1002");
			await TestServer.Until(() => OnlyCall(bob) != null);
			var incoming = OnlyCall(bob);
			Assert.Equal((CallState.Offered, CallDirection.Incoming), (incoming.CallState, incoming.Direction));
			// The caller's name equals the internal owner name reported at sign-in for 1001.
			Assert.Equal(("DESK-1001", "1001", "1002"), (incoming.Caller.Name, incoming.Caller.Number, incoming.Called.Number));
			// Answering waits for Alerting1 on the caller's side, so the answer does not race the
			// ringing update.
			await TestServer.Until(() => call.CallState == CallState.Alerting1);
			await Tele(bob).Answer(incoming, DialingEndpoint.Default);
			await TestServer.Until(() => call.CallState == CallState.Connected2 && incoming.CallState == CallState.Connected2);
		}

		[Fact]
		public async Task IncomingCallIsDeflectedOrPickedUp()
		{
			var alice = await Alice();
			var bob = await Bob();
			var lobby = await Lobby();
			var call = await Dial(alice, "1002");
			await TestServer.Until(() => OnlyCall(bob) != null);
			// Deflecting moves the offered call from 1002 to 2000, and the wait also requires the
			// caller's Called number to change to 2000.
			await Tele(bob).Deflect(OnlyCall(bob), new PreparedNumber("2000"));
			await TestServer.Until(() => OnlyCall(bob) == null && OnlyCall(lobby)?.CallState == CallState.Offered && call.Called.Number == "2000");

			// PickupCall returns null, and the picked-up call appears on the 1002 hub only through
			// later updates.
			Assert.Null(await Tele(bob).PickupCall(new PreparedNumber("2000"), DialingEndpoint.Default));
			await TestServer.Until(() => OnlyCall(lobby) == null && OnlyCall(bob)?.CallState == CallState.Connected2 && call.CallState == CallState.Connected2);
			// Nothing rings at 1001: the server's refusal reaches the caller.
			await Assert.ThrowsAsync<UcException>(() => Tele(lobby).PickupCall(new PreparedNumber("1001"), DialingEndpoint.Default));
		}

		[Fact]
		public async Task CallIsHeldUnheldGetsDigitsAndHangsUp()
		{
			var alice = await Alice();
			var bob = await Bob();
			var (call, incoming) = await Connected(alice, bob, "1002");
			await Tele(alice).Hold(call);
			// Each hold and unhold is awaited on its resulting state before the next command is
			// sent.
			await TestServer.Until(() => call.CallState == CallState.Held1);
			await Tele(alice).Unhold(call);
			await TestServer.Until(() => call.CallState == CallState.Connected2);
			// SendDigits is checked only for not throwing.
			await Tele(alice).SendDigits(call, "1#");
			await Tele(bob).Hangup(incoming);
			await TestServer.Until(() => OnlyCall(alice) == null && OnlyCall(bob) == null);
			// After the far side hangs up, both hubs drop the call and the Call object still held
			// by the test ends in Idle.
			Assert.Equal(CallState.Idle, call.CallState);
		}

		[Fact]
		public async Task TwoCallsAreConferencedOrTransferred()
		{
			var alice = await Alice();
			var bob = await Bob();
			var lobby = await Lobby();
			var (held, atBob) = await Connected(alice, bob, "1002");
			// Holding the first call before the second dial leaves the 1001 device with one held
			// call and one consult call.
			await Tele(alice).Hold(held);
			var (consult, atLobby) = await Connected(alice, lobby, "2000");
			await Tele(alice).Conference(held, consult);
			// The conference brings the held leg back to Connected2.
			await TestServer.Until(() => held.CallState == CallState.Connected2 && atLobby.CallState == CallState.Connected2);

			// It is held again because the conference set it back to Connected2.
			await Tele(alice).Hold(held);
			await Tele(alice).TransferComplete(held, consult);
			// After the transfer the 1001 hub is empty, the 2000 device's only call carries the
			// held call's HostId, and the 1002 side sees 2000 as the caller.
			await TestServer.Until(() => Tele(alice).CallHub.Calls.Length == 0 && OnlyCall(lobby)?.HostId == held.HostId && atBob.Caller.Number == "2000");
			Assert.Equal(CallState.Connected2, OnlyCall(lobby).CallState);
		}

		[Fact]
		public async Task FeatureCallSendsSetHookState()
		{
			var alice = await Alice();
			// The feature call returns null, and its effect shows only in the server's record for
			// 1001, whose GetString58() field becomes empty.
			Assert.Null(await Tele(alice).FeatureCall(new PreparedNumber("*55"), DialingEndpoint.Default));
			Assert.Equal("", server.Records[GetString168()].Single(d => d[GetString185()] == "1001")[GetString58()]);
		}

		[Fact]
		public async Task CallHistoryLeavesOutWhatDoesNotParse()
		{
			var alice = await Alice();
			var items = await ((CallHistoryFeature<UcServerDevice>)alice.GetFeature(FeatureType.CallHistory)).FetchCallHistory();
			// Only H2 and H1 come back, in that order.
			Assert.Equal(new[] { "H2", "H1" }, items.Select(i => i.Id));
			Assert.Equal(("Bob Jones", "1002", "1001"), (items[0].CallerContact.Name, items[0].CallerContact.Number, items[0].CalledContact.Number));
			Assert.Equal((CallDirection.Incoming, false, false, TimeSpan.Zero), (items[0].Direction, items[0].IsAnswered, items[0].IsExternal, items[0].Duration));
			Assert.Equal((CallDirection.Outgoing, true, true, TimeSpan.FromSeconds(65)), (items[1].Direction, items[1].IsAnswered, items[1].IsExternal, items[1].Duration));
			// The start time is written as local wall-clock time and converted with
			// ToUniversalTime, so the comparison holds in any time zone the test runs in.
			Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Local).ToUniversalTime(), items[1].StartTimeUtc);
		}

		[Fact]
		public async Task PeersAreListedFetchedAndMonitored()
		{
			var alice = await Alice();
			var bob = await Bob();
			var peers = (PeerFeature<UcServerDevice>)alice.GetFeature(FeatureType.Peer);
			var list = await peers.FetchPeers();
			Assert.Equal(new[] { "U1001", "U1002", "D2000" }, list.Select(p => p.Id));
			var lobby = await peers.FetchPeerById("D2000");
			Assert.Equal(("Lobby phone", InternalContactType.Device), (lobby.Contact.Name, ((InternalContact)lobby.Contact).Type));
			// Both user peers have a photo whose data starts with 0x89, while the device peer has
			// no profile and yields null.
			Assert.Equal(0x89, (await peers.FetchPeerProfile(list[0])).Photo.Data[0]);
			Assert.Equal(0x89, (await peers.FetchMyProfile()).Photo.Data[0]);
			Assert.Null(await peers.FetchPeerProfile(lobby));

			// Monitoring the 1002 peer is valid, and the dial to 1002 then fills its Info.Values,
			// which are read by string-table keys.
			Assert.Equal(MonitorResult.Valid, await peers.MonitorPeer(list[1]));
			await Dial(alice, "1002");
			await TestServer.Until(() => peers.GetMonitoredPeerById("U1002").Info.Values.Count > 0);
			var values = peers.GetMonitoredPeerById("U1002").Info.Values;
			Assert.Equal((HookState.L6, CallDirection.Incoming), (values[GetString60()], values[GetString59()]));
			Assert.Equal("1001", ((Contact)values[GetString65()]).Number);
			await peers.UnmonitorPeer(list[1]);
			// After unmonitoring, the peer is gone from the monitored set rather than kept as a
			// stale entry.
			Assert.Null(peers.GetMonitoredPeerById("U1002"));
		}

		[Fact]
		public async Task PeersAreListedOnlyForTheNamedDeviceId()
		{
			var device = new UcServerDevice();
			// Same account but device Id OTHER: the peer list comes back empty, so peers depend on
			// the Id given at Load.
			await device.Load(new() { Id = "OTHER", Host = "127.0.0.1", Port = server.Port, Username = "alice", Password = "alice-pw", Extension = "1001" });
			await TestServer.Until(() => device.IsReady);
			Assert.Empty(await ((PeerFeature<UcServerDevice>)device.GetFeature(FeatureType.Peer)).FetchPeers());
		}

		[Fact]
		public async Task DeviceUpdateReplacesTheDeviceState()
		{
			var alice = await Alice();
			var history = (CallHistoryFeature<UcServerDevice>)alice.GetFeature(FeatureType.CallHistory);
			await Tele(alice).FeatureCall(new PreparedNumber("*55"), DialingEndpoint.Default);
			// The round trip lets the device update that followed the reply arrive first.
			await history.FetchCallHistory();
			// The count stays two after the device update has replaced the device state.
			Assert.Equal(2, (await history.FetchCallHistory()).Length);
		}

		[Fact]
		public async Task EmptyNumberIsRefused()
		{
			var alice = await Alice();
			var empty = new PreparedNumber("");
			// Empty numbers raise InvalidOperationException, a different type from the UcException
			// of server refusals, for dial, pickup and deflect alike.
			await Assert.ThrowsAsync<InvalidOperationException>(() => Dial(alice, ""));
			await Assert.ThrowsAsync<InvalidOperationException>(() => Tele(alice).PickupCall(empty, DialingEndpoint.Default));
			var call = await Dial(alice, "2000");
			await Assert.ThrowsAsync<InvalidOperationException>(() => Tele(alice).Deflect(call, empty));
			// Only the 2000 call is left, since the refused pickup and deflect changed nothing in
			// the hub.
			Assert.Single(Tele(alice).CallHub.Calls);
		}

		[Fact]
		public void QueuedCallOffersTransfer()
		{
			// No Load happens here: the hub of a fresh device is fed directly through UpdateCall
			// to check which actions each state offers.
			var tele = Tele(new UcServerDevice());
			var queued = tele.CallHub.UpdateCall(new CallUpdateInfo("q", CallState.Queued), UpdateCallAction.None);
			var held = tele.CallHub.UpdateCall(new CallUpdateInfo("h", CallState.Held1), UpdateCallAction.None);
			Assert.True(queued.Actions.HasFlag(CallAction.Transfer));
			Assert.False(held.Actions.HasFlag(CallAction.Transfer));
		}
	}
}
