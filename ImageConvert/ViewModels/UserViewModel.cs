/*
 * Presents the signed-in user's profile and a grouped settings list for the account screen,
 * reading everything live from the shared User singleton. Profile properties are computed on each
 * get, so the view model only has to raise change notifications, and it subscribes to User's
 * user-info and VIP-info delegates to learn when to do so. User-info changes that arrive while the
 * page is hidden are deferred through bHidding and needUpdate until OnAppearing runs, so the page
 * must call OnAppearing and OnDisappearing. VipInfoChanged rebuilds the whole list, and
 * OnItemClicked dispatches taps by comparing each row's KeyStr label.
 */
using System;

using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Collections.ObjectModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageConvert.ViewModels
{
    public class UserViewModel : BaseViewModel
    {
        private ObservableCollection<GroupedKeyValueModel> userDatas = null;
        public ObservableCollection<GroupedKeyValueModel> UserDatas
        {
            get { return userDatas; }
            set
            {
                SetProperty(ref userDatas, value);
            }
        }

        /// <summary>
        /// Shows the phone number when the nickname equals the user id. For example, nickName "42",
        /// userId "42" and phone "555" yield "555", while a null or empty phone keeps "42".
        /// </summary>
        public string UserName
        {
            get
            {
                if (User.Shared().userInfo == null)
                {
                    return "未登录";
                }
                
                string name = User.Shared().userInfo?["nickName"].ToString();
                string userId = User.Shared().userInfo?["userId"].ToString();
                var phoneNo = User.Shared().PhoneNo();
                if (name == userId && phoneNo != null && phoneNo != "")
                {
                    name = phoneNo;
                }
                return name;
            }
        }

        public string UserSex
        {
            get {
                return User.Shared().Sex();
            }
        }

        public string UserId
        {
            get
            {
                if (User.Shared().userInfo == null)
                {
                    return "点击登录";
                }
                // Prefixes the id, so userId 42 displays as "ID:42"; without user info the label
                // invites a login instead.
                return "ID:" + User.Shared().userInfo?["userId"].ToString();
            }
        }

        public string HeaderUrl
        {
            get
            {
                if (User.Shared().userInfo == null)
                {
                    return "defaulthead.png";
                }
                // Avatar URLs containing "header.jpg" are treated like having no avatar and are
                // replaced by the bundled default image.
                if (User.Shared().userInfo["avatarUrl"].ToString().Contains("header.jpg"))
                {
                    return "defaulthead.png";
                }

                return User.Shared().userInfo["avatarUrl"].ToString();
            }
        }

        /// <summary>
        /// True only for a logged-in user with no phone number who is not a dev account, checked in
        /// that order.
        /// </summary>
        public bool ShowAccountTips
        {
            get
            {
                if (User.Shared().userInfo == null)
                {
                    return false;
                }
                if (User.Shared().PhoneNo() != null && User.Shared().PhoneNo() != "")
                {
                    return false;
                }
                if (User.Shared().IsDev())
                {
                    return false;
                }
                return true;
            }
        }

        public Command<KeyValueModel> ItemTapped { get; }

        public Command RefreshCommand { get; set; }

        public Command LoginCommand { get; set; }

        private bool isRefreshing = false;
        /// <summary>
        /// Raises the IsRefreshing notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsRefreshing
        {
            set
            {
                isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
            get
            {
                return isRefreshing;
            }
        }

        public UserViewModel()
        {
            RefreshCommand = new Command(RefreshVipInfo);
            ItemTapped = new Command<KeyValueModel>(OnItemClicked);
            // When no config is cached, login first loads the main URL and then the app config, in
            // that order. It then reuses the stored login type: "account" logs in with the saved
            // account, and anything else, including the empty default, uses the default login.
            // Exceptions are only written to the console.
            LoginCommand = new Command(async () => {
                try
                {
                    if (User.Shared().appCfg == null)
                    {
                        await User.Shared().MainUrlAsync();
                        await User.Shared().AppCfgAsync();
                    }
                    string loginType = UserDefault.Shared().ObjectForKey("loginType", "");
                    if(loginType == "account")
                    {
                        var phone = UserDefault.Shared().ObjectForKey("account", "");
                        await User.Shared().LoginAccount(phone, null);
                    }else
                    {
                        await User.Shared().LoginAsync();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            });

            // Subscribing here plus the immediate VipInfoChanged call gives the list content
            // before any event fires.
            User.Shared().UserInfoDelegate += UserInfoChanged;
            User.Shared().VipInfoDelegate += VipInfoChanged;
            VipInfoChanged();
        }

        /// <summary>
        /// bHidding starts true, so user-info changes before the first OnAppearing are deferred
        /// rather than raised.
        /// </summary>
        bool bHidding = true;
        bool needUpdate = false;

        public void OnDisappearing()
        {
            bHidding = true;
        }

        public void OnAppearing()
        {
            bHidding = false;
            if (needUpdate)
            {
                needUpdate = false;
                UserInfoChanged();
            }
        }

        /// <summary>
        /// While the page is hidden this only marks needUpdate. Otherwise it re-raises every
        /// profile property and rebuilds the list through VipInfoChanged.
        /// </summary>
        public void UserInfoChanged()
        {
            if (bHidding)
            {
                needUpdate = true;
                return;
            }

            OnPropertyChanged("UserName");
            OnPropertyChanged("UserId");
            OnPropertyChanged("HeaderUrl");
            OnPropertyChanged("ShowAccountTips");
            VipInfoChanged();
        }

        /// <summary>
        /// Builds a fresh collection and assigns it whole rather than changing the bound one; group
        /// names are left empty.
        /// </summary>
        public void VipInfoChanged()
        {
            ObservableCollection<GroupedKeyValueModel> datas = new ObservableCollection<GroupedKeyValueModel>();

            GroupedKeyValueModel groped;
            KeyValueModel keyValue;

            // The VIP group is dropped only for android dev users; every other combination shows
            // it.
            if (User.Shared().Plat() != "android" || !User.Shared().IsDev())
            {
                groped = new GroupedKeyValueModel() { ShortName = "", LongName = "" };
                string timeStr = "非VIP";
                // An expiry time is shown only when vipInfo exists and VipExp is positive;
                // otherwise the row keeps "非VIP".
                if (User.Shared().vipInfo != null && User.Shared().VipExp() > 0)
                {
                    timeStr = User.Shared().vipInfo["out_time"].ToString();
                    // out_time is compared as text against the cutoff, so this relies on the same
                    // fixed-width layout. For example, "2199-12-31 00:00:00" sorts after the
                    // cutoff and shows as permanent VIP.
                    if (timeStr.CompareTo("2120-01-01 00:00:00") > 0)
                    {
                        timeStr = "永久VIP";
                    }
                }
                keyValue = new KeyValueModel() { KeyStr = "会员到期时间", ValueStr = timeStr };
                groped.Add(keyValue);
                keyValue = new KeyValueModel() { KeyStr = "恢复购买", ValueStr = "" };
                groped.Add(keyValue);
                datas.Add(groped);
            }

            // The about/feedback and sex/account groups appear for every user, after the optional
            // VIP group.
            groped = new GroupedKeyValueModel() { ShortName = "", LongName = "" };
            keyValue = new KeyValueModel() { KeyStr = "关于", ValueStr = "" }; 
            groped.Add(keyValue);
            keyValue = new KeyValueModel() { KeyStr = "问题/建议", ValueStr = "" };
            groped.Add(keyValue);
            datas.Add(groped);

            groped = new GroupedKeyValueModel() { ShortName = "", LongName = "" };
            keyValue = new KeyValueModel() { KeyStr = "性别", ValueStr = UserSex};
            groped.Add(keyValue);

            keyValue = new KeyValueModel() { KeyStr = "帐号", ValueStr = "" };
            groped.Add(keyValue);
            datas.Add(groped);

            this.UserDatas = datas;
        }

        /// <summary>
        /// Without a loaded config, this stops the spinner and alerts right away. Otherwise it
        /// waits for the VIP refresh to finish before stopping the spinner.
        /// </summary>
        public async void RefreshVipInfo()
        {
            if (User.Shared().appCfg == null)
            {
                IsRefreshing = false;
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            await User.Shared().VipInfoAsync();
            IsRefreshing = false;
        }

        /// <summary>
        /// Every tap first requires a loaded app config. Rows are matched by the exact label
        /// strings set in VipInfoChanged, so renaming a label there disables its action here.
        /// </summary>
        public async void OnItemClicked(KeyValueModel keyValue)
        {
            if(User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            if (keyValue.KeyStr == "会员到期时间")
            {
                // The store opens modally, while the feedback and account pages are pushed onto
                // the current page's navigation stack.
                Shell.Current.CurrentPage.Navigation.PushModalAsync(new Views.StorePage());
            }else if (keyValue.KeyStr == "关于")
            {
                // NewVer 1 offers an optional update. NewVer 2 shows a one-button alert and then
                // always opens the store. Any other value just shows the current version.
                if (User.Shared().NewVer() == 1)
                {
                    var result = await Shell.Current.CurrentPage.DisplayAlert("提示", "有新版本，是否更新", "更新", "取消");
                    if (result)
                    {
                        DependencyService.Get<IExtService>().OpenAppStore("YOUR_APP_STORE_ID");
                    }
                }else if (User.Shared().NewVer() == 2)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "有新版本，是否更新", "更新");
                    DependencyService.Get<IExtService>().OpenAppStore("YOUR_APP_STORE_ID");
                }
                else
                {
                    Shell.Current.CurrentPage.DisplayAlert("提示", "当前版本：" + User.CurVer(), "确定");
                }
            }
            else if (keyValue.KeyStr == "恢复购买")
            {
                // Sets IsShowPayMsg on User before asking the platform service to restore
                // purchases; the loading indicator is not hidden here.
                Utils.ShowLoading("恢复中...", false);
                User.Shared().IsShowPayMsg = true;
                DependencyService.Get<IExtService>().RestorePayments();
            }
            else if (keyValue.KeyStr == "问题/建议")
            {
                Shell.Current.CurrentPage.Navigation.PushAsync(new Views.FeedbackPage());
            }
            else if (keyValue.KeyStr == "帐号")
            {
                Shell.Current.CurrentPage.Navigation.PushAsync(new Views.AccountPage());
            }
        }

        
    }

}
