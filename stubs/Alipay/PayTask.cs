// Stand-in for the Alipay SDK for Android: Com.Alipay.Sdk.App.PayTask, as ExtService.PayByAli calls it.
// It opens no Alipay and takes no money: every PayV2 answers as a pay the user cancelled.
using System.Collections.Generic;

namespace Com.Alipay.Sdk.App
{
    public class PayTask
    {
        // The SDK takes the Android Activity that shows its pay page; this one shows none.
        public PayTask(object activity)
        {
        }

        /// <summary>
        /// Returns the SDK's result map; resultStatus "6001" is a pay cancelled by the user.
        /// </summary>
        public IDictionary<string, string> PayV2(string orderInfo, bool isShowPayLoading)
        {
            return new Dictionary<string, string> { { "resultStatus", "6001" } };
        }
    }
}
