/*
 * Stores and reads typed JSON payloads attached to iiko orders under string keys. SetExternalData
 * wraps the value in OrderExternalData<T>, serializes it, and submits it through an edit session
 * on the order's current version. GetExternalData reads the string back and unwraps it.
 * TrySetExternalData wraps SetExternalData with retries while the order is locked. It falls back
 * to PluginContext.Operations when the given operation service throws a RemotingException. As a
 * last step it tries to write through the currently edited order.
 */
using Plugin.Ixtano.App.Models;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Runtime.Remoting;

namespace Plugin.Ixtano.App.Extensions.Order
{
    public static class OrderExternalDataExtensions
    {
        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if (order == null)
                return order;

            OrderExternalData<T> externalData = null;
            // Retries only EntityAlreadyInUseException, up to 20 more times with a fixed 5-second
            // wait. A locked order can therefore block the caller for about 100 seconds before the
            // last exception escapes to the catch blocks below.
            var retryPolicy = Policy.Handle<EntityAlreadyInUseException>().WaitAndRetry(20,
                retryAttempt => TimeSpan.FromSeconds(5),
                (ex, timeSpan, retryNumber, context) =>
                {
                    Log.Information("Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.", ex.GetType(), ex.Message, timeSpan, retryNumber);
                });
            try
            {
                retryPolicy.Execute(() =>
                {
                    externalData = order.SetExternalData(key, data, operationService);
                });
            }
            catch (Exception e) when (e is RemotingException)
            {
                // After a RemotingException, the same retry loop runs again with
                // PluginContext.Operations. Exceptions other than EntityAlreadyInUseException from
                // this loop leave the method unlogged.
                try
                {
                    retryPolicy.Execute(() =>
                    {
                        externalData = order.SetExternalData(key, data, PluginContext.Operations);
                    });
                }
                catch (EntityAlreadyInUseException ex)
                {
                    try
                    {
                        // If the order is still locked after all retries, the write goes through
                        // TryEditCurrentOrder, passing its Item2 as the operation service.
                        PluginContext.Operations.TryEditCurrentOrder((value) =>
                        {
                            externalData = order.SetExternalData(key, data, value.Item2);
                        });
                    }
                    catch (NotSupportedException ex1)
                    {
                        // A NotSupportedException from that path is only logged, so the method
                        // returns normally with the data unset.
                        Log.Information("External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex1.Message);
                    }
                    catch (Exception ex1)
                    {
                        Log.Error(ex1, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex1.Message);
                        throw;
                    }
                }
            }
            catch (EntityAlreadyInUseException e)
            {
                try
                {
                    // This is the same last attempt through the edited order, reached when the
                    // first retry loop runs out with the order still locked.
                    PluginContext.Operations.TryEditCurrentOrder((value) =>
                    {
                        externalData = order.SetExternalData(key, data, value.Item2);
                    });
                }
                catch (NotSupportedException ex1)
                {
                    Log.Information("External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex1.Message);
                }
                catch (Exception ex1)
                {
                    Log.Error(ex1, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex1.Message);
                    throw;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, e.Message);
                throw;
            }
            // Returns the reference it was given, not the version re-read inside SetExternalData.
            // A null order is returned without any call.
            return order;
        }

        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if (order == null)
                return null;

            // Re-reads the order so that the edit session targets its latest version rather than
            // the snapshot the caller holds.
            order = order.GetCurrentVersion();
            var externalData = new OrderExternalData<T>() { Data = data };
            var value = externalData.ToJson();

            var editSession = operationService.CreateEditSession();
            // The stored string is the JSON of the wrapper, so readers must deserialize
            // OrderExternalData<T>, as GetExternalData does.
            editSession.AddOrderExternalData(key, value, true, order);
            editSession.SubmitChanges(operationService);

            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, externalData);
            return externalData;
        }

        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // A missing key is parsed as "{}" and yields the Data of an empty wrapper instead of a
            // null lookup. Callers then apply ?. to the result.
            return (PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) ?? "{}").FromJson<OrderExternalData<T>>().Data;
        }
    }
}
