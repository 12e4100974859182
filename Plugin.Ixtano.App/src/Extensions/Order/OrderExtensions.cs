/*
 * Helpers that act on an order through the POS API: reading its latest version, summing
 * certificate payments, marking a delivery order as having a problem, and sending items to cooking
 * on the POS and on kitchen screens. The editing helpers first re-read the order by Id, because
 * the IOrder a caller holds is a snapshot that can lag behind the POS.
 */
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.Ixtano.App.Extensions.Order
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Заказ в том виде, в каком его сейчас хранит POS
        /// </summary>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // Each call asks the POS again, so the result includes changes made after the caller's
            // copy was taken.
            return PluginContext.Operations.GetOrderById(order.Id);
        }

        /// <summary>
        /// Сумма, покрытая сертификатами (оплатами типа Voucher)
        /// </summary>
        public static decimal GetCertificatePaymentSum(this IOrder order)
        {
            // Payments of every other kind are ignored; an order without voucher payments gives 0.
            return order.Payments.Where(item => item.Type.Kind == PaymentTypeKind.Voucher).Sum(item => item.Sum);
        }

        /// <summary>
        /// Помечает заказ доставки проблемным с указанным текстом
        /// </summary>
        public static void SetDeliveryProblem(this IOrder order, IOperationService operationService, string problem)
        {
            // Orders that are not delivery orders are left untouched, and nothing is logged.
            if (!(operationService.GetOrderById(order.Id) is IDeliveryOrder deliveryOrder))
                return;

            // If the current comment is empty or already contains this text, it is replaced by the
            // problem alone; otherwise the problem is appended on a new line. Example: "A" with
            // problem "B" gives "A\nB", and calling again with "B" gives just "B".
            var comment = string.IsNullOrEmpty(deliveryOrder.ProblemComment) || deliveryOrder.ProblemComment.Contains(problem)
                ? problem
                : deliveryOrder.ProblemComment + "\n" + problem;
            // The problem flag and the comment go into one edit session, so they are submitted
            // together.
            var editSession = operationService.CreateEditSession();
            editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
            editSession.ChangeDeliveryProblemComment(comment, deliveryOrder);
            editSession.SubmitChanges(operationService);
            Log.Information("Заказ {Number} помечен проблемным: {Problem}", order.Number, problem);
        }

        /// <summary>
        /// Отправляет в готовку позиции заказа, ещё не отправленные на кухню
        /// </summary>
        public static void DoCooking(this IOrder order, IOperationService operationService)
        {
            order = operationService.GetOrderById(order.Id);
            // Keeps items that are not deleted and whose status is at or before PrintedNotCooking
            // in enum order; of those, only cooking items remain.
            var items = order.Items
                .Where(item => !item.Deleted && item.Status <= OrderItemStatus.PrintedNotCooking)
                .OfType<IOrderCookingItem>()
                .ToList();
            // StartProductsCooking is called only when something is left to send, and it uses the
            // plugin's credentials.
            if (items.Any())
                operationService.StartProductsCooking(order, items, PluginContext.Credentials);
        }

        /// <summary>
        /// Переводит ожидающие позиции заказа на кухонных экранах в статус "Готовится"
        /// </summary>
        public static void DoKitchenScreenCooking(this IOrder order, IOperationService operationService)
        {
            foreach (var kitchenOrder in operationService.GetKitchenOrders().Where(item => item.OrderId == order.Id))
            {
                var items = kitchenOrder.Items.Where(item => item.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle).ToList();
                // Only Idle items move to Processing1, and no modifiers are passed. A false reply
                // is only logged, and the loop goes on to the next kitchen order.
                if (items.Any() && !operationService.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, items, new IKitchenOrderModifierItem[0], KitchenOrderItemProcessingStatus.Processing1))
                    Log.Warning("Позиции заказа {Number} на кухонном экране не переведены в готовку", order.Number);
            }
        }
    }
}
