using BraraVik.Web;
using BraraVikCti;
using Microsoft.Owin.Hosting;
using System;

namespace BraraVik.WCF
{
    /// <summary>
    /// Self-hosts the click-to-dial web service of Web/Host.cs at Uri.
    /// </summary>
    public class BraraVikService
    {
        private IDisposable _webApp;

        /// <summary>
        /// The provider that the service's calls dial on.
        /// </summary>
        public static ICtiProvider CtiProvider { get; set; }

        public string Uri { get; set; }

        public void OpenConnection()
        {
            _webApp = WebApp.Start<Host>(Uri);
        }

        public void CloseConnection()
        {
            _webApp.Dispose();
        }
    }
}
