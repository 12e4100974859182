using Newtonsoft.Json;

namespace Clients.Click.Models
{
    /// <summary>
    ///     Ответ Click: код ошибки (0 - успех, отрицательный - ошибка) и её описание.
    /// </summary>
    public class ClickResponse
    {
        /// <summary>Код ошибки.</summary>
        [JsonProperty("error_code")]
        public int ErrorCode { get; set; }

        /// <summary>Описание ошибки.</summary>
        [JsonProperty("error_note")]
        public string ErrorNote { get; set; }

        /// <inheritdoc />
        public override string ToString() => $"error_code={ErrorCode}, error_note={ErrorNote}";
    }
}
