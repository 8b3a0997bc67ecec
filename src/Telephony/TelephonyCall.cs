/*
 * Extends the base call so that a call in the Queued state also offers Transfer, on top of
 * whatever actions the base call reports.
 */
using Nito.AsyncEx;

using UC.Common;
using UC.Common.Logging;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Specialized;

namespace Telephony
{
    class TelephonyCall : UC.Common.Device.Call
    {
        internal TelephonyCall(ITelephonyFeature telephony,CallUpdateInfo callInfo) : base(telephony,callInfo) {}
        public override CallAction Actions
        {
            get
            {
                var result = base.Actions;
                if(CallState == CallState.Queued)
                {
                    // OR keeps every base action, so a Transfer flag already set stays unchanged.
                    result |= CallAction.Transfer;
                }
                return result;                    
            }
        }
    }
}
