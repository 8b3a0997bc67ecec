/*
 * Exercises the client from TestServer.Client against a new server from TestServer.Start in every
 * test. The areas covered are contact search and changes, user profiles and pictures, failure
 * replies raised as UcException, and the Sent, Received and Packet events. Each test awaits a
 * client call, then reads reply fields by keys from the StringTable getters, using SubPacket to
 * reach nested packets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Device.UcServer.Client.EventArgs;
using Device.UcServer.Client.Exception;
using Xunit;
using static Localization.StringTable;

namespace Device.UcServer.Tests
{
	public class ClientTests
	{
		[Fact]
		public async Task ContactsAreSearchedReadCreatedUpdatedAndDeleted()
		{
			// The using declaration disposes the client when the test ends, even when an assertion
			// fails.
			using var client = await TestServer.Client(TestServer.Start());
			// The search result is the sub-packet under GetString235(), reduced to each entry's
			// GetString122() value; Assert.Equal compares the sequences element by element, so
			// order matters.
			var found = (await client.FetchContacts("acme", "", "")).SubPacket(GetString235()).Select(c => c[GetString122()]);
			Assert.Equal(new[] { "Carol White", "Erin Green" }, found);
			Assert.Equal("Globex", (await client.GetContact("C2"))[GetString123()]);

			// The create reply carries the new id in a sub-packet, and that id is reused for every
			// later read, update and delete.
			string id = (await client.CreateOrUpdateContact(contactName: "Frank Black", phone1: "+442079460400")).SubPacket(GetString178())[GetString53()];
			Assert.Equal("+442079460400", (await client.GetContact(id))[GetString125()]);
			// Passing the id as the first argument makes this an update of the same contact, which
			// the next read checks through the company field.
			await client.CreateOrUpdateContact(id, contactName: "Frank Black", companyName: "Initech");
			Assert.Equal("Initech", (await client.GetContact(id))[GetString123()]);
			// Three-byte characters over many reads: some are cut between two of them.
			string name = new string('€', 20000);
			// 20000 three-byte characters make 60000 bytes, and only an exact string match on the
			// read-back proves that no character was lost at a read boundary.
			await client.CreateOrUpdateContact(id, contactName: name);
			Assert.Equal(name, (await client.GetContact(id))[GetString122()]);
			await client.DeleteContact(id);
			// Reading a deleted id is reported as UcException, not as an empty packet.
			await Assert.ThrowsAsync<UcException>(() => client.GetContact(id));
		}

		[Fact]
		public async Task UserProfileAndPictureById()
		{
			using var client = await TestServer.Client(TestServer.Start());
			Assert.Equal("Bob Jones", (await client.GetUserProfile("U1002"))[GetString2()]);
			Assert.Equal("U1001", (await client.GetMyUserProfile())[GetString195()]);
			// Only the first four bytes are compared: 0x89 followed by ASCII P, N, G, which is how
			// a PNG file begins.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await client.GetPicture("alice.png")).Data.Take(4));
		}

		[Fact]
		public async Task FailureReplyBecomesUcExceptionWithServerMessageAndPacket()
		{
			var server = TestServer.Start();
			// A wrong password already fails inside TestServer.Client, so the exception comes from
			// the connect step itself.
			var ex = await Assert.ThrowsAsync<UcException>(() => TestServer.Client(server, "alice", "wrong"));
			Assert.Equal(GetString84(), ex.Message);
			Assert.Equal(GetString84(), ex.Packet[GetString47()]);

			using var client = await TestServer.Client(server);
			ex = await Assert.ThrowsAsync<UcException>(() => client.GetContact("C9"));
			// The message is checked only against the packet's own field, so any server wording
			// passes.
			Assert.Equal(ex.Packet[GetString47()], ex.Message);
			Assert.NotEqual(GetString45(), ex.Packet[GetString44()]);
		}

		[Fact]
		public async Task EventsCarrySentAndReceivedDataAndUnsolicitedPackets()
		{
			using var client = await TestServer.Client(TestServer.Start());
			var sent = new List<string>();
			var received = new List<string>();
			var packets = new List<UcPacketEventArgs>();
			// The handlers are attached after sign-in, so sent[0] is the monitor request and
			// sent[1] the SETHOOKSTATE command.
			client.Sent += (s, e) => sent.Add(Encoding.UTF8.GetString(e.Buffer));
			client.Received += (s, e) => received.Add(Encoding.UTF8.GetString(e.Buffer));
			client.Packet += (s, e) => packets.Add(e);

			Assert.Equal("ONLINE", (await client.MonitorDevice("1001", GetString8()))[GetString58()]);
			await client.SendCommand("", "SETHOOKSTATE", "", GetString58(), "DND");
			// Waits for the first Packet event, which must be the update caused by the hook-state
			// command.
			await TestServer.Until(() => packets.Count == 1);
			Assert.Equal(GetString8(), packets[0].Packet[GetString7()]);
			Assert.Equal("DND", packets[0].Packet.SubPacket(GetString11())[GetString58()]);
			Assert.Contains("SETHOOKSTATE", sent[1]);
			// Received buffers are joined because one reply may span several Received events.
			Assert.Contains("DND", string.Concat(received));
		}
	}
}
