// Stand-in for the host's framework (UC.Common): the sign-in provider's types, and the host's
// branding.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace UC.Common.Core
{
	public interface IProvider
	{
		string Id { get; }
	}

	public interface ILicenseProvider : IProvider
	{
		Task<License[]> GetLicences(LoginCredentials credentials, string providerId);
	}

	public interface IProfileProvider : IProvider
	{
		Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
		Task<UserProfile> GetUserProfile(LoginCredentials credentials);
		Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword);
	}

	public interface IConfigurationProvider : IProvider
	{
		IEnumerable<KeyValueItem> Items { get; }
		KeyValueItem GetOrAddItem(string key, string defaultValue = null);
		Task InitializeConfig(LoginCredentials creds, string providerId);
		Task SaveConfig();
		Task DiscardChanges();
		event EventHandler ConfigurationChanged;
	}

	public interface IPolicyProvider : IProvider
	{
		Task<Policy[]> GetPolicies(LoginCredentials credentials, string partnerId);
		event EventHandler PoliciesChanged;
	}

	public class LoginCredentials
	{
		public string Server { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class License
	{
		public License(string id, string name, int count)
		{
			Id = id;
			Name = name;
			Count = count;
		}

		public string Id { get; }
		public string Name { get; }
		public int Count { get; }
	}

	public class UserProfile
	{
		public string Department { get; set; }
		public string Email { get; set; }
		public string ExternalTel { get; set; }
		public string InternalTel { get; set; }
		public string Name { get; set; }
		public string UserId { get; set; }
	}

	public class DeviceProfile
	{
		public DeviceProfile(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public DeviceClass DeviceClass { get; set; }
		public DeviceType DeviceType { get; set; }
		public string Extension { get; set; }
		public string Server { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string DeviceName { get; set; }
		public Dictionary<string, string> CustomData { get; set; }
	}

	public enum ControlledFeature
	{
		CallMonitoring,
		Record,
		ServerSpeedDial,
		StartRecordOnCallStart,
		StopRecordOnCallEnd,
		PauseRecordOnHold,
		GetVoiceMailInfo,
		SetMessageWaiting,
		ChangeCallerId,
		ChangeCallerIdOnCallStart,
		ConnectToUci,
		GetCustomerInfo
	}

	public class Policy
	{
		public string Id { get; set; }
		public ControlledFeature PolicyFeature { get; set; }
		public bool IsActive { get; set; }
	}

	public class KeyValueItem
	{
		public KeyValueItem(string key, string value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; }
		public string Value { get; set; }
	}

	public class KeyValueItemDictionary : ConcurrentDictionary<string, KeyValueItem>
	{
		public KeyValueItem GetOrAddItem(string key, string defaultValue) => GetOrAdd(key, k => new KeyValueItem(k, defaultValue));
	}
}

namespace UC.Common.Exceptions
{
	public class AuthoritiveFailureException : Exception
	{
		public enum FailureType
		{
			CantConnectAuth
		}

		public AuthoritiveFailureException(FailureType type, Exception inner) : base(inner.Message, inner)
		{
			Type = type;
		}

		public FailureType Type { get; }
	}
}

namespace Branding.Branding
{
	public static class License
	{
		/// <summary>
		/// Licence titles by resource name; a name without a title reads as null. The stand-in's
		/// branding has no titles.
		/// </summary>
		public static readonly Lazy<StringDictionary> LicensesMap = new(() => new StringDictionary());
	}
}
