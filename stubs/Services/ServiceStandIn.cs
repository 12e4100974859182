/*
 * Stand-in for the Click, PayMe and Ixtano Epos servers. One HttpListener on three 127.0.0.1 ports answers what the
 * plug-in's clients (Clients) send, from its own state and from the Ixtano data file; the guest's act of paying
 * is a GET of the pay link on the same stand-in. Tests start it in-process; Main starts it from a settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Stubs.Services
{
    /// <summary>
    ///     Заглушка серверов Click, PayMe и Ixtano Epos.
    /// </summary>
    public sealed partial class ServiceStandIn : IDisposable
    {
        private readonly ServiceSettings settings;
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly List<ClickInvoice> invoices = new List<ClickInvoice>();
        private readonly List<ClickPayment> payments = new List<ClickPayment>();
        private readonly List<FiscalSubmission> fiscalSubmissions = new List<FiscalSubmission>();
        private readonly List<long> reversals = new List<long>();
        private readonly List<PayMeReceipt> receipts = new List<PayMeReceipt>();
        private readonly List<SentSms> smsSent = new List<SentSms>();
        private long lastId = 1000;

        /// <summary>Создаёт заглушку с настройками.</summary>
        public ServiceStandIn(ServiceSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>Счета Click.</summary>
        public IReadOnlyList<ClickInvoice> Invoices => Snapshot(invoices);

        /// <summary>Платежи Click.</summary>
        public IReadOnlyList<ClickPayment> Payments => Snapshot(payments);

        /// <summary>Фискальные данные Click.</summary>
        public IReadOnlyList<FiscalSubmission> FiscalSubmissions => Snapshot(fiscalSubmissions);

        /// <summary>Отменённые платежи Click (payment_id).</summary>
        public IReadOnlyList<long> Reversals => Snapshot(reversals);

        /// <summary>Чеки PayMe.</summary>
        public IReadOnlyList<PayMeReceipt> Receipts => Snapshot(receipts);

        /// <summary>SMS-счета PayMe.</summary>
        public IReadOnlyList<SentSms> SmsSent => Snapshot(smsSent);

        /// <summary>Запускает приём запросов.</summary>
        public void Start()
        {
            foreach (var port in new[] { settings.ClickPort, settings.PayMePort, settings.IxtanoPort })
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            }

            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>Останавливает приём запросов.</summary>
        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>Запуск: Services.exe stubs/data/services.json (путь DataFile - относительно файла настроек). Работает до Enter.</summary>
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Использование: Services.exe <settings.json>");
                return;
            }

            var settings = JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(args[0]));
            settings.DataFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), settings.DataFile);
            using (var standIn = new ServiceStandIn(settings))
            {
                standIn.Start();
                Console.WriteLine($"Click :{settings.ClickPort}, PayMe :{settings.PayMePort}, Ixtano Epos :{settings.IxtanoPort}; Enter - выход.");
                if (Console.ReadLine() == null)
                {
                    // Без стандартного ввода (фоновый запуск) работает до завершения процесса.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }

        private IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (sync)
            {
                return list.ToArray();
            }
        }

        private long NextId() => Interlocked.Increment(ref lastId);

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var port = request.LocalEndPoint.Port;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                reply = port == settings.ClickPort ? ServeClick(request, body)
                    : port == settings.PayMePort ? ServePayMe(request, body)
                    : ServeIxtano(request);
            }
            catch (Exception ex)
            {
                reply = Reply.Text(500, ex.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} :{port} {request.HttpMethod} {request.RawUrl} -> {reply.Status}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Body);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // Клиент ушёл, не дождавшись ответа.
            }
        }

        /// <summary>Ответ заглушки.</summary>
        private sealed class Reply
        {
            public int Status;
            public string ContentType = "text/plain; charset=utf-8";
            public string Body;

            public static Reply Json(object value) =>
                new Reply { Status = 200, ContentType = "application/json; charset=utf-8", Body = JsonConvert.SerializeObject(value) };

            public static Reply Text(int status, string text) => new Reply { Status = status, Body = text };
        }
    }
}
