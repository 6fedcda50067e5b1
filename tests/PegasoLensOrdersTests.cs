/*
 * Sends lens orders through the PegasoLensOrders endpoint and through PegasoIOManager over a pair
 * of FIFO queues, then checks the JobResults row stored under the job id. Post sends the order
 * JSON with the queue credentials and settings as request headers, Manager builds an IO manager
 * directly on a given queue pair, and Stored reads a result back. The second test refuses an empty
 * order, makes a post also store the replies queued for other jobs, and waits on a queue nobody
 * answers.
 */
using System.Net;
using System.Net.Http.Json;
using DordeTor.ObnoFen_Pegaso;
using IposCoreWebApi.Controllers;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    /// <summary>Lens orders through the SQS stand-in that scripts/test.sh starts on SQS_PORT, where it points the Web API's queues pegaso-send and pegaso-result.</summary>
    public class PegasoLensOrdersTests
    {
        /// <summary>
        /// Builds the URL of a FIFO queue on the local port read from the SQS_PORT environment
        /// variable.
        /// </summary>
        static string QueueUrl(string name) => $"http://127.0.0.1:{Environment.GetEnvironmentVariable("SQS_PORT")}/000000000000/{name}.fifo";

        static Task<HttpResponseMessage> Post(string json, string jobId)
        {
            // The job id goes in the query string. JsonContent.Create serializes the given string,
            // so the body is a JSON string that holds the order text.
            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/PegasoLensOrders?externalSystemJobId={jobId}") { Content = JsonContent.Create(json) };
            // These header values are the same ones that Manager passes to PegasoIOManager as
            // constructor arguments.
            var headers = new Dictionary<string, string>
            {
                ["accessKeyId"] = "key", ["secretAccessKey"] = "secret", ["user"] = "ipos", ["clientSupplierId"] = "C1",
                ["serialNumber"] = "SN1", ["companyCode"] = "CO", ["supplierId"] = "SU", ["topicId"] = "T1"
            };
            foreach (var h in headers) request.Headers.Add(h.Key, h.Value);
            // The request is sent without signing in, so the endpoint has to accept requests that
            // are not signed in.
            return WebApi.Client(signedIn: false).SendAsync(request);
        }

        static PegasoIOManager Manager(string queue, string resultQueue) =>
            new PegasoIOManager(Hqr.ConnectionString, "ipos", "key", "secret", QueueUrl(queue + "-send"), QueueUrl(resultQueue + "-result"), "C1", "SN1", "CO", "SU", "T1");

        static JobResults Stored(string jobId)
        {
            using var uow = Hqr.UnitOfWork();
            // XPO's GetObjectByKey returns null when no row has the key; the empty-order check
            // relies on this.
            return uow.GetObjectByKey<JobResults>(Guid.Parse(jobId));
        }

        [Fact]
        public async Task A_lens_order_goes_to_the_lab_and_its_result_is_returned_and_stored()
        {
            var jobId = Guid.NewGuid().ToString();

            var response = await Post("{\"order\":{\"lens\":\"R\"}}", jobId);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = await response.Content.ReadFromJsonAsync<JobResultDTO>();
            // The reply echoes the job id, parsed back as a Guid, with the status OK.
            Assert.Equal(("OK", Guid.Parse(jobId)), (result.Status, result.ExternalSystemJobId));
            Assert.False(string.IsNullOrEmpty(result.PegasoOrderNumber));
            var row = Stored(jobId);
            // The stored row holds the same order number, status and receipt handle that the
            // response returned.
            Assert.Equal((result.PegasoOrderNumber, "OK", result.ReceiptHandle), (row.PegasoOrderNumber, row.Status, row.ReceiptHandle));
        }

        [Fact]
        public async Task Empty_orders_are_refused_other_jobs_replies_are_stored_and_no_reply_times_out()
        {
            var queue = "pegaso";
            var emptyId = Guid.NewGuid().ToString();
            // An empty order is refused with a 500 and the message "The order json is empty",
            // before anything is stored.
            var empty = await Post("", emptyId);
            Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
            Assert.Contains("The order json is empty", await empty.Content.ReadAsStringAsync());
            Assert.Null(Stored(emptyId));

            var otherId = Guid.NewGuid().ToString();
            // The replies to these jobs sit on the result queue before the Post below. The Post
            // must pick out its own reply and still store the others.
            await Manager(queue, queue).SendJobAsync("{\"order\":2}", otherId);
            await Manager(queue, queue).SendJobAsync("{\"order\":2}", otherId); // sent again: two replies in one read
            await Manager(queue, queue).SendJobAsync("{\"order\":1}", "order-1"); // its reply's job id is no Guid: not stored
            var jobId = Guid.NewGuid().ToString();
            var result = await (await Post("{\"order\":3}", jobId)).Content.ReadFromJsonAsync<JobResultDTO>();
            Assert.Equal(Guid.Parse(jobId), result.ExternalSystemJobId);
            var other = Stored(otherId);
            Assert.Equal("OK", other.Status);
            // The other job's stored reply has its own order number, not the one returned to the
            // post.
            Assert.NotEqual(result.PegasoOrderNumber, other.PegasoOrderNumber);

            // Queue names from Hqr.Unique that no other test writes to, so no reply ever arrives.
            var silent = Manager(Hqr.Unique("pegaso"), Hqr.Unique("nobody"));
            // A wait argument of 1 is expected to end in an Exception whose message starts with
            // "Time out".
            var timeOut = await Assert.ThrowsAsync<Exception>(() => silent.ReadJobResultWithWaitAsync(Guid.NewGuid().ToString(), 1));
            Assert.StartsWith("Time out", timeOut.Message);
        }
    }
}
