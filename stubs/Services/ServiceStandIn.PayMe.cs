/*
 * Stand-in for the PayMe Subscribe API (JSON-RPC receipts.create/send/check/cancel at /api, X-Auth id:key) and its
 * checkout page. Not documented, agreed with Clients.PayMe in the plainest form: receipts.cancel takes {"id"} and
 * answers {"receipt"}, and cancels at once (state 50, no queue state 21); the pay link of a receipt is /{receipt id}.
 * Subscribe error codes are not documented: the generic JSON-RPC ones are used.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs.Services
{
    public sealed partial class ServiceStandIn
    {
        private Reply ServePayMe(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            if (request.HttpMethod == "GET" && path.Length > 0 && path != "api")
            {
                return PayMePay(Uri.UnescapeDataString(path));
            }

            if (request.HttpMethod != "POST" || path != "api")
            {
                return Reply.Text(404, "Нет такого адреса");
            }

            JObject call;
            try
            {
                call = JObject.Parse(body);
            }
            catch (Exception)
            {
                return RpcError(null, -32700, "Неверный JSON");
            }

            var id = call["id"];
            if (request.Headers["X-Auth"] != $"{settings.PayMeId}:{settings.PayMeKey}")
            {
                return RpcError(id, -32504, "Недостаточно привилегий");
            }

            var parameters = call["params"] as JObject ?? new JObject();
            var method = (string)call["method"];
            if (method == "receipts.create")
            {
                return CreateReceipt(id, parameters);
            }

            if (method != "receipts.send" && method != "receipts.check" && method != "receipts.cancel")
            {
                return RpcError(id, -32601, "Метод не найден");
            }

            lock (sync)
            {
                var receipt = receipts.FirstOrDefault(item => item.Id == (string)parameters["id"]);
                if (receipt == null)
                {
                    return RpcError(id, -32600, "Чек не найден");
                }

                switch (method)
                {
                    case "receipts.check":
                        return RpcResult(id, new { state = receipt.State });
                    case "receipts.cancel":
                        receipt.State = 50;
                        return RpcResult(id, new { receipt = ReceiptJson(receipt) });
                    default:
                        var phone = (string)parameters["phone"];
                        if (receipt.State != 0 || string.IsNullOrWhiteSpace(phone) || !phone.All(char.IsDigit))
                        {
                            return RpcError(id, -32600, "Чек не ожидает оплаты или неверный номер телефона");
                        }

                        smsSent.Add(new SentSms { ReceiptId = receipt.Id, Phone = phone });
                        // The real receipts.send delivers the receipt to the phone by SMS; here
                        // the request is only recorded in smsSent and the pay link is printed to
                        // the console.
                        Console.WriteLine($"SMS {phone}: http://127.0.0.1:{settings.PayMePort}/{receipt.Id}");
                        return RpcResult(id, new { success = true });
                }
            }
        }

        private Reply CreateReceipt(JToken id, JObject parameters)
        {
            var amount = (long?)parameters["amount"] ?? 0;
            var account = parameters["account"] as JObject;
            var detail = parameters["detail"] as JObject;
            var items = detail?["items"] as JArray;
            if (amount <= 0 || account == null || !account.HasValues)
            {
                return RpcError(id, -32600, "Нужны положительная amount и account");
            }

            // code (ИКПУ) и vat_percent у позиции обязательны.
            if (items != null && items.Any(item => string.IsNullOrWhiteSpace((string)item["code"]) || item["vat_percent"] == null))
            {
                return RpcError(id, -32600, "Позиции чека не заполнены");
            }

            var receipt = new PayMeReceipt
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 24),
                OrderId = (string)account["order_id"],
                Amount = amount,
                Detail = detail
            };
            lock (sync)
            {
                receipts.Add(receipt);
                return RpcResult(id, new { receipt = ReceiptJson(receipt) });
            }
        }

        /// <summary>Гость открыл ссылку оплаты чека: чек оплачен.</summary>
        private Reply PayMePay(string receiptId)
        {
            lock (sync)
            {
                var receipt = receipts.FirstOrDefault(item => item.Id == receiptId);
                if (receipt == null)
                {
                    return Reply.Text(404, "Чек не найден");
                }

                if (receipt.State != 0)
                {
                    return Reply.Text(receipt.State == 4 ? 200 : 409, receipt.State == 4 ? "Чек уже оплачен" : "Чек отменён");
                }

                // Opening the link pays the receipt at once (state 4), unlike PayMe checkout,
                // where the payer must still enter a card or confirm the payment.
                receipt.State = 4;
                return Reply.Text(200, $"PayMe: чек на {receipt.Amount / 100m:0.00} сум оплачен");
            }
        }

        private static object ReceiptJson(PayMeReceipt receipt) => new
        {
            _id = receipt.Id,
            state = receipt.State,
            amount = receipt.Amount,
            currency = 860,
            account = new[] { new { name = "order_id", value = receipt.OrderId } },
            detail = receipt.Detail
        };

        private static Reply RpcResult(JToken id, object result) => Reply.Json(new { jsonrpc = "2.0", id, result });

        private static Reply RpcError(JToken id, int code, string message) =>
            Reply.Json(new { jsonrpc = "2.0", id, error = new { code, message } });
    }
}
