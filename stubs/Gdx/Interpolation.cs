// Stand-in for Gdx's Interpolation: easing curves mapping progress 0..1 to an eased 0..1.
using System;

namespace Gdx
{
    public class Interpolation
    {
        private readonly Func<float, float> curve;

        private Interpolation(Func<float, float> curve)
        {
            this.curve = curve;
        }

        public float apply(float a)
        {
            return curve(a);
        }

        public static readonly Interpolation pow2In = new Interpolation(a => a * a);

        public static readonly Interpolation pow2Out = new Interpolation(a => 1 - (1 - a) * (1 - a));

        public static readonly Interpolation pow2 = new Interpolation(a =>
            a <= 0.5f ? 2 * a * a : 1 - 2 * (1 - a) * (1 - a));

        /// <summary>Overshoots the end, then settles back (overshoot 2).</summary>
        public static readonly Interpolation swingOut = new Interpolation(a =>
        {
            const float s = 2f;
            a -= 1;
            return a * a * ((s + 1) * a + s) + 1;
        });

        /// <summary>Quarter-circle ease in and out.</summary>
        public static readonly Interpolation circle = new Interpolation(a =>
            a <= 0.5f
                ? (1 - (float)Math.Sqrt(1 - 4 * a * a)) / 2
                : (1 + (float)Math.Sqrt(1 - 4 * (1 - a) * (1 - a))) / 2);
    }
}
