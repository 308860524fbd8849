/*
 * Accepts only finite percentages from 10 to 200 and turns them into a scale factor, falling back
 * to 1.
 */
namespace YanlisDefteri
{
    public static class Sizing
    {
        public static bool Valid(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 10 && value <= 200; }
        public static float Factor(float value) { return Valid(value) ? value / 100 : 1; }
    }
}
