/*
 * PayMe Subscribe API: JSON-RPC по POST на один адрес, заголовок X-Auth: {id кассы}:{ключ}, суммы в тийинах.
 * Параметры и результат receipts.cancel в документации не найдены: клиент и заглушка сервиса (stubs/Services)
 * договорились о простейшей форме - params {"id"} и result {"receipt"}, как у receipts.get.
 */
using System;
using System.Threading;
using Clients.PayMe.Interfaces;
using Clients.PayMe.Models;
using Serilog;

namespace Clients.PayMe.Clients
{
    /// <summary>
    ///     Клиент чеков PayMe.
    /// </summary>
    public class ReceiptClient : IReceiptClient
    {
        private readonly IPayMeConfig config;
        private long requestId;

        /// <summary>
        ///     Создаёт клиент с настройками PayMe.
        /// </summary>
        public ReceiptClient(IPayMeConfig config)
        {
            this.config = config;
        }

        /// <inheritdoc />
        public PayMeResponse<ReceiptResult> CreateReceipt(string orderId, decimal amount, ReceiptDetail detail)
        {
            return Call<ReceiptResult>("receipts.create", new
            {
                amount = (long)Math.Round(amount * 100),
                account = new { order_id = orderId },
                detail
            });
        }

        /// <inheritdoc />
        public PayMeResponse<SendResult> SendSmsInvoice(string receiptId, string phone)
        {
            return Call<SendResult>("receipts.send", new { id = receiptId, phone });
        }

        /// <inheritdoc />
        public PayMeResponse<CheckResult> CheckReceipt(string receiptId)
        {
            return Call<CheckResult>("receipts.check", new { id = receiptId });
        }

        /// <inheritdoc />
        public PayMeResponse<ReceiptResult> CancelReceipt(string receiptId)
        {
            return Call<ReceiptResult>("receipts.cancel", new { id = receiptId });
        }

        /// <summary>
        ///     Вызывает метод JSON-RPC. Ошибку (HTTP, соединение, error в ответе) логирует и возвращает null.
        /// </summary>
        private PayMeResponse<T> Call<T>(string method, object parameters)
            where T : class
        {
            try
            {
                var answer = JsonHttp.Send<RpcAnswer<T>>("POST", config.ApiUrl,
                    new { id = Interlocked.Increment(ref requestId), method, @params = parameters },
                    "X-Auth", $"{config.Id}:{config.Key}");
                if (answer?.Error != null || answer?.Result == null)
                {
                    Log.Warning("PayMe {Method} ответил ошибкой: {Error}", method, answer?.Error?.ToString());
                    return null;
                }

                return new PayMeResponse<T> { Data = answer };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PayMe {Method} не выполнен: {ErrorMessage}", method, ex.Message);
                return null;
            }
        }
    }
}
