using BraraVikCti;
using System.Web.Http;

namespace BraraVik.WCF
{
    /// <summary>
    /// Answers the routes of Web/Host.cs: api/BraraVik/{phone}/{line} and api/BraraVik.
    /// </summary>
    public class BraraVikController : ApiController
    {
        /// <summary>
        /// Dials phone on the line whose Id or Name is line, or on the active line when none is.
        /// </summary>
        [HttpGet]
        public IHttpActionResult MakeCall(string phone, string line)
        {
            ICtiProvider ctiProvider = BraraVikService.CtiProvider;
            Line selectedLine = ctiProvider.AvailableLines.Find(l => l.Id.ToString() == line || l.Name == line);
            if (selectedLine != null)
            {
                ctiProvider.ActiveLine = selectedLine;
            }
            ctiProvider.MakeCall(phone);
            return Ok();
        }

        [HttpGet]
        public IHttpActionResult Ping()
        {
            return Ok();
        }
    }
}
