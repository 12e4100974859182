using System;

namespace Plugin.Ixtano.App.Extensions
{
    /// <summary>
    /// Десятичное число (decimal) расширение
    /// </summary>
    public static class DecimalExtension
    {
        /// <summary>
        /// Конвертация суммы в тыинах
        /// </summary>
        public static int ToTiins(this decimal value)
        {
            return (Math.Round(value, 2) * 100).TryToUInt32Parse();
        }
    }
}
