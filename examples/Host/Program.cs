// The start: does the host's part. Signs in through UcServerProvider, loads a UcServerDevice with
// the first device profile, makes a call when a number is given, prints the call history and the
// peers, and unloads.
// Usage: Host SERVER:PORT USERNAME PASSWORD [NUMBER]
using System;
using System.Linq;
using System.Threading.Tasks;
using Device.UcServer;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Device.Json;
using UC.Common.Extensions;

// Runs the host's steps strictly in order with one set of credentials: account queries on the
// provider, then a device built from the first device profile. Only the licence request is
// guarded: its failure prints the exception and returns exit code 1, while a failure in any later
// step ends the program with that exception. After loading, the program blocks until the device's
// first ready-state change and uses the device's features only if that change reports ready.
// Unload runs whether or not the device became ready.
var credentials = new LoginCredentials { Server = args[0], Username = args[1], Password = args[2] };
var provider = new UcServerProvider();
License[] licences;
try
{
	licences = await provider.GetLicences(credentials, UcServerProvider.ProviderId);
}
catch (Exception ex)
{
	Console.WriteLine($"Sign-in failed: {ex.GetType().Name}: {ex.Message}");
	return 1;
}
Console.WriteLine($"Licences: {licences.Length} [{string.Join(", ", licences.Select(l => l.Name))}]");
var user = await provider.GetUserProfile(credentials);
Console.WriteLine($"User: {user.UserId} {user.Name}, {user.Department}, {user.Email}, internal {user.InternalTel}, external {user.ExternalTel}");
foreach (var policy in await provider.GetPolicies(credentials, null))
{
	Console.WriteLine($"Policy: {policy.Id} {policy.PolicyFeature} {(policy.IsActive ? "active" : "inactive")}");
}
var profiles = await provider.GetDeviceProfiles(credentials);
foreach (var p in profiles)
{
	Console.WriteLine($"Device profile: {p.Id} {p.DeviceClass} extension {p.Extension}");
}

// An empty profile list throws IndexOutOfRangeException here.
var profile = profiles[0];
// Splits at the last colon, so "server:5060" gives host "server" and port 5060. A text with no
// colon, or with a non-numeric port, gives port -1, which the load info below passes on as null.
profile.Server.ExtractHostPort(out var host, out var port);
var device = new UcServerDevice();
var readyState = new TaskCompletionSource();
device.ReadyStateChanged += (s, e) =>
{
	Console.WriteLine($"Ready: {device.IsReady}, hook state {device.HookState}");
	// TrySetResult means any later ready-state change is ignored. SetResult would throw on the
	// second call.
	readyState.TrySetResult();
};
await device.Load(new DeviceLoadInfo
{
	Id = "YOUR_DEVICE_ID",
	Host = host,
	Port = port < 0 ? null : port,
	Username = profile.Username,
	Password = profile.Password,
	Extension = profile.Extension,
	CustomData = profile.CustomData ?? new()
});
// There is no timeout: if ReadyStateChanged is never raised, this waits forever.
await readyState.Task;

if (device.IsReady)
{
	Console.WriteLine($"Owner: {device.OwnerContactInt.Name} {device.OwnerContactInt.Number}, external {device.OwnerContactExt.Name}");
	if (args.Length > 3)
	{
		var telephony = (TelephonyFeature<UcServerDevice>)device.GetFeature(FeatureType.None);
		// Subscribing before MakeCallAsync lets the call's earliest updates print too.
		telephony.CallHub.CallChanged += (s, c) => Console.WriteLine($"Call {c.HostId}: {c.CallState} {c.Direction} {c.Caller?.Number} -> {c.Called?.Number}");
		var call = await telephony.MakeCallAsync(new PreparedNumber(args[3]), DialingEndpoint.Default);
		await Task.Delay(2000);
		await telephony.Hangup(call);
		await Task.Delay(500);
	}
	var history = (CallHistoryFeature<UcServerDevice>)device.GetFeature(FeatureType.CallHistory);
	foreach (var item in await history.FetchCallHistory())
	{
		Console.WriteLine($"History: {item.StartTimeUtc:u} {item.Direction} {item.CallerContact.Number} -> {item.CalledContact.Number}, {item.Duration}, answered {item.IsAnswered}, external {item.IsExternal}");
	}
	var peers = (PeerFeature<UcServerDevice>)device.GetFeature(FeatureType.Peer);
	foreach (var peer in await peers.FetchPeers())
	{
		Console.WriteLine($"Peer: {peer.Id} {peer.Contact.Name} {peer.Contact.Number} {peer.Status}");
	}
}
await device.Unload(false);
Console.WriteLine($"Unloaded: ready {device.IsReady}, hook state {device.HookState}");
return 0;
