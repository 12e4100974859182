namespace Clients.Click.Models
{
    /// <summary>
    ///     Данные комитента позиции.
    /// </summary>
    public class CommissionInfo
    {
        /// <summary>ИНН.</summary>
        public string TIN { get; set; }
    }
}
