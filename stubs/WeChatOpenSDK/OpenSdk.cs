// Stand-in for the WeChat OpenSDK for Android (Com.Tencent.MM.Opensdk), as ExtService.PayByWx and
// WXPayEntryActivity call it. It reaches no WeChat: SendReq sends nothing and answers false, so the
// head reports the pay as cancelled and no pay response ever arrives.
namespace Com.Tencent.MM.Opensdk.Modelbase
{
    public abstract class BaseReq
    {
    }

    public abstract class BaseResp
    {
        public int ErrCode { get; set; }
    }
}

namespace Com.Tencent.MM.Opensdk.Modelpay
{
    public class PayReq : Com.Tencent.MM.Opensdk.Modelbase.BaseReq
    {
        public string AppId { get; set; }
        public string PartnerId { get; set; }
        public string PrepayId { get; set; }
        public string PackageValue { get; set; }
        public string NonceStr { get; set; }
        public string TimeStamp { get; set; }
        public string Sign { get; set; }
    }
}

namespace Com.Tencent.MM.Opensdk.Openapi
{
    using Com.Tencent.MM.Opensdk.Modelbase;

    public interface IWXAPIEventHandler
    {
        void OnReq(BaseReq req);
        void OnResp(BaseResp resp);
    }

    public interface IWXAPI
    {
        bool RegisterApp(string appId);
        bool SendReq(BaseReq req);
        bool HandleIntent(object intent, IWXAPIEventHandler handler);
    }

    public static class WXAPIFactory
    {
        // The SDK takes the Android Context; this one keeps nothing of it.
        public static IWXAPI CreateWXAPI(object context, string appId)
        {
            return new WXAPI();
        }

        class WXAPI : IWXAPI
        {
            public bool RegisterApp(string appId)
            {
                return false;
            }

            public bool SendReq(BaseReq req)
            {
                return false;
            }

            // No WeChat answered, so the intent carries no response for the handler.
            public bool HandleIntent(object intent, IWXAPIEventHandler handler)
            {
                return false;
            }
        }
    }
}
