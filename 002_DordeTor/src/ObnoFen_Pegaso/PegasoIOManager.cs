/*
 * Sends order jobs as JSON messages to one SQS queue and collects their replies from another queue
 * into the database. The constructor stores the queue URLs and credentials and builds one SQS
 * client, whose endpoint comes from the reply queue URL and which serves both queues. SendJobAsync
 * tags each job with externalSystemJobId. ReadJobResultAsync drains the reply queue batch by
 * batch, saves new replies as JobResults rows through the inherited unitOfWork and can delete
 * them; it then looks the job up in the database. ReadJobResultWithWaitAsync repeats that read
 * until the job's row appears or the timeout passes.
 */
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using DevExpress.Xpo;
using DordeTor.ObnoFen_Pegaso.Models;
using IposCoreXPO.HQR;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DordeTor.IposService;

namespace DordeTor.ObnoFen_Pegaso
{
  public class PegasoIOManager : IOManager
  {
    private string user;
    private string accessKeyId;
    private string secretAccessKey;
    private string sendJobURL;
    private string readJobResultURL;
    private string clientSupplierId;
    private string serialNumber;
    private string companyCode;
    private string supplierId;
    private string topicId;
    AmazonSQSClient client;

    public PegasoIOManager(string connectionString, string user, string accessKeyId, string secretAccessKey, 
      string sendJobURL, string readJobResultURL, string clientSupplierId, string serialNumber, string companyCode,
      string supplierId, string topicId) 
      : base(connectionString, "SEL", null)
    {
      this.user = user;
      this.accessKeyId = accessKeyId;
      this.secretAccessKey = secretAccessKey;
      this.sendJobURL = sendJobURL;
      this.readJobResultURL = readJobResultURL;
      this.clientSupplierId = clientSupplierId;
      this.serialNumber = serialNumber;
      this.companyCode = companyCode;
      this.supplierId = supplierId;
      this.topicId = topicId;
      // Must run after the fields are set, since the client reads readJobResultURL and both keys.
      this.client = CreateSQSClient();
    }

    internal void Run()
    {
    }

    //This dictionary will send data to the SQS Message
    private Dictionary<string, MessageAttributeValue> GetMessageAttributes(string externalSystemJobId, string user, string accessKeyId, string secretAccessKey, 
      string sendJobURL, string readJobResultURL, string clientSupplierId, string serialNumber, string companyCode,
      string supplierId, string topicId)
    {
      // Every value goes as a String attribute; externalSystemJobId is also the attribute name
      // that reply reads request and match on.
      var messageAttributes = new Dictionary<string, MessageAttributeValue>
        {
            { "client_supplier_id", new MessageAttributeValue { DataType = "String", StringValue = clientSupplierId } },
            { "company_code", new MessageAttributeValue { DataType = "String", StringValue = companyCode } },
            { "serial_number", new MessageAttributeValue { DataType = "String", StringValue = serialNumber } },
            { "supplier_id", new MessageAttributeValue { DataType = "String", StringValue = supplierId } },
            { "topicId", new MessageAttributeValue { DataType = "String", StringValue = topicId } },
            { "user", new MessageAttributeValue { DataType = "String", StringValue = user } },
            { "externalSystemJobId", new MessageAttributeValue { DataType = "String", StringValue = externalSystemJobId } }
        };

      return messageAttributes;
    }

    public async Task SendJobAsync(string json, string externalSystemJobId)
    {
      if (string.IsNullOrEmpty(json))
      {
        throw new Exception("Error: The order json is empty");
      }

      // MessageGroupId is required for SQS FIFO queues; with one fixed group, jobs are delivered
      // in the order they were sent.
      var request = new SendMessageRequest
      {
        MessageBody = json,
        QueueUrl = sendJobURL,
        MessageAttributes = GetMessageAttributes(externalSystemJobId, user, accessKeyId, secretAccessKey, sendJobURL, readJobResultURL, clientSupplierId,
                                                serialNumber, companyCode, supplierId, topicId),
        MessageGroupId = "1"
      };

      var response = await client.SendMessageAsync(request);
      if (response.HttpStatusCode != HttpStatusCode.OK)
      {
        throw new Exception($"Error Sending SQS message: Receveid Status Code {response.HttpStatusCode}");
      }
    }

    public async Task<JobResults> ReadJobResultWithWaitAsync(string externalSystemJobId, int waitTimeoutSeconds)
    {
      var stopWatch = new Stopwatch();
      stopWatch.Start();
      JobResults jobResult = null;

      // Reads at least once, with no pause between rounds since each receive uses zero wait time;
      // e.g. with waitTimeoutSeconds 10 it keeps polling until the row exists or more than 10
      // seconds have passed, then throws.
      do
      {
        jobResult = await ReadJobResultAsync(externalSystemJobId, true);
      } while (jobResult == null && stopWatch.Elapsed.TotalSeconds <= waitTimeoutSeconds);

      if (jobResult == null)
      {
        throw new Exception($"Time out. ");
      }

      return jobResult;
    }

