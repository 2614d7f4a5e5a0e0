/*
 * Registers one Web API route, api/{controller}/{id}, whose id segment may be omitted.
 */
using System.Web.Http;

namespace MP_RPT_API
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional });
        }
    }
}
