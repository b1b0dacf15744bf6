// Stands in for Stripe's API (a billing service) as StripePaymentProvider calls it through
// Stripe.net: the secret key as Bearer; form-encoded bodies; payment_methods (create, get,
// attach), customers (create, list, their payment_methods), payment_intents (create and confirm,
// get, list, capture, cancel, increment_authorization), refunds, balance, webhook_endpoints,
// subscriptions (active when the customer has a card) and terminal/readers (setting Readers:
// "id:label,..."). Kept in memory.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PaymentGatewaysStandIn;

public static class StripeStandIn
{
    private sealed class Card { public string Brand { get; set; } = ""; public string Last4 { get; set; } = ""; public long ExpMonth { get; set; } public long ExpYear { get; set; } }

    private sealed class PaymentMethod
    {
        public string Id { get; set; } = ""; public string Object { get; set; } = "payment_method"; public string Type { get; set; } = "card";
        public Card Card { get; set; } = new(); public string? Customer { get; set; } public long Created { get; set; }
        [JsonIgnore] public string Number { get; set; } = "";
    }

    private sealed class Customer
    {
        public string Id { get; set; } = ""; public string Object { get; set; } = "customer"; public string? Name { get; set; } public string? Email { get; set; }
        public string? Phone { get; set; } public Dictionary<string, string> Metadata { get; set; } = new(); public long Created { get; set; }
    }

    private sealed class PaymentIntent
    {
        public string Id { get; set; } = ""; public string Object { get; set; } = "payment_intent"; public long Amount { get; set; } public long AmountCapturable { get; set; }
        public long AmountReceived { get; set; } public string Currency { get; set; } = "usd"; public string Status { get; set; } = "requires_confirmation";
        public string CaptureMethod { get; set; } = "automatic"; public string? Customer { get; set; } public string? PaymentMethod { get; set; } public string? Description { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new(); public long Created { get; set; } public string? LatestCharge { get; set; }
        [JsonIgnore] public long Refunded { get; set; }
    }

    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static void Map(WebApplication app, IConfiguration settings)
    {
        var gate = new object();
        var methods = new List<PaymentMethod>();
        var customers = new List<Customer>();
        var intents = new List<PaymentIntent>();
        var seq = 0;
        var api = app.MapGroup("/stripe/v1");
        api.AddEndpointFilter(async (context, next) => context.HttpContext.Request.Headers.Authorization == "Bearer " + settings["SecretKey"] ? await next(context)
            : Error(401, "invalid_request_error", "api_key_invalid", "Invalid API Key provided"));

        static IResult Json(object value) => Results.Json(value, Snake);
        static IResult Error(int status, string type, string code, string message, object? paymentIntent = null, string? declineCode = null) =>
            Results.Json(new { error = new { type, code, message, decline_code = declineCode, payment_intent = paymentIntent } }, Snake, statusCode: status);
        static IResult List<T>(IEnumerable<T> data, string url) => Json(new { @object = "list", data = data.Reverse().ToList(), has_more = false, url });
        static IResult Missing(string what, string? id) => Error(404, "invalid_request_error", "resource_missing", $"No such {what}: '{id}'");
        static Dictionary<string, string> Metadata(IFormCollection form) => form.Keys.Where(k => k.StartsWith("metadata[")).ToDictionary(k => k[9..^1], k => form[k].ToString());
        string Id(string prefix) => $"{prefix}_{++seq:D14}";
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        api.MapPost("/payment_methods", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string number = form["card[number]"].ToString();
            if (!Cards.Valid(number)) return Error(402, "card_error", "incorrect_number", "Your card number is incorrect.");
            lock (gate)
            {
                var method = new PaymentMethod { Id = Id("pm"), Number = number, Created = Now(), Card = new Card { Brand = Cards.Brand(number), Last4 = number[^4..], ExpMonth = long.Parse(form["card[exp_month]"]!), ExpYear = long.Parse(form["card[exp_year]"]!) } };
                methods.Add(method);
                return Json(method);
            }
        });

        api.MapGet("/payment_methods/{id}", (string id) => { lock (gate) return methods.Find(m => m.Id == id) is { } m ? Json(m) : Missing("PaymentMethod", id); });

