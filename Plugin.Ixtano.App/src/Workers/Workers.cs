using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.PayMe;
using Awesome.Worker.Base;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;
using Plugin.Ixtano.App.Models;

namespace Plugin.Ixtano.App.Workers
{
    /// <summary>
    /// Отвечает за перевод заказа в статус "Готовим". Проверяет условия для такого перевода и делает это.
    /// </summary>
    public sealed class TimeToCookingDetectWorker : BaseWorker
    {
        public TimeToCookingDetectWorker() : base(
            nameof(TimeToCookingDetectWorker),
            TimeSpan.FromSeconds(10),
            true,
            Log.Logger
        )
        {
        }

        /// <summary>
        /// Запоминаем какие типы оплат являются оплатами КЦ для отслеживания флага "Оплатить до", дабы не проводить его повторно.
        /// </summary>
        private IEnumerable<IPaymentType> payMeCallCenterPaymentTypes;

        /// <summary>
        /// Запоминаем какой тип оплаты PayMe, для проверки этого факта позже.
        /// </summary>
        private IPaymentType payMePaymentType;

        /// <summary>
        /// Запоминаем какие типы оплаты click являются оплатами КЦ для отслеживания флага "Оплатить до", дабы не проводить его повторно
        /// </summary>
        private IEnumerable<IPaymentType> clickCallCenterPaymentTypes;

        /// <summary>
        /// Запоминаем какой тип оплаты Click, для проверки этого факта позже
        /// </summary>
        private IPaymentType clickPaymentType;

        private readonly List<(Guid, int)> handledOrderRevisions = new List<(Guid, int)>();

