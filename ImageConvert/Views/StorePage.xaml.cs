/*
 * Shows a modal purchase page that offers two products, each tied to one of two frames, and starts
 * a purchase for the one selected. The constructor shows or hides controls by platform and by
 * User.Shared().IsShowWxPay(), and makes frame2 the default choice. OnPay turns the selected frame
 * into a product id. On iOS it hands the purchase to IExtService; on other platforms it calls
 * realAliPay or realWxPay. Each of these awaits an order call on User.Shared(), and only on
 * success runs PayCheckForAndroid before showing a result toast. OnSelectFrame keeps frameSelected
 * and the frame borders in step.
 */
using Plugin.Connectivity;
using Rg.Plugins.Popup.Services;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StorePage : ContentPage
    {
        /// <summary>
        /// Frame whose product OnPay buys. It is set to frame2 in the constructor and changed by
        /// OnSelectFrame; it is public, so outside code can also set it.
        /// </summary>
        public Frame frameSelected;
        private IExtService extService;

        public StorePage()
        {
            InitializeComponent();
            if (User.Shared().Plat() == "android")
            {
                buyTips.IsVisible = false;
            }
            // The payment-type choice is hidden on iOS, and also whenever IsShowWxPay() is false,
            // because OnPay then goes to realAliPay on its own.
            if (User.Shared().Plat() == "ios" || !User.Shared().IsShowWxPay())
            {
                payType.IsVisible = false;
            }
            if (User.Shared().Plat() == "ios")
            {
                btnRestore.IsVisible = true;
            } else
            {
                btnRestore.IsVisible = false;
            }
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#032876"));
            // Sets the default selection directly, without calling OnSelectFrame, so no border
            // colours are changed here.
            frameSelected = frame2;
            extService = DependencyService.Get<IExtService>();
        }
        public void OnClosed(Object sender, EventArgs args)
        {
            Navigation.PopModalAsync();
        }

        public void OnRestorePayment(Object sender, EventArgs args)
        {
            Utils.ShowLoading("恢复中...");
            // The flag is set on the shared User before the restore starts. This method neither
            // handles the result nor hides the loading overlay.
            User.Shared().IsShowPayMsg = true;
            extService.RestorePayments();
        }

        public async void OnPay(Object sender, EventArgs args)
        {
            // The id is read before the platform branch, so every path buys the frame selected at
            // the moment of the tap.
            string proId = this.ProductIdByFrame(frameSelected);
            Utils.ShowLoading("支付中...");
            if (User.Shared().Plat() == "ios")
            {
                // Same flag as in OnRestorePayment, set before Pay; the overlay shown above is not
                // hidden in this method.
                User.Shared().IsShowPayMsg = true;
                extService.Pay(proId);
                return;
            }
            // Because of the short-circuit, a false IsShowWxPay() sends every non-iOS payment to
            // realAliPay, whatever the hidden checkbox holds.
            if (aliPay.IsChecked || !User.Shared().IsShowWxPay())
            {
                realAliPay(proId);
            }
            else
            {
                realWxPay(proId);
            }
        }

        private async void realWxPay(string proId)
        {
            // The callback gets a string result code. It hides the overlay for every result; "0"
            // means success, "-2" means cancelled, and any other code gets the failure text. Only
            // success shows a new overlay and confirms the order through PayCheckForAndroid("wx").
            await User.Shared().wxOrderInfo(proId, async (msg) => {
                await Utils.HideLoading(true);
                string decs = "支付失败";
                switch (msg)
                {
                    case "0":
                        decs = "支付成功";
                        break;
                    case "-2":
                        decs = "支付取消";
                        break;
                    default:
                        break;
                }
                if (msg == "0")
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess(decs);
                    Utils.ShowLoading("处理订单中...");
                    await User.Shared().PayCheckForAndroid("wx", async (bool bOk) => {
                        await Utils.HideLoading(true);
                        if (bOk)
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess("处理成功");
                        }
                        else
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError("处理失败");
                        }
                    });

                } else
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError(decs);
                }
            });
        }

        private async void realAliPay(string proId)
        {
            // Same flow as realWxPay, but with this path's codes: "9000" means success, "6001"
            // cancelled, "6002" a network error, and "4000" or any unknown code a failure. Only
            // "9000" goes on to PayCheckForAndroid("ali").
            await User.Shared().AliOrderInfo(proId, async (msg) => {
                await Utils.HideLoading(true);
                string decs = "支付失败";
                switch (msg)
                {
                    case "9000":
                        decs = "支付成功";
                        break;
                    case "4000":
                        decs = "支付失败";
                        break;
                    case "6001":
                        decs = "支付取消";
                        break;
                    case "6002":
                        decs = "网络连接出错";
                        break;
                    default:
                        break;
                }
                if(msg  == "9000")
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess(decs);
                    Utils.ShowLoading("处理订单中...");
                    await User.Shared().PayCheckForAndroid("ali", async (bool bOk) => {
                        await Utils.HideLoading(true);
                        if (bOk)
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess("处理成功");
                        }
                        else
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError("处理失败");
                        }
                    });

                }
                else
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError(decs);
                }
            });
        }

        public void OnYisi(Object sender, EventArgs args)
        {
            IExtService extService = DependencyService.Get<IExtService>();
            // User.mk picks which of two addresses to open; OnFwtk makes the same choice between
            // its own pair.
            if (User.mk == "xiaomi")
            {
                extService.OpenUrl("https://legal.example/ic/yszc.html");
            } else
            {
                extService.OpenUrl("https://legal.example/ic/ayszc.html");
            }
        }

        public void OnFwtk(Object sender, EventArgs args)
        {
            IExtService extService = DependencyService.Get<IExtService>();
            if (User.mk == "xiaomi")
            {
                extService.OpenUrl("https://legal.example/ic/futk.html");
            } else
            {
                extService.OpenUrl("https://legal.example/ic/afutk.html");
            }
        }

        public void OnSelectFrame(Frame frame)
        {
            frameSelected = frame;

            // Both borders are reset before the chosen one is highlighted, so only that frame
            // stands out when it is frame1 or frame2.
            frame1.BorderColor = Color.SlateBlue;
            frame2.BorderColor = Color.SlateBlue;
            frame.BorderColor = Color.White;
        }

        public string ProductIdByFrame(Frame frame)
        {
            // frame1 and frame2 each map to one fixed product id; any other frame returns an empty
            // string.
            if (frame == frame1)
            {
                return "com.beldario.imageconvert_month1";
            } else if(frame == frame2)
            {
                return "com.beldario.imageconvert_forever";
            }
            return "";
        }
    }
}
