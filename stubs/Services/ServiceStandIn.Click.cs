/*
 * Stand-in for the Click Merchant API (v2) and the my.click.uz pay page. Paths the documentation does not give
 * (status_by_mti, reversal) take the plainest form agreed with Clients.Click: GET payment/status_by_mti/{service_id}/
 * {merchant_trans_id} and DELETE payment/reversal/{service_id}/{payment_id}. The list of error codes is not
 * documented either: every error here is error_code -1 with a note.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.Services
{
    public sealed partial class ServiceStandIn
    {
        private const string MerchantPath = "/v2/merchant/";

        private Reply ServeClick(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path.TrimEnd('/') == "/services/pay")
            {
                return ClickPay(request.QueryString);
            }

            if (!path.StartsWith(MerchantPath))
            {
                return Reply.Text(404, "Нет такого адреса");
            }

            if (!ClickAuthorized(request.Headers["Auth"]))
            {
                return ClickError("Неверный заголовок Auth");
            }

            var route = $"{request.HttpMethod} {path.Substring(MerchantPath.Length)}";
            var segments = route.Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (route == "POST invoice/create")
            {
                return CreateInvoice(JObject.Parse(body));
            }

            if (route == "POST payment/ofd_data/submit_items")
            {
                return SubmitItems(JObject.Parse(body));
            }

            if (segments.Length == 4 && (segments[0] == "GET payment" && segments[1] == "status_by_mti" ||
                                         segments[0] == "DELETE payment" && segments[1] == "reversal"))
            {
                if (segments[2] != settings.ClickServiceId.ToString(CultureInfo.InvariantCulture))
                {
                    return ClickError("Неверный service_id");
                }

                return segments[1] == "reversal" ? Reverse(segments[3]) : PaymentStatus(segments[3]);
            }

            return Reply.Text(404, "Нет такого метода");
        }

        /// <summary>Auth: merchant_user_id:sha1(timestamp + secret_key):timestamp. Допуск по времени не документирован и не проверяется.</summary>
        private bool ClickAuthorized(string auth)
        {
            var parts = (auth ?? string.Empty).Split(':');
            if (parts.Length != 3 || parts[0] != settings.ClickMerchantUserId.ToString(CultureInfo.InvariantCulture))
            {
                return false;
            }

            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(parts[2] + settings.ClickSecretKey));
                return parts[1] == string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        private Reply CreateInvoice(JObject json)
        {
            var phone = (string)json["phone_number"];
            var mti = (string)json["merchant_trans_id"];
            var amount = (decimal?)json["amount"] ?? 0;
            if ((int?)json["service_id"] != settings.ClickServiceId)
            {
                return ClickError("Неверный service_id");
            }

            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(mti) || amount <= 0)
            {
                return ClickError("Нужны phone_number, merchant_trans_id и положительная amount");
            }

            var invoice = new ClickInvoice { InvoiceId = NextId(), Phone = phone, Amount = amount, MerchantTransId = mti };
            lock (sync)
            {
                invoices.Add(invoice);
            }

            Console.WriteLine($"SMS {phone}: http://127.0.0.1:{settings.ClickPort}/services/pay?service_id={settings.ClickServiceId}" +
                              $"&amount={amount.ToString("0.00", CultureInfo.InvariantCulture)}&transaction_param={Uri.EscapeDataString(mti)}");

            return Reply.Json(new { error_code = 0, error_note = "Success", invoice_id = invoice.InvoiceId });
        }

        private Reply PaymentStatus(string mti)
        {
            lock (sync)
            {
                var payment = payments.LastOrDefault(item => item.MerchantTransId == mti);
                return payment == null
                    ? ClickError("Платёж не найден")
                    : Reply.Json(new { error_code = 0, error_note = "Success", payment_id = payment.PaymentId, payment_status = payment.Status });
            }
        }

        private Reply Reverse(string paymentId)
        {
            lock (sync)
            {
                var payment = payments.FirstOrDefault(item => item.PaymentId.ToString(CultureInfo.InvariantCulture) == paymentId);
                if (payment?.Status != 2)
                {
                    return ClickError(payment == null ? "Платёж не найден" : "Платёж уже отменён");
                }

                payment.Status = -1;
                reversals.Add(payment.PaymentId);
                return Reply.Json(new { error_code = 0, error_note = "Success", payment_id = payment.PaymentId });
            }
        }

        private Reply SubmitItems(JObject json)
        {
            var paymentId = (long?)json["payment_id"];
            var items = json["items"] as JArray;
            if ((int?)json["service_id"] != settings.ClickServiceId)
            {
                return ClickError("Неверный service_id");
            }

            // Обязательные поля позиции по документации; PackageCode и Units - оба (две копии страницы расходятся).
            var required = new[] { "Name", "SPIC", "Units", "PackageCode", "Price", "Amount", "VAT", "VATPercent" };
            if (items == null || items.Count == 0 || items.Any(item =>
                    required.Any(key => string.IsNullOrWhiteSpace((string)item[key])) ||
                    string.IsNullOrWhiteSpace((string)item["CommissionInfo"]?["TIN"])))
            {
                return ClickError("Позиции чека не заполнены");
            }

            lock (sync)
            {
                if (!payments.Any(item => item.PaymentId == paymentId && item.Status == 2))
                {
                    return ClickError("Платёж не найден");
                }

                fiscalSubmissions.Add(new FiscalSubmission
                {
                    PaymentId = paymentId.Value,
                    ReceivedEcash = (long?)json["received_ecash"] ?? 0,
                    Items = items
                });
            }

            return Reply.Json(new { error_code = 0, error_note = "Success" });
        }

        /// <summary>Гость открыл ссылку оплаты: платёж по transaction_param (merchant_trans_id) проведён.</summary>
        private Reply ClickPay(NameValueCollection query)
        {
            // Unlike the real my.click.uz pay page, where the payer still has to confirm with a
            // card or the Click app, a plain GET of this link records a completed payment (status
            // 2) at once and marks every invoice with the same merchant_trans_id as paid.
            var mti = query["transaction_param"];
            if (query["service_id"] != settings.ClickServiceId.ToString(CultureInfo.InvariantCulture) ||
                string.IsNullOrWhiteSpace(mti) ||
                !decimal.TryParse(query["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                return Reply.Text(400, "Неверная ссылка оплаты");
            }

            lock (sync)
            {
                if (payments.Any(item => item.MerchantTransId == mti && item.Status == 2))
                {
                    return Reply.Text(200, "Заказ уже оплачен");
                }

                payments.Add(new ClickPayment { PaymentId = NextId(), MerchantTransId = mti, Amount = amount, Status = 2 });
                foreach (var invoice in invoices.Where(item => item.MerchantTransId == mti))
                {
                    invoice.Paid = true;
                }
            }

            return Reply.Text(200, $"Click: оплата {amount.ToString("0.00", CultureInfo.InvariantCulture)} сум проведена");
        }

        private static Reply ClickError(string note) => Reply.Json(new { error_code = -1, error_note = note });
    }
}
