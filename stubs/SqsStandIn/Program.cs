// Stand-in of Amazon SQS and of the lens lab (SEL), written for this project.
// SQS: answers SendMessage, ReceiveMessage and DeleteMessage as AWSSDK.SQS 3.7, the version DordeTor
// references, sends them (POST /,
// X-Amz-Target: AmazonSQS.<Operation>, JSON body naming the QueueUrl) for any queue URL, keeping the
// messages of each queue URL in memory with their attributes, receipt handles and visibility timeout
// (a received message that is not deleted comes back when its timeout runs out). A receive that finds no
// message answers without a Messages member, as SQS does. Signatures are not checked.
// Lab: a job sent to a queue whose name (last part of the URL) contains "-send" is taken by the lab,
// which puts one reply on the result queue, the same URL with that "-send" replaced by "-result"
// (.../pegaso-send.fifo -> .../pegaso-result.fifo). The reply carries the job's externalSystemJobId
// attribute and the body {"elaboratedOn", "pegasoOrderNumber" (1, 2, 3... in order of arrival),
// "status": "OK", "error": null}, or status "ERROR" with an error and no order number when the job's
// body is not JSON.
// Start: dotnet run --project stubs/SqsStandIn -- --urls http://127.0.0.1:PORT
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var queues = new Dictionary<string, List<Msg>>();
var orderNumber = 0;
var jsonOptions = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

List<Msg> Queue(string url) => queues.TryGetValue(url, out var q) ? q : queues[url] = new List<Msg>();

IResult Answer(object body, int status = 200) =>
  Results.Text(JsonSerializer.Serialize(body, jsonOptions), "application/x-amz-json-1.0", Encoding.UTF8, status);

IResult Send(JsonObject req)
{
  var url = (string)req["QueueUrl"];
  var attributes = req["MessageAttributes"]?.AsObject() ?? new JsonObject();
  var msg = new Msg((string)req["MessageBody"], (JsonObject)attributes.DeepClone(), (string)req["MessageGroupId"]);
  var i = url.LastIndexOf("-send");
  if (i > url.LastIndexOf('/'))
    Lab(url[..i] + "-result" + url[(i + 5)..], msg);
  else
    Queue(url).Add(msg);
  return Answer(new
  {
    MessageId = msg.Id,
    MD5OfMessageBody = Md5(msg.Body),
    MD5OfMessageAttributes = attributes.Count > 0 ? AttributesMd5(attributes) : null
  });
}

void Lab(string resultUrl, Msg job)
{
  var ok = true;
  try { JsonDocument.Parse(job.Body).Dispose(); }
  catch (JsonException) { ok = false; }
  var reply = new JsonObject
  {
    ["elaboratedOn"] = DateTime.Now.ToString("s"),
    ["pegasoOrderNumber"] = ok ? (++orderNumber).ToString() : null,
    ["status"] = ok ? "OK" : "ERROR",
    ["error"] = ok ? null : "The order is not valid JSON"
  };
  var attributes = new JsonObject();
  if (job.Attributes["externalSystemJobId"] is JsonNode id)
    attributes["externalSystemJobId"] = id.DeepClone();
  Queue(resultUrl).Add(new Msg(reply.ToJsonString(), attributes, job.GroupId));
  app.Logger.LogInformation("Lab: job {Attributes} {Body} answered on {Url} with {Reply}",
    job.Attributes.ToJsonString(), job.Body, resultUrl, reply.ToJsonString());
}

