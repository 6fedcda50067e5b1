// Replacement of ShopifySharp written for this project (only what the project's files call), and also the
// shop's stand-in: no shop is reached. The services keep the shop's records as JSON files in the folder named
// by their first constructor argument (the setting shpapURL); the access token is not checked.
// Each file is a JSON array of records with the shop's snake_case field names (no file: no records):
//   customers.json      customers, with addresses and default_address inside
//   orders.json         orders, with customer, line_items, fulfillments, refunds inside (a customer whose id
//                       is in customers.json is read from there); the line items of fulfillments and refunds
//                       (refund_line_items[].line_item) carry the id of their order line
//   products.json       products, with variants inside (each with id, barcode, sku, inventory_item_id)
//   product_images.json images, with product_id
//   locations.json      locations; inventory_levels.json: inventory_item_id, location_id, available
//   gift_cards.json     gift cards; gift_card_adjustments.json: gift_card_id, amount (added to the balance)
//   metafields.json     owner_resource as the caller names it ("customers"), owner_id, namespace, key, value
// Creating assigns ids (longs, one more than the largest of the kind, from 1000000000001) and created_at and
// updated_at; lists are ordered by id and paged (limit, 50 by default); searches take one term such as
// updated_at:>'2024-05-01T10:00:00+02:00' or email:=='a@b.it'; a metafield created again replaces its value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ShopifySharp.Filters;
using ShopifySharp.Lists;

namespace ShopifySharp
{
    public class RetryExecutionPolicy
    {
        public RetryExecutionPolicy(bool enabled) { }
    }

    public class ShopifyException : Exception
    {
        public ShopifyException(string message) : base(message) { }
    }

    public abstract class ShopifyService
    {
        static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        });

        readonly string folder;

        protected ShopifyService(string shopUrl, string accessToken)
        {
            folder = shopUrl;
        }

        // The stand-in answers at once and never refuses a request, so there is nothing to retry.
        public static void SetGlobalExecutionPolicy(RetryExecutionPolicy policy) { }

        protected JArray Load(string kind)
        {
            string path = Path.Combine(folder, kind + ".json");
            if (!File.Exists(path)) return new JArray();
            using var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            return JArray.Load(reader);
        }

        protected void Save(string kind, JArray records)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, kind + ".json"), records.ToString());
        }

        protected static JObject ToJson(object record) => JObject.FromObject(record, Json);

        protected static T FromJson<T>(JToken record) => record.ToObject<T>(Json);

        protected static JObject Find(IEnumerable<JToken> records, long id) =>
            (JObject)records.FirstOrDefault(r => (long?)r["id"] == id) ?? throw new ShopifyException($"(404 Not Found) No record with id {id}.");

        protected static long NextId(IEnumerable<JToken> ids) => Math.Max(ids.Select(id => (long?)id ?? 0).DefaultIfEmpty().Max(), 1000000000000) + 1;

        protected static JObject Create(JArray records, object record)
        {
            JObject json = ToJson(record);
            json["id"] = NextId(records.Select(r => r["id"]));
            json["created_at"] = json["updated_at"] = DateTimeOffset.Now;
            records.Add(json);
            return json;
        }

        // The fields the changes give replace the record's; the fields they leave out stay.
        protected static JObject Merge(JObject record, object changes)
        {
            record.Merge(ToJson(changes), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return record;
        }

        protected static JObject Update(IEnumerable<JToken> records, long id, object changes)
        {
            JObject json = Merge(Find(records, id), changes);
            json["updated_at"] = DateTimeOffset.Now;
            return json;
        }

        protected static DateTimeOffset? Date(JToken value) =>
            value == null ? null : DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture);

        // One term of the shop's search syntax: field:value, field:>value, field:=='value' and the like.
        protected static bool Matches(JObject record, string query)
        {
            if (string.IsNullOrEmpty(query)) return true;
            Match m = Regex.Match(query, @"^(\w+):(>=|<=|==|>|<|=)?(['""]?)(.*)\3$");
            string actual = m.Success ? (string)record[m.Groups[1].Value] : null, value = m.Groups[4].Value;
            if (actual == null) return false;
            int c = DateTimeOffset.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset a)
                && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset b)
                ? a.CompareTo(b) : string.Compare(actual, value, StringComparison.OrdinalIgnoreCase);
            return m.Groups[2].Value switch { ">" => c > 0, ">=" => c >= 0, "<" => c < 0, "<=" => c <= 0, _ => c == 0 };
        }

        protected static ListResult<T> Page<T>(IEnumerable<JObject> records, ListFilter<T> filter)
        {
            filter ??= new ListFilter<T>();
            List<JObject> all = records.OrderBy(r => (long?)r["id"] ?? 0).ToList();
            int limit = filter.Limit ?? 50;
            string[] fields = filter.Fields?.Split(',').Select(f => f.Trim()).ToArray();
            List<T> items = all.Skip(filter.Offset).Take(limit).Select(r =>
            {
                if (fields != null) foreach (JProperty p in r.Properties().Where(p => !fields.Contains(p.Name)).ToList()) p.Remove();
                return FromJson<T>(r);
            }).ToList();
            int next = filter.Offset + limit;
            return new ListResult<T>(items, filter, next < all.Count ? next : null);
        }
    }
}
