using Device.UcServer;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Specialized;
using Xunit;

namespace Device.UcServer.Tests
{
	public class DeviceTests
	{
		[Fact]
		public void QueuedCallOffersTransfer()
		{
			var tele = (TelephonyFeature<UcServerDevice>)new UcServerDevice().GetFeature(FeatureType.None);
			var queued = tele.CallHub.UpdateCall(new CallUpdateInfo("q", CallState.Queued), UpdateCallAction.None);
			var held = tele.CallHub.UpdateCall(new CallUpdateInfo("h", CallState.Held1), UpdateCallAction.None);
			Assert.True(queued.Actions.HasFlag(CallAction.Transfer));
			Assert.False(held.Actions.HasFlag(CallAction.Transfer));
		}
	}
}
