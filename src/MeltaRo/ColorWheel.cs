/*
 * Draws a circular hue/saturation picker and reports the chosen color while the user drags on it.
 * Hue runs around the wheel and saturation grows from the white center out to the rim, while the
 * HSV value stays fixed at 1. OnDraw works out the wheel center and radius, and the touch handler
 * uses them to turn a touch point back into hue and saturation. Each change updates hsvColor,
 * calls ColorChangeListener and redraws.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using System;

#nullable enable

namespace MeltaRo
{
    internal sealed class ColorWheel : View
    {
        public Action<Color>? ColorChangeListener;
        /// <summary>
        /// Red sits at both ends so the sweep gradient closes without a seam between magenta and
        /// red.
        /// </summary>
        int[] HUE_COLORS =
        {
            Color.Red, Color.Yellow, Color.Green,
            Color.Cyan, Color.Blue, Color.Magenta, Color.Red,
        };
        /// <summary>
        /// Opaque white at the center fades to transparent white at the rim. Laid over the hue
        /// sweep, this lowers saturation toward the center.
        /// </summary>
        int[] SATURATION_COLORS =
        {
            Color.White, Tools.WithAlpha(Color.White, 0),
        };

        /// <summary>
        /// Written by OnDraw and read by the touch handler, so touches are mapped with the geometry
        /// of the last draw.
        /// </summary>
        private int wheelCenterX;
        private int wheelCenterY;
        private int wheelRadius;

        private HsvColor hsvColor = new(0f, 0f, 1f);
        private GradientDrawable hueGradient = new();
        private GradientDrawable saturationGradient = new();
        
        public ColorWheel(Context context) : base(context)
        {
            saturationGradient.SetGradientType(GradientType.RadialGradient);
            saturationGradient.SetShape(ShapeType.Oval);
            saturationGradient.SetColors(SATURATION_COLORS);

            hueGradient.SetGradientType(GradientType.SweepGradient);
            hueGradient.SetShape(ShapeType.Oval);
            hueGradient.SetColors(HUE_COLORS);
        }

        public Color Rgb
        {
            get { return hsvColor.Rgb; }
            set
            {
                hsvColor.Rgb = value;
                // The wheel only shows colors with value 1, so the brightness of the assigned
                // color is dropped. For example, a dark red (128, 0, 0) becomes (255, 0, 0).
                hsvColor.Value = 1f;
                FireColorListener();
                Invalidate();
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Using the smaller of the two offered sizes keeps the view square.
            int width = Math.Min(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
            SetMeasuredDimension(ResolveSize(width, widthMeasureSpec), ResolveSize(width, heightMeasureSpec));
        }

        protected override void OnDraw(Canvas canvas)
        {
            int w = Width - PaddingLeft - PaddingRight;
            int h = Height - PaddingTop - PaddingBottom;
            wheelCenterX = PaddingLeft + (w / 2);
            wheelCenterY = PaddingTop + (h / 2);
            wheelRadius = Math.Max(Math.Min(w, h) / 2, 0);

            int left = wheelCenterX - wheelRadius;
            int top = wheelCenterY - wheelRadius;
            int right = wheelCenterX + wheelRadius;
            int bottom = wheelCenterY + wheelRadius;

            hueGradient.SetBounds(left, top, right, bottom);
            saturationGradient.SetBounds(left, top, right, bottom);
            saturationGradient.SetGradientRadius(wheelRadius);

            hueGradient.Draw(canvas);
            saturationGradient.Draw(canvas);

            var radius = hsvColor.Saturation * wheelRadius;
            // Hue in degrees becomes radians. With y pointing down, angles grow clockwise from the
            // 3 o'clock position, matching the sweep gradient. For example, hue 90 and saturation
            // 0.5 on a 100 px radius put the thumb 50 px below the center.
            var theta = ((hsvColor.Hue / 180f) * Math.PI);
            var thumbX = ((float)Math.Cos(theta) * radius) + wheelCenterX;
            var thumbY = ((float)Math.Sin(theta) * radius) + wheelCenterY;
            ColorWheelUtils.DrawThumb(canvas, hsvColor.Rgb, thumbX, thumbY);
        }

        // handling the touch events
        public override bool OnTouchEvent(MotionEvent ev)
        {
            if (ev.ActionMasked == MotionEventActions.Down)
            {
                // Stops a scrolling parent from taking over the drag.
                Parent!.RequestDisallowInterceptTouchEvent(true);
                UpdateColorOnMotionEvent(ev);
            }
            else if (ev.ActionMasked == MotionEventActions.Move)
            {
                UpdateColorOnMotionEvent(ev);
            }
            // Returning true for every event keeps the following move events coming to this view.
            return true;
        }

        private void UpdateColorOnMotionEvent(MotionEvent ev)
        {
            var offsetX = ev.GetX() - wheelCenterX;
            var offsetY = ev.GetY() - wheelCenterY;
            // Touches outside the wheel are clamped to the rim, so saturation never exceeds 1.
            var radius = Math.Min(ColorWheelUtils.Hypot(offsetX, offsetY), wheelRadius);

            // Atan2 gives -180 to 180 degrees; adding 360 and taking the remainder maps this to 0
            // up to 360. For example, a touch straight above the center gives -90, which becomes
            // 270.
            var unadjustedRotation = (Math.Atan2(offsetY, offsetX) * 180.0 / Math.PI) + 360.0;
            var theta = unadjustedRotation % 360.0;
            var saturation = radius / wheelRadius;
            hsvColor.Set((float)theta, (float)saturation, 1f);
            FireColorListener();
            Invalidate();
        }


        private void FireColorListener() => ColorChangeListener?.Invoke(hsvColor.Rgb);
    }
}
