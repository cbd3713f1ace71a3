/*
 * Runs a phone-number page that logs in, verifies a code, creates an account or changes the bound
 * number, using one number field, one code field and two buttons. The current LoginType decides
 * what OnLogin does, and OnLogin moves the page between types, for example from ChangePhoneOld to
 * ChangePhoneNew once the old number is confirmed. FetchVerifyCode asks User.Shared() for a
 * verification code, shows the code field, relabels the main button for the current type and
 * starts a countdown on the code button. OnTextChanged hides the code field again whenever the
 * typed number no longer equals the one the code went to.
 */
using System;
using System.Text.RegularExpressions;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountLoginPage : ContentPage
    {
        /// <summary>
        /// Any value can be passed to the constructor, but only ChangePhoneOld gets its own
        /// starting labels there; OnLogin later switches to ChangePhoneNew, LoginVerify,
        /// CreateAccount or ChangePhoneOld as steps complete.
        /// </summary>
        public enum LoginType
        {
            LoginQuick = 0,
            LoginVerify = 1,
            ChangePhoneOld = 2,
            ChangePhoneNew = 3,
            LoginOtherPhone = 4,
            CreateAccount = 5,
        }

        /// <summary>
        /// Number that the last successful code request went to; it is null until a code is sent
        /// and is reset to null when the change-phone flow moves on to the new number, which makes
        /// OnTextChanged do nothing.
        /// </summary>
        private string lastPhone;
        /// <summary>
        /// Old number confirmed in the ChangePhoneOld step, kept so that ChangePhoneNew can reject
        /// the same number.
        /// </summary>
        private string oldPhone;
        private LoginType loginType;
        /// <summary>
        /// Seconds left on the resend countdown; FetchVerifyCode resets it to 60 and the timer
        /// counts it down, so setting it to 0 elsewhere ends a running countdown on its next tick.
        /// </summary>
        private int codeTimer = 60;

        /// <summary>
        /// Only ChangePhoneOld changes the starting UI here: the code field is hidden, the main
        /// button asks for a code, and the title and hint use the change-phone wording. Other types
        /// keep the labels the page starts with.
        /// </summary>
        public AccountLoginPage(LoginType lt)
        {
            InitializeComponent();
            Shell.SetTabBarIsVisible(this, false);
            loginType = lt;
            if (loginType == LoginType.ChangePhoneOld)
            {
                verifyCode.IsVisible = false;
                btnLogin.Text = "获取验证码";
                tipText.Text = "输入原手机号";
                Title = "更换手机号";
            }
            // BindingContext is set only in this constructor; the parameterless one leaves it
            // unset.
            BindingContext = this;
        }

        /// <summary>
        /// Starts in LoginQuick with the page's default labels.
        /// </summary>
        public AccountLoginPage()
        {
            InitializeComponent();
            Shell.SetTabBarIsVisible(this, false);
            loginType = LoginType.LoginQuick;
        }

        /// <summary>
        /// Ties the code field to the number the code was sent to. If the text differs from
        /// lastPhone, the field hides and the main button goes back to its request label, so the
        /// next press asks for a new code. Typing the same number back shows the field and the
        /// confirming label again. LoginVerify, LoginOtherPhone and CreateAccount are left
        /// unchanged.
        /// </summary>
        public void OnTextChanged(object sender, EventArgs args)
        {
            // No code has been requested yet, or the flow was just reset, so there is nothing to
            // hide or restore.
            if (lastPhone == null)
            {
                return;
            }
            if (loginType == LoginType.LoginQuick)
            {
                if (lastPhone != entryPhone.Text)
                {
                    verifyCode.IsVisible = false;
                    btnLogin.Text = "快速登录";
                    return;
                }
                verifyCode.IsVisible = true;
                btnLogin.Text = "登录";
                return;
            }
            if (loginType == LoginType.ChangePhoneOld)
            {
                if (lastPhone != entryPhone.Text)
                {
                    verifyCode.IsVisible = false;
                    btnLogin.Text = "获取验证码";
                    return;
                }
                verifyCode.IsVisible = true;
                btnLogin.Text = "确定";
                return;
            }
            if (loginType == LoginType.ChangePhoneNew)
            {
                if (lastPhone != entryPhone.Text)
                {
                    verifyCode.IsVisible = false;
                    btnLogin.Text = "获取验证码";
                    return;
                }
                verifyCode.IsVisible = true;
                btnLogin.Text = "更换";
            }
        }

        /// <summary>
        /// Handler for the separate code button: it checks the number and then requests a code.
        /// Only ChangePhoneOld passes needCheckSelf as true, and types not listed here do nothing.
        /// </summary>
        public void OnVerifyCode(object sender, EventArgs args)
        {
            string phone = entryPhone.Text;
            // The pattern is one or more 1s followed by exactly ten digits: "13800000000" matches
            // as "1" plus "3800000000", while a ten-character number or one starting with 2 fails.
            Regex regex = new Regex("^[1]+\\d{10}$");
            if (phone == null || !regex.IsMatch(phone))
            {
                DisplayAlert("提示", "检查输入手机号是否正确", "确定");
                return;
            }
            if (loginType == LoginType.ChangePhoneOld)
            {
                FetchVerifyCode(phone, true);
                return;
            }
            if (loginType == LoginType.ChangePhoneNew)
            {
                FetchVerifyCode(phone, false);
                return;
            }
            if (loginType == LoginType.LoginQuick)
            {
                FetchVerifyCode(phone, false);
            }
        }

        /// <summary>
        /// Being async void, callers can't wait on it, and code they run right after the call
        /// executes as soon as VerifyCode is awaited, before the result is handled. msg is null on
        /// success; otherwise it is the text shown in the alert.
        /// </summary>
        public async void FetchVerifyCode(string account, bool needCheckSelf)
        {
            Utils.ShowLoading("请稍等...", false);
            string msg = await User.Shared().VerifyCode(account, needCheckSelf);
            await Utils.HideLoading(true);
            if (msg == null)
            {
                verifyCode.IsVisible = true;
                lastPhone = account;
                // OnLogin sets loginType to LoginVerify or CreateAccount right after calling this
                // method, so the type seen here may already be the new one. LoginVerify gets the
                // login label, and CreateAccount matches no branch, so it keeps the label OnLogin
                // set.
                if (loginType == LoginType.ChangePhoneOld)
                {
                    btnLogin.Text = "确定";
                }
                if (loginType == LoginType.ChangePhoneNew)
                {
                    btnLogin.Text = "更换";
                }
                else if (loginType == LoginType.LoginQuick)
                {
                    btnLogin.Text = "登录";
                }
                else if (loginType == LoginType.LoginVerify)
                {
                    btnLogin.Text = "登录";
                }
                btnCode.IsEnabled = false;
                codeTimer = 60;
                // Trace: the first tick shows 60, then 59 and so on. On the tick that shows 0, the
                // check sees 0, re-enables the button and returns false to stop the timer, so
                // about 61 seconds pass and codeTimer ends at -1.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    btnCode.Text = codeTimer.ToString() + "秒";
                    if (codeTimer-- <= 0)
                    {
                        btnCode.IsEnabled = true;
                        btnCode.Text = "获取验证码";
                        return false;
                    }
                    return true;
                });
            }
            else
            {
                DisplayAlert("提示", msg, "确定");
            }
        }

        /// <summary>
        /// Handler for the main button, where each LoginType is one step. While the code field is
        /// hidden, a press requests a code or checks the account; once the field is shown, a press
        /// submits the code. Success usually pops the page with a toast, and failures show an alert
        /// or toast and leave the page as it is.
        /// </summary>
        public async void OnLogin(object sender, EventArgs args)
        {
            string account = entryPhone.Text;
            // Null text gets a toast, while other malformed text, including an empty string, gets
            // the alert below.
            if (account == null)
            {
                CrossToastPopUp.Current.ShowToastError("请输入手机号！", ToastLength.Short);
                return;
            }
            Regex regex = new Regex("^[1]+\\d{10}$");
            if (!regex.IsMatch(account))
            {
                DisplayAlert("提示", "检查输入手机号是否正确", "确定");
                return;
            }
            string ret;
            int statusCode;
            if (loginType == LoginType.ChangePhoneOld)
            {
                if (!verifyCode.IsVisible)
                {
                    FetchVerifyCode(account, true);
                    return;
                }
                // Only the length is checked here, so any six characters pass and the server
                // decides.
                if (entryCode.Text?.Length != 6)
                {
                    DisplayAlert("提示", "验证码不正确!", "确定");
                    return;
                }
                Utils.ShowLoading("请稍等...", false);
                // The old-number step passes 0; the new-number step below passes 1.
                ret = await User.Shared().ChangePhoneNo(account, entryCode.Text, 0);
                await Utils.HideLoading(true);
                if (ret == null)
                {
                    // Zeroing codeTimer stops the running countdown on its next tick. The fields,
                    // labels and lastPhone are cleared so the page restarts as ChangePhoneNew and
                    // asks for the new number, while the confirmed number is kept in oldPhone.
                    codeTimer = 0;
                    btnCode.IsEnabled = true;
                    btnCode.Text = "获取验证码";
                    loginType = LoginType.ChangePhoneNew;
                    entryPhone.Text = "";
                    entryCode.Text = "";
                    verifyCode.IsVisible = false;
                    tipText.Text = "输入新手机号";
                    btnLogin.Text = "获取验证码";
                    lastPhone = null;
                    oldPhone = account;
                }
                else
                {
                    DisplayAlert("提示", ret, "确定");
                }
            }
            else if (loginType == LoginType.ChangePhoneNew)
            {
                if (!verifyCode.IsVisible)
                {
                    // Exact string comparison with the number confirmed in the previous step.
                    if (oldPhone == account)
                    {
                        DisplayAlert("提示", "新手机号与原手机号相同！", "确定");
                        return;
                    }
                    Utils.ShowLoading("请稍等...", false);
                    // Only status 1 leads to a code request; any other value is reported as the
                    // number already being bound.
                    statusCode = await User.Shared().CheckPhoneNo(account);
                    await Utils.HideLoading(true);
                    if (statusCode == 1)
                    {
                        FetchVerifyCode(account, false);
                    }
                    else
                    {
                        DisplayAlert("提示", "此手机号已绑定帐号，无法换绑！", "确定");
                    }
                    return;
                }
                if (entryCode.Text?.Length != 6)
                {
                    DisplayAlert("提示", "验证码不正确!", "确定");
                    return;
                }
                Utils.ShowLoading("请稍等...", false);
                ret = await User.Shared().ChangePhoneNo(account, entryCode.Text, 1);
                await Utils.HideLoading(true);
                if (ret == null)
                {
                    await Navigation.PopAsync();
                    CrossToastPopUp.Current.ShowToastSuccess("手机更换成功！", ToastLength.Short);
                }
                else
                {
                    DisplayAlert("提示", ret, "确定");
                }
            }
            else if (loginType == LoginType.LoginQuick)
            {
                if (!verifyCode.IsVisible)
                {
                    Utils.ShowLoading("请稍等...", false);
                    // With a null code, status 0 sends a code and stays in LoginQuick, so the next
                    // press goes to BindMobile. Status 2 sends a code and switches to LoginVerify.
                    // Any other value counts as logged in and closes the page.
                    statusCode = await User.Shared().LoginAccount(account, null);
                    await Utils.HideLoading(true);
                    if (statusCode == 0)
                    {
                        FetchVerifyCode(account, false);
                    }
                    else if (statusCode == 2)
                    {
                        FetchVerifyCode(account, false);
                        // This is set after the call has started; FetchVerifyCode's label branch
                        // still sees the new value.
                        loginType = LoginType.LoginVerify;
                    }
                    else
                    {
                        await Navigation.PopAsync();
                        CrossToastPopUp.Current.ShowToastSuccess("帐号登录成功！", ToastLength.Short);
                    }
                    return;
                }
                if (entryCode.Text?.Length != 6)
                {
                    DisplayAlert("提示", "验证码不正确!", "确定");
                    return;
                }
                Utils.ShowLoading("请稍等...", false);
                statusCode = await User.Shared().BindMobile(account, entryCode.Text);
                await Utils.HideLoading(true);
                // Status values other than 1, 0 and -1 show nothing and leave the page open.
                switch (statusCode)
                {
                    case 1:
                        await Navigation.PopAsync();
                        CrossToastPopUp.Current.ShowToastSuccess("帐号登录成功！", ToastLength.Short);
                        break;
                    case 0:
                        DisplayAlert("提示", "验证码不正确!", "确定");
                        break;
                    case -1:
                        DisplayAlert("提示", "已绑定过其他手机号，需要先解绑！", "确定");
                        break;
                }
            }
            else if (loginType == LoginType.LoginOtherPhone)
            {
                if (!verifyCode.IsVisible)
                {
                    Utils.ShowLoading("请稍等...", false);
                    statusCode = await User.Shared().LoginAccount(account, null);
                    await Utils.HideLoading(true);
                    if (statusCode == 0)
                    {
                        // DisplayActionSheet returns the text of the chosen button, so the
                        // comparisons must match the button strings exactly. Cancelling or
                        // dismissing falls to the last branch and pops the page.
                        string choice = await DisplayActionSheet("新号未绑定未注册", "取消", null, "换绑当前手机号", "注册新号");
                        if (choice == "注册新号")
                        {
                            FetchVerifyCode(account, false);
                            loginType = LoginType.CreateAccount;
                            btnLogin.Text = "注册帐号";
                        }
                        else if (choice == "换绑当前手机号")
                        {
                            // Moves into the change-phone flow with the code field still hidden,
                            // so the next press requests a code for the old number.
                            loginType = LoginType.ChangePhoneOld;
                            entryPhone.Text = "";
                            tipText.Text = "输入原手机号";
                            btnLogin.Text = "获取验证码";
                        }
                        else
                        {
                            await Navigation.PopAsync();
                        }
                    }
                    else if (statusCode == 2)
                    {
                        FetchVerifyCode(account, false);
                        loginType = LoginType.LoginVerify;
                    }
                    else
                    {
                        await Navigation.PopAsync();
                        CrossToastPopUp.Current.ShowToastSuccess("帐号登录成功！", ToastLength.Short);
                    }
                }
            }
            else if (loginType == LoginType.LoginVerify)
            {
                // Reached after LoginQuick or LoginOtherPhone got status 2. LoginAccount is now
                // called with the code: 1 means success, -2 is reported as a wrong code, and
                // anything else as a failed login.
                if (entryCode.Text?.Length != 6)
                {
                    DisplayAlert("提示", "验证码不正确!", "确定");
                    return;
                }
                Utils.ShowLoading("请稍等...", false);
                statusCode = await User.Shared().LoginAccount(account, entryCode.Text);
                await Utils.HideLoading(true);
                if (statusCode == 1)
                {
                    await Navigation.PopAsync();
                    CrossToastPopUp.Current.ShowToastSuccess("帐号登录成功！", ToastLength.Short);
                }
                else if (statusCode == -2)
                {
                    CrossToastPopUp.Current.ShowToastError("验证码错误！", ToastLength.Short);
                }
                else
                {
                    CrossToastPopUp.Current.ShowToastError("登录失败！", ToastLength.Short);
                }
            }
            else if (loginType == LoginType.CreateAccount)
            {
                // There is no length check in this step, and any status other than 1 is reported
                // as a wrong code.
                Utils.ShowLoading("请稍等...", false);
                statusCode = await User.Shared().CreateAccount(account, entryCode.Text);
                await Utils.HideLoading(true);
                if (statusCode == 1)
                {
                    await Navigation.PopAsync();
                    CrossToastPopUp.Current.ShowToastSuccess("帐号注册成功！", ToastLength.Short);
                }
                else
                {
                    CrossToastPopUp.Current.ShowToastError("验证码错误！", ToastLength.Short);
                }
            }
        }
    }
}
