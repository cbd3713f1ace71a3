/*
 * Supplies the price captions for two purchase options on the store page and forwards taps on a
 * product frame back to that page. The constructor first fills the four captions with built-in
 * defaults and swaps one subtitle on android. Entries under the "jgs" key of the shared app
 * configuration can then replace them. Selection handling lives on StorePage itself; OnPay only
 * finds that page and delegates to it.
 */
using System;

using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageConvert.ViewModels
{
    public class StoreViewModel : BaseViewModel
    {
        public Command<Frame> PayCommand { get; set; }

        private string proItem1_1;
        public string ProItem1_1
        {
            get
            {
                return proItem1_1;
            }
            set
            {
                SetProperty(ref proItem1_1, value);
            }
        }
        private string proItem1_2;
        public string ProItem1_2
        {
            get
            {
                return proItem1_2;
            }
            set
            {
                SetProperty(ref proItem1_2, value);
            }
        }
        private string proItem2_1;
        public string ProItem2_1
        {
            get
            {
                return proItem2_1;
            }
            set
            {
                SetProperty(ref proItem2_1, value);
            }
        }
        private string proItem2_2;
        public string ProItem2_2
        {
            get
            {
                return proItem2_2;
            }
            set
            {
                SetProperty(ref proItem2_2, value);
            }
        }

        public StoreViewModel()
        {
            PayCommand = new Command<Frame>(OnPay);
            ProItem1_1 = "￥18/月";
            ProItem1_2 = "免费试用3天，后￥18/月";
            // Only option 1's subtitle differs by platform, and a matching config entry below
            // still overrides it.
            if (User.Shared().Plat() == "android")
            {
                ProItem1_2 = "每天只用￥0.6";
            }
            ProItem2_1 = "永久VIP ￥68";
            ProItem2_2 = "一次购买，永久使用";

            JObject appCfg = User.Shared().appCfg;
            if (appCfg.ContainsKey("jgs"))
            {
                JArray jgs = (JArray)appCfg["jgs"];
                // Entries are applied in array order, so a later entry with the same idx wins, and
                // idx values other than 1 or 2 are ignored. For example,
                // [{idx:2,str1:"A",str2:"B"}] changes only ProItem2_1 and ProItem2_2.
                for (int i = 0; i < jgs.Count; i++)
                {
                    JObject jg = (JObject)jgs[i];
                    if ((int)jg["idx"] == 1)
                    {
                        ProItem1_1 = jg["str1"].ToString();
                        ProItem1_2 = jg["str2"].ToString();
                    }
                    if ((int)jg["idx"] == 2)
                    {
                        ProItem2_1 = jg["str1"].ToString();
                        ProItem2_2 = jg["str2"].ToString();
                    }
                }
            }

        }

        /// <summary>
        /// The cast requires StorePage to be the shell's current page. The product id lookup is
        /// only logged, and the selection itself is handed to the page.
        /// </summary>
        public void OnPay(Frame frame)
        {
            Views.StorePage sp = (Views.StorePage)Shell.Current.CurrentPage;
            Console.WriteLine(sp.ProductIdByFrame(frame));
            sp.OnSelectFrame(frame);
        }

       
    
        
    }

}