    public async Task<JobResults> ReadJobResultAsync(string externalSystemJobId, bool deleteMessagesFromQueue)
    {
      LogHelper.LogInfo("Reading status of order from SEL...");

      // Zero wait time makes each receive return at once; a 30-second visibility timeout hides
      // received messages, so the loop moves past them even when they are not deleted.
      var sqsRequest = CreateSQSRequest(0, 30);
      ReceiveMessageResponse response;
      // Repeats until a receive returns no messages, so all currently visible replies are stored
      // before the lookup below.
      do
      {
        response = await client.ReceiveMessageAsync(sqsRequest);
        if (response.HttpStatusCode != HttpStatusCode.OK)
        {
          throw new Exception($"Error Receiving SQS message: Receveid Status Code {response.HttpStatusCode}");
        }

        await SaveJobResultsInDBAsync(response);

        if (deleteMessagesFromQueue)
        {
          await DeleteMessagesFromResponse(client, response);
        }

      } while (response.Messages.Count > 0);

      // Returns null when no reply for this job has been stored yet, in this call or an earlier
      // one.
      return GetJobResultFromDbByExternalSystemJobId(externalSystemJobId);
    }

    private async Task DeleteMessagesFromResponse(AmazonSQSClient sqsClient, ReceiveMessageResponse response)
    {
      foreach (var message in response.Messages)
      {
        // Deletion uses each message's receipt handle on the reply queue; a failed delete throws
        // and leaves the rest of the batch in the queue.
        var deleteRequest = new DeleteMessageRequest(readJobResultURL, message.ReceiptHandle);
        var deleteMessageResponse = await sqsClient.DeleteMessageAsync(deleteRequest);
        if (deleteMessageResponse.HttpStatusCode != HttpStatusCode.OK)
        {
          throw new Exception($"Error Deleting SQS message: Receveid Status Code {deleteMessageResponse.HttpStatusCode}");
        }
      }
    }

    private AmazonSQSClient CreateSQSClient()
    {
      var sqsConfig = new AmazonSQSConfig
      {
        ServiceURL = new Uri(readJobResultURL).GetLeftPart(UriPartial.Authority)
      };

      return new AmazonSQSClient(accessKeyId, secretAccessKey, sqsConfig);
    }

    /// <summary>
    /// Ten is the most messages SQS returns per receive; only the externalSystemJobId message
    /// attribute is fetched, along with all system attributes.
    /// </summary>
    private ReceiveMessageRequest CreateSQSRequest(int waitTimeSeconds, int visibilityTimeout) => new ReceiveMessageRequest
    {
      QueueUrl = readJobResultURL,
      MaxNumberOfMessages = 10,
      MessageAttributeNames = new List<string> { "externalSystemJobId" },
      AttributeNames = new List<string> { "All" },
      VisibilityTimeout = visibilityTimeout,
      WaitTimeSeconds = waitTimeSeconds
    };

    private JobResults GetJobResultFromDbByExternalSystemJobId(string externalSystemJobId)
    {
      // Compares against Guid.ToString(), the lowercase hyphenated form, so an id passed in upper
      // case or with braces finds no row; no match yields null.
      return new XPQuery<JobResults>(unitOfWork).FirstOrDefault(x => x.ExternalSystemJobId.ToString() == externalSystemJobId);
    }

    private async Task SaveJobResultsInDBAsync(ReceiveMessageResponse response)
    {
      //Check if response has messages to save; a job's reply received twice in one batch is saved once
      foreach (var message in response.Messages.DistinctBy(m => m.MessageAttributes.GetValueOrDefault("externalSystemJobId")?.StringValue))
      {
        // A reply without a job id, or with one that is not a Guid, belongs to no job and is not saved.
        if (!message.MessageAttributes.TryGetValue("externalSystemJobId", out var jobId) || !Guid.TryParse(jobId.StringValue, out _))
          continue;
        //Verify if message exists with the same externalSystemJobId.
        JobResults jobResultFromDB = GetJobResultFromDbByExternalSystemJobId(message.MessageAttributes["externalSystemJobId"].StringValue);
        //Save if jobResult does not exist.
        if (jobResultFromDB == null)
        {
          CreateDBJobResultFromMessage(message);
        }
      }
      // One commit per batch, even when nothing new was created; the rows made in this loop are
      // only persisted here.
      await unitOfWork.CommitChangesAsync();
    }

    private JobResults CreateDBJobResultFromMessage(Message message)
    {
      JobResults newJobResult = new JobResults(unitOfWork);
      // JSON keys match the camel-case JobResult properties; a body that is not valid JSON throws
      // and aborts the whole batch before its commit.
      JobResult jobResult = JsonConvert.DeserializeObject<JobResult>(message.Body);
      newJobResult.PegasoOrderNumber = jobResult.pegasoOrderNumber;
      newJobResult.ElaboratedOn = jobResult.elaboratedOn;
      newJobResult.Status = jobResult.status;
      newJobResult.Error = jobResult.error;
      // The attribute is a valid Guid: SaveJobResultsInDBAsync skips the replies whose id is not.
      newJobResult.ExternalSystemJobId = new Guid(message.MessageAttributes["externalSystemJobId"].StringValue);
      newJobResult.ReceiptHandle = message.ReceiptHandle;
      return newJobResult;
    }
  }
}
