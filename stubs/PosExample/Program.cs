// Stand-in for the iikoFront POS host: a console POS that does the POS's part and no more. From a data folder it
// starts the POS stand-in and the service stand-ins, reads the plug-in's Manifest.xml, loads its assembly, creates
// its class as the POS does, and takes the cashier's commands on standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.StandIn;
using Stubs.Services;

namespace Stubs.PosExample
{
    public static class Program
    {
        private const string Help = @"Команды:
  order <позиция>; <позиция>...                      заказ зала (позиция: Плов*2-7000+Сыр, Пицца Маргарита/Пицца Пепперони)
  delivery <телефон|-> <минут до доставки> <позиция>; ... [| <оплата>; ...]   заказ доставки (оплата: Click КЦ, Сертификат=10000)
  pay <номер> <тип оплаты>[=сумма]                  добавить оплату
  unpay <номер> <тип оплаты>                        удалить оплату
  screen <номер>                                    перейти на экран оплаты
  button <подпись>                                  нажать кнопку меню плагинов
  show <номер>                                      заказ: позиции, оплаты, внешние данные, проблема, время доставки
  messages                                          сообщения, окна и печать POS
  quit                                              остановить плагин и выйти";

        public static void Main(string[] args)
        {
            var dataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("stubs", "data"));
            var pluginDirectory = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("Plugin.Ixtano.App", "bin", "Debug", "net48"));
            var settings = JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(Path.Combine(dataDirectory, "services.json")));
            settings.DataFile = Path.Combine(dataDirectory, settings.DataFile);

            using (var services = new ServiceStandIn(settings))
            {
                services.Start();
                var pos = FrontPos.Start(Path.Combine(dataDirectory, "pos.json"), Path.Combine(dataDirectory, "configs"));
                var manifest = XElement.Load(Path.Combine(pluginDirectory, "Manifest.xml"));
                var assembly = Assembly.LoadFrom(Path.Combine(pluginDirectory, (string)manifest.Element("FileName")));
                // The plug-in's assembly is loaded into this console process and its class is
                // created here directly, whereas iikoFront runs each plug-in in a separate host
                // process and reaches it across a process boundary.
                var plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetType((string)manifest.Element("TypeName"), true));
                Console.WriteLine(Help);
                Console.WriteLine("Кнопки плагинов: " + string.Join(", ", pos.Buttons));

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Execute(pos, line.Trim());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("! " + e.Message);
                    }
                }
                plugin.Dispose();
            }
        }

        private static void Execute(FrontPos pos, string line)
        {
            var command = line.Split(' ')[0];
            var rest = line.Substring(command.Length).Trim();
            var number = rest.Split(' ')[0];
            var argument = rest.Substring(number.Length).Trim();
            switch (command)
            {
                case "order":
                    Show(pos, pos.CreateOrder(List(rest)));
                    break;
                case "delivery":
                    var parts = rest.Split(new[] { ' ' }, 3);
                    var sections = parts[2].Split('|');
                    Show(pos, pos.CreateDeliveryOrder(parts[0] == "-" ? null : parts[0], DateTime.Now.AddMinutes(int.Parse(parts[1])),
                        List(sections[0]), sections.Length > 1 ? List(sections[1]) : new string[0]));
                    break;
                case "pay":
                    pos.AddPayment(Order(pos, number), argument);
                    Show(pos, Order(pos, number));
                    break;
                case "unpay":
                    var order = Order(pos, number);
                    pos.RemovePayment(order, order.Payments.First(p => p.Type.Name == argument));
                    Show(pos, Order(pos, number));
                    break;
                case "screen":
                    Console.WriteLine(pos.GoToPaymentScreen(Order(pos, number)) ? "Экран оплаты открыт" : "Переход на экран оплаты отменён");
                    break;
                case "button":
                    pos.PressButton(rest);
                    break;
                case "show":
                    Show(pos, Order(pos, number));
                    break;
                case "messages":
                    pos.Messages.Concat(pos.Popups).Concat(pos.Prints.Select(p => p.ToString())).ToList().ForEach(Console.WriteLine);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static string[] List(string text) => text.Split(';').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();

        private static IOrder Order(FrontPos pos, string number) => pos.GetOrders(true).First(o => o.Number == int.Parse(number));

        private static void Show(FrontPos pos, IOrder order)
        {
            Console.WriteLine($"Заказ №{order.Number} {(order is IDeliveryOrder ? "доставки" : "зала")}, статус {order.Status}, сумма {order.ResultSum}, ревизия {order.Revision}");
            if (order is IDeliveryOrder delivery)
                Console.WriteLine($"  телефон {delivery.Phone ?? "-"}, ожидаемое время доставки {delivery.ExpectedDeliverTime:HH:mm:ss}, " +
                                  (delivery.HasProblem ? $"проблема: {delivery.ProblemComment}" : "без проблем"));
            foreach (var item in order.Items)
                Console.WriteLine($"  позиция {Name(item)} [{item.Status}{(item.Deleted ? ", удалена" : "")}]");
            foreach (var payment in order.Payments)
                Console.WriteLine($"  оплата {payment.Type.Name} {payment.Sum} ({payment.Status}), id {payment.Id}");
            foreach (var data in pos.GetExternalData(order))
                Console.WriteLine($"  внешние данные {data.Key} = {data.Value}");
        }

        private static string Name(IOrderRootItem item)
        {
            switch (item)
            {
                case IOrderProductItem product:
                    return $"{product.Product.Name} x{product.Amount}" + string.Concat(product.AssignedModifiers.Select(m => " + " + m.Product.Name));
                case IOrderCompoundItem compound:
                    return $"{compound.PrimaryComponent.Product.Name} / {compound.SecondaryComponent?.Product.Name} x{compound.Amount}";
                case IOrderServiceItem service:
                    return service.Service.Name;
                default:
                    return item.Id.ToString();
            }
        }
    }
}
