// Stand-in for the host's framework (UC.Common): the device features and what they hand to the
// host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Graphics;

namespace UC.Common.Device.Features
{
	public interface ITelephonyFeature : IFeature
	{
		CallHub CallHub { get; }

		Call CreateCall(CallUpdateInfo info);
	}

	/// <summary>
	/// The host's make-call, answer and unhold calls reach the Inner* overrides.
	/// </summary>
	public abstract class TelephonyFeature<T> : ITelephonyFeature where T : DeviceBase
	{
		protected TelephonyFeature(T device)
		{
			Device = device;
			CallHub = new CallHub(this);
		}

		public T Device { get; }
		public CallHub CallHub { get; }

		public abstract Call CreateCall(CallUpdateInfo info);

		public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null) => InnerMakeCallAsync(destination, dialingEndpoint, origin);

		public Task Answer(Call call, DialingEndpoint dialingEndpoint) => InnerAnswer(call, dialingEndpoint);

		public Task Unhold(Call call) => InnerUnhold(call);

		protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);
		protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);
		protected abstract Task InnerUnhold(Call call);
		public abstract Task Conference(Call heldcall, Call consultcall);
		public abstract Task Deflect(Call call, PreparedNumber destination);
		public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
		public abstract Task Hangup(Call call);
		public abstract Task Hold(Call call);
		public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
		public abstract Task SendDigits(Call call, string digits);
		public abstract Task TransferComplete(Call heldcall, Call consultcall);
	}

	public abstract class CallHistoryFeature<T> : IFeature where T : DeviceBase
	{
		protected CallHistoryFeature(T device)
		{
			Device = device;
		}

		public T Device { get; }

		public abstract Task<CallHistoryItem[]> FetchCallHistory();
	}

	public class CallHistoryItem
	{
		public CallHistoryItem(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public Contact CallerContact { get; set; }
		public Contact CalledContact { get; set; }
		public CallDirection Direction { get; set; }
		public TimeSpan Duration { get; set; }
		public bool IsAnswered { get; set; }
		public bool IsExternal { get; set; }
		public DateTime StartTimeUtc { get; set; }
	}

	public enum MonitorResult
	{
		Valid,
		Invalid,
		Detached
	}

	public class Peer
	{
		public Peer(IFeature feature, string id, Contact contact, PeerProfile profile, string status, bool isFavourite, string group)
		{
			Id = id;
			Contact = contact;
			Status = status;
		}

		public string Id { get; }
		public Contact Contact { get; }
		public string Status { get; }
	}

	public class PeerProfile
	{
		public RawImage Photo { get; set; }
	}

	public class PeerInfo
	{
		public Dictionary<string, object> Values { get; } = new();

		/// <summary>
		/// Takes each given value by key; a key left out keeps its value.
		/// </summary>
		public void UpdateFrom(Dictionary<string, object> values)
		{
			foreach (var pair in values)
			{
				Values[pair.Key] = pair.Value;
			}
		}
	}

	public class MonitoredPeer
	{
		public MonitoredPeer(Peer peer)
		{
			Peer = peer;
		}

		public Peer Peer { get; }
		public PeerInfo Info { get; } = new();
	}

	/// <summary>
	/// The host's monitor and unmonitor calls reach the Inner* overrides; a Valid result keeps a
	/// MonitoredPeer.
	/// </summary>
	public abstract class PeerFeature<T> : IFeature, IDisposable where T : DeviceBase
	{
		private readonly ConcurrentDictionary<string, MonitoredPeer> _monitored = new();

		protected PeerFeature(T device)
		{
			Device = device;
		}

		public T Device { get; }

		public virtual int PeerCacheInterval => 0;

		public abstract Task<Peer> FetchPeerById(string id);
		public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);
		public abstract Task<PeerProfile> FetchMyProfile();
		public abstract Task<Peer[]> FetchPeers();
		protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);
		protected abstract Task InnerUnmonitorPeer(Peer peer);

		public async Task<MonitorResult> MonitorPeer(Peer peer)
		{
			var result = await InnerMonitorPeer(peer);
			if (result == MonitorResult.Valid)
			{
				_monitored[peer.Id] = new MonitoredPeer(peer);
			}
			return result;
		}

		public async Task UnmonitorPeer(Peer peer)
		{
			await InnerUnmonitorPeer(peer);
			_monitored.TryRemove(peer.Id, out _);
		}

		public MonitoredPeer GetMonitoredPeerById(string id) => _monitored.TryGetValue(id, out var peer) ? peer : null;

		public void Dispose() => _monitored.Clear();
	}
}