IResult Receive(JsonObject req)
{
  var now = DateTimeOffset.UtcNow;
  var max = (int?)req["MaxNumberOfMessages"] ?? 1;
  var visibility = (int?)req["VisibilityTimeout"] ?? 30;
  var attributeNames = req["MessageAttributeNames"]?.AsArray().Select(n => (string)n).ToList() ?? new List<string>();
  var systemNames = (req["AttributeNames"]?.AsArray() ?? new JsonArray())
    .Concat(req["MessageSystemAttributeNames"]?.AsArray() ?? new JsonArray()).Select(n => (string)n).ToList();
  var messages = new List<object>();
  foreach (var m in Queue((string)req["QueueUrl"]).Where(m => m.InvisibleUntil <= now).Take(max))
  {
    m.ReceiptHandle = Guid.NewGuid().ToString("N");
    m.InvisibleUntil = now.AddSeconds(visibility);
    m.ReceiveCount++;
    m.FirstReceived ??= now;
    var attributes = new JsonObject(m.Attributes
      .Where(a => attributeNames.Contains("All") || attributeNames.Contains(".*") || attributeNames.Contains(a.Key))
      .Select(a => KeyValuePair.Create(a.Key, a.Value.DeepClone())));
    var system = new Dictionary<string, string>
    {
      ["SentTimestamp"] = m.Sent.ToUnixTimeMilliseconds().ToString(),
      ["ApproximateReceiveCount"] = m.ReceiveCount.ToString(),
      ["ApproximateFirstReceiveTimestamp"] = m.FirstReceived.Value.ToUnixTimeMilliseconds().ToString()
    };
    if (m.GroupId != null)
      system["MessageGroupId"] = m.GroupId;
    system = system.Where(s => systemNames.Contains("All") || systemNames.Contains(s.Key)).ToDictionary();
    messages.Add(new
    {
      MessageId = m.Id,
      m.ReceiptHandle,
      MD5OfBody = Md5(m.Body),
      m.Body,
      Attributes = system.Count > 0 ? system : null,
      MessageAttributes = attributes.Count > 0 ? attributes : null,
      MD5OfMessageAttributes = attributes.Count > 0 ? AttributesMd5(attributes) : null
    });
  }
  return Answer(new { Messages = messages.Count > 0 ? messages : null });
}

IResult Delete(JsonObject req)
{
  Queue((string)req["QueueUrl"]).RemoveAll(m => m.ReceiptHandle == (string)req["ReceiptHandle"]);
  return Answer(new { });
}

app.MapPost("/", async (HttpRequest http) =>
{
  var target = http.Headers["X-Amz-Target"].ToString();
  var req = (JsonObject)await JsonNode.ParseAsync(http.Body);
  lock (queues)
    return target switch
    {
      "AmazonSQS.SendMessage" => Send(req),
      "AmazonSQS.ReceiveMessage" => Receive(req),
      "AmazonSQS.DeleteMessage" => Delete(req),
      _ => Answer(new Dictionary<string, string> { ["__type"] = "com.amazonaws.sqs#InvalidAction", ["message"] = target + " is not answered here" }, 400)
    };
});

app.Run();

static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

// SQS's digest of message attributes: by name, each as length-prefixed name, data type, transport type 1 and value.
static string AttributesMd5(JsonObject attributes)
{
  var bytes = new MemoryStream();
  void Put(string text)
  {
    var value = Encoding.UTF8.GetBytes(text);
    var length = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
    bytes.Write(length);
    bytes.Write(value);
  }
  foreach (var (name, a) in attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
  {
    Put(name);
    Put((string)a["DataType"]);
    bytes.WriteByte(1);
    Put((string)a["StringValue"]);
  }
  return Convert.ToHexStringLower(MD5.HashData(bytes.ToArray()));
}

class Msg(string body, JsonObject attributes, string groupId)
{
  public string Id { get; } = Guid.NewGuid().ToString();
  public string Body { get; } = body;
  public JsonObject Attributes { get; } = attributes;
  public string GroupId { get; } = groupId;
  public DateTimeOffset Sent { get; } = DateTimeOffset.UtcNow;
  public string ReceiptHandle { get; set; }
  public DateTimeOffset InvisibleUntil { get; set; }
  public int ReceiveCount { get; set; }
  public DateTimeOffset? FirstReceived { get; set; }
}