        public override void Elapsed()
        {
            try
            {
                this.payMeCallCenterPaymentTypes =
                    payMeCallCenterPaymentTypes ?? PluginContext.Operations.GetPayMeCallCenterPaymentTypes();
                this.payMePaymentType = payMePaymentType ?? PluginContext.Operations.GetPayMePaymentType();

                this.clickCallCenterPaymentTypes =
                    clickCallCenterPaymentTypes ?? PluginContext.Operations.GetClickCallCenterPaymentTypes();
                this.clickPaymentType = clickPaymentType ?? PluginContext.Operations.GetClickPaymentType();
               
                PluginContext.Operations.GetOrders(false)
                    // ищем еще необработанные заказы, как минимум один раз оповещаем
                    .Where(item => this.handledOrderRevisions.Contains((item.Id, item.Revision)) == false)
                    .Where(item => item.Status < OrderStatus.Closed)
                    // фильтруем заказы, которые подходят по условию, что у них остается примерно столько-то до готовки и уже оплачены полностью
                    .Where(CheckTimeToCooking)
                    .ToList()
                    .ForEach(order =>
                    {
                        //Иногда доставка после таймера дивирует позиции меняя время отправки на кухню
                        if (order is IDeliveryOrder deliveryOrder)
                        {
                            // Если ни одна позиция не ожидает отправки на кухню, то смысла перетриггеривать переход на кухню нету, т.к. это все уже сделано
                            if (!deliveryOrder.Items.Any(item => item.Status <= OrderItemStatus.PrintedNotCooking))
                                return;
                            if(deliveryOrder.HasProblem)
                                return;
                        }

                        Serilog.Log.Information("Проверяем, нужно ли отправлять в готовку заказ №{Number} (считается, что он в статусе \"пора готовить\")", order.Number);
                        var paymentTypeIdsInOrder = order.Payments.Select(item => item.Type.Id);

                        //PayMe
                        //Проверка на то что об OrderExternalData для типа CallCenter PayMe был перезаписан корректный ReceiptId на основе полученного Payment.Ext 
                        if (!CheckProcessedCCPaymentType<PayMePaymentCustomData>(
                                         this.payMeCallCenterPaymentTypes,
                                         paymentTypeIdsInOrder,
                                         order))
                        {
                            Serilog.Log.Information("Заказ {Num}:{Id} содержит не оплаченный Пэйми КЦ, типы оплат на момент проверки: {@Payments}", order.Number, order.Id, order.Payments?.Select(x=>x.Type.Name)?.ToList() ?? new List<string>{"Типы оплат отсутсвуют"});
                            return;
                        }

                        Serilog.Log.Information("Заказ {Num}:{Id} не содержит КЦ типа оплаты Пэйми, либо содержит оплаченный, типы оплат на момент проверки: {@Payments}", order.Number, order.Id, order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });

                        //Проверка на то что об OrderExternalData для типа Hall PayMe был перезаписан корректный ReceiptId на основе полученного Payment.Ext 
                        if (!CheckProcessedHallPaymentType<PayMePaymentCustomData>(
                                     this.payMePaymentType,
                                     paymentTypeIdsInOrder,
                                     order))
                        {
                            return;
                        }

                        //Click
                        //Проверка на то что об OrderExternalData для типа CallCenter Click был перезаписан корректный ReceiptId на основе полученного Payment.Ext
                        if (!CheckProcessedCCPaymentType<ClickPaymentCustomData>(
                                         this.clickCallCenterPaymentTypes,
                                         paymentTypeIdsInOrder,
                                         order))
                        {
                            Serilog.Log.Information("Заказ {Num}:{Id} содержит не оплаченный Клик КЦ, типы оплат на момент проверки: {@Payments}", order.Number, order.Id, order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });
                            return;
                        }

                        Serilog.Log.Information("Заказ {Num}:{Id} не содержит КЦ типа оплаты Клик, либо содержит оплаченный, типы оплат на момент проверки: {@Payments}", order.Number, order.Id, order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });

                        //Проверка на то что об OrderExternalData для типа Hall Click был перезаписан корректный ReceiptId на основе полученного Payment.Ext 
                        if (!CheckProcessedHallPaymentType<ClickPaymentCustomData>(
                                     this.clickPaymentType,
                                     paymentTypeIdsInOrder,
                                     order))
                        {
                            return;
                        }
                        
                        try
                        {
                            this.Logger.Information("Началась отправка в готовку для заказа {Num}:{Id}", order.Number, order.Id);

                            order.DoCooking(PluginContext.Operations);

                            order.DoKitchenScreenCooking(PluginContext.Operations);

                            handledOrderRevisions.Add((order.Id, order.Revision));
                        }
                        catch (NullReferenceException)
                        {
                            Serilog.Log.Information("Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: Заказ не содержит оплаченый тип оплаты PayMe/Click", order.Number, order.Id);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            PluginContext.Operations.AddWarningMessage($"Пожалуйста закройте окно редактора. Не удалось отправить заказ {order.Number} на готовку.");
                        }
                        catch (Exception exception)
                        {
                            if (order is IDeliveryOrder)
                                order.SetDeliveryProblem(PluginContext.Operations, "Не удалось автоматически отправить заказ в готовку пожалуйста переведите заказ в готовку в ручном режиме и обратитесь к техническому специалисту.");
                            Serilog.Log.Error(exception, "Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: {ErrorMessage}", order.Number, order.Id, exception.Message);
                        }
                    });
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Проверяем используют ли этот заказ какую-нибудь из оплат PayMe КЦ.
        /// Если заказ используется оплату и если уже проведена оплата по этой оплате, то результат успешный.
        /// Если у нас нет неоплаченной оплаты PayMe, то результат успешный.
        /// </summary>
        /// <param name="ccPaymentTypes">Набор типов оплат КЦ PayMe</param>
        /// <param name="orderPaymentTypeIds">Идентификаторы оплат заказа</param>
        /// <param name="order">Заказ</param>
        /// <returns></returns>
        private bool CheckProcessedCCPaymentType<TPaymentCustomData>(
            IEnumerable<IPaymentType> ccPaymentTypes,
            IEnumerable<Guid> orderPaymentTypeIds,
            IOrder order)
            where TPaymentCustomData:class
        {
            if (ccPaymentTypes != null)
            {
                var orderCCPaymentTypeIds = orderPaymentTypeIds.Where(id => ccPaymentTypes.Select(type => type.Id).Contains(id));

                if (orderCCPaymentTypeIds.Count() > 1)
                {
                    //Сейчас у нас невозможно проверить по каком конкретно PayMe или Click КЦ оплата будет использоватся. Придется проверить что используется только одна оплата.
                    return false;
                }

                Serilog.Log.Information("[DEBUG] Заказ {Num}:{Id} [orderCCPaymentTypeIds]: {@CCPaymentsInOrder}, [ccPaymentTypes]:{@CCPaymentTypes}, [orderPaymentTypeIds]:{@OrderPaymentTypes}",
                                order.Number, order.Id, orderCCPaymentTypeIds, ccPaymentTypes, orderPaymentTypeIds);

                if (orderCCPaymentTypeIds.Count() == 1)
                {
                    //В заказе используется одна из оплат PayMe (или Click) КЦ.
                    var customDataOrder = order.GetExternalData<TPaymentCustomData>(orderCCPaymentTypeIds.First().ToString());
                    if (customDataOrder == null)
                    {
                        //Данная платежная транзакция не оплачена.
                        Serilog.Log.Information("[DEBUG] Платеж был НЕ оплачен");
                        return false;
                    }
                    else
                    {
                        Serilog.Log.Information("[DEBUG] Платеж был оплачен");
                    }
                }
            }

            //Фискализация полностью заполнена или фискализация/оплата не требуется.
            return true;
        }

