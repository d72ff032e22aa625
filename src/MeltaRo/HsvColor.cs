/*
 * Holds a color as hue, saturation and value in the three-element array layout used by Android's
 * Color.HSVToColor and ColorToHSV. Each component is clamped as it is set.
 */
using Android.Graphics;

#nullable enable

namespace MeltaRo
{
    internal sealed class HsvColor
    {
        float[] hsv = new float[3];

        public HsvColor(float hue, float saturation, float value) => Set(hue, saturation, value);

        public float Hue
        {
            get => hsv[0];
            // Hue is in degrees, clamped to 0..360.
            set => hsv[0] = ColorWheelUtils.EnsureWithinRange(value, 0f, 360f);
        }

        public float Saturation
        {
            get => hsv[1];
            set => hsv[1] = ColorWheelUtils.EnsureWithinRange(value, 0f, 1f);
        }

        public float Value
        {
            get => hsv[2];
            set => hsv[2] = ColorWheelUtils.EnsureWithinRange(value, 0f, 1f);
        }

        public Color Rgb
        {
            // Converts on every read, and the result is fully opaque.
            get => Color.HSVToColor(hsv);

            // Fills the array directly, without going through the clamping setters.
            set => Color.ColorToHSV(value, hsv);
        }

        public void Set(float hue, float saturation, float value)
        {
            Hue = hue;
            Saturation = saturation;
            Value = value;
        }
    }
}
