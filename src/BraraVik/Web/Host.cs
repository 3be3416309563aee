/*
 * Builds the OWIN startup pipeline by configuring Web API with two routes and adding it to the
 * app.
 */
using Owin;
using System.Web.Http;

namespace BraraVik.Web
{
    public class Host
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();

            // A three-segment path goes to MakeCall; for example api/X/123/2 gives phone "123" and
            // line "2".
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{phone}/{line}",
                defaults: new { action = "MakeCall" }
            );

            // A path holding only the controller name goes to Ping.
            config.Routes.MapHttpRoute(
                name: "PingRoute",
                routeTemplate: "api/{controller}",
                defaults: new { action = "Ping" }
            );

            appBuilder.UseWebApi(config);
        }
    }
}
