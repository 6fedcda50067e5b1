using DordeTor.ObnoFen_Pegaso;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace IposCoreWebApi.Controllers
{
    [AllowAnonymous]
    [Route("api/[controller]")]
    [ApiController]
    public class PegasoLensOrdersController : ControllerBase
    {
        [HttpPost]
        public async Task<JobResultDTO> Post([FromBody] string json, string externalSystemJobId)
        {
            if (json == null)
                throw new Exception("Did not receive a valid order object");

            string user = Request.Headers["user"];
            string accessKeyId = Request.Headers["accessKeyId"];
            string secretAccessKey = Request.Headers["secretAccessKey"];
            // The lab's queues are the server's settings: a caller does not choose where the server sends.
            string sendJobURL = ConfigurationHelper.Config.GetConnectionString("selSendJobURL");
            string readJobResultURL = ConfigurationHelper.Config.GetConnectionString("selReadJobResultURL");
            string clientSupplierId = Request.Headers["clientSupplierId"];
            string serialNumber = Request.Headers["serialNumber"];
            string companyCode = Request.Headers["companyCode"];
            string supplierId = Request.Headers["supplierId"];
            string topicId = Request.Headers["topicId"];

            PegasoIOManager x = new PegasoIOManager(ConfigurationHelper.HQRConnectionString,
                user, accessKeyId, secretAccessKey, sendJobURL, readJobResultURL, clientSupplierId,
                serialNumber, companyCode, supplierId, topicId);
            await x.SendJobAsync(json, externalSystemJobId);
            JobResults res = await x.ReadJobResultWithWaitAsync(externalSystemJobId, 180);
            
            if (res == null)
                return null;

            return new JobResultDTO
            {
                PegasoOrderNumber = res.PegasoOrderNumber,
                ElaboratedOn = res.ElaboratedOn,
                Status = res.Status,
                Error = res.Error,
                ExternalSystemJobId = res.ExternalSystemJobId,
                ReceiptHandle = res.ReceiptHandle
            };
        }
    }
    public class JobResultDTO
    {
        public string PegasoOrderNumber { get; set; }
        public DateTime ElaboratedOn { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public string ReceiptHandle { get; set; }
        public Guid? ExternalSystemJobId { get; set; }
    }
}