        api.MapPost("/payment_methods/{id}/attach", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var method = methods.Find(m => m.Id == id);
                if (method == null) return Missing("PaymentMethod", id);
                if (!customers.Exists(c => c.Id == form["customer"])) return Missing("customer", form["customer"]);
                method.Customer = form["customer"];
                return Json(method);
            }
        });

        api.MapPost("/customers", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var customer = new Customer { Id = Id("cus"), Name = form["name"], Email = form["email"], Phone = form["phone"], Metadata = Metadata(form), Created = Now() };
                customers.Add(customer);
                return Json(customer);
            }
        });

        api.MapGet("/customers", (int? limit) => { lock (gate) return List(customers.TakeLast(limit ?? 10), "/v1/customers"); });

        api.MapGet("/customers/{id}/payment_methods", (string id) =>
        {
            lock (gate) return customers.Exists(c => c.Id == id) ? List(methods.Where(m => m.Customer == id), $"/v1/customers/{id}/payment_methods") : Missing("customer", id);
        });

        // Confirmed at once when confirm=true: the card is charged (automatic) or held (manual).
        api.MapPost("/payment_intents", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var method = methods.Find(m => m.Id == form["payment_method"]);
                if (method == null) return Missing("PaymentMethod", form["payment_method"]);
                var customer = form["customer"].ToString();
                if (method.Customer != null && method.Customer != customer) return Error(400, "invalid_request_error", "payment_method_customer_mismatch", "The PaymentMethod is attached to another customer; pass that customer.");
                var intent = new PaymentIntent { Id = Id("pi"), Amount = long.Parse(form["amount"]!), Currency = form["currency"].ToString(), CaptureMethod = form["capture_method"].FirstOrDefault() ?? "automatic", Customer = method.Customer, PaymentMethod = method.Id, Description = form["description"], Metadata = Metadata(form), Created = Now() };
                intents.Add(intent);
                if (form["confirm"] != "true") return Json(intent);
                var decline = Cards.Decline(method.Number, method.Card.ExpMonth.ToString(), method.Card.ExpYear.ToString(), intent.Amount / 100m);
                if (decline != null)
                {
                    intent.Status = "requires_payment_method";
                    var code = decline == "Expired card" ? "expired_card" : "card_declined";
                    return Error(402, "card_error", code, $"Your card was declined: {decline}.", intent, code == "card_declined" ? "insufficient_funds" : null);
                }
                intent.LatestCharge = Id("ch");
                if (intent.CaptureMethod == "manual") (intent.Status, intent.AmountCapturable) = ("requires_capture", intent.Amount);
                else (intent.Status, intent.AmountReceived) = ("succeeded", intent.Amount);
                return Json(intent);
            }
        });

        api.MapGet("/payment_intents/{id}", (string id) => { lock (gate) return intents.Find(i => i.Id == id) is { } i ? Json(i) : Missing("payment_intent", id); });

        api.MapGet("/payment_intents", (int? limit) => { lock (gate) return List(intents.TakeLast(limit ?? 10), "/v1/payment_intents"); });

        // capture, cancel and increment_authorization of an intent, each allowed from the states Stripe allows.
        api.MapPost("/payment_intents/{id}/{action}", async (string id, string action, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var intent = intents.Find(i => i.Id == id);
                if (intent == null) return Missing("payment_intent", id);
                IResult State() => Error(400, "invalid_request_error", "payment_intent_unexpected_state", $"This PaymentIntent's status is {intent.Status}; it cannot be {action}d.", intent);
                switch (action)
                {
                    case "capture":
                        var amount = form.ContainsKey("amount_to_capture") ? long.Parse(form["amount_to_capture"]!) : intent.AmountCapturable;
                        if (intent.Status != "requires_capture") return State();
                        if (amount <= 0 || amount > intent.AmountCapturable) return Error(400, "invalid_request_error", "amount_too_large", "The amount to capture is more than the amount capturable.", intent);
                        (intent.Status, intent.AmountReceived, intent.AmountCapturable) = ("succeeded", amount, 0);
                        return Json(intent);
                    case "cancel":
                        if (intent.Status is "succeeded" or "canceled") return State();
                        (intent.Status, intent.AmountCapturable) = ("canceled", 0);
                        return Json(intent);
                    case "increment_authorization":
                        var total = long.Parse(form["amount"]!);
                        if (intent.Status != "requires_capture" || total <= intent.Amount) return State();
                        var method = methods.Find(m => m.Id == intent.PaymentMethod)!;
                        if (Cards.Decline(method.Number, method.Card.ExpMonth.ToString(), method.Card.ExpYear.ToString(), total / 100m) is { } decline)
                            return Error(402, "card_error", "card_declined", $"Your card was declined: {decline}.", intent, "insufficient_funds");
                        (intent.Amount, intent.AmountCapturable) = (total, total);
                        return Json(intent);
                    default:
                        return Error(404, "invalid_request_error", "resource_missing", $"Unrecognized request URL (POST: /v1/payment_intents/{id}/{action})");
                }
            }
        });

        api.MapPost("/refunds", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var intent = intents.Find(i => i.Id == form["payment_intent"]);
                if (intent == null) return Missing("payment_intent", form["payment_intent"]);
                var left = intent.AmountReceived - intent.Refunded;
                var amount = form.ContainsKey("amount") ? long.Parse(form["amount"]!) : left;
                if (intent.Status != "succeeded" || left == 0) return Error(400, "invalid_request_error", "charge_already_refunded", $"This PaymentIntent ({intent.Status}) has nothing left to refund.");
                if (amount <= 0 || amount > left) return Error(400, "invalid_request_error", "amount_too_large", $"Refund amount ({amount}) is greater than the unrefunded amount ({left}).");
                intent.Refunded += amount;
                return Json(new { id = Id("re"), @object = "refund", amount, currency = intent.Currency, status = "succeeded", payment_intent = intent.Id, created = Now() });
            }
        });

        var webhooks = new List<Dictionary<string, object?>>();
        api.MapPost("/webhook_endpoints", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Uri.TryCreate(form["url"], UriKind.Absolute, out _)) return Error(400, "invalid_request_error", "url_invalid", "Invalid URL.");
            lock (gate)
            {
                var endpoint = new Dictionary<string, object?> { ["id"] = Id("we"), ["object"] = "webhook_endpoint", ["url"] = form["url"].ToString(), ["status"] = "enabled", ["created"] = Now(),
                    ["enabled_events"] = form.Keys.Where(k => k.StartsWith("enabled_events[")).Select(k => form[k].ToString()).ToList() };
                webhooks.Add(endpoint);
                return Json(endpoint);
            }
        });
        api.MapGet("/webhook_endpoints", () => { lock (gate) return List(webhooks.ToList(), "/v1/webhook_endpoints"); });
        api.MapDelete("/webhook_endpoints/{id}", (string id) =>
        {
            lock (gate) return webhooks.RemoveAll(w => (string?)w["id"] == id) > 0 ? Json(new { id, @object = "webhook_endpoint", deleted = true }) : Missing("webhook_endpoint", id);
        });

        api.MapGet("/terminal/readers", () => List((settings["Readers"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(':', 2))
            .Select(r => new { id = r[0], @object = "terminal.reader", label = r.ElementAtOrDefault(1), device_type = "bbpos_wisepos_e", status = "online" }).Reverse(), "/v1/terminal/readers"));

        var subscriptions = new Dictionary<string, Dictionary<string, object?>>();
        api.MapPost("/subscriptions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var customer = form["customer"].ToString();
                if (!customers.Exists(c => c.Id == customer)) return Missing("customer", customer);
                var id = Id("sub");
                var items = new { @object = "list", data = new[] { new { id = Id("si"), @object = "subscription_item", price = new { id = form["items[0][price]"].ToString(), @object = "price" } } } };
                subscriptions[id] = new() { ["id"] = id, ["object"] = "subscription", ["customer"] = customer, ["items"] = items, ["metadata"] = Metadata(form), ["created"] = Now(),
                    ["status"] = methods.Exists(m => m.Customer == customer) ? "active" : "incomplete" };
                return Json(subscriptions[id]);
            }
        });
        api.MapGet("/subscriptions/{id}", (string id) => { lock (gate) return subscriptions.TryGetValue(id, out var sub) ? Json(sub) : Missing("subscription", id); });
        api.MapDelete("/subscriptions/{id}", (string id) =>
        {
            lock (gate)
            {
                if (!subscriptions.TryGetValue(id, out var sub)) return Missing("subscription", id);
                sub["status"] = "canceled";
                return Json(sub);
            }
        });

        api.MapGet("/balance", () =>
        {
            lock (gate)
                return Json(new { @object = "balance", livemode = false, pending = new object[0], available = intents.GroupBy(i => i.Currency).Select(g => new { amount = g.Sum(i => i.AmountReceived - i.Refunded), currency = g.Key }).ToList() });
        });
    }
}
