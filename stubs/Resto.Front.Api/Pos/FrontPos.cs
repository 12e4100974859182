// Stand-in for the iikoFront POS: an in-memory POS behind the plug-in API. It reads products and payment types from a
// JSON data file, holds hall and delivery orders, applies edit sessions, raises the notifications, keeps the plug-ins
// menu, messages, popups, prints and its log, and writes them to the console. Its public methods are the cashier's
// actions. No licence can be had here: RegisterPaymentSystem always refuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public sealed class FrontPos : IOperationService, INotificationService, IPluginIntegrationService, ILog, IViewManager, IServiceProvider,
        IPointOfSale, IReceiptPrinter, ICredentials, ISubmittedEntities, INavigatingToPaymentScreenOperationContext
    {
        private sealed class Data
        {
            public List<Product> Products { get; set; } = new List<Product>();
            public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        }

        private readonly object _lock = new object();
        private readonly Data _data;
        private readonly string _configsDirectory;
        private List<Order> _orders = new List<Order>();
        private List<KitchenOrder> _kitchenOrders = new List<KitchenOrder>();
        private readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> _buttons = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        private readonly Notifier<EntityChangedEventArgs<IOrder>> _orderChanged;
        private readonly Notifier<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged;
        private readonly Notifier<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigating;
        private readonly Notifier<(PaymentScreenUpdatedContext, IViewManager)> _paymentScreenUpdated;

        /// <summary>Сообщения кассиру (ошибки, предупреждения, уведомления).</summary>
        public List<string> Messages { get; } = new List<string>();
        public List<string> Popups { get; } = new List<string>();
        public List<XElement> Prints { get; } = new List<XElement>();
        public List<string> LogLines { get; } = new List<string>();
        public IReadOnlyList<string> Buttons { get { lock (_lock) return _buttons.Keys.ToList(); } }

        private FrontPos(string dataFile, string configsDirectory)
        {
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            _configsDirectory = configsDirectory;
            Directory.CreateDirectory(configsDirectory);
            _orderChanged = new Notifier<EntityChangedEventArgs<IOrder>>(this);
            _deliveryOrderChanged = new Notifier<EntityChangedEventArgs<IDeliveryOrder>>(this);
            _navigating = new Notifier<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>(null);
            _paymentScreenUpdated = new Notifier<(PaymentScreenUpdatedContext, IViewManager)>(this);
        }

        /// <summary>Запускает POS и отдаёт его плагинам через <see cref="PluginContext" />.</summary>
        public static FrontPos Start(string dataFile, string configsDirectory)
        {
            var pos = new FrontPos(dataFile, configsDirectory);
            PluginContext.Operations = pos;
            PluginContext.Notifications = pos;
            PluginContext.Log = pos;
            PluginContext.Services = pos;
            PluginContext.Integration = pos;
            return pos;
        }

        #region Действия кассира

        /// <summary>
        /// Создаёт заказ зала. Позиция: "Блюдо*2-скидка+Модификатор+Модификатор", составная: "Половина/Половина+Модификатор";
        /// продукт-услуга даёт позицию-услугу.
        /// </summary>
        public IOrder CreateOrder(params string[] items) => Add(new Order(), items, new string[0]);

        /// <summary>Создаёт заказ доставки; оплата: "Тип оплаты" (на остаток суммы) или "Тип оплаты=сумма".</summary>
        public IDeliveryOrder CreateDeliveryOrder(string phone, DateTime expectedDeliverTime, string[] items, params string[] payments) =>
            (IDeliveryOrder)Add(new DeliveryOrder { Phone = phone, ExpectedDeliverTime = expectedDeliverTime, Duration = TimeSpan.FromMinutes(40) }, items, payments);

        public IPaymentItem AddPayment(IOrder order, string payment)
        {
            PaymentItem item = null;
            Change(order.Id, o => o.PaymentItems = o.PaymentItems.Concat(new[] { item = NewPayment(o, payment) }).ToList());
            return item;
        }

        public void RemovePayment(IOrder order, IPaymentItem payment)
        {
            var editSession = CreateEditSession();
            editSession.DeletePaymentItem(payment, order);
            SubmitChanges(this, editSession);
        }

        public void RemoveItem(IOrder order, IOrderRootItem item) => Change(order.Id, o => o.RootItems.First(i => i.Id == item.Id).Deleted = true);

        /// <summary>Переход на экран оплаты; false, если подписчик отменил переход.</summary>
        public bool GoToPaymentScreen(IOrder order)
        {
            order = Find(order.Id);
            try
            {
                _navigating.Raise((order, this, this, this, this));
            }
            catch (OperationCanceledException)
            {
                Write(Messages, $"Переход на экран оплаты заказа {order.Number} отменён плагином");
                return false;
            }
            _paymentScreenUpdated.Raise((new PaymentScreenUpdatedContext { OrderId = order.Id, Payments = order.Payments.ToList() }, this));
            return true;
        }

        public void PressButton(string caption)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (_lock)
                if (!_buttons.TryGetValue(caption, out callback))
                    throw new ArgumentException($"Нет кнопки '{caption}'");
            callback((this, this));
        }

        public IReadOnlyDictionary<string, string> GetExternalData(IOrder order)
        {
            lock (_lock) return new Dictionary<string, string>(Find(order.Id).ExternalData);
        }

        #endregion

        #region IOperationService

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false)
        {
            lock (_lock)
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && !(excludeDeliveryOrders && o is DeliveryOrder)).ToList();
        }

        public IOrder GetOrderById(Guid id) => Find(id);

        public IDeliveryOrder GetDeliveryOrderById(Guid id) => Find(id) as IDeliveryOrder ?? throw new EntityNotFoundException($"Заказ доставки {id} не найден");

        public IProduct GetProductById(Guid id) => _data.Products.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException($"Продукт {id} не найден");

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _data.PaymentTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey ?? "";

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_lock) return Find(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Credentials are ignored, so any caller may submit, and the POS itself is returned in
        /// place of the submitted entities; the real POS checks the user's rights and returns what
        /// was changed.
        /// </summary>
        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var changes = ((EditSession)editSession).Changes;
            var changed = new List<Order>();
            lock (_lock)
                foreach (var (orderId, change) in changes)
                {
                    var order = Find(orderId);
                    change(order);
                    if (!changed.Contains(order))
                        changed.Add(order);
                }
            foreach (var order in changed)
            {
                lock (_lock) order.Revision++;
                Raise(order, EntityEventType.Updated);
            }
            return this;
        }

        /// <summary>
        /// Always throws in this stub, so no payment processor is ever registered and this POS
        /// never calls any of its methods; the real POS registers the processor when the licence
        /// allows and returns a handle that removes it.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool registerValidationHandlers = false) =>
            throw new LicenseRestrictionException($"Нет лицензии на платёжную систему '{paymentProcessor.PaymentSystemKey}'");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            lock (_lock) _buttons.Add(caption, arg => callback(arg));
            return new Disposable(() => { lock (_lock) _buttons.Remove(caption); });
        }

        /// <summary>
        /// The timeout is ignored here: the message is only recorded and written to the console,
        /// while the real POS shows it on screen for that long.
        /// </summary>
        public void AddErrorMessage(string message, TimeSpan? timeout = null) => Write(Messages, "Ошибка: " + message);

        public void AddWarningMessage(string message, TimeSpan? timeout = null) => Write(Messages, "Предупреждение: " + message);

        public void AddNotificationMessage(string message, TimeSpan? timeout = null) => Write(Messages, "Уведомление: " + message);

        /// <summary>
        /// Always reports success, since nothing is sent to a printer; the real POS returns false
        /// when printing fails.
        /// </summary>
        public bool Print(XElement document)
        {
            lock (_lock) Prints.Add(document);
            Console.WriteLine("[POS печать] " + document);
            return true;
        }

        /// <summary>Вход по PIN: стенд принимает любой PIN.</summary>
        public ICredentials AuthenticateByPin(string pin) => this;

        /// <summary>
        /// Always throws here, so the callback never runs; the real POS runs it on the order open
        /// in the editor.
        /// </summary>
        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            throw new NotSupportedException("Нет заказа, открытого в редакторе");

        public void StartProductsCooking(IOrder order, IReadOnlyList<IOrderCookingItem> orderItems, ICredentials credentials) => Change(order.Id, o =>
        {
            var kitchenOrder = _kitchenOrders.FirstOrDefault(k => k.OrderId == o.Id);
            if (kitchenOrder == null)
                _kitchenOrders = _kitchenOrders.Concat(new[] { kitchenOrder = new KitchenOrder { OrderId = o.Id } }).ToList();
            foreach (var item in o.RootItems.Where(i => orderItems.Any(c => c.Id == i.Id)))
            {
                item.Status = OrderItemStatus.CookingStarted;
                item.PrintTime = item.PrintTime ?? DateTime.Now;
                if (kitchenOrder.CookingItems.All(k => k.Id != item.Id))
                    kitchenOrder.CookingItems = kitchenOrder.CookingItems.Concat(new[] { new KitchenItem { Id = item.Id } }).ToList();
            }
        });

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (_lock) return _kitchenOrders;
        }

        /// <summary>
        /// Separate modifiers are ignored and only the matching cooking items change, and the
        /// result is always true; the real POS applies the new status to the given modifiers as
        /// well.
        /// </summary>
        public bool ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems, IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus)
        {
            lock (_lock)
                foreach (var item in ((KitchenOrder)order).CookingItems.Where(k => cookingItems.Any(c => c.Id == k.Id)))
                    item.ProcessingStatus = newStatus;
            return true;
        }

        #endregion

        #region INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public INotification<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigating;
        public INotification<(PaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated => _paymentScreenUpdated;

        #endregion

        public string GetConfigsDirectoryPath() => _configsDirectory;

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        public void Info(string message) => Write(LogLines, "INFO " + message);
        public void Warn(string message) => Write(LogLines, "WARN " + message);
        public void Error(string message) => Write(LogLines, "ERROR " + message);
        public void Error(string message, Exception exception) => Write(LogLines, "ERROR " + message + Environment.NewLine + exception);

        /// <summary>
        /// Popups are only recorded and written to the console, and the call returns at once,
        /// whereas the real POS shows a window the cashier must close.
        /// </summary>
        public void ShowErrorPopup(string message) => Write(Popups, "Ошибка: " + message);
        public void ShowOkPopup(string title, string message) => Write(Popups, title + ": " + message);

        private void Write(List<string> list, string line)
        {
            lock (_lock) list.Add(line);
            Console.WriteLine($"[POS {(list == LogLines ? "лог" : list == Popups ? "окно" : "сообщение")}] {line}");
        }

        private Order Find(Guid id)
        {
            lock (_lock) return _orders.FirstOrDefault(o => o.Id == id) ?? throw new EntityNotFoundException($"Заказ {id} не найден");
        }

        private void Change(Guid orderId, Action<Order> change)
        {
            Order order;
            lock (_lock)
            {
                order = Find(orderId);
                change(order);
                order.Revision++;
            }
            Raise(order, EntityEventType.Updated);
        }

        private IOrder Add(Order order, string[] items, string[] payments)
        {
            lock (_lock)
            {
                order.Number = _orders.Count + 1;
                order.RootItems = items.Select(ParseItem).ToList();
                foreach (var payment in payments)
                    order.PaymentItems = order.PaymentItems.Concat(new[] { NewPayment(order, payment) }).ToList();
                _orders = _orders.Concat(new[] { order }).ToList();
            }
            Raise(order, EntityEventType.Created);
            return order;
        }

        private PaymentItem NewPayment(Order order, string payment)
        {
            var parts = payment.Split('=');
            var type = _data.PaymentTypes.FirstOrDefault(t => t.Name == parts[0].Trim()) ?? throw new ArgumentException($"Нет типа оплаты '{parts[0]}'");
            var sum = parts.Length > 1 ? decimal.Parse(parts[1], CultureInfo.InvariantCulture) : order.ResultSum - order.PaymentItems.Sum(p => p.Sum);
            return new PaymentItem { Type = type, Sum = sum };
        }

        private RootItem ParseItem(string spec)
        {
            var parts = spec.Split('+');
            var halves = parts[0].Split('/');
            var discountParts = halves[0].Split('-');
            var amountParts = discountParts[0].Split('*');
            var amount = amountParts.Length > 1 ? decimal.Parse(amountParts[1], CultureInfo.InvariantCulture) : 1;
            var discount = discountParts.Length > 1 ? decimal.Parse(discountParts[1], CultureInfo.InvariantCulture) : 0;
            var modifiers = parts.Skip(1).Select(m => new ModifierItem { Product = ProductByName(m), Amount = amount }).ToList();
            var product = ProductByName(amountParts[0]);
            if (halves.Length > 1)
                return new CompoundItem
                {
                    Amount = amount, Modifiers = modifiers,
                    Primary = new Component { Product = product, Amount = amount },
                    Secondary = new Component { Product = ProductByName(halves[1]), Amount = amount }
                };
            if (product.Service)
                return new ServiceItem { Service = product, Amount = amount };
            return new ProductItem { Product = product, Amount = amount, Discount = discount, Modifiers = modifiers };
        }

        private Product ProductByName(string name) =>
            _data.Products.FirstOrDefault(p => p.Name == name.Trim()) ?? throw new ArgumentException($"Нет продукта '{name}'");

        private void Raise(Order order, EntityEventType eventType)
        {
            _orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order, eventType));
            if (order is DeliveryOrder delivery)
                _deliveryOrderChanged.Raise(new EntityChangedEventArgs<IDeliveryOrder>(delivery, eventType));
        }

        private sealed class EditSession : IEditSession
        {
            public List<(Guid, Action<Order>)> Changes { get; } = new List<(Guid, Action<Order>)>();

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
                Changes.Add((order.Id, o => o.ExternalData = new Dictionary<string, string>(o.ExternalData) { [key] = value }));

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order) =>
                Changes.Add((order.Id, o => o.PaymentItems = o.PaymentItems.Where(p => p.Id != paymentItem.Id).ToList()));

            public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order) =>
                Changes.Add((order.Id, o => ((DeliveryOrder)o).HasProblem = hasProblem));

            public void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order) =>
                Changes.Add((order.Id, o => ((DeliveryOrder)o).ProblemComment = comment ?? ""));

            public void ChangeDeliveryExpectedDeliverTime(DateTime expectedDeliverTime, IDeliveryOrderStub order) =>
                Changes.Add((order.Id, o => ((DeliveryOrder)o).ExpectedDeliverTime = expectedDeliverTime));
        }
    }
}
