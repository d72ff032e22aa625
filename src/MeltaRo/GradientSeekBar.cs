/*
 * A horizontal bar running from black to an end color, whose thumb picks a brightness of that
 * color. barOffset runs from 0 at the left to 1 at the right and scales the end color's channels
 * into rgb. That color is reported through ColorChangeListener on every change. SetEndColor
 * changes the bar's end color, and SetHsvColor places the thumb for an existing color by reversing
 * the scaling.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using System;

#nullable enable

namespace MeltaRo
{
    internal sealed class GradientSeekBar : View
    {
        public Action<Color>? ColorChangeListener;
        /// <summary>
        /// Index 1 holds the end color. SetEndColor overwrites it, and that is also the only place
        /// the colors are handed to the drawable.
        /// </summary>
        int[] gradientColors = { Color.Black, Color.Transparent };
        int barSize = Tools.DpToPxRounded(10);

        GradientDrawable gradientDrawable = new();
        Color rgb;
        float barOffset;

        public GradientSeekBar(Context context) : base(context)
        {
            gradientDrawable.SetOrientation(GradientDrawable.Orientation.LeftRight);
            // A corner radius of half the bar height rounds the ends into a pill shape.
            gradientDrawable.SetCornerRadius(barSize / 2f);
        }

        private void SetBarOffset(float value)
        {
            barOffset = ColorWheelUtils.EnsureWithinRange(value, 0f, 1f);
            CalculateArgb();
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            // Makes the view tall enough for the thumb: a 13 dp thumb radius gives 26 dp, more
            // than the 10 dp bar.
            int height = Math.Max(barSize, ColorWheelUtils.Radius * 2);
            int desiredWidth = width + PaddingLeft + PaddingRight;
            int desiredHeight = height + PaddingTop + PaddingBottom;

            int measuredWidth = ResolveSize(desiredWidth, widthMeasureSpec);
            int measuredHeight = ResolveSize(desiredHeight, heightMeasureSpec);
            SetMeasuredDimension(measuredWidth, measuredHeight);
        }

        protected override void OnDraw(Canvas canvas)
        {
            int h = Height - PaddingTop - PaddingBottom;
            // The bar is inset by the thumb radius at both ends, so the thumb stays inside the
            // view at offsets 0 and 1.
            int left = PaddingLeft + ColorWheelUtils.Radius;
            int right = Width - PaddingRight - ColorWheelUtils.Radius;
            int top = PaddingTop + ((h - barSize) / 2);
            int bottom = top + barSize;

            gradientDrawable.Bounds = new Rect(left, top, right, bottom);
            gradientDrawable.Draw(canvas);

            Rect bounds = gradientDrawable.Bounds;
            float thumbX = bounds.Left + barOffset * bounds.Width();
            float thumbY = Height / 2f;
            ColorWheelUtils.DrawThumb(canvas, rgb, thumbX, thumbY);
        }

        public override bool OnTouchEvent(MotionEvent ev)
        {
            if (ev.ActionMasked == MotionEventActions.Down)
            {
                Parent!.RequestDisallowInterceptTouchEvent(true);
                CalculateOffsetOnMotionEvent(ev);
            }
            else if (ev.ActionMasked == MotionEventActions.Move)
            {
                CalculateOffsetOnMotionEvent(ev);
            }
            return true;
        }

        private void CalculateOffsetOnMotionEvent(MotionEvent ev)
        {
            var bounds = gradientDrawable.Bounds;
            // Clamping to the bar keeps the offset within 0..1 when a touch lands past either end.
            var x = ColorWheelUtils.EnsureWithinRange(ev.GetX(), bounds.Left, bounds.Right) - bounds.Left;
            // Do not forget to convert position from pixel to range [0,1]
            SetBarOffset(x / bounds.Width());
        }

        public void SetEndColor(Color rgb)
        {
            gradientColors[1] = (int)rgb;
            gradientDrawable.SetColors(gradientColors);
            CalculateArgb();
        }

        /// <summary>
        /// Scales each channel of the end color by barOffset and keeps full alpha. For example, end
        /// color (200, 100, 50) at offset 0.5 gives (100, 50, 25).
        /// </summary>
        void CalculateArgb()
        {
            var end = new Color(gradientColors[1]);
            int r = (int)(barOffset * end.R);
            int g = (int)(barOffset * end.G);
            int b = (int)(barOffset * end.B);
            rgb = Color.Argb(255, r, g, b);
            ColorChangeListener?.Invoke(rgb);

            Invalidate();
        }

        /// <summary>
        /// Reverses CalculateArgb by dividing each channel of color by the same channel of endColor
        /// and averaging the results. A channel that is 0 in both colors gives NaN and is left out
        /// of the average. For example, color (100, 50, 0) with end (200, 100, 0) gives 0.5, 0.5
        /// and NaN, so the offset is 1.0 / 2 = 0.5.
        /// </summary>
        public void SetHsvColor(Color color, Color endColor)
        {
            // Because SetEndColor recalculates, the listener first hears a color for the old
            // offset, then again once the new offset is set.
            SetEndColor(endColor);
            var count = 3;
            var r = (float)color.R / endColor.R;
            var g = (float)color.G / endColor.G;
            var b = (float)color.B / endColor.B;
            if (float.IsNaN(r))
            {
                r = 0f;
                --count;
            }
            if (float.IsNaN(g))
            {
                g = 0f;
                --count;
            }
            if (float.IsNaN(b))
            {
                b = 0f;
                --count;
            }
            SetBarOffset((r + g + b) / count);
        }
    }
}
