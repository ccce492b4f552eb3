// Stand-in for Square's Connect API v2 (connect.squareup.com / connect.squareupsandbox.com), used by
// the tests only: an HttpMessageHandler handed to SquareTerminal in place of the network. It answers
// terminal checkouts (create, get, cancel), payments (get), refunds (create), locations (list, get)
// and device codes (create, get), building every answer from the request and what it keeps in
// memory, with Square's error format {"errors":[{category,code,detail}]}.
// A checkout stays PENDING until the test presents a card (PresentCard); each later poll then moves it
// a step, IN_PROGRESS and then COMPLETED with a payment made by that card. Pair(code) is the seller
// typing a device code into a terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarraRia.Stubs
{
    public sealed class SquareServerStub : HttpMessageHandler
    {
        private readonly object _gate = new object();
        private readonly string _accessToken;
        private readonly Dictionary<string, JsonObject> _checkouts = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _payments = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _refunds = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _locations = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _codes = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _byIdempotencyKey = new Dictionary<string, JsonObject>();
        private readonly Random _random = new Random();
        private string _cardBrand, _last4;

        public SquareServerStub(string accessToken) { _accessToken = accessToken; }

        /// <summary>A location of the account; returns its id.</summary>
        public string AddLocation(string name, string currency, string status = "ACTIVE")
        {
            lock (_gate)
            {
                string id = NewId("L");
                _locations[id] = new JsonObject { ["id"] = id, ["name"] = name, ["status"] = status, ["currency"] = currency };
                return id;
            }
        }

        /// <summary>The customer presents this card to the terminal from now on.</summary>
        public void PresentCard(string brand, string last4) { lock (_gate) { _cardBrand = brand; _last4 = last4; } }

        /// <summary>The seller signs a terminal in with a device code; returns the new device id.</summary>
        public string Pair(string code)
        {
            lock (_gate)
            {
                JsonObject c = _codes.Values.Single(d => (string)d["code"] == code && (string)d["status"] == "UNPAIRED");
                c["status"] = "PAIRED";
                c["device_id"] = "device:" + NewId("");
                c["paired_at"] = Now();
                return (string)c["device_id"];
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            string text = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            JsonObject body = string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
            var auth = request.Headers.Authorization;
            if (auth == null || auth.Scheme != "Bearer" || auth.Parameter != _accessToken)
                return Error(HttpStatusCode.Unauthorized, "AUTHENTICATION_ERROR", "UNAUTHORIZED", "This request could not be authorized.");
            // Square itself falls back to the API version configured for the application when the
            // Square-Version header is absent, whereas this stub rejects such a request with 400
            // INVALID_VALUE.
            if (!request.Headers.Contains("Square-Version"))
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "INVALID_VALUE", "Square-Version header is missing.");
            lock (_gate) return Route(request.Method.Method + " " + request.RequestUri.AbsolutePath, body);
        }

        private HttpResponseMessage Route(string call, JsonObject body)
        {
            string id;
            if (Is(call, "POST /v2/terminals/checkouts", out id)) return CreateCheckout(body);
            if (Is(call, "GET /v2/terminals/checkouts/*", out id)) return Find("checkout", _checkouts, id, Poll);
            if (Is(call, "POST /v2/terminals/checkouts/*/cancel", out id)) return Find("checkout", _checkouts, id, Cancel);
            if (Is(call, "GET /v2/payments/*", out id)) return Find("payment", _payments, id, null);
            if (Is(call, "POST /v2/refunds", out id)) return CreateRefund(body);
            if (Is(call, "GET /v2/locations", out id)) return Ok("locations", new JsonArray(_locations.Values.Select(l => l.DeepClone()).ToArray()));
            if (Is(call, "GET /v2/locations/*", out id)) return Find("location", _locations, id, null);
            if (Is(call, "POST /v2/devices/codes", out id)) return CreateDeviceCode(body);
            if (Is(call, "GET /v2/devices/codes/*", out id)) return Find("device_code", _codes, id, null);
            return Error(HttpStatusCode.NotFound, "INVALID_REQUEST_ERROR", "NOT_FOUND", "Unknown endpoint " + call);
        }

        private HttpResponseMessage CreateCheckout(JsonObject body)
        {
            JsonObject c = body["checkout"] as JsonObject;
            if (c == null || c["amount_money"] == null || c["device_options"] == null || c["device_options"]["device_id"] == null)
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "MISSING_REQUIRED_PARAMETER", "Field must be set: checkout.amount_money, checkout.device_options.device_id");
            return Idempotent(body, "checkout", () =>
            {
                c = (JsonObject)c.DeepClone();
                c["id"] = NewId("CHK");
                c["status"] = "PENDING";
                c["created_at"] = Now();
                _checkouts[(string)c["id"]] = c;
                return c;
            });
        }

        private HttpResponseMessage Poll(JsonObject c)
        {
            string status = (string)c["status"];
            if (_cardBrand != null && status == "PENDING")
                c["status"] = "IN_PROGRESS";
            else if (_cardBrand != null && status == "IN_PROGRESS")
            {
                string paymentId = NewId("PAY");
                _payments[paymentId] = new JsonObject
                {
                    ["id"] = paymentId, ["status"] = "COMPLETED", ["source_type"] = "CARD", ["created_at"] = Now(),
                    ["amount_money"] = c["amount_money"].DeepClone(),
                    ["card_details"] = new JsonObject { ["status"] = "CAPTURED", ["card"] = new JsonObject { ["card_brand"] = _cardBrand, ["last_4"] = _last4 } }
                };
                c["status"] = "COMPLETED";
                c["payment_ids"] = new JsonArray(paymentId);
            }
            return Ok("checkout", c);
        }

        private HttpResponseMessage Cancel(JsonObject c)
        {
            string status = (string)c["status"];
            if (status == "COMPLETED")
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "BAD_REQUEST", "Checkout " + c["id"] + " is already COMPLETED.");
            if (status != "CANCELED")
            {
                c["status"] = "CANCELED";
                c["cancel_reason"] = "SELLER_CANCELED";
            }
            return Ok("checkout", c);
        }

        private HttpResponseMessage CreateRefund(JsonObject body)
        {
            JsonObject payment;
            if (body["payment_id"] == null || !_payments.TryGetValue((string)body["payment_id"], out payment))
                return Error(HttpStatusCode.NotFound, "INVALID_REQUEST_ERROR", "NOT_FOUND", "Payment not found: " + body["payment_id"]);
            JsonObject money = body["amount_money"] as JsonObject;
            long paid = (long)payment["amount_money"]["amount"];
            long refunded = payment["refunded_money"] == null ? 0 : (long)payment["refunded_money"]["amount"];
            if (money == null || (string)money["currency"] != (string)payment["amount_money"]["currency"])
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "INVALID_CURRENCY", "The refund must be in the payment's currency " + payment["amount_money"]["currency"] + ".");
            long amount = (long)money["amount"];
            if (amount <= 0 || amount > paid - refunded)
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "REFUND_AMOUNT_INVALID", "The requested refund amount exceeds the amount available to refund.");
            return Idempotent(body, "refund", () =>
            {
                payment["refunded_money"] = new JsonObject { ["amount"] = refunded + amount, ["currency"] = money["currency"].DeepClone() };
                JsonObject r = new JsonObject
                {
                    ["id"] = NewId("REF"), ["status"] = "PENDING", ["payment_id"] = payment["id"].DeepClone(),
                    ["amount_money"] = money.DeepClone(), ["reason"] = body["reason"]?.DeepClone(), ["created_at"] = Now()
                };
                _refunds[(string)r["id"]] = r;
                return r;
            });
        }

        private HttpResponseMessage CreateDeviceCode(JsonObject body)
        {
            JsonObject d = body["device_code"] as JsonObject;
            if (d == null || (string)d["product_type"] != "TERMINAL_API")
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "INVALID_VALUE", "device_code.product_type must be TERMINAL_API.");
            if (d["location_id"] == null || !_locations.ContainsKey((string)d["location_id"]))
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "NOT_FOUND", "Location not found: " + d["location_id"]);
            return Idempotent(body, "device_code", () =>
            {
                d = (JsonObject)d.DeepClone();
                d["id"] = NewId("DC");
                d["code"] = new string(Enumerable.Range(0, 6).Select(_ => (char)('A' + _random.Next(26))).ToArray());
                d["status"] = "UNPAIRED";
                // pair_by is only recorded here, and nothing in this stub reads it, so a code
                // stays UNPAIRED and can be paired indefinitely, whereas Square moves an unpaired
                // device code to EXPIRED once this time passes.
                d["pair_by"] = DateTime.UtcNow.AddMinutes(5).ToString("o");
                _codes[(string)d["id"]] = d;
                return d;
            });
        }

        // ---------------------------------------------------------------- plumbing

        private static bool Is(string call, string route, out string id)
        {
            Match m = Regex.Match(call, "^" + Regex.Escape(route).Replace("\\*", "([^/]+)") + "/?$");
            id = m.Success && m.Groups.Count > 1 ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
            return m.Success;
        }

        /// <summary>A repeated idempotency key gets the object the first call created.</summary>
        private HttpResponseMessage Idempotent(JsonObject body, string name, Func<JsonObject> create)
        {
            string key = (string)body["idempotency_key"];
            if (string.IsNullOrEmpty(key))
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST_ERROR", "MISSING_REQUIRED_PARAMETER", "Field must be set: idempotency_key");
            JsonObject made;
            // A repeated key returns the stored object whatever else the new body holds, whereas
            // Square answers a reused idempotency key sent with different request fields with an
            // IDEMPOTENCY_KEY_REUSED error.
            if (!_byIdempotencyKey.TryGetValue(name + ":" + key, out made))
                _byIdempotencyKey[name + ":" + key] = made = create();
            return Ok(name, made);
        }

        private HttpResponseMessage Find(string name, Dictionary<string, JsonObject> all, string id, Func<JsonObject, HttpResponseMessage> then)
        {
            JsonObject o;
            if (!all.TryGetValue(id, out o))
                return Error(HttpStatusCode.NotFound, "INVALID_REQUEST_ERROR", "NOT_FOUND", "Could not find " + name + " with id " + id + ".");
            return then == null ? Ok(name, o) : then(o);
        }

        private static HttpResponseMessage Ok(string name, JsonNode value)
        {
            return Answer(HttpStatusCode.OK, new JsonObject { [name] = value.DeepClone() });
        }

        private static HttpResponseMessage Error(HttpStatusCode status, string category, string code, string detail)
        {
            return Answer(status, new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["category"] = category, ["code"] = code, ["detail"] = detail }) });
        }

        private static HttpResponseMessage Answer(HttpStatusCode status, JsonObject json)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json") };
        }

        private static string NewId(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(); }
        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"); }
    }
}
