/*
 * Exception for a failed fiscalization that carries the assortment product involved, so a handler
 * can tell which item caused it.
 */
using System;
using Resto.Front.Api.Data.Assortment;

namespace Plugin.Ixtano.App.Exceptions
{
    /// <summary>
    /// Ошибка фискализации
    /// </summary>
    public class FiscalizationException : Exception
    {
        public IProduct Product { get; }

        public FiscalizationException(string message, IProduct product) : base(message)
        {
            Product = product;
        }
    }
}
