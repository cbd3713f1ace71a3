/*
 * Keeps the app's client-side account state and talks to a JSON HTTP API for configuration, device
 * or phone login, profile edits, feedback, file upload and VIP payment checks. A single lazily
 * built HttpClient carries version and platform headers, and the login methods add session headers
 * to it, so every later request is sent as the logged-in user. Server replies are parsed as JSON
 * objects whose "status" equals 1 on success; successful calls copy "userInfo", "vipInfo" or "cfg"
 * into public fields and fire the change delegates. Payment receipts go into a queue that is also
 * saved under "locPayOrders", so receipts from a failed or interrupted check are reloaded by the
 * constructor and retried after the next login. MainUrlAsync should run before the other calls
 * because they all build their URLs from MainUrl.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using System.Text;
using Xamarin.Essentials;
using Plugin.Toast;
using Plugin.Toast.Abstractions;

namespace ImageConvert
{
    public class User
    {
        /// <summary>
        /// Session header names; the login methods write the server-issued session id and key under
        /// these on the shared client.
        /// </summary>
        private static string HEADER_ID = "X-MB-Id";
        private static string HEADER_SKEY = "X-MB-Skey";
        private static string HEADER_VER = "X-MB-Ver";


        /// <summary>
        /// Base address for every request; MainUrlAsync may replace it with a stored or
        /// server-supplied value.
        /// </summary>
        public static string MainUrl = "https://api.example/Imageconvert/";
        //当前版本
        public static string ver = "1.3";
        //打渠道包时记得改
        public static string mk = "vivo";

        // User info changed callback
        public delegate void UserInfoEvent();
        /// <summary>
        /// Subscribers are invoked after vipInfo is replaced by login, account creation,
        /// VipInfoAsync or a successful payment check.
        /// </summary>
        public delegate void VipInfoEvent();

        /// <summary>
        /// True only while PayCheck(JObject) is waiting for the server, so a second check started
        /// meanwhile returns at once and leaves its order queued.
        /// </summary>
        private bool bPayChecking = false;
        /// <summary>
        /// Set by the three successful login paths; PayCheck refuses to run until it is true.
        /// </summary>
        private bool isLogined;
        public JObject appCfg = null;
        public JObject userInfo = null;
        public JObject vipInfo = null;
        public UserInfoEvent UserInfoDelegate;
        public VipInfoEvent VipInfoDelegate;
        /// <summary>
        /// Pending receipt orders, each an object with "receipt" and "receiptType"; every change is
        /// mirrored to "locPayOrders" so it survives a restart.
        /// </summary>
        private JArray payOrders;

        /// <summary>
        /// Gates every payment toast and loading indicator; PayCheck sets it back to false once the
        /// queue is empty.
        /// </summary>
        public bool IsShowPayMsg { get; set; }

        public static string CurVer() { return ver; }
        /// <summary>
        /// Requires a successful AppCfgAsync first; with appCfg still null this line throws.
        /// </summary>
        public int NewVer()
        {
            return (int)appCfg["newVer"];
        } 
        /// <summary>
        /// Like NewVer, reads appCfg directly and needs AppCfgAsync to have succeeded.
        /// </summary>
        public string NewVerMsg() { return (string)appCfg["newMsgs"]; } 
        /// <summary>
        /// Needs vipInfo to be loaded by a login or VipInfoAsync before it is called.
        /// </summary>
        public int VipExp() { return (int)vipInfo?["vip_exp"]; }
        /// <summary>
        /// Maps the numeric "gander" field: 1 and 2 get their own strings, and any other number
        /// gets the third string; with no userInfo the result is the same as for 2.
        /// </summary>
        public string Sex() {
            if(userInfo == null)
            {
                return "女";
            }

            switch ((int)userInfo["gander"])
            {
                case 1:return "男";
                case 2:return "女";
            }
            return "保密";
        }

        /// <summary>
        /// 获取 HttpClient，header 中添加一些头来携带版本信息，APP类型
        /// </summary>
        private async Task<HttpClient> GetClient()
        {
            // One client is built and reused, so headers added later by the login methods stay on
            // it for every following request.
            if (null != httpClient) return httpClient;
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            // The version and platform headers are set once here; changing ver after the first
            // request does not change the header already stored on the client.
            httpClient.DefaultRequestHeaders.Add(HEADER_VER, ver);
            httpClient.DefaultRequestHeaders.Add("plat", Plat());
            return httpClient;
        }

        /// <summary>
        /// 返回当前运行平台
        /// </summary>
        public string Plat()
        {
            string p = "ios";
            // Any platform that is neither Android nor UWP is reported as "ios".
            if ("Android" == Device.RuntimePlatform) p = "android";
            else if ("UWP" == Device.RuntimePlatform) p = "uwp";
            return p;
        }

        /// <summary>
        /// 从服务器获取最新API地址，目前全部指向服务器总控API地址
        /// </summary>
        public async Task MainUrlAsync()
        {
            // A non-empty stored address wins, so once an address has been saved, later calls use
            // it and make no request.
            string mainUrl = UserDefault.Shared().ObjectForKey("mainUrl", "");
            if (mainUrl != "")
            {
                MainUrl = mainUrl;
                return;
            }
            string url = MainUrl + "Index/mainUrl?ver=" + ver;
            var httpClient = await GetClient();
            string res = await httpClient.GetStringAsync(url);
            Console.WriteLine(res);
            JObject obj = (JObject)JsonConvert.DeserializeObject(res);
            // Only a status of 1 replaces and persists the address; otherwise MainUrl keeps its
            // current value.
            if (1 == (int)obj["status"])
            {
                MainUrl = obj["main"].ToString();
                UserDefault.Shared().SetObject("mainUrl", MainUrl);
                UserDefault.Shared().Flush();
            }
        }

        /// <summary>
        /// 获取各项配置参数
        /// </summary>
        public async Task AppCfgAsync()
        {
            // The configuration request sends version, platform and the mk channel value as query
            // parameters, so the server can answer per build.
            string url = MainUrl + "Index/appCfg?ver=" + ver + "&plat=" + Plat() + "&mk=" + mk;
            var httpClient = await GetClient();
            string res = await httpClient.GetStringAsync(url);
            Console.WriteLine(res);
            JObject obj = (JObject)JsonConvert.DeserializeObject(res);
            if (1 == (int)obj["status"])
            {
                // appCfg stays null until this succeeds, and IsDev and IsShowWxPay fall back to
                // their null branches until then.
                appCfg = (JObject)obj["cfg"];
            }
        }
        
        /// <summary>
        /// 获取当前设备唯一标识，因此标识不可以修改，只可以重装系统，会有不同，卸载重装可以继续使用
        /// </summary>
        public async Task<string> GetDeviceId()
        {
            try
            {
                // The id comes from the platform's IExtService implementation registered with
                // DependencyService.
                string ret = await DependencyService.Get<IExtService>().GetDeviceUuid();
                return ret;
            }
            catch (Exception)
            {
                // Fallback when the platform service throws: a fresh random GUID, so each failing
                // call yields a different id and the server cannot match it to an earlier one.
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// 注销当前设备使用记录，如果是已经绑定过手机号，则什么都不做；否则会认为这是一次全新使用(游客体验)
        /// </summary>
        public async Task<int> DelAccount()
        {
            // The reply is read as JSON with no check of the HTTP status code, and the raw status
            // is passed back to the caller.
            var httpClient = await GetClient();
            JObject obj = new JObject();
            obj.Add("plat", Plat());
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/delAccount", new
                StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            return (int)ret["status"];
        }

        /// <summary>
        /// 使用设备唯一标识登录，有注册功能，如果是第一次则先进行账号注册；登录成功之后，自动进行客户端和服务器的会话标识初始化
        /// </summary>
        public async Task LoginAsync()
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            // Logs in with the device id plus the Base64 device description; the server creates
            // the account on first use.
            string devId = await GetDeviceId();
            args.Add("deviceId", devId);
            args.Add("di", DeviceInfoStr());

            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "Account/deviceLogin", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            // On any status other than 1 nothing is changed: fields, headers and login state keep
            // their previous values.
            if (1 == (int)ret["status"])
            {
                vipInfo = (JObject)ret["vipInfo"];
                userInfo = (JObject)ret["userInfo"];
                JObject sess = (JObject)ret["session"];
                string id = (string) sess["id"];
                string skey = (string) sess["skey"];
                // Removing before adding keeps exactly one value per session header;
                // DefaultRequestHeaders.Add would otherwise append a second value next to the old
                // session.
                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);
                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);
                UserDefault.Shared().SetObject("loginType", "device");
                UserDefault.Shared().Flush();
                // Setting this before resuming the queue lets the PayCheck call below pass its
                // login guard.
                this.isLogined = true;
                
                UserInfoDelegate?.Invoke();
                VipInfoDelegate?.Invoke();

                // Resumes the oldest receipt that was queued while logged out; it is taken off the
                // queue and the shorter queue is saved before the check starts.
                if(null != payOrders && payOrders.Count > 0)
                {
                    JObject orderObj = (JObject)payOrders.First;
                    payOrders.Remove(orderObj);
                    UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
                    UserDefault.Shared().Flush();
                    // The returned task is not awaited, so the login completes without waiting for
                    // the payment check.
                    PayCheck(orderObj);
                }
            }

        }
        
        /// <summary>
        /// 获取 VIP 会员信息，自动调用存储在本地中最近一次获取的结果，VIP是否可用是参照服务器的时间
        /// </summary>
        public async Task VipInfoAsync()
        {
            // Refreshes only the VIP data; userInfo and the session headers are not touched.
            var httpClient = await GetClient();
            JObject args = new JObject();
            string devId = await GetDeviceId();
            args.Add("deviceId", devId);
            args.Add("plat", Plat());
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/vipInfo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            if (1 == (int)ret["status"])
            {
                vipInfo = (JObject)ret["vipInfo"];
                // Both delegates fire because a change in VIP data may also affect what user
                // screens show.
                VipInfoDelegate?.Invoke();
                UserInfoDelegate?.Invoke();
            }
        }
        
        /// <summary>
        /// 返回绑定的手机号，如果没有用设备唯一ID登录，没有绑定手机号则返回空
        /// </summary>
        public string PhoneNo()
        {
            // Returns null when no user is loaded; otherwise whatever the server put under
            // "mobile", which may itself be null.
            if (null == userInfo) return null;
            return (string)userInfo["mobile"];
        }

        /// <summary>
        /// 是否开发者模式，服务器控制获取，客户意外使用 UserDefault 可修改
        /// </summary>
        public bool IsDev() {
            // A missing stored "dis" defaults to "0", which counts as enabled; the server flag can
            // only narrow it. For example, stored 0 with appCfg dis 1 gives false, and stored 0
            // with no appCfg gives true.
            bool localSet = (0 == int.Parse(UserDefault.Shared().ObjectForKey("dis", "0")));
            if (null == appCfg) return localSet;
            return (0 == (int)appCfg["dis"]) && localSet;
        }
        
        /// <summary>
        /// 是否是VIP用户，用自身登录设备保持的 VIP 信息和本地时间对比确定，与服务器保持一致，不能用修改手机时间的方式欺骗
        /// </summary>
        public bool IsVip()
        {
            if (null == vipInfo) return false;
            string outTime = (string)vipInfo["out_time"];
            string serverCurTime = (string)vipInfo["cur_time"];
            // Compared as strings: the format is zero-padded and runs from year down to second, so
            // character order matches time order (for example "09:00:00" sorts before "10:00:00").
            string localCurTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // VIP needs both the server time captured at the last fetch and the current device
            // time to be earlier than out_time, so moving the device clock forward ends VIP while
            // moving it back cannot extend it past the server time.
            if (serverCurTime.CompareTo(outTime) < 0 && localCurTime.CompareTo(outTime) < 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 返回服务器控制，是否显示微信支付
        /// </summary>
        public bool IsShowWxPay()
        {
            // Without a loaded configuration the wx option stays hidden.
            if (null == appCfg) return false;
            return (1 == (int)appCfg["wx"]);
        }
        
        /// <summary>
        /// 使用手机号登录，如果已经用设备唯一表示注册过或登录过，需要绑定过手机才可以登录成功
        /// </summary>
        /// <param name="account">手机号，或从WX登录返回的 openId</param>
        /// <param name="code">手机验证码，或从WX登录返回的 code</param>
        /// <returns>1:成功  其它:失败</returns>
        public async Task<int> LoginAccount(string account, string code= null)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            string devId = await GetDeviceId();
            args.Add("deviceId", devId);
            // Empty account is left out of the body, and "cd" and "di" are sent only when a code
            // is given, so the server sees different request shapes for these cases.
            if(account != "") args.Add("pno", account);
            if(code != null)
            {
                args.Add("cd", code);
                args.Add("di", DeviceInfoStr());
            }
            
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "Account/loginPhone", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];

            // The session handling matches LoginAsync, but the login type is stored as "account"
            // and the account value is saved for later use.
            if (1 == retCode)
            {
                vipInfo = (JObject)ret["vipInfo"];
                userInfo = (JObject)ret["userInfo"];
                JObject sess = (JObject)ret["session"];
                string id = (string)sess["id"];
                string skey = (string)sess["skey"];
                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);
                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);
                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", account);
                UserDefault.Shared().Flush();
                this.isLogined = true;
                
                UserInfoDelegate?.Invoke();
                VipInfoDelegate?.Invoke();
                if(null != payOrders && payOrders.Count > 0)
                {
                    JObject orderObj = (JObject)payOrders.First;
                    payOrders.Remove(orderObj);
                    UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
                    UserDefault.Shared().Flush();
                    PayCheck(orderObj);
                }
            }
            else
            {
                // On failure the client falls back to a device login, so it still ends up with a
                // session, but the caller gets the failed status code, not the fallback's result.
                await LoginAsync();
            }
            return retCode;
        }

        /// <summary>
        /// 创建新账户，指定手机号并验证，创建之后，如果已经用设备唯一表示注册过，则两者账户视角绑定，WX微信登录所以不可用了
        /// </summary>
        /// <returns>1:成功  其它:失败</returns>
        public async Task<int> CreateAccount(string account, string code)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            string devId = await GetDeviceId();
            args.Add("deviceId", devId);
            args.Add("pno", account);
            args.Add("cd", code);
            args.Add("di", DeviceInfoStr());
            
            // Always sends account, code and device info; the server links the new phone account
            // with any record for this device id.
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "Account/createAccount", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];
            // Same session setup as the login methods, except that queued payment orders are not
            // resumed here.
            if (1 == retCode)
            {
                vipInfo = (JObject)ret["vipInfo"];
                userInfo = (JObject)ret["userInfo"];
                JObject sess = (JObject)ret["session"];
                string id = (string)sess["id"];
                string skey = (string)sess["skey"];
                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);
                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);
                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", account);
                UserDefault.Shared().Flush();
                this.isLogined = true;
                
                UserInfoDelegate?.Invoke();
                VipInfoDelegate?.Invoke();
            }
            return retCode;
        }

        /// <summary>
        /// 检查手机号是否存在，或被封禁
        /// </summary>
        public async Task<int> CheckPhoneNo(string phoneNo)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("pno", phoneNo);
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/checkPhoneNo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            // Returns the raw status; meanings other than 1 are defined by the server.
            return (int)ret["status"];
        }
        
        /// <summary>
        /// 获取手机验证码，验证码不可频繁获取
        /// </summary>
        /// <param name="phoneNo">手机号</param>
        /// <param name="needCheckSelf">是否需要检查已经存在和是否被禁用</param>
        /// <returns>返回错误信息；如果发送成功返回 null</returns>
        public async Task<string> VerifyCode(string phoneNo, bool needCheckSelf= true)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("pno", phoneNo);
            // "csf" tells the server whether to check that the number already exists or is banned
            // before sending a code.
            args.Add("csf", needCheckSelf);
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/verify", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            if (1 == (int)ret["status"])
            {
                return null;
            }
            return (string)ret["msg"];
        }
        
        /// <summary>
        /// 修改绑定手机号，附带验证码，第一步 step=1 时附带设备信息
        /// </summary>
        /// <returns>返回错误信息；如果成功返回 null</returns>
        public async Task<string> ChangePhoneNo(string phoneNo, string verifyCode, int step)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("pno", (phoneNo));
            args.Add("step", (step));
            args.Add("cd", (verifyCode));
            // Only step 1 sends the device id and device description, under "did" and "di".
            if(step == 1) {
                args.Add("did", await GetDeviceId());
                args.Add("di", DeviceInfoStr());
            }
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/changePhoneNo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            if (1 == (int)ret["status"])
            {
                // Local data changes only after a successful step 1; other steps just report
                // success with null.
                if(1 == step && null != userInfo)
                {
                    userInfo["mobile"] = phoneNo;
                    UserInfoDelegate?.Invoke();
                }
                // The stored login account is updated only for phone-account logins, so a device
                // login keeps no stored account.
                if (1 == step && UserDefault.Shared().ObjectForKey("loginType", "") == "account")
                {
                    UserDefault.Shared().SetObject("account", phoneNo);
                    UserDefault.Shared().Flush();
                }
                return null;
            }
            return (string)ret["msg"];
        }

        //获取当前设备的信息
        public static string DeviceInfoStr()
        {
            // Builds a seven-field JSON description of the device from
            // Xamarin.Essentials.DeviceInfo, using enum names for the type, idiom and platform.
            JObject di = new JObject();
            di.Add("DeviceType", Xamarin.Essentials.DeviceInfo.DeviceType.ToString());
            di.Add("Idiom", Xamarin.Essentials.DeviceInfo.Idiom.ToString());
            di.Add("Manufacturer", Xamarin.Essentials.DeviceInfo.Manufacturer);
            di.Add("Model", Xamarin.Essentials.DeviceInfo.Model);
            di.Add("Name", Xamarin.Essentials.DeviceInfo.Name);
            di.Add("Platform", Xamarin.Essentials.DeviceInfo.Platform.ToString());
            di.Add("Version", Xamarin.Essentials.DeviceInfo.VersionString);
            var json = JsonConvert.SerializeObject(di);
            // UTF-8 then Base64, so the "di" value is plain ASCII inside the request body; the
            // server must Base64-decode it to read the JSON.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)); 
        }

        /// <summary>
        /// 帮第三方登录用户绑定手机号码，第一步调用 changePhoneNo 获取验证码，成功后调用此接口进行绑定
        /// </summary>
        /// <returns>1:成功  其它:失败</returns>
        public async Task<int> BindMobile(string phoneNo, string verifyCode)
        {
            HttpClient httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("pno", (phoneNo));
            args.Add("cd", (verifyCode));
            // Device id and device description go with the bind request, as in step 1 of
            // ChangePhoneNo.
            args.Add("did", await GetDeviceId());
            args.Add("di", DeviceInfoStr());

            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/bindMobile", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];
            if (1 == retCode)
            {
                // userInfo is indexed directly, so a login must have loaded it before a successful
                // bind reaches this line.
                userInfo["mobile"] = phoneNo;
                UserInfoDelegate?.Invoke();
                // After binding, the user counts as a phone-account login, with the bound number
                // as the stored account.
                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", phoneNo);
                UserDefault.Shared().Flush();
            }
            return retCode;
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        public async Task ChangeInfo(string key, JToken val)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            // The body names the changed field and carries its value under that name; for example
            // key "gander" with value 1 gives {"argName":"gander","gander":1}.
            args.Add("argName", (key));
            args.Add(key, (val));
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/changeInfo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            if (1 == (int)ret["status"])
            {
                // The new value is written into userInfo only after the server accepts it;
                // userInfo must already be loaded.
                userInfo[key] = val;
                UserInfoDelegate?.Invoke();
            }
        }

        /// <summary>
        /// 上传反馈建议且可以附带图片
        /// </summary>
        public async Task Suggest(string msg, List<string> imgs) 
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("msg", (msg));
            args.Add("ver", (ver));
            // imgs must not be null; an empty list sends no "imgs" key at all.
            if(imgs.Count > 0)
            {
                JArray jaImgs = new JArray();
                foreach(string img in imgs)
                {
                    jaImgs.Add(img);
                }
                args.Add("imgs", (jaImgs));
            }
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/suggest", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];
            // Failure comes back as an exception carrying the server message, so callers must
            // catch it; success returns normally.
            if (retCode != 1) throw new Exception((string)ret["msg"]);
        }

        /// <summary>
        /// 获取微信预订单，因为微信支付需要商户的API，所以需要服务器返回对应信息，通过微信API先在服务器生成预支付订单，拿到预订单返回到客户端，准备好之后，IExtService 调用微信进行支付
        /// </summary>
        public async Task wxOrderInfo(string proId, Action<string> callback)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("plat", (Plat()));
            args.Add("ver", (ver));
            args.Add("pid", (proId));
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/wxOrderInfo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];
            // The server builds the prepaid order; the four signed fields are handed to the
            // platform service, which is expected to call callback when the payment ends.
            if (1 == retCode)
            {
                string prepayId = (string)ret["prepay_id"];
                string nonceStr = (string)ret["nonce_str"];
                string timestamp = (string)ret["timestamp"];
                string paySign = (string)ret["pay_sign"];
                // Hides the loading indicator before the payment screen opens.
                await Utils.HideLoading(true);
                DependencyService.Get<IExtService>().PayByWx(prepayId, nonceStr, timestamp, paySign, callback);
                return;
            }
            // Failed order requests call back at once with "-1" and never reach the payment
            // service.
            callback("-1");
        }

        /// <summary>
        /// 获取支付宝预订单，因为商户的API原因，预订单获取在服务器，然后返回到客户端，待获取之后，通过IExtService的接口调用支付宝进行支付
        /// </summary>
        public async Task AliOrderInfo(string proId, Action<string> callback)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("plat", (Plat()));
            args.Add("ver", (ver));
            args.Add("pid", (proId));
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/aliOrderInfo", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            int retCode = (int)ret["status"];
            if (1 == retCode)
            {
                string orderInfo = (string)ret["orderInfo"];
                string out_trade_no = (string)ret["out_trade_no"];
                // The order string goes to the platform's PayByAli together with the caller's
                // callback.
                DependencyService.Get<IExtService>().PayByAli(orderInfo, callback);
                return;
            }
            // A failed order request calls back at once with "1", without opening the payment
            // screen.
            callback("1");
        }

        /// <summary>
        /// 通过服务器进行支付检查，检查订单是否生效
        /// </summary>
        public async Task PayCheckForAndroid(string payType, Action<bool> callback)
        {
            var httpClient = await GetClient();
            JObject args = new JObject();
            args.Add("plat", (Plat()));
            args.Add("ver", (ver));
            // The pay type is sent under the "mk" key; the server answers with fresh vipInfo on
            // success.
            args.Add("mk", (payType));
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/payCheck", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            bool bOK = 1 == (int)ret["status"];
            if (bOK)
            {
                vipInfo = (JObject)ret["vipInfo"];
                VipInfoDelegate?.Invoke();
            }
            // The callback always runs once a reply is parsed, with true only for status 1.
            callback(bOK);
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        public async Task<string> UploadFile(string filePath)
        {
            HttpClient httpClient = await GetClient();
            MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
            // Reads the whole file into memory and sends it as the multipart part "file" with a
            // fixed file name, whatever the real path.
            multipartFormDataContent.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(filePath)), "file", "123.png");
            // The raw response string is returned unparsed; callers must read the status
            // themselves.
            var resStr = await (await httpClient.PostAsync(MainUrl + "User/uploadFile", multipartFormDataContent)).Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            return resStr;
        }

        /// <summary>
        /// 进行最后一步支付检查，如果服务器返回支付成功，该用户即可获得VIP
        /// </summary>
        public async Task PayCheck(JObject orderObj)
        {
            // Returning here leaves the order in the queue and in storage, so the next successful
            // login or the end of the current check picks it up again.
            if (false == isLogined || bPayChecking) return;
            string receipt = (string)orderObj["receipt"];
            string receiptType = (string)orderObj["receiptType"];
            var httpClient = await GetClient();
            JObject args = new JObject();
            string devId = await GetDeviceId();
            args.Add("deviceId", devId);
            args.Add("plat", (Plat()));
            args.Add("receipt", (receipt));
            args.Add("receiptType", (receiptType));
            args.Add("ver", (ver));
            // Set only after the request body is built and held until the reply is handled, so
            // overlapping calls are turned away for the length of the request.
            bPayChecking = true;
            HttpResponseMessage res = await httpClient.PostAsync(MainUrl + "User/payCheck", new
                StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            string resStr = await res.Content.ReadAsStringAsync();
            Console.WriteLine(resStr);
            JObject ret = (JObject)JsonConvert.DeserializeObject(resStr);
            string msg = (string)ret["msg"];
            if (1 == (int)ret["status"])
            {
                vipInfo = (JObject)ret["vipInfo"];
                VipInfoDelegate?.Invoke();
                if (null != msg && IsShowPayMsg)
                {
                    // Toasts wait half a second on a one-shot timer (the lambda returns false so
                    // it does not repeat).
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () => {
                        CrossToastPopUp.Current.ShowToastSuccess(msg, ToastLength.Short);
                        return false; 
                    });
                }
                
            }
            else
            {
                if (null != msg && IsShowPayMsg)
                {
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () => {
                        CrossToastPopUp.Current.ShowToastError(msg, ToastLength.Short);
                        return false; 
                    });
                }
            }
            // Cleared before the next order is started, so the chained call below passes the
            // guard.
            bPayChecking = false;
            //删除本地旧的订单
            payOrders.Remove(orderObj);
            //将剩余订单数据存储到本地
            UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
            UserDefault.Shared().Flush();
            // Works through the queue one order at a time: each finished check starts a check of
            // the new first order, not awaited.
            if (payOrders.Count > 0)
            {
                PayCheck((JObject)payOrders.First);
            }
            else
                IsShowPayMsg = false;
        }

        public async Task PayCheck(string receipt, string receiptType)
        {
            // The queue is created on first use when nothing was restored from storage.
            if (null == payOrders) payOrders = new JArray();
            JObject orderObj = new JObject();
            orderObj.Add("receipt", receipt);
            orderObj.Add("receiptType", receiptType);
            payOrders.Add(orderObj);
            // The receipt is saved before the server is asked, so a crash or a failed request
            // still leaves it to be retried from storage.
            UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
            UserDefault.Shared().Flush();
            await PayCheck(orderObj);
        }
        
        /// <summary>
        /// 所有支付相关的回调都从此经过，通过不同的flag区分，调试期间就靠Console.WriteLine() 打印Log调试
        /// </summary>
        /// <param name="jsonStr"> 只有通过 android ios 进行的支付才会有回调，其它平台实现一律支付成功</param>
        public static async void OnPaymentCallback(string jsonStr)
        {
            //支付回调信息，当flag为payCheck时，需要将这些信息丢到服务器进行支付检查，只有服务器接受之后，VIP才能生失效，
            //检查通过之后，可将客户端本地的订单号数据删除
            //不通过的话，应该报错；关闭进度指示器
            Console.WriteLine(jsonStr);
            // The payload is a JSON object whose "flag" picks the branch; flags not listed below
            // are ignored.
            JObject jb = (JObject)JsonConvert.DeserializeObject(jsonStr);
            string flag = (string)jb["flag"];
            // showTip shows a plain toast only when a non-empty message exists and payment
            // messages are enabled.
            if (flag == "showTip" && jb.ContainsKey("msg"))
            {
                string msg = (string)jb["msg"];
                if (null != msg && msg != "" && User.Shared().IsShowPayMsg)
                {
                    CrossToastPopUp.Current.ShowToastMessage(msg, ToastLength.Short);
                }
            }
            else if (flag == "payFailed")
            {
                // Hides the loading indicator without awaiting it, then shows the failure message
                // after a half-second delay on the main thread.
                Utils.HideLoading(true);
                string msg = (string)jb["msg"];
                if (null != msg && msg != "" && User.Shared().IsShowPayMsg)
                {
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () => {
                        Device.BeginInvokeOnMainThread(delegate () {
                            CrossToastPopUp.Current.ShowToastError(msg, ToastLength.Short);
                        });
                        return false; 
                    });
                }
            }
            else if (flag == "restoreFailed")
            {
                // Restore failures are shown only when payment messages are enabled, and then use
                // a fixed error text.
                if (User.Shared().IsShowPayMsg)
                {
                    await Utils.HideLoading(false);
                    CrossToastPopUp.Current.ShowToastError("恢复失败！", ToastLength.Short);
                }
            }
            else if (flag == "payCheck")
            {
                if (User.Shared().IsShowPayMsg) Utils.ShowLoading("处理订单中..." ,false);
                // The payload's "old" value is passed on as the receiptType of the queued order.
                string old = (string)jb["old"];
                string receipt = (string)jb["receipt"];
                // Awaits the queuing and first check, then hides the indicator; later checks
                // chained by PayCheck continue after this returns.
                await User.Shared().PayCheck(receipt, old);
                Utils.HideLoading(false);
            }
        }
        
        private HttpClient httpClient;
        public static User instance;
        /// <summary>
        /// Lazily created single shared instance, used by the static payment callback to reach the
        /// user state.
        /// </summary>
        public static User Shared()
        {
            if (null == instance) {
                instance = new User ();
            }
            return instance;
        }

        public User()
        {
            // Restores receipts left from an earlier run; payOrders stays null when nothing is
            // stored.
            string payOrderStr = UserDefault.Shared().ObjectForKey("locPayOrders", "");
            if (payOrderStr != "")
            {
                payOrders = (JArray)JsonConvert.DeserializeObject(payOrderStr);
            }
            // Subscribes the static handler to the platform payment callback, so each constructed
            // instance adds one more subscription.
            DependencyService.Get<IExtService>().PayCallback += OnPaymentCallback;
            // Payment messages start disabled; callers turn them on when they start a payment they
            // want reported.
            IsShowPayMsg = false;
        }
    }
}
