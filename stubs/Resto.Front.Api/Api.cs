// Stand-in for the iikoFront POS: the plug-in API (Resto.Front.Api), declared only as far as the plug-in calls or
// implements it, in the form its callers use. The in-memory POS behind it is in Pos/.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Плагин: POS создаёт его конструктором без параметров и освобождает при остановке.</summary>
    public interface IFrontPlugin : IDisposable { }

    public sealed class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IServiceProvider Services { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false);
        IOrder GetOrderById(Guid id);
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        IProduct GetProductById(Guid id);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool registerValidationHandlers = false);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        void AddErrorMessage(string message, TimeSpan? timeout = null);
        void AddWarningMessage(string message, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, TimeSpan? timeout = null);
        bool Print(XElement document);
        ICredentials AuthenticateByPin(string pin);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        void StartProductsCooking(IOrder order, IReadOnlyList<IOrderCookingItem> orderItems, ICredentials credentials);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        bool ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems, IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        INotification<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        INotification<(PaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated { get; }
    }

    public interface INotification<out T>
    {
        IDisposable Subscribe(Action<T> handler);
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ISubmittedEntities { }

    public interface IReceiptPrinter { }

    public interface IPaymentDataContext
    {
        string GetCustomData();
        void SetCustomData(string serializedData);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }

    [Serializable]
    public sealed class PaymentScreenUpdatedContext
    {
        public Guid OrderId { get; set; }
        public IReadOnlyCollection<IPaymentItem> Payments { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub : IEntity { }
    public interface IDeliveryOrderStub : IOrderStub { }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order);
        void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order);
        void ChangeDeliveryExpectedDeliverTime(DateTime expectedDeliverTime, IDeliveryOrderStub order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class FrontApiException : Exception
    {
        public FrontApiException() { }
        public FrontApiException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : FrontApiException
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : FrontApiException { }

    public class EntityAlreadyInUseException : FrontApiException { }

    public class EntityNotFoundException : FrontApiException
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    [Serializable]
    public sealed class LicenseRestrictionException : FrontApiException
    {
        public LicenseRestrictionException() { }
        public LicenseRestrictionException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    using Newtonsoft.Json;

    public static class OperationServiceExtensions
    {
        public static void ChangeDeliveryExpectedDeliverTime(this IOperationService operationService, DateTime expectedDeliverTime, IDeliveryOrder order, ICredentials credentials)
        {
            var editSession = operationService.CreateEditSession();
            editSession.ChangeDeliveryExpectedDeliverTime(expectedDeliverTime, order);
            operationService.SubmitChanges(credentials, editSession);
        }
    }

    public static class PaymentDataContextExtensions
    {
        public static T GetCustomData<T>(this IPaymentDataContext context) where T : class
        {
            var data = context.GetCustomData();
            return string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<T>(data);
        }

        public static void SetCustomData<T>(this IPaymentDataContext context, T data) where T : class
        {
            context.SetCustomData(JsonConvert.SerializeObject(data));
        }
    }
}
