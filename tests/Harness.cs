/*
 * Starts, for one test, a ServiceStandIn on three free loopback ports and a POS from
 * TestPos.Start, then writes the Click, PayMe, Ixtano and plugin XML configs into a per-instance
 * directory that serves as the POS configs directory. The config properties build the same URLs
 * and keys the server was started with, so clients made from them talk to it. Tests change the
 * server's data through EditIxtanoData, read its recorded state through Services and act as a
 * paying guest through Pay.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Clients.Click.Models;
using Clients.Ixtano.Models;
using Clients.PayMe.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Extension;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.StandIn;
using Serilog;
using Stubs.Services;

namespace Tests
{
    /// <summary>
    /// Стенд POS и заглушка сервисов на свободных портах, конфиги плагина в каталоге конфигов POS указывают на неё
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        public readonly ServiceSettings Settings;
        public readonly ServiceStandIn Services;
        public readonly FrontPos Pos;
        /// <summary>
        /// A new GUID for each instance keeps successive or parallel tests from sharing config or
        /// data files.
        /// </summary>
        public readonly string ConfigsDirectory = Path.Combine(Path.GetTempPath(), "ixtano-tests", Guid.NewGuid().ToString("N"));

        public Harness(int deliveryWaitingForPaymentInMinutes = 1)
        {
            // Кэш LazyCache общий на процесс: каждому тесту - свой, как у плагина в новом процессе POS.
            CachingService.DefaultCacheProvider = new Lazy<ICacheProvider>(() => new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            // The directory must exist before the data file is copied into it and the configs are
            // written.
            Directory.CreateDirectory(ConfigsDirectory);
            Settings = new ServiceSettings
            {
                ClickPort = FreePort(), PayMePort = FreePort(), IxtanoPort = FreePort(),
                ClickServiceId = 11, ClickMerchantUserId = 22, ClickSecretKey = "secret",
                PayMeId = "kassa", PayMeKey = "key", IxtanoToken = "token",
                DataFile = Path.Combine(ConfigsDirectory, "ixtano.json")
            };
            // The server works on a copy of the Ixtano data from the build output, so
            // EditIxtanoData changes only this test's file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "ixtano.json"), Settings.DataFile);
            Services = new ServiceStandIn(Settings);
            Services.Start();
            Pos = TestPos.Start(ConfigsDirectory);
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();

            Write("click_config.xml", ClickConfig);
            Write("payme_config.xml", PayMeConfig);
            Write("ixtano_config.xml", IxtanoConfig);
            // WaitingForPaymentInMinutes is fixed at 1; only the delivery wait comes from the
            // constructor argument.
            Write("ixtano_plugin_config.xml", new IxtanoPluginConfig { WaitingForPaymentInMinutes = 1, DeliveryWaitingForPaymentInMinutes = deliveryWaitingForPaymentInMinutes });
        }

        /// <summary>
        /// Each access returns a new object, so a test can change its copy without affecting other
        /// copies or the file already written. The ports, service id 11, merchant user 22 and
        /// secret match Settings, so the server accepts requests built from it.
        /// </summary>
        public ClickConfig ClickConfig => new ClickConfig
        {
            MerchantApiUrl = $"http://127.0.0.1:{Settings.ClickPort}/v2/merchant/",
            PayUrl = $"http://127.0.0.1:{Settings.ClickPort}/services/pay",
            ServiceId = 11, MerchantId = 33, MerchantUserId = 22, SecretKey = "secret"
        };

        public PayMeConfig PayMeConfig => new PayMeConfig
        {
            ApiUrl = $"http://127.0.0.1:{Settings.PayMePort}/api",
            CheckoutUrl = $"http://127.0.0.1:{Settings.PayMePort}",
            Id = "kassa", Key = "key"
        };

        public IxtanoConfig IxtanoConfig => new IxtanoConfig
        {
            OrganizationUrl = $"http://127.0.0.1:{Settings.IxtanoPort}", OrganizationToken = "token", TerminalId = "terminal-1",
            MenuUrl = $"http://127.0.0.1:{Settings.IxtanoPort}/", MenuToken = "token"
        };

        /// <summary>Меняет данные Ixtano Epos на заглушке.</summary>
        public void EditIxtanoData(Func<string, string> edit) => File.WriteAllText(Settings.DataFile, edit(File.ReadAllText(Settings.DataFile)));

        /// <summary>
        /// Serialises with ToXml into ConfigsDirectory and overwrites any file of that name, which
        /// lets a test change a config after start.
        /// </summary>
        public void Write<T>(string fileName, T config) => File.WriteAllText(Path.Combine(ConfigsDirectory, fileName), config.ToXml());

        /// <summary>
        /// Only the services are disposed here; some tests also dispose Services mid-test so that
        /// later requests get no answer.
        /// </summary>
        public void Dispose() => Services.Dispose();

        /// <summary>Гость открывает ссылку на оплату.</summary>
        public static void Pay(string link)
        {
            // A plain GET of the link is all it takes to make the payment.
            using (var web = new WebClient())
                web.DownloadString(link);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port, and the listener is stopped at once so
            // the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
