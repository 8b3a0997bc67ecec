/*
 * Tests UcServerProvider queries against a server from TestServer.Start: licences, device
 * profiles, user profiles, policies, configuration items and the exception raised on a failed
 * sign-in. Each request gets credentials built from the server's port. Several tests edit
 * server.Records between calls to change what the next request returns.
 */
using System.Linq;
using System.Threading.Tasks;
using Device.UcServer.Client.Exception;
using UC.Common;
using UC.Common.Core;
using UC.Common.Exceptions;
using UcServer;
using Xunit;
using static Localization.StringTable;

namespace Device.UcServer.Tests
{
	public class ProviderTests
	{
		/// <summary>
		/// xUnit constructs the class once per test, so each test gets a fresh server whose records
		/// it may change.
		/// </summary>
		private readonly Server server = TestServer.Start();

		/// <summary>
		/// The server is passed as host:port text built from the test server's port.
		/// </summary>
		private LoginCredentials Credentials(string username, string password) => new() { Server = "127.0.0.1:" + server.Port, Username = username, Password = password };

		[Fact]
		public async Task LicencesTakeTheFirstResourceWithAPositiveCount()
		{
			// With the resource records as the server starts, no licence is returned.
			Assert.Empty(await new UcServerProvider().GetLicences(Credentials("alice", "alice-pw"), UcServerProvider.ProviderId));

			var resources = server.Records[GetString217()];
			resources.Single(r => r[GetString218()] == GetString88())[GetString90()] = "1";
			resources.Single(r => r[GetString218()] == GetString89())[GetString90()] = "2";
			// With counts 1 and 2 set on two resources, a single licence comes back, taken from
			// the GetString88() resource with count 1 rather than the larger count.
			var licence = Assert.Single(await new UcServerProvider().GetLicences(Credentials("alice", "alice-pw"), UcServerProvider.ProviderId));
			Assert.Equal((GetString88(), GetString88(), 1), (licence.Id, licence.Name, licence.Count));
		}

		[Fact]
		public async Task DeviceProfilesOnlyForNumbersThatAreSet()
		{
			var alice = await new UcServerProvider().GetDeviceProfiles(Credentials("alice", "alice-pw"));
			Assert.Equal(new[] { (GetString99(), "1001"), (GetString100(), "1001") }, alice.Select(p => (p.Id, p.Extension)));
			// The account's own username, password and server text are copied into each profile.
			Assert.Equal(("alice", "alice-pw", "127.0.0.1:" + server.Port), (alice[0].Username, alice[0].Password, alice[0].Server));
			Assert.True(alice[0].CustomData.ContainsKey(GetString80()));

			var bob = await new UcServerProvider().GetDeviceProfiles(Credentials("bob", "bob-pw"));
			// The 1002 account gets one Network and one ISDN profile, each with its own id.
			Assert.Equal(new[] { (GetString99(), "1002", DeviceClass.Network), (GetString101(), "1002", DeviceClass.ISDN) }, bob.Select(p => (p.Id, p.Extension, p.DeviceClass)));
		}

		[Fact]
		public async Task UserProfileTakesTheExternalNumberFromTheDeskEquipment()
		{
			var alice = await new UcServerProvider().GetUserProfile(Credentials("alice", "alice-pw"));
			Assert.Equal(("U1001", "Alice Smith", "Sales", "alice@example.com", "1001"), (alice.UserId, alice.Name, alice.Department, alice.Email, alice.InternalTel));
			// The external number is the desk equipment's number with the GetString94() prefix.
			Assert.Equal(GetString94() + "+442079460001", alice.ExternalTel);

			Assert.Equal("+442079460002", (await new UcServerProvider().GetUserProfile(Credentials("bob", "bob-pw"))).ExternalTel);
			server.Records[GetString179()].Single(u => u[GetString53()] == "U1002")[GetString91()] = "";
			// Once the user record's GetString91() field is cleared, the 1002 account's external
			// number also gets the GetString94() prefix instead of the bare number.
			Assert.Equal(GetString94() + "+442079460002", (await new UcServerProvider().GetUserProfile(Credentials("bob", "bob-pw"))).ExternalTel);
		}

		[Fact]
		public async Task PoliciesFollowTheirPolicyValues()
		{
			// A first load that fails at the policy request is made again by the next call.
			var provider = new UcServerProvider();
			var records = server.Records[GetString193()];
			// An empty GetString193() set makes the first policy load fail; after the records are
			// restored, the same provider instance loads successfully.
			server.Records[GetString193()] = new();
			await Assert.ThrowsAsync<UcException>(() => provider.GetPolicies(Credentials("alice", "alice-pw"), null));
			server.Records[GetString193()] = records;
			var policies = await provider.GetPolicies(Credentials("alice", "alice-pw"), null);
			// Twelve policies are expected, in server order, each with IsActive taken from its
			// policy value.
			Assert.Equal(
				new[] { true, false, true, true, true, true, false, true, false, false, true, false },
				policies.Select(p => p.IsActive));
			Assert.Equal(ControlledFeature.StopRecordOnCallEnd, policies.Single(p => p.Id == GetString107()).PolicyFeature);
		}

		[Fact]
		public void ConfigurationItemsAreAddedOnceAndListed()
		{
			var provider = new UcServerProvider();
			var item = provider.GetOrAddItem("Configurator.LastLocation", "HQ");
			// A second GetOrAddItem with the same key returns the existing item, keeps the value
			// HQ, and Items holds it only once.
			Assert.Same(item, provider.GetOrAddItem("Configurator.LastLocation", "Branch"));
			Assert.Equal("HQ", item.Value);
			Assert.Equal(new[] { item }, provider.Items);
		}

		[Fact]
		public async Task SignInFailureOfAuthenticationOnly()
		{
			// A wrong password becomes AuthoritiveFailureException of type CantConnectAuth, with
			// the UcException as its inner exception.
			var ex = await Assert.ThrowsAsync<AuthoritiveFailureException>(() => new UcServerProvider().GetUserProfile(Credentials("alice", "wrong")));
			Assert.Equal(AuthoritiveFailureException.FailureType.CantConnectAuth, ex.Type);
			Assert.IsType<UcException>(ex.InnerException);

			// Clearing the GetString193() records makes the request fail for a reason other than
			// authentication, which stays a plain UcException.
			server.Records[GetString193()].Clear();
			await Assert.ThrowsAsync<UcException>(() => new UcServerProvider().GetUserProfile(Credentials("alice", "alice-pw")));
		}
	}
}
