/*
 * Stand-in for the Ixtano Epos servers (no public protocol; the form agreed with Clients.Ixtano):
 * GET /api/organization?terminalId=... and GET /api/menu with "Authorization: Bearer <token>", answered from the
 * data file, re-read on each request.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs.Services
{
    public sealed partial class ServiceStandIn
    {
        private Reply ServeIxtano(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != $"Bearer {settings.IxtanoToken}")
            {
                return Reply.Text(401, "Неверный токен");
            }

            var data = JObject.Parse(File.ReadAllText(settings.DataFile));
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var answer = request.HttpMethod != "GET" ? null
                : path == "/api/menu" ? data["products"] ?? new JObject()
                : path == "/api/organization" ? data["organizations"]?[request.QueryString["terminalId"] ?? string.Empty]
                : null;
            return answer == null ? Reply.Text(404, "Не найдено") : Reply.Json(answer);
        }
    }
}
