/*
 * Accepts a lens order as a JSON string from anonymous callers and sends it as a job through
 * PegasoIOManager. It then waits for that job's result and returns it as a JobResultDTO. The
 * caller supplies credentials and routing identifiers in request headers, and the two queue URLs
 * come from the server's connection strings. The send must finish before the read starts, and both
 * calls use the same externalSystemJobId.
 */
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
            // The null check runs first, so no headers are read and no job is sent for an empty
            // body.
            if (json == null)
                throw new Exception("Did not receive a valid order object");

            // Reading an absent header gives a null string, and that null is passed to
            // PegasoIOManager unchanged.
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

            PegasoIOManager pegasoManager = new PegasoIOManager(ConfigurationHelper.HQRConnectionString,
                user, accessKeyId, secretAccessKey, sendJobURL, readJobResultURL, clientSupplierId,
                serialNumber, companyCode, supplierId, topicId);
            // The job is awaited before the read so its result can be looked up by the same
            // caller-supplied id; 180 is passed to the read as its wait limit.
            await pegasoManager.SendJobAsync(json, externalSystemJobId);
            JobResults jobResult = await pegasoManager.ReadJobResultWithWaitAsync(externalSystemJobId, 180);
            
            // A null job result becomes a null response body rather than an error.
            if (jobResult == null)
                return null;

            // The job result is copied field by field, so only these six values reach the caller.
            return new JobResultDTO
            {
                PegasoOrderNumber = jobResult.PegasoOrderNumber,
                ElaboratedOn = jobResult.ElaboratedOn,
                Status = jobResult.Status,
                Error = jobResult.Error,
                ExternalSystemJobId = jobResult.ExternalSystemJobId,
                ReceiptHandle = jobResult.ReceiptHandle
            };
        }
    }
    /// <summary>
    /// Response shape of the Post action; ExternalSystemJobId is nullable, so the id may be absent.
    /// </summary>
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
