/*
 * Takes a card-present payment on a Square Terminal through Square's REST API. It creates a
 * checkout, polls it until it reaches COMPLETED or CANCELED, and then reads the card brand and
 * last four digits from the resulting payment. The same class also issues refunds, checks and
 * lists locations, and pairs a device through device codes for the setup screen. Every call goes
 * through SendAsync on one HttpClient, whose host, bearer token and Square-Version header are
 * fixed at construction; a failed response becomes a CardTerminalException that carries the HTTP
 * status. When the outcome stays unclear, the code tries a cancel and then one read before it
 * reports the charge as Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarraRia.Core.Devices;

namespace GarraRia.Core.Payments
{
    /// <summary>
    /// Card-present terminal via the Square Terminal API.
    ///
    /// Connection: access token (sandbox or production), the location and the
    /// paired device. A device is paired with a device code (devices/codes); the
    /// locations are offered through the "locations" lookup.
    ///
    /// Each card is one checkout (terminals/checkouts). The host creates the
    /// checkout and polls for a final status. Pressing Stop asks Square to cancel
    /// the checkout; when the status cannot be established at all the attempt
    /// ends Unknown.
    /// </summary>
    public sealed class SquareTerminal : SimpleDevice, ICardTerminal, IDeviceSetupActions
    {
        public const string Id = "card.square";

        /// <summary>
        /// Option keys read from DeviceSetup in the constructor. skipReceiptScreen defaults to
        /// false and deadlineMinutes to 5.
        /// </summary>
        public const string OptEnvironment = "environment";
        public const string OptAccessToken = "accessToken";
        public const string OptLocationId = "locationId";
        public const string OptDeviceId = "deviceId";
        public const string OptSkipReceiptScreen = "skipReceiptScreen";
        public const string OptDeadlineMinutes = "deadlineMinutes";

        /// <summary>
        /// Compared case-insensitively with the environment option; any other value, including
        /// none, selects the production host.
        /// </summary>
        public const string Sandbox = "sandbox";

        /// <summary>
        /// The only lookup name that LookupAsync accepts; any other name throws.
        /// </summary>
        public const string LookupLocations = "locations";

        /// <summary>
        /// Sent as the Square-Version header on every request.
        /// </summary>
        public const string ApiVersion = "2025-01-23";

        /// <summary>
        /// Owned by this instance and released in Dispose; built over the handler given to the
        /// constructor.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Null when no location is configured; TestAsync and CreateDeviceCodeAsync refuse to run
        /// without it.
        /// </summary>
        private readonly string _locationId;
        /// <summary>
        /// The paired terminal; ChargeAsync fails before any request when it is null.
        /// </summary>
        private readonly string _deviceId;
        private readonly bool _skipReceiptScreen;
        /// <summary>
        /// Sent to Square as the checkout deadline, and also used to bound the local polling loop
        /// at this value plus two minutes.
        /// </summary>
        private readonly int _deadlineMinutes;

        /// <summary>The handler is null in the program, which then talks to Square itself.</summary>
        public SquareTerminal(DeviceSetup setup, HttpMessageHandler handler) : base(setup, Describe(setup))
        {
            // With no handler given, a default HttpClientHandler sends requests straight to the
            // Square host chosen below.
            _http = new HttpClient(handler ?? new HttpClientHandler());
            // The base address ends in a slash, so relative paths such as v2/locations are
            // appended to it rather than replacing its last segment.
            _http.BaseAddress = new Uri(string.Equals(setup.Get(OptEnvironment), Sandbox, StringComparison.OrdinalIgnoreCase)
                ? "https://connect.squareupsandbox.com/" : "https://connect.squareup.com/");
            // The header is only set when a token exists; HasToken reads the token back from this
            // header.
            if (setup.Get(OptAccessToken) != null)
                _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", setup.Get(OptAccessToken));
            _http.DefaultRequestHeaders.Add("Square-Version", ApiVersion);
            _locationId = setup.Get(OptLocationId);
            _deviceId = setup.Get(OptDeviceId);
            _skipReceiptScreen = setup.Bool(OptSkipReceiptScreen, false);
            _deadlineMinutes = setup.Int(OptDeadlineMinutes, 5);
            // Default timing: a poll every 2 seconds, five failed polls in a row allowed, and 30
            // seconds to wait after a cancel. The public setters let callers change these after
            // construction.
            PollInterval = TimeSpan.FromSeconds(2);
            MaxPollFailures = 5;
            CancelWait = TimeSpan.FromSeconds(30);
        }

        private static string Describe(DeviceSetup s)
        {
            return string.Equals(s.Get(OptEnvironment), Sandbox, StringComparison.OrdinalIgnoreCase)
                ? "Square sandbox" : "Square";
        }

        /// <summary>
        /// True only when an Authorization header exists and its parameter is non-empty.
        /// </summary>
        private bool HasToken { get { return !string.IsNullOrEmpty(_http.DefaultRequestHeaders.Authorization == null ? null : _http.DefaultRequestHeaders.Authorization.Parameter); } }

        /// <summary>How often the checkout status is polled while waiting for the card.</summary>
        public TimeSpan PollInterval { get; set; }

        /// <summary>How many consecutive failed polls are allowed before giving up.</summary>
        public int MaxPollFailures { get; set; }

        /// <summary>How long to wait for the CANCELED status when the cashier pressed Stop.</summary>
        public TimeSpan CancelWait { get; set; }

        public override void Dispose()
        {
            _http.Dispose();
        }

        // ---------------------------------------------------------------- charge

        public async Task<CardChargeResult> ChargeAsync(CardChargeRequest request, IProgress<CardTerminalProgress> progress, CancellationToken cancel)
        {
            // These checks run before any request, so a misconfigured terminal fails without ever
            // creating a checkout.
            if (!HasToken)
                return Failed("Access token is not set");
            if (_deviceId == null)
                return Failed("No Square Terminal is paired (device id is empty)");
            if (request.Amount <= 0)
                return Failed("Amount must be greater than zero");

            CheckoutDto checkout;
            try
            {
                // Passing the caller's idempotency key lets a retried charge be recognised by
                // Square as the same request; without a key, a fresh GUID makes each call a new
                // checkout. ReferenceId is cut to 40 characters and Note to 500, and the deadline
                // is written as an ISO 8601 duration, so 5 minutes gives PT5M.
                CreateCheckoutRequest body = new CreateCheckoutRequest
                {
                    IdempotencyKey = request.IdempotencyKey ?? Guid.NewGuid().ToString(),
                    Checkout = new CheckoutDto
                    {
                        AmountMoney = new MoneyDto
                        {
                            Amount = MinorUnits.From(request.Amount, request.Currency),
                            Currency = request.Currency == null ? null : request.Currency.ToUpperInvariant()
                        },
                        DeviceOptions = new DeviceOptionsDto { DeviceId = _deviceId, SkipReceiptScreen = _skipReceiptScreen },
                        ReferenceId = Truncate(request.ReferenceId, 40),
                        Note = Truncate(request.Note, 500),
                        DeadlineDuration = "PT" + _deadlineMinutes + "M"
                    }
                };
                // This is the last point where cancelling costs nothing. The POST below runs with
                // CancellationToken.None, so the cashier cannot cut off a request that may already
                // have created a checkout.
                if (cancel.IsCancellationRequested)
                    return new CardChargeResult { Status = CardTerminalStatus.Canceled };
                checkout = (await SendAsync<CreateCheckoutRequest, CheckoutResponse>(HttpMethod.Post,
                    "v2/terminals/checkouts", body, CancellationToken.None).ConfigureAwait(false)).Checkout;
            }
            catch (Exception ex)
            {
                // A 4xx answer means Square rejected the request and nothing is charging, so the
                // result is Failed. Server errors, timeouts and errors after connecting may have
                // left a checkout behind, so those give Unknown.
                return new CardChargeResult { Status = MayHaveBeenCreated(ex) ? CardTerminalStatus.Unknown : CardTerminalStatus.Failed, Message = Message(ex) };
            }

            // The first progress report shows the status of the checkout that was just created.
            Report(progress, checkout);

            // Counts consecutive failed polls; a successful poll resets it to zero.
            int failures = 0;
            bool cancelSent = false;
            DateTime? cancelDeadline = null;
            // A local backstop in case Square never reports a final status: a 5-minute deadline
            // gives 7 minutes here.
            DateTime hardDeadline = DateTime.UtcNow.AddMinutes(_deadlineMinutes + 2);

            // The loop exits normally only on COMPLETED or CANCELED; every other way out is a
            // return from inside the loop.
            while (!IsFinal(checkout.Status))
            {
                // The cancel is sent at most once. After it, cancelSent switches the delay below
                // to an uncancelable token, so the already-cancelled token no longer ends each
                // wait at once.
                if (cancel.IsCancellationRequested && !cancelSent)
                {
                    cancelSent = true;
                    // From now on the wait for a final status is bounded by CancelWait as well as
                    // by the hard deadline.
                    cancelDeadline = DateTime.UtcNow + CancelWait;
                    if (progress != null) progress.Report(new CardTerminalProgress { Status = CardTerminalStatus.Canceling, Detail = "CANCEL_REQUESTED" });
                    try
                    {
                        // The cancel response may already carry the final status. If the request
                        // fails, the error is ignored, polling goes on and the CancelWait deadline
                        // still ends the loop.
                        checkout = (await SendAsync<object, CheckoutResponse>(HttpMethod.Post,
                            "v2/terminals/checkouts/" + Uri.EscapeDataString(checkout.Id) + "/cancel", null, CancellationToken.None).ConfigureAwait(false)).Checkout;
                    }
                    catch (Exception) { }
                    // Goes straight back to the loop condition, so a final status returned by the
                    // cancel ends the loop without a further delay.
                    continue;
                }
                // Either deadline passing hands the checkout to GiveUpAsync, which may still find
                // a final status.
                if (DateTime.UtcNow > hardDeadline || (cancelDeadline != null && DateTime.UtcNow > cancelDeadline.Value))
                    return await GiveUpAsync(checkout.Id, "No final status from Square Terminal").ConfigureAwait(false);

                // Before any cancel, the cashier's token cuts the delay short; the catch then
                // loops back so the cancel is sent straight away.
                try { await Task.Delay(PollInterval, cancelSent ? CancellationToken.None : cancel).ConfigureAwait(false); }
                catch (TaskCanceledException) { continue; }

                try
                {
                    // Polls the checkout with CancellationToken.None, because the cashier's cancel
                    // is handled by the cancel request above, not by aborting reads.
                    checkout = (await SendAsync<object, CheckoutResponse>(HttpMethod.Get,
                        "v2/terminals/checkouts/" + Uri.EscapeDataString(checkout.Id), null, CancellationToken.None).ConfigureAwait(false)).Checkout;
                    failures = 0;
                    Report(progress, checkout);
                }
                catch (Exception ex)
                {
                    // With the default of 5, five failures in a row end the wait. Isolated
                    // failures between successful polls never reach the limit.
                    if (++failures >= MaxPollFailures)
                        return await GiveUpAsync(checkout.Id, Message(ex)).ConfigureAwait(false);
                }
            }

            // Reached only with COMPLETED or CANCELED, which FinalResultAsync turns into Approved
            // or Canceled.
            return await FinalResultAsync(checkout).ConfigureAwait(false);
        }

        private async Task<CardChargeResult> GiveUpAsync(string checkoutId, string message)
        {
            string path = "v2/terminals/checkouts/" + Uri.EscapeDataString(checkoutId);
            // cancel is harmless on a finished checkout; whatever actually happened is the final word
            try
            {
                // A final status returned by the cancel decides the result, whichever way the
                // charge went.
                CheckoutDto c = (await SendAsync<object, CheckoutResponse>(HttpMethod.Post, path + "/cancel", null, CancellationToken.None).ConfigureAwait(false)).Checkout;
                if (c != null && IsFinal(c.Status)) return await FinalResultAsync(c).ConfigureAwait(false);
            }
            catch (Exception) { }
            // Reached when the cancel failed or left the checkout non-final; one plain read may
            // still show the outcome.
            try
            {
                CheckoutDto c = (await SendAsync<object, CheckoutResponse>(HttpMethod.Get, path, null, CancellationToken.None).ConfigureAwait(false)).Checkout;
                if (c != null && IsFinal(c.Status)) return await FinalResultAsync(c).ConfigureAwait(false);
            }
            catch (Exception) { }
            // The checkout id is appended to the message, for example "No final status from Square
            // Terminal (checkout X)", so the charge can be traced later.
            return Unknown(checkoutId, message);
        }

        private async Task<CardChargeResult> FinalResultAsync(CheckoutDto checkout)
        {
            // Callers pass only final statuses, so anything other than COMPLETED is CANCELED here;
            // Square's cancel reason becomes the message.
            if (checkout.Status != "COMPLETED")
                return new CardChargeResult { Status = CardTerminalStatus.Canceled, Message = checkout.CancelReason };

            // Only the first payment id is used. A missing list leaves PaymentId null and skips
            // the card lookup.
            CardChargeResult result = new CardChargeResult { Status = CardTerminalStatus.Approved, PaymentId = checkout.PaymentIds == null ? null : checkout.PaymentIds.FirstOrDefault() };
            if (result.PaymentId != null)
            {
                // The card details are best effort: a failed payment lookup still returns
                // Approved, only without a brand or last four digits.
                try
                {
                    PaymentResponse response = await SendAsync<object, PaymentResponse>(HttpMethod.Get, "v2/payments/" + Uri.EscapeDataString(result.PaymentId), null, CancellationToken.None).ConfigureAwait(false);
                    CardDto card = response.Payment == null || response.Payment.CardDetails == null ? null : response.Payment.CardDetails.Card;
                    result.CardBrand = Brand(card == null ? null : card.CardBrand);
                    result.Last4 = card == null ? null : card.Last4;
                }
                catch (Exception) { }
            }
            return result;
        }

        private static bool IsFinal(string status) { return status == "COMPLETED" || status == "CANCELED"; }

        private static void Report(IProgress<CardTerminalProgress> progress, CheckoutDto c)
        {
            if (progress == null) return;
            CardTerminalStatus status;
            // Maps Square's checkout status to the host's progress states; any other status,
            // including null, is shown as Waiting.
            switch (c.Status)
            {
                case "IN_PROGRESS": status = CardTerminalStatus.InProgress; break;
                case "CANCEL_REQUESTED": status = CardTerminalStatus.Canceling; break;
                default: status = CardTerminalStatus.Waiting; break;
            }
            progress.Report(new CardTerminalProgress { Status = status, Detail = c.Status });
        }

        /// <summary>
        /// Listed codes get fixed display names, and generic or empty brands give null. Any other
        /// code only has its underscores swapped for spaces, so A_B becomes "A B".
        /// </summary>
        private static string Brand(string brand)
        {
            switch (brand)
            {
                case "MASTERCARD": return "Mastercard";
                case "AMERICAN_EXPRESS": return "Amex";
                case "DISCOVER_DINERS": return "Diners";
                case "SQUARE_GIFT_CARD": return "Gift card";
                case "CHINA_UNIONPAY": return "UnionPay";
                case null: case "": case "OTHER_BRAND": return null;
                default: return brand.Replace('_', ' ');
            }
        }

        private static CardChargeResult Failed(string message) { return new CardChargeResult { Status = CardTerminalStatus.Failed, Message = message }; }
        /// <summary>
        /// Ends an attempt whose outcome is unclear, with the checkout id appended to the message.
        /// </summary>
        private static CardChargeResult Unknown(string checkoutId, string message) { return new CardChargeResult { Status = CardTerminalStatus.Unknown, Message = message + " (checkout " + checkoutId + ")" }; }

        // ---------------------------------------------------------------- refund

        /// <summary>Return a captured payment (v2/refunds).</summary>
        public async Task<CardRefundResult> RefundAsync(CardRefundRequest request, CancellationToken cancel)
        {
            // Every failure, including a missing token, comes back as a result that carries only a
            // message; unlike ChargeAsync, the caller's token is passed to the request.
            if (!HasToken)
                return new CardRefundResult { Message = "Access token is not set" };
            try
            {
                RefundRequest body = new RefundRequest
                {
                    IdempotencyKey = request.IdempotencyKey ?? Guid.NewGuid().ToString(),
                    PaymentId = request.PaymentId,
                    AmountMoney = new MoneyDto { Amount = MinorUnits.From(request.Amount, request.Currency), Currency = request.Currency == null ? null : request.Currency.ToUpperInvariant() },
                    Reason = Truncate(request.Reason, 192)
                };
                RefundDto refund = (await SendAsync<RefundRequest, RefundResponse>(HttpMethod.Post, "v2/refunds", body, cancel).ConfigureAwait(false)).Refund;
                // Any status other than REJECTED or FAILED counts as success, so a refund still in
                // progress is reported as successful, with its status in Message.
                bool ok = refund != null && refund.Status != "REJECTED" && refund.Status != "FAILED";
                return new CardRefundResult { Success = ok, RefundId = refund == null ? null : refund.Id, Message = refund == null ? null : refund.Status };
            }
            catch (Exception ex)
            {
                return new CardRefundResult { Message = Message(ex) };
            }
        }

        // ---------------------------------------------------------------- test / lookup / pairing

        /// <summary>
        /// Validates the connection: the token must work and the selected location
        /// must exist and be active. Returns a short description of the location.
        /// </summary>
        public async Task<string> TestAsync(string currency, CancellationToken cancel)
        {
            if (!HasToken)
                throw new CardTerminalException("Access token is not set", null);
            if (_locationId == null)
                throw new CardTerminalException("Location is not selected", null);

            LocationDto location = (await SendAsync<object, LocationResponse>(HttpMethod.Get,
                "v2/locations/" + Uri.EscapeDataString(_locationId), null, cancel).ConfigureAwait(false)).Location;
            if (location == null)
                throw new CardTerminalException("Location not found", null);
            // A location without a status passes; only an explicit status other than ACTIVE fails.
            if (location.Status != null && location.Status != "ACTIVE")
                throw new CardTerminalException("Location " + location.Name + " is " + location.Status, null);
            // The currency check runs only when both currencies are known, and it ignores case, so
            // usd matches USD.
            if (!string.IsNullOrEmpty(currency) && !string.IsNullOrEmpty(location.Currency) &&
                !string.Equals(currency, location.Currency, StringComparison.OrdinalIgnoreCase))
                throw new CardTerminalException("Location " + location.Name + " uses " + location.Currency + ", the store uses " + currency.ToUpperInvariant(), null);
            return location.Name + " (" + location.Currency + ")";
        }

        /// <summary>Active locations of the account (for the setup combo).</summary>
        public async Task<IList<SquareLocation>> ListLocationsAsync(CancellationToken cancel)
        {
            if (!HasToken)
                throw new CardTerminalException("Access token is not set", null);
            LocationsResponse response = await SendAsync<object, LocationsResponse>(HttpMethod.Get, "v2/locations", null, cancel).ConfigureAwait(false);
            // A missing list gives an empty result, and locations without a status are kept just
            // like active ones.
            return (response.Locations ?? new List<LocationDto>())
                .Where(l => l.Status == null || l.Status == "ACTIVE")
                .Select(l => new SquareLocation { Id = l.Id, Name = l.Name, Currency = l.Currency })
                .ToList();
        }

        /// <summary>Creates a device code for pairing a terminal with the selected location (devices/codes).</summary>
        public async Task<SquareDeviceCode> CreateDeviceCodeAsync(string name, CancellationToken cancel)
        {
            if (!HasToken)
                throw new CardTerminalException("Access token is not set", null);
            if (_locationId == null)
                throw new CardTerminalException("Location is not selected", null);
            // Each call sends a new idempotency key, so repeated calls are separate requests to
            // Square; the code is requested for the TERMINAL_API product at the configured
            // location.
            CreateDeviceCodeRequest body = new CreateDeviceCodeRequest
            {
                IdempotencyKey = Guid.NewGuid().ToString(),
                DeviceCode = new DeviceCodeDto { Name = Truncate(name, 128), ProductType = "TERMINAL_API", LocationId = _locationId }
            };
            DeviceCodeDto d = (await SendAsync<CreateDeviceCodeRequest, DeviceCodeResponse>(HttpMethod.Post, "v2/devices/codes", body, cancel).ConfigureAwait(false)).DeviceCode;
            return Map(d);
        }

        public async Task<SquareDeviceCode> GetDeviceCodeAsync(string codeId, CancellationToken cancel)
        {
            // Reads a code by the id that CreateDeviceCodeAsync returned; there is no token check
            // before the request.
            DeviceCodeDto d = (await SendAsync<object, DeviceCodeResponse>(HttpMethod.Get, "v2/devices/codes/" + Uri.EscapeDataString(codeId), null, cancel).ConfigureAwait(false)).DeviceCode;
            return Map(d);
        }

        public async Task<IList<DeviceOption>> LookupAsync(string lookup, CancellationToken cancel)
        {
            if (lookup != LookupLocations)
                throw new CardTerminalException("Unknown lookup: " + lookup, null);
            // Turns each active location into an option whose value is the location id and whose
            // label is its Display text.
            return (await ListLocationsAsync(cancel).ConfigureAwait(false))
                .Select(l => new DeviceOption { Value = l.Id, Label = l.Display }).ToList();
        }

        public async Task<DevicePairing> StartPairingAsync(string name, CancellationToken cancel)
        {
            // Starting a pairing creates a device code; CheckPairingAsync later reads it again by
            // the returned Id.
            return Pairing(await CreateDeviceCodeAsync(name, cancel).ConfigureAwait(false));
        }

        public async Task<DevicePairing> CheckPairingAsync(string pairingId, CancellationToken cancel)
        {
            return Pairing(await GetDeviceCodeAsync(pairingId, cancel).ConfigureAwait(false));
        }

        private static DevicePairing Pairing(SquareDeviceCode c)
        {
            // Paired and Expired come from exact status strings, so any other status leaves both
            // false. Value holds the device id from the code, which is null until Square fills it
            // in.
            return c == null ? null : new DevicePairing
            {
                Id = c.Id,
                Code = c.Code,
                Paired = c.Status == "PAIRED",
                Expired = c.Status == "EXPIRED",
                Value = c.DeviceId
            };
        }

        private static SquareDeviceCode Map(DeviceCodeDto d)
        {
            return d == null ? null : new SquareDeviceCode { Id = d.Id, Code = d.Code, Status = d.Status, DeviceId = d.DeviceId };
        }

        // ---------------------------------------------------------------- http

        private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest body, CancellationToken cancel)
            where TRequest : class where TResponse : class
        {
            // All HTTP traffic goes through here. A POST sends JSON, which is "{}" when the body
            // is null as in the cancel calls; a GET sends no content.
            using (HttpRequestMessage request = new HttpRequestMessage(method, path))
            {
                if (method == HttpMethod.Post)
                    request.Content = new StringContent(body == null ? "{}" : Json.Serialize(body), Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await _http.SendAsync(request, cancel).ConfigureAwait(false))
                {
                    // The body is read before the status check so that an error response can be
                    // parsed for Square's message.
                    string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The message prefers the first error's detail, then its code, then the
                        // status line, such as "HTTP 503 Service Unavailable". A body that cannot
                        // be parsed is ignored.
                        string detail = null;
                        try
                        {
                            ErrorResponse error = Json.Deserialize<ErrorResponse>(text);
                            ErrorDto first = error == null || error.Errors == null ? null : error.Errors.FirstOrDefault();
                            if (first != null) detail = first.Detail ?? first.Code;
                        }
                        catch (Exception) { }
                        // HttpStatus is kept so that MayHaveBeenCreated can tell a rejection apart
                        // from a server failure.
                        throw new CardTerminalException(detail ?? ("HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase), null) { HttpStatus = (int)response.StatusCode };
                    }
                    TResponse result = Json.Deserialize<TResponse>(text);
                    // A null result from deserialisation throws, so callers never read fields of a
                    // missing response object.
                    if (result == null)
                        throw new CardTerminalException("Empty response from Square", null);
                    return result;
                }
            }
        }

        private static bool MayHaveBeenCreated(Exception ex)
        {
            CardTerminalException terminal = ex as CardTerminalException;
            // Only a 4xx status counts as "not created". The empty-response exception, which is
            // thrown without a status, fails the 4xx test and counts as possibly created.
            if (terminal != null)
                return !(terminal.HttpStatus >= 400 && terminal.HttpStatus < 500);
            if (ex is HttpRequestException http)
            {
                // These errors occur before any connection to Square is made, so the request can't
                // have been received. Anything else, including a timeout, may have come after
                // sending.
                switch (http.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError:
                    case HttpRequestError.ConnectionError:
                    case HttpRequestError.SecureConnectionError:
                    case HttpRequestError.ProxyTunnelError:
                        return false;
                }
            }
            return true;
        }

        private static string Message(Exception ex)
        {
            if (ex is CardTerminalException) return ex.Message;
            // A timed-out HttpClient request surfaces as TaskCanceledException and is shown as a
            // timeout.
            if (ex is TaskCanceledException) return "Request timed out";
            // For transport errors the inner exception's text is used when there is one.
            if (ex is HttpRequestException) return ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            return ex.Message;
        }

        private static string Truncate(string s, int max)
        {
            // Empty text becomes null, so fields marked EmitDefaultValue = false are left out of
            // the JSON. Longer text is cut, so a 45-character reference id keeps its first 40
            // characters.
            return string.IsNullOrEmpty(s) ? null : (s.Length > max ? s.Substring(0, max) : s);
        }

        // ---------------------------------------------------------------- wire (DataContractJson, v2)

        [DataContract] private class MoneyDto
        {
            /// <summary>
            /// Minor units as produced by MinorUnits.From; always sent, even when zero.
            /// </summary>
            [DataMember(Name = "amount")] public long Amount;
            /// <summary>
            /// A null currency is left out of the JSON.
            /// </summary>
            [DataMember(Name = "currency", EmitDefaultValue = false)] public string Currency;
        }
        [DataContract] private class DeviceOptionsDto
        {
            [DataMember(Name = "device_id", EmitDefaultValue = false)] public string DeviceId;
            /// <summary>
            /// Always sent, so false is written explicitly.
            /// </summary>
            [DataMember(Name = "skip_receipt_screen")] public bool SkipReceiptScreen;
        }
        [DataContract] private class CheckoutDto
        {
            /// <summary>
            /// Used both for the request and for Square's replies. Fields filled only by the server
            /// are null when sending and are left out of the JSON.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
            [DataMember(Name = "amount_money", EmitDefaultValue = false)] public MoneyDto AmountMoney;
            [DataMember(Name = "device_options", EmitDefaultValue = false)] public DeviceOptionsDto DeviceOptions;
            [DataMember(Name = "reference_id", EmitDefaultValue = false)] public string ReferenceId;
            [DataMember(Name = "note", EmitDefaultValue = false)] public string Note;
            [DataMember(Name = "deadline_duration", EmitDefaultValue = false)] public string DeadlineDuration;
            [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
            [DataMember(Name = "cancel_reason", EmitDefaultValue = false)] public string CancelReason;
            /// <summary>
            /// Read by FinalResultAsync, which uses only the first entry.
            /// </summary>
            [DataMember(Name = "payment_ids", EmitDefaultValue = false)] public List<string> PaymentIds;
        }
        [DataContract] private class CreateCheckoutRequest
        {
            [DataMember(Name = "idempotency_key")] public string IdempotencyKey;
            [DataMember(Name = "checkout")] public CheckoutDto Checkout;
        }
        [DataContract] private class CheckoutResponse { [DataMember(Name = "checkout")] public CheckoutDto Checkout; }

        [DataContract] private class CardDto
        {
            [DataMember(Name = "card_brand")] public string CardBrand;
            /// <summary>
            /// Combined with the brand into CardChargeResult after a completed checkout.
            /// </summary>
            [DataMember(Name = "last_4")] public string Last4;
        }
        [DataContract] private class CardDetailsDto { [DataMember(Name = "card")] public CardDto Card; }
        [DataContract] private class PaymentDto
        {
            [DataMember(Name = "id")] public string Id;
            [DataMember(Name = "card_details")] public CardDetailsDto CardDetails;
        }
        [DataContract] private class PaymentResponse { [DataMember(Name = "payment")] public PaymentDto Payment; }

        [DataContract] private class RefundRequest
        {
            [DataMember(Name = "idempotency_key")] public string IdempotencyKey;
            [DataMember(Name = "payment_id")] public string PaymentId;
            /// <summary>
            /// Always sent; built the same way as the charge amount.
            /// </summary>
            [DataMember(Name = "amount_money")] public MoneyDto AmountMoney;
            [DataMember(Name = "reason", EmitDefaultValue = false)] public string Reason;
        }
        [DataContract] private class RefundDto
        {
            [DataMember(Name = "id")] public string Id;
            /// <summary>
            /// Checked by RefundAsync against REJECTED and FAILED.
            /// </summary>
            [DataMember(Name = "status")] public string Status;
        }
        [DataContract] private class RefundResponse { [DataMember(Name = "refund")] public RefundDto Refund; }

        [DataContract] private class LocationDto
        {
            [DataMember(Name = "id")] public string Id;
            [DataMember(Name = "name")] public string Name;
            /// <summary>
            /// Read by TestAsync and ListLocationsAsync, where null is treated like ACTIVE.
            /// </summary>
            [DataMember(Name = "status")] public string Status;
            [DataMember(Name = "currency")] public string Currency;
        }
        [DataContract] private class LocationResponse { [DataMember(Name = "location")] public LocationDto Location; }
        [DataContract] private class LocationsResponse { [DataMember(Name = "locations")] public List<LocationDto> Locations; }

        [DataContract] private class DeviceCodeDto
        {
            /// <summary>
            /// Shared by the create request and the replies; unset fields are left out when
            /// sending.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
            [DataMember(Name = "name", EmitDefaultValue = false)] public string Name;
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code;
            [DataMember(Name = "product_type", EmitDefaultValue = false)] public string ProductType;
            [DataMember(Name = "location_id", EmitDefaultValue = false)] public string LocationId;
            [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
            /// <summary>
            /// Filled in once a terminal is paired; passed on as DevicePairing.Value.
            /// </summary>
            [DataMember(Name = "device_id", EmitDefaultValue = false)] public string DeviceId;
        }
        [DataContract] private class CreateDeviceCodeRequest
        {
            [DataMember(Name = "idempotency_key")] public string IdempotencyKey;
            [DataMember(Name = "device_code")] public DeviceCodeDto DeviceCode;
        }
        [DataContract] private class DeviceCodeResponse { [DataMember(Name = "device_code")] public DeviceCodeDto DeviceCode; }

        [DataContract] private class ErrorDto
        {
            [DataMember(Name = "code")] public string Code;
            /// <summary>
            /// Preferred over Code when SendAsync builds an exception message.
            /// </summary>
            [DataMember(Name = "detail")] public string Detail;
        }
        [DataContract] private class ErrorResponse { [DataMember(Name = "errors")] public List<ErrorDto> Errors; }
    }

    public class SquareLocation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Name followed by the currency, for example "Main (USD)", or the bare name when the
        /// currency is empty.
        /// </summary>
        public string Display { get { return string.IsNullOrEmpty(Currency) ? Name : Name + " (" + Currency + ")"; } }
    }

    public class SquareDeviceCode
    {
        public string Id { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Raw status string that Pairing compares with PAIRED and EXPIRED.
        /// </summary>
        public string Status { get; set; }
        public string DeviceId { get; set; }
    }
}
