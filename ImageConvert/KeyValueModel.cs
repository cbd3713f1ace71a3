/*
 * Holds the text and display settings for one key/value row. By default the value and arrow are
 * shown, the image is hidden, key text is white, value text is light gray and the key aligns to
 * the start. GroupedKeyValueModel is an observable list of such rows with a long and a short name,
 * so grouped lists can show a header per group.
 */
using Xamarin.Forms;
using System.Collections.ObjectModel;

namespace ImageConvert
{
    public class KeyValueModel
    {
        private bool isValueVisible = true;
        private bool isImageVisible = false;
        private bool isArrowVisible = true;

        private Color keyColor = Color.White;
        private Color valColor = Color.LightGray;
        private LayoutOptions keyHoriOptions = LayoutOptions.Start;
        public LayoutOptions KeyHoriOptions
        {
            get { return keyHoriOptions; }
            set { keyHoriOptions = value; }
        }
        public string KeyStr { get; set; }
        public string ValueStr { get; set; }

        public Color KeyColor { get => keyColor; set => keyColor = value; }
        public Color ValColor { get => valColor; set => valColor = value; }

        public bool IsValueVisible { get => isValueVisible; set => isValueVisible = value; }
        public bool IsImageVisible { get => isImageVisible; set => isImageVisible = value; }
        public bool IsArrowVisible { get => isArrowVisible; set => isArrowVisible = value; }
    }

    /// <summary>
    /// Being an ObservableCollection, adding or removing rows raises change notifications; the
    /// names and row properties do not.
    /// </summary>
    public class GroupedKeyValueModel : ObservableCollection<KeyValueModel>
    {
        public string LongName { get; set; }
        public string ShortName { get; set; }
    }


}
