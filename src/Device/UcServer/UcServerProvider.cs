/*
 * Serves user, device-profile, license, policy and configuration queries from a single server
 * session. Each data method first awaits PrepareAsync, which runs under an async lock and, only
 * while no user packet is cached, connects, logs in and stores the user packet, the policy packet
 * and the first resource with a positive count in fields. Later calls reuse that cache whatever
 * credentials they pass. The query methods then map fields of the cached packets onto result
 * objects, while configuration members work on an in-memory key/value dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;
using Device.UcServer.Client;

namespace Device.UcServer
{
	public class UcServerProvider : IProfileProvider, IProvider, ILicenseProvider, IConfigurationProvider, IPolicyProvider
	{
		public string Id => Localization.StringTable.GetString38();

		public const string ProviderId = "UcServerProvider";

		public const string PrimaryId = "primary";
		public const string SecondId = "second";
		public const string MobileId = "mobile";

		internal const string LicenceId = "UcServerLicense";

		/// <summary>
		/// Cached user packet; null means not yet loaded, which is the only condition under which
		/// PrepareAsync contacts the server.
		/// </summary>
		private DbPacket _myinfo;
		private DbPacket _mypolicy;

		/// <summary>
		/// Name of the first resource whose count was above zero, or null when none was, in which
		/// case GetLicences returns an empty array.
		/// </summary>
		private string _primary;

		public async Task<License[]> GetLicences(LoginCredentials credentials, string providerId)
		{
			await PrepareAsync(credentials);

			// With no licensed resource there is nothing to report, so the map lookup below is
			// skipped.
			if (_primary.IsNullOrEmpty())
				return new License[0];

			// The display title from the branding map is preferred, and the raw resource name is
			// used when the title is null; the single license reports a count of 1.
			string primaryTitle = Branding.Branding.License.LicensesMap.Value[_primary];
			string primaryKey = primaryTitle ?? _primary;

			return new[]
			{
				new License(primaryKey, primaryKey, 1)
			};
		}

		private async Task PrepareAsync(LoginCredentials credentials)
		{
			// Holding the lock makes concurrent callers wait, so a second caller finds _myinfo
			// already set and skips the login instead of repeating it.
			using var _ = await _lock.LockAsync();

			if (_myinfo == null)
			{
				credentials.Server.ExtractHostPort(out var host, out var port);
				// A negative port from the parse falls back to UcClient.DefaultPort.
				if (port < 0)
					port = UcClient.DefaultPort;

				using (var client = new UcClient())
				{
					try
					{
						client.Host = host;
						client.Port = port;
						await client.Connect();
						await client.Login(Localization.StringTable.GetString85(), credentials.Username, credentials.Password);
						_myinfo = await client.GetMyUser();
						_mypolicy = await client.GetPolicy(_myinfo[Localization.StringTable.GetString86()]);

						// The resources are tried in this order and the loop stops at the first
						// whose count parses above zero. For example, if the first reports 0 and
						// the second reports 2, _primary becomes the second name. A failed request
						// or unparsable count is swallowed and the next one is tried.
						var lics = new string[] { Localization.StringTable.GetString87(), Localization.StringTable.GetString88(), Localization.StringTable.GetString89() };
						foreach (var lic in lics)
						{
							try
							{
								var result = await client.RequestResource(lic);
								if (int.Parse(result[Localization.StringTable.GetString90()]) > 0)
								{
									_primary = lic;
									break;
								}
							}
							catch
							{ }
						}

						// When the field later read as ExternalTel is empty but the field used as
						// InternalTel and mobile extension is set, the device and then its
						// equipment are fetched. One name field is used, with a second as
						// fallback, and it is stored back into the cached packet with a prefix.
						if (_myinfo != null && _myinfo[Localization.StringTable.GetString91()].IsNullOrEmpty() && !_myinfo[Localization.StringTable.GetString92()].IsNullOrEmpty())
						{
							var packet = await client.GetDevice(_myinfo[Localization.StringTable.GetString92()]);
							packet = await client.GetEquipment(packet[Localization.StringTable.GetString81()]);
							var name = packet[Localization.StringTable.GetString82()];
							if (name.IsNullOrEmpty())
								name = packet[Localization.StringTable.GetString93()];
							_myinfo[Localization.StringTable.GetString91()] = $"{Localization.StringTable.GetString94()}{name}";
						}
					}
					catch (Exception ex)
					{
						// The first exception on any step lands here; _myinfo is cleared, so a
						// partial load is made again on the next call.
						_myinfo = null;
						Logger.Exception(ex, Localization.StringTable.GetString95(), Localization.StringTable.GetString96(), 100);

						// If a message in the inner-exception chain matches the looked-up text,
						// ignoring case, the error is rethrown as an authentication failure
						// wrapping that inner exception; otherwise the original exception
						// propagates unchanged.
						var failure = ex.EnumerateInnerExceptions().FirstOrDefault(x => x.Message.Equals(Localization.StringTable.GetString84(), StringComparison.OrdinalIgnoreCase));
						if (failure != null)
							throw new AuthoritiveFailureException(AuthoritiveFailureException.FailureType.CantConnectAuth, failure);

						throw;
					}
					finally
					{
						// Runs on success and failure alike, before any exception leaves the
						// method; the using block then disposes the client.
						await client.Disconnect();
					}
				}
			}
		}

		/// <summary>
		/// Guards every read and write of the cached fields performed by PrepareAsync.
		/// </summary>
		private readonly AsyncLock _lock = new AsyncLock();

		public async Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials)
		{
			await PrepareAsync(credentials);

			var profiles = new System.Collections.Generic.List<DeviceProfile>();

			// Each non-empty field yields one profile, added in the order mobile, primary, second,
			// so a user with none of them gets an empty array.
			var mobile = _myinfo[Localization.StringTable.GetString92()];
			var primary = _myinfo[Localization.StringTable.GetString97()];
			var second = _myinfo[Localization.StringTable.GetString98()];

			if (!mobile.IsNullOrEmpty())
			{
				// Only this profile carries custom data, holding _primary, which may be null when
				// no resource was licensed.
				profiles.Add(new DeviceProfile(Localization.StringTable.GetString99())
				{
					DeviceClass = DeviceClass.Network,
					DeviceType = DeviceType.USBSound,
					Extension = mobile,
					Server = credentials.Server,
					Username = credentials.Username,
					Password = credentials.Password,
					DeviceName = mobile,
					CustomData = new Dictionary<string, string> { { Localization.StringTable.GetString80(), _primary } }
				});
			}

			if (!primary.IsNullOrEmpty())
			{
				profiles.Add(new DeviceProfile(Localization.StringTable.GetString100())
				{
					DeviceClass = DeviceClass.Network,
					DeviceType = DeviceType.USBSound,
					Extension = primary,
					Server = credentials.Server,
					Username = credentials.Username,
					Password = credentials.Password,
					DeviceName = primary
				});
			}

			if (!second.IsNullOrEmpty())
			{
				profiles.Add(new DeviceProfile(Localization.StringTable.GetString101())
				{
					DeviceClass = DeviceClass.ISDN,
					DeviceType = DeviceType.USBSound,
					Extension = second,
					Server = credentials.Server,
					Username = credentials.Username,
					Password = credentials.Password,
					DeviceName = second
				});
			}

			return profiles.ToArray();
		}

		public Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword)
		{
			throw new NotSupportedException();
		}

		public async Task<UserProfile> GetUserProfile(LoginCredentials credentials)
		{
			await PrepareAsync(credentials);

			// The ExternalTel field may hold the value PrepareAsync built from the equipment name
			// rather than one sent by the server.
			var up = new UserProfile
			{
				Department = _myinfo[Localization.StringTable.GetString5()],
				Email = _myinfo[Localization.StringTable.GetString4()],
				ExternalTel = _myinfo[Localization.StringTable.GetString91()],
				InternalTel = _myinfo[Localization.StringTable.GetString92()],
				Name = _myinfo[Localization.StringTable.GetString3()],
				UserId = _myinfo[Localization.StringTable.GetString53()],
			};

			return up;
		}

		public KeyValueItem GetOrAddItem(string key, string defaultValue = null)
		{
			return _items.GetOrAddItem(key, defaultValue);
		}

		public Task InitializeConfig(LoginCredentials creds, string providerId)
		{
			return Task.CompletedTask;
		}

		public IEnumerable<KeyValueItem> Items => _items.Values;

		public Task SaveConfig()
		{
			return Task.CompletedTask;
		}

		public Task DiscardChanges()
		{
			return Task.CompletedTask;
		}

		public async Task<Policy[]> GetPolicies(LoginCredentials credentials, string partnerId)
		{
			await PrepareAsync(credentials);

			// Twelve policies are built. The three recording-automation features read the same
			// policy entry, as do the two caller-ID features, so each group is always on or off
			// together.
			var policies = new System.Collections.Generic.List<Policy>
			{
				new Policy { Id = Localization.StringTable.GetString102(), PolicyFeature = ControlledFeature.CallMonitoring, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString102()])},
				new Policy { Id = Localization.StringTable.GetString103(), PolicyFeature = ControlledFeature.Record, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString103()])},
				new Policy { Id = Localization.StringTable.GetString104(), PolicyFeature = ControlledFeature.ServerSpeedDial, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString104()])},
				new Policy { Id = Localization.StringTable.GetString105(), PolicyFeature = ControlledFeature.StartRecordOnCallStart, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString106()])},
				new Policy { Id = Localization.StringTable.GetString107(), PolicyFeature = ControlledFeature.StopRecordOnCallEnd, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString106()])},
				new Policy { Id = Localization.StringTable.GetString108(), PolicyFeature = ControlledFeature.PauseRecordOnHold, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString106()])},
				new Policy { Id = Localization.StringTable.GetString109(), PolicyFeature = ControlledFeature.GetVoiceMailInfo, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString109()])},
				new Policy { Id = Localization.StringTable.GetString110(), PolicyFeature = ControlledFeature.SetMessageWaiting, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString110()])},
				new Policy { Id = Localization.StringTable.GetString111(), PolicyFeature = ControlledFeature.ChangeCallerId, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString112()])},
				new Policy { Id = Localization.StringTable.GetString113(), PolicyFeature = ControlledFeature.ChangeCallerIdOnCallStart, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString112()])},
				new Policy { Id = Localization.StringTable.GetString114(), PolicyFeature = ControlledFeature.ConnectToUci, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString114()])},
				new Policy { Id = Localization.StringTable.GetString115(), PolicyFeature = ControlledFeature.GetCustomerInfo, IsActive = IsTrue(_mypolicy[Localization.StringTable.GetString115()])},
			}.ToArray();

			return policies;
		}

		/// <summary>
		/// A missing or empty entry counts as true, so a feature is active unless the policy packet
		/// holds a value; non-empty values are judged by UcServerDevice.IsTrue.
		/// </summary>
		private bool IsTrue(string s)
		{
			if (s.IsNullOrEmpty())
				return true;

			return UcServerDevice.IsTrue(s);
		}

		/// <summary>
		/// Backing store for Items and GetOrAddItem; it lives only in memory, and SaveConfig and
		/// DiscardChanges leave it as it is.
		/// </summary>
		private readonly KeyValueItemDictionary _items = new KeyValueItemDictionary();

		public event EventHandler ConfigurationChanged;
		public event EventHandler PoliciesChanged;
	}
}
