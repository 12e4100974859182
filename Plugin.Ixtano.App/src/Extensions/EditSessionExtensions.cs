/*
 * Submits an edit session's changes with the plugin credentials, using the given operation service
 * or the plugin-wide one, and returns the submitted entities.
 */
using Resto.Front.Api;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;

namespace Plugin.Ixtano.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = null)
        {
            operationService ??= PluginContext.Operations;
            return operationService.SubmitChanges(PluginContext.Credentials, editSession);
        }
    }
}
