/*
 * Turns the shared user's profile into grouped key/value rows for a grouped list and handles taps
 * on those rows. LoadAccountInfo reads the computed properties below once per row and replaces
 * UserDatas with a fresh collection. OnItemClicked picks an action by the tapped row's KeyStr:
 * navigation, a dialog, an image upload or a profile change through User.Shared(). After each
 * profile change it calls LoadAccountInfo again, because the computed properties raise no change
 * notifications of their own.
 */
using ImageConvert.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Toast;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    class AccountViewModel: BaseViewModel
    {
        /// <summary>
        /// Replaced wholesale on every rebuild instead of being edited in place. Assigning a new
        /// instance always counts as a change in SetProperty, so bound views refresh.
        /// </summary>
        private ObservableCollection<GroupedKeyValueModel> userDatas;
        public ObservableCollection<GroupedKeyValueModel> UserDatas
        {
            get => userDatas;
            set => SetProperty(ref userDatas, value);
        }

        /// <summary>
        /// Returns a placeholder when no user info is loaded. If the nickname equals the user id
        /// (for example both are "10086") and a non-empty phone number is bound, it shows the phone
        /// number instead.
        /// </summary>
        public string UserName
        {
            get
            {
                if (User.Shared().userInfo == null)
                    return "未登录";

                var nameStr = User.Shared().userInfo?["nickName"].ToString();
                var idStr = User.Shared().userInfo?["userId"].ToString();

                var phoneNoStr = User.Shared().PhoneNo();
                if(nameStr == idStr && phoneNoStr != null && phoneNoStr != "")
                {
                    nameStr = phoneNoStr;
                }

                return nameStr;
            }
        }

        public string UserId
        {
            get
            {
                // With no user info, the id row shows a login prompt in place of an id.
                if (User.Shared().userInfo == null)
                    return "点击登录";

                return User.Shared().userInfo?["userId"].ToString();
            }
        }

        public string UserSex
        {
            get
            {
                return User.Shared().Sex();
            }
        }

        public string HeaderUrl
        {
            get
            {
                // Falls back to the bundled default image when logged out, or when the stored
                // avatar URL contains "header.jpg".
                if (User.Shared().userInfo == null)
                    return "defaulthead.png";

                if (User.Shared().userInfo["avatarUrl"].ToString().Contains("header.jpg"))
                    return "defaulthead.png";

                return User.Shared().userInfo["avatarUrl"].ToString();
            }
        }

        public string PhoneNo
        {
            get
            {
                // Null and empty numbers both map to the same "not bound" placeholder text.
                var str = User.Shared().PhoneNo();
                if (str == null)
                    str = "";
                if (str == "")
                    str = "未绑定";
                return str;
            }
        }

        public Command<KeyValueModel> ItemTapped { get; }

        public AccountViewModel()
        {
            // The row model is passed as the command parameter.
            ItemTapped = new Command<KeyValueModel>(OnItemClicked);

            // The rows are built at construction, so the list has data before any tap.
            LoadAccountInfo();
        }

        /// <summary>
        /// Groups with empty names act only as visual separators. The fixed sections are the id
        /// row; the phone and other-login rows; and the avatar, nickname and sex rows. Values are
        /// copied in at build time, so later profile changes show only after this runs again.
        /// </summary>
        public void LoadAccountInfo()
        {
            var datas = new ObservableCollection<GroupedKeyValueModel>();
            var group = new GroupedKeyValueModel();
            group.ShortName = "";
            group.LongName = "";

            var model = new KeyValueModel();
            model.KeyStr = "帐号ID";
            model.ValueStr = UserId;
            group.Add(model);

            datas.Add(group);

            group = new GroupedKeyValueModel();
            group.ShortName = "";
            group.LongName = "";

            model = new KeyValueModel();
            model.KeyStr = "绑定手机";
            model.ValueStr = PhoneNo;
            group.Add(model);

            model = new KeyValueModel();
            model.KeyStr = "其他帐号登录";
            model.ValueStr = "";
            group.Add(model);

            datas.Add(group);

            group = new GroupedKeyValueModel();
            group.ShortName = "";
            group.LongName = "";

            model = new KeyValueModel();
            model.KeyStr = "头像";
            model.ValueStr = HeaderUrl;
            // The avatar row shows HeaderUrl as an image instead of text.
            model.IsImageVisible = true;
            model.IsValueVisible = false;
            group.Add(model);

            model = new KeyValueModel();
            model.KeyStr = "昵称";
            model.ValueStr = UserName;
            group.Add(model);

            model = new KeyValueModel();
            model.KeyStr = "性别";
            model.ValueStr = UserSex;
            group.Add(model);

            datas.Add(group);

            // A missing key yields the "" default, which does not match, so the logout section
            // appears only when the saved login type is exactly "account".
            if(UserDefault.Shared().ObjectForKey("loginType", "") == "account")
            {
                group = new GroupedKeyValueModel();
                group.ShortName = "";
                group.LongName = "";

                model = new KeyValueModel();
                model.KeyStr = "退出帐号";
                model.IsValueVisible = false;
                model.IsArrowVisible = false;
                model.KeyHoriOptions = LayoutOptions.CenterAndExpand;
                model.KeyColor = Color.LightYellow;
                model.IsImageVisible = false;
                group.Add(model);

                datas.Add(group);

                // The delete-account section is added only inside the logout branch, and only when
                // IsDev also holds.
                if (User.Shared().IsDev())
                {
                    group = new GroupedKeyValueModel();
                    group.ShortName = "";
                    group.LongName = "";

                    model = new KeyValueModel();
                    model.KeyStr = "注销帐号";
                    model.IsValueVisible = false;
                    model.IsArrowVisible = false;
                    model.KeyHoriOptions = LayoutOptions.CenterAndExpand;
                    model.KeyColor = Color.OrangeRed;
                    model.IsImageVisible = false;
                    group.Add(model);

                    datas.Add(group);
                }
            }

            UserDatas = datas;
        }

        /// <summary>
        /// Dispatch compares KeyStr with the exact row labels set in LoadAccountInfo. Renaming a
        /// label there requires the same change here, or the tap silently does nothing.
        /// </summary>
        public async void OnItemClicked(KeyValueModel keyValue)
        {
            if(keyValue.KeyStr == "绑定手机")
            {
                // An empty bound number leads to the quick-login page for binding. Otherwise the
                // user confirms before entering the change-old-phone flow.
                if (User.Shared().PhoneNo() == "")
                {
                    await Shell.Current.CurrentPage.Navigation.PushAsync(new AccountLoginPage(AccountLoginPage.LoginType.LoginQuick));
                }
                else
                {
                    var sure = await Shell.Current.CurrentPage.DisplayAlert("更换已绑定手机号", User.Shared().PhoneNo(), "更换", "取消");
                    if(sure)
                    {
                        await Shell.Current.CurrentPage.Navigation.PushAsync(new AccountLoginPage(AccountLoginPage.LoginType.ChangePhoneOld));
                        Console.WriteLine("更换手机界面");
                    }
                }

            }
            else if(keyValue.KeyStr == "其他帐号登录")
            {
                await Shell.Current.CurrentPage.Navigation.PushAsync(new AccountLoginPage(AccountLoginPage.LoginType.LoginOtherPhone));
            }
            else if(keyValue.KeyStr == "头像")
            {
                var file = await DependencyService.Get<IExtService>().ImageFromAlbum();
                // A null result means no image was picked, so nothing is uploaded.
                if (file == null)
                    return;
           
                // Expects a JSON reply with "status" and a "urls" array. Only status 1 is treated
                // as success, and the first URL becomes the new avatar.
                var data = (JObject)JsonConvert.DeserializeObject(await User.Shared().UploadFile(file.Path));
                if ((int)data["status"] == 1)
                {
                    var headUrl = (string)data["urls"][0];
                    await User.Shared().ChangeInfo("avatarUrl", headUrl);
                    LoadAccountInfo();
                }
            }
            else if (keyValue.KeyStr == "性别")
            {
                var selectStr = await Shell.Current.CurrentPage.DisplayActionSheet("选择性别", "取消", null, "男", "女");
                // DisplayActionSheet returns the text of the tapped button, so cancel, dismissal
                // (null) and empty input all leave the profile unchanged.
                if (selectStr == null || selectStr == "" || selectStr == "取消")
                    return;

                // "男" is sent as 1 and "女" as 2 under the key "gander".
                await User.Shared().ChangeInfo("gander", selectStr == "男" ? 1 : 2);                  
                LoadAccountInfo();
            }
            else if (keyValue.KeyStr == "昵称")
            {
                // The prompt allows at most 32 characters and is prefilled with the current
                // display name. Empty or unchanged input makes no server call.
                var nickName = await Shell.Current.CurrentPage.DisplayPromptAsync("输入昵称", null, "确定", "取消", "", 32, null, UserName);
                if (nickName == null || nickName == "" || nickName == UserName)
                    return;

                await User.Shared().ChangeInfo("nickName", nickName);
                LoadAccountInfo();
            }
            else if ( keyValue.KeyStr == "退出帐号")
            {
                var sure = await Shell.Current.CurrentPage.DisplayAlert("提示", "确定退出此帐号吗？", "退出", "取消");
                if(sure)
                {
                    await User.Shared().LoginAsync();
                    // The account page is popped only after LoginAsync completes.
                    await Shell.Current.CurrentPage.Navigation.PopAsync();
                }
            }
            else if(keyValue.KeyStr == "注销帐号")
            {
                var sure = await Shell.Current.CurrentPage.DisplayAlert("提示", "注销帐号后此账号的所有信息将清空,确定注销此帐号吗？", "注销", "取消");
                if (sure)
                {
                    var ret = await User.Shared().DelAccount();
                    // The success toast appears only when DelAccount returns 1, but LoginAsync
                    // runs after confirmation whatever the result.
                    if(ret == 1)
                    {
                        CrossToastPopUp.Current.ShowToastError("注销帐号成功！");
                    }
                    await User.Shared().LoginAsync();
                }
            }
        }

    }
}
