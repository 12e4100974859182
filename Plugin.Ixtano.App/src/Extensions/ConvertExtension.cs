using System;
using System.Globalization;

namespace Plugin.Ixtano.App.Extensions
{
    /// <summary>
    /// Преобразование чисел и строк в целые без знака; то, что преобразовать нельзя, даёт 0
    /// </summary>
    public static class ConvertExtension
    {
        /// <summary>
        /// Целое от 0 до <see cref="int.MaxValue" />, округлённое до ближайшего; иначе 0
        /// </summary>
        public static int TryToUInt32Parse<T>(this T value)
        {
            return TryToWhole(value, out var result) && result <= int.MaxValue ? (int)result : 0;
        }

        /// <summary>
        /// Целое от 0 до <see cref="ulong.MaxValue" />, округлённое до ближайшего; иначе 0
        /// </summary>
        public static ulong TryToUlongParse<T>(this T value)
        {
            return TryToWhole(value, out var result) && result <= ulong.MaxValue ? (ulong)result : 0;
        }

        private static bool TryToWhole<T>(T value, out decimal result)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            var parsed = decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
            result = Math.Round(result, MidpointRounding.AwayFromZero);
            return parsed && result >= 0;
        }
    }
}
