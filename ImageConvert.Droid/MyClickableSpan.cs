/*
 * A text span that runs a given action when clicked and draws its text orange without the usual
 * link underline.
 */
using System;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Views;

namespace ImageConvert.Droid
{
    class MyClickableSpan : ClickableSpan
    {
        readonly Action _onSpanClicked;

        public MyClickableSpan(Action onSpanClicked)
        {
            _onSpanClicked = onSpanClicked;
        }
        public override void OnClick(View widget) => _onSpanClicked();

       

        /// <summary>
        /// Base is not called, so only these two paint settings apply.
        /// </summary>
        public override void UpdateDrawState(TextPaint textPaint)
        {
            textPaint.Color = Color.Orange;
            textPaint.UnderlineText = false;

            
        }
    }
}
