/*
 * Accepts a POST, reads the raw request body as text and hands it to an IOManager, which converts
 * the XML into store visitor time slots. The IOManager works through the HQR connection string and
 * the injected unit of work.
 */
using DevExpress.Xpo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace IposCoreWebApi.Controllers
{
    /// <summary>
    /// AllowAnonymous exempts this controller from the fallback authorization policy set at
    /// startup.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class BrickstreamVisitorsController : ControllerBase
    {
        private UnitOfWork uow;

        public BrickstreamVisitorsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpPost]
        public async Task PostAsync()
        {
            // Disposing the reader also disposes the request body stream, which is read to the end
            // only once.
            using (StreamReader reader = new StreamReader(Request.Body))
            {
                string body = await reader.ReadToEndAsync();
                DordeTor.IOManager ioManager = new DordeTor.IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
                ioManager.ConvertXMLToStoreVisitorTimeSlot(body);
            }
        }
    }
}
