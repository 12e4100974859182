/*
 * Click Merchant API (v2). Каждый запрос несёт заголовок Auth: merchant_user_id:sha1(timestamp + secret_key):timestamp.
 * Пути статуса по merchant_trans_id и отмены платежа в документации не найдены: клиент и заглушка сервиса
 * (stubs/Services) договорились о простейшей форме - GET payment/status_by_mti/{service_id}/{merchant_trans_id}
 * (без сегмента даты) и DELETE payment/reversal/{service_id}/{payment_id}; оба отвечают error_code, error_note,
 * payment_id (статус - ещё и payment_status).
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Clients.Click.Interfaces;
using Clients.Click.Models;
using Serilog;

namespace Clients.Click.Clients
{
    /// <summary>
    ///     Клиент Click Merchant API.
    /// </summary>
    public class MerchantClient : IMerchantClient
    {
        private readonly IClickConfig config;

        /// <summary>
        ///     Создаёт клиент с настройками Click.
        /// </summary>
        public MerchantClient(IClickConfig config)
        {
            this.config = config;
        }

        /// <inheritdoc />
        public bool CreateInvoice(string phone, decimal amount, string merchantTransId)
        {
            return Send<ClickResponse>("POST", "invoice/create", new
            {
                service_id = config.ServiceId,
                amount,
                phone_number = phone,
                merchant_trans_id = merchantTransId
            }) != null;
        }

        /// <inheritdoc />
        public PaymentStatusResponse GetPaymentStatus(string merchantTransId)
        {
            return Send<PaymentStatusResponse>("GET",
                $"payment/status_by_mti/{config.ServiceId}/{Uri.EscapeDataString(merchantTransId)}", null);
        }

        /// <inheritdoc />
        public bool PaymentReversal(string paymentId)
        {
            return Send<ClickResponse>("DELETE",
                $"payment/reversal/{config.ServiceId}/{Uri.EscapeDataString(paymentId ?? string.Empty)}", null) != null;
        }

        /// <inheritdoc />
        public ClickResponse PaymentFiscalization(FiscalRequest request)
        {
            if (!long.TryParse(request?.PaymentId, out var paymentId))
            {
                Log.Warning("Click: фискализация без идентификатора платежа ({PaymentId})", request?.PaymentId);
                return null;
            }

            // Вся сумма заказа, оплаченная через Click, - электронные деньги (received_ecash).
            return Send<ClickResponse>("POST", "payment/ofd_data/submit_items", new
            {
                service_id = config.ServiceId,
                payment_id = paymentId,
                items = request.Items,
                received_ecash = request.Cash,
                received_cash = 0,
                received_card = 0
            });
        }

        /// <inheritdoc />
        public string GetPayLink(decimal amount, string merchantTransId)
        {
            return $"{config.PayUrl}?service_id={config.ServiceId}&merchant_id={config.MerchantId}" +
                   $"&amount={amount.ToString("0.00", CultureInfo.InvariantCulture)}" +
                   $"&transaction_param={Uri.EscapeDataString(merchantTransId)}";
        }

        /// <summary>
        ///     Выполняет запрос к Merchant API. Ошибку (HTTP, соединение, error_code &lt; 0) логирует и возвращает null.
        /// </summary>
        private T Send<T>(string method, string path, object body)
            where T : ClickResponse
        {
            var url = config.MerchantApiUrl.TrimEnd('/') + "/" + path;
            try
            {
                var response = JsonHttp.Send<T>(method, url, body, "Auth", GetAuth());
                if (response == null || response.ErrorCode < 0)
                {
                    Log.Warning("Click {Method} {Url} ответил ошибкой: {Response}", method, url, response);
                    return null;
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Click {Method} {Url} не выполнен: {ErrorMessage}", method, url, ex.Message);
                return null;
            }
        }

        /// <summary>
        ///     Заголовок Auth: merchant_user_id:digest:timestamp, digest = SHA-1(timestamp + secret_key) в нижнем регистре.
        /// </summary>
        private string GetAuth()
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(timestamp + config.SecretKey));
                var digest = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                return $"{config.MerchantUserId}:{digest}:{timestamp}";
            }
        }
    }
}
