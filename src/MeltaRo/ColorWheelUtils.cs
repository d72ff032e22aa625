/*
 * Drawing and math helpers shared by ColorWheel and GradientSeekBar: the thumb marker and its
 * radius, clamping, and distance.
 */
using Android.Graphics;
using System;

#nullable enable

namespace MeltaRo
{
    internal static class ColorWheelUtils
    {
        static Color strokeColor = Tools.GetColor("#aaa");
        static Color thumbColor = Color.White;
        /// <summary>
        /// A single Paint is shared by every call, and its color and style are reset before each
        /// circle is drawn.
        /// </summary>
        static Paint paint = new(PaintFlags.AntiAlias) { StrokeWidth = 1 };

        public static int Radius => Tools.DpToPxRounded(13f);

        public static void DrawThumb(Canvas canvas, Color color, float x, float y)
        {
            paint.Color = thumbColor;
            paint.SetStyle(Paint.Style.Fill);
            canvas.DrawCircle(x, y, Radius, paint);

            // Insetting by half the stroke width keeps the grey outline inside the white disc.
            float strokeRadius = Radius - (paint.StrokeWidth / 2f);
            paint.Color = strokeColor;
            paint.SetStyle(Paint.Style.Stroke);
            canvas.DrawCircle(x, y, strokeRadius, paint);

            // The selected color fills the inner 70%, leaving a white ring around it.
            float innerRadius = Radius * 0.7f;
            paint.Color = color;
            paint.SetStyle(Paint.Style.Fill);
            canvas.DrawCircle(x, y, innerRadius, paint);
        }

        /// <summary>
        /// Clamps to [start, end]; if start is greater than end, the result is end.
        /// </summary>
        public static float EnsureWithinRange(float value, float start, float end) => Math.Min(Math.Max(value, start), end);

        public static double Hypot(double x, double y) => Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2));
    }
}