        /// <summary>
        /// Проверяет используют ли этот заказ оплату PayMe в зале.
        /// Если заказ используется оплату и если уже проведена оплата по этой оплате, то результат успешный.
        /// Если у нас нет неоплаченной оплаты PayMe, то результат успешный.
        /// </summary>
        /// <param name="hallPaymentType">Тип оплаты PayMe</param>
        /// <param name="orderPaymentTypeIds">Идентификаторы оплат заказа</param>
        /// <param name="order">Заказ</param>
        /// <returns></returns>
        private bool CheckProcessedHallPaymentType<TPaymentCustomData>(
            IPaymentType hallPaymentType,
            IEnumerable<Guid> orderPaymentTypeIds,
            IOrder order)
            where TPaymentCustomData:class
        {
            if (hallPaymentType != null)
            {
                if (orderPaymentTypeIds.Contains(hallPaymentType.Id))
                {
                    //В заказе используется оплата PayMe (или Click) в зале.
                    var customDataOrder =
                        order.GetExternalData<TPaymentCustomData>(hallPaymentType.Id.ToString());
                    if (customDataOrder == null)
                    {
                        //Данная платежная транзакция не оплачена.
                        return false;
                    }
                }
            }

            //Фискализация полностью заполнена или фискализация/оплата не требуется.
            return true;

        }

        public static bool CheckTimeToCooking(IOrder order)
        {
            var isFull = order.Payments.Sum(item => item.Sum) >= (order.ResultSum - 10); //РЕВИЗИЯ т.к. передается тип оплаты 100%ая скидка, то приходит фиктивный прием в 0 отсальных типах оплат.
            if (isFull == false)
                return false;
                
            if (order is IDeliveryOrder deliveryOrder)
            {
                var doFor = deliveryOrder.Duration ?? TimeSpan.FromMinutes(45);
                return deliveryOrder.ExpectedDeliverTime < DateTime.Now.Add(doFor);
            }

            return order.Status == OrderStatus.Closed;
        }
    }

    public static class Workers
    {
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            var disposables = new CompositeDisposable();
            disposables.Add(new TimeToCookingDetectWorker());
            subscriptions.Push(disposables);
        }
    }
}
