// Stand-in for the host's framework (UC.Common): the device base that the host loads, its calls
// and the call hub.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Device.Features;
using UC.Common.Device.Json;
using UC.Common.Logging;
using UC.Common.Specialized;

namespace UC.Common
{
	public enum DeviceType
	{
		Static,
		USBSound
	}

	public enum DeviceClass
	{
		Network,
		ISDN
	}

	public enum HookState
	{
		Unknown,
		L1,
		L2,
		L3,
		L4,
		L5,
		L6,
		L7,
		L8,
		L9
	}

	public enum CallState
	{
		Unknown,
		None,
		Idle,
		Dialing,
		Ringing,
		Offered,
		Alerting1,
		Alerting2,
		Connected1,
		Connected2,
		Online,
		Held1,
		Held2,
		Waiting,
		Queued,
		St3,
		St7,
		St9
	}

	public enum CallDirection
	{
		Unknown,
		Incoming,
		Outgoing,
		Internal
	}
}

namespace UC.Common.Specialized
{
	[Flags]
	public enum CallAction
	{
		None = 0,
		Transfer = 1
	}
}

namespace UC.Common.Device.Json
{
	/// <summary>
	/// What the host hands to a device when it loads it.
	/// </summary>
	public class DeviceLoadInfo
	{
		public string Id { get; set; }
		public string Host { get; set; }
		public long? Port { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Extension { get; set; }
		public Dictionary<string, string> CustomData { get; set; } = new();
	}
}

namespace UC.Common.Device
{
	[AttributeUsage(AttributeTargets.Class)]
	public class DeviceDescriptionAttribute : Attribute
	{
		public DeviceDescriptionAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public DeviceType DeviceType { get; set; }
	}

	public enum FeatureType
	{
		None,
		CallHistory,
		Peer
	}

	public interface IFeature
	{
	}

	public class KeepAliveState
	{
		public KeepAliveState(object initialState, CancellationToken cancellationToken)
		{
			InitialState = initialState;
			CancellationToken = cancellationToken;
		}

		public object InitialState { get; }
		public CancellationToken CancellationToken { get; }
		public int NextIterationDelay { get; set; }
		public int NextIterationDelayOnException { get; set; }
	}

	/// <summary>
	/// Load runs InnerLoad, then the keep-alive loop: KeepAliveProc, then a wait of
	/// NextIterationDelay, or NextIterationDelayOnException after a throw. Unload stops the loop
	/// and runs InnerUnload.
	/// </summary>
	public abstract class DeviceBase
	{
		private CancellationTokenSource _cts;
		private Task _loop;

		protected DeviceBase(DeviceType deviceType)
		{
			DeviceType = deviceType;
		}

		public DeviceType DeviceType { get; }
		public bool IsReady { get; private set; }
		public HookState HookState { get; private set; }
		public Contact OwnerContactInt { get; protected set; }
		public Contact OwnerContactExt { get; protected set; }

		public event EventHandler ReadyStateChanged;

		public abstract IFeature GetFeature(FeatureType type);
		protected abstract Task<object> InnerLoad(DeviceLoadInfo info);
		protected abstract Task InnerUnload(bool reset);
		protected abstract Task KeepAliveProc(KeepAliveState state);

		public Contact CreateContact(ContactInfo info) => Contact.Create(info);

		protected void ReadyState(bool ready, HookState state)
		{
			IsReady = ready;
			HookState = state;
			ReadyStateChanged?.Invoke(this, EventArgs.Empty);
		}

		public async Task Load(DeviceLoadInfo info)
		{
			_cts = new CancellationTokenSource();
			var state = new KeepAliveState(await InnerLoad(info), _cts.Token);
			_loop = Task.Run(async () =>
			{
				while (!state.CancellationToken.IsCancellationRequested)
				{
					int delay;
					try
					{
						await KeepAliveProc(state);
						delay = state.NextIterationDelay;
					}
					catch (Exception ex)
					{
						Logger.Exception(ex, DeviceType.ToString(), "KeepAliveProc", 0);
						delay = state.NextIterationDelayOnException;
					}
					await Task.Delay(delay, state.CancellationToken).ContinueWith(_ => { });
				}
			});
		}

		public async Task Unload(bool reset)
		{
			_cts?.Cancel();
			await (_loop ?? Task.CompletedTask);
			await InnerUnload(reset);
		}
	}

	public class PreparedNumber
	{
		public PreparedNumber(string dialString)
		{
			DialString = dialString;
		}

		public string DialString { get; }
	}

	public enum DialingEndpoint
	{
		Default
	}

	public enum UpdateCallAction
	{
		None
	}

	public class CallUpdateInfo
	{
		public CallUpdateInfo(string hostId, CallState state)
		{
			HostId = hostId;
			State = state;
		}

		public string HostId { get; }
		public CallState State { get; }
		public CallDirection Direction { get; set; }
		public bool IsCallerOwner { get; set; }
		public Contact Caller { get; set; }
		public Contact Called { get; set; }
	}

	public class Call
	{
		public Call(ITelephonyFeature telephony, CallUpdateInfo info)
		{
			Telephony = telephony;
			HostId = info.HostId;
			Update(info);
		}

		public ITelephonyFeature Telephony { get; }
		public string HostId { get; }
		public CallState CallState { get; private set; }
		public CallDirection Direction { get; private set; }
		public Contact Caller { get; private set; }
		public Contact Called { get; private set; }

		public virtual CallAction Actions => CallAction.None;

		internal void Update(CallUpdateInfo info)
		{
			CallState = info.State;
			Direction = info.Direction;
			Caller = info.Caller ?? Caller;
			Called = info.Called ?? Called;
		}
	}

	/// <summary>
	/// The calls of a telephony feature by host id. A new host id creates a call through the
	/// feature's CreateCall; a call that turns Idle leaves the hub.
	/// </summary>
	public class CallHub
	{
		private readonly ITelephonyFeature _telephony;
		private readonly Dictionary<string, Call> _calls = new();

		public CallHub(ITelephonyFeature telephony)
		{
			_telephony = telephony;
		}

		public event EventHandler<Call> CallChanged;

		public Call[] Calls
		{
			get
			{
				lock (_calls)
				{
					return [.. _calls.Values];
				}
			}
		}

		public Call UpdateCall(CallUpdateInfo info, UpdateCallAction action)
		{
			Call call;
			lock (_calls)
			{
				if (_calls.TryGetValue(info.HostId, out call))
				{
					call.Update(info);
				}
				else
				{
					_calls[info.HostId] = call = _telephony.CreateCall(info);
				}
				if (call.CallState == CallState.Idle)
				{
					_calls.Remove(info.HostId);
				}
			}
			CallChanged?.Invoke(this, call);
			return call;
		}

		public void RemoveCallByHostId(string hostId, bool notify)
		{
			Call call;
			lock (_calls)
			{
				_calls.Remove(hostId, out call);
			}
			if (call != null && notify)
			{
				CallChanged?.Invoke(this, call);
			}
		}
	}
}
