// Stands in for PayJunction's REST API (a billing service) as PayJunctionPaymentProvider calls it:
// Basic auth, asked for with a WWW-Authenticate challenge, plus the X-PJ-Application-Key header;
// form-encoded bodies; /test, /transactions (sale, hold, capture, void, refund, amount change,
// lookup, receipt), /customers and their /vaults, /webhooks, and the account's /terminals and
// /smartterminals (settings Terminals and SmartTerminals: "id:nickname,..."). State is in memory.
using System.Globalization;
using System.Text;

namespace PaymentGatewaysStandIn;

public static class PayJunctionStandIn
{
    private sealed class Transaction
    {
        public int Id; public string Action = "CHARGE"; public decimal Amount; public string? Invoice;
        public string Status = "HOLD"; public DateTime Created = DateTime.UtcNow; public int? RefundOf; public string LastFour = "";
    }

    private sealed record Customer(int Id, string? FirstName, string? LastName, string? CompanyName, string? Email, string? Phone);
    private sealed record Vault(int Id, int CustomerId, string Number, string Month, string Year, bool IsDefault);

    public static void Map(WebApplication app, IConfiguration settings)
    {
        var gate = new object();
        var transactions = new List<Transaction>();
        var customers = new List<Customer>();
        var vaults = new List<Vault>();
        var seq = 1000;
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings["User"]}:{settings["Pass"]}"));
        var api = app.MapGroup("/payjunction");
        api.AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            if (headers.Authorization == basic && headers["X-PJ-Application-Key"] == settings["AppKey"]) return await next(context);
            context.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"PayJunction\"";
            return Results.Json(new { errors = new[] { new { message = "Unauthorized" } } }, statusCode: 401);
        });

        static decimal Amount(string? text) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : 0;
        static string Money(decimal amount) => amount.ToString("F2", CultureInfo.InvariantCulture);
        static IResult Error(int status, string message) => Results.Json(new { errors = new[] { new { message } } }, statusCode: status);
        static object Record(Transaction t) => new { transactionId = t.Id, action = t.Action, amountBase = Money(t.Amount), invoiceNumber = t.Invoice, status = t.Status, created = t.Created, settlement = new { settled = false } };
        static IResult Reply(Transaction t, bool approved, string message, int? id = null) => Results.Json(new { transactionId = id ?? t.Id, action = t.Action, amountBase = Money(t.Amount), invoiceNumber = t.Invoice, status = approved ? "APPROVED" : "DECLINED", responseMessage = message });
        static object VaultRecord(Vault v) => new { vaultId = v.Id, cardNumber = "XXXX" + v.Number[^4..], cardExpMonth = v.Month, cardExpYear = v.Year, cardType = Cards.Brand(v.Number).ToUpperInvariant(), lastFour = v.Number[^4..], isDefault = v.IsDefault };

        api.MapGet("/test", () => Results.Json(new { status = "OK" }));

        var webhooks = new List<(int Id, string Url, string Event)>();
        api.MapGet("/webhooks", () => { lock (gate) return Results.Json(new { results = webhooks.Select(w => new { webhookId = w.Id, url = w.Url, @event = w.Event }).ToList() }); });
        api.MapPost("/webhooks", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Uri.TryCreate(form["url"], UriKind.Absolute, out _) || string.IsNullOrEmpty(form["event"])) return Error(400, "A url and an event are required");
            lock (gate) webhooks.Add((++seq, form["url"]!, form["event"]!));
            return Results.Json(new { webhookId = seq, url = form["url"].ToString(), @event = form["event"].ToString() });
        });
        api.MapDelete("/webhooks/{id:int}", (int id) => { lock (gate) return webhooks.RemoveAll(w => w.Id == id) > 0 ? Results.NoContent() : Error(404, "Webhook not found"); });

        static IEnumerable<string[]> Listed(string? setting) => (setting ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Split(':', 2));
        api.MapGet("/terminals", () => Results.Json(new { results = Listed(settings["Terminals"]).Select(t => new { terminalId = int.Parse(t[0]), nickName = t.ElementAtOrDefault(1), type = "CARD", enabled = true }).ToList() }));
        api.MapGet("/smartterminals", () => Results.Json(new { results = Listed(settings["SmartTerminals"]).Select(t => new { smartTerminalId = t[0], serialNumber = t[0], nickName = t.ElementAtOrDefault(1) }).ToList() }));

        // A sale (capture other than N), a hold (capture=N), or action=CHARGE of a stored card.
        api.MapPost("/transactions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                string? number = form["cardNumber"], month = form["cardExpMonth"], year = form["cardExpYear"];
                if (form["action"] == "CHARGE" && int.TryParse(form["vaultId"], out var vaultId))
                {
                    var vault = vaults.Find(v => v.Id == vaultId);
                    if (vault == null) return Error(404, "Vault not found");
                    (number, month, year) = (vault.Number, vault.Month, vault.Year);
                }
                var t = new Transaction { Id = ++seq, Amount = Amount(form["amountBase"]), Invoice = form["invoiceNumber"], LastFour = number?.Length >= 4 ? number[^4..] : "" };
                var decline = Cards.Decline(number, month, year, t.Amount);
                t.Status = decline != null ? "DECLINED" : form["capture"] == "N" ? "HOLD" : "CAPTURE";
                transactions.Add(t);
                return Reply(t, decline == null, decline ?? "Approved");
            }
        });

        // status=CAPTURE|VOID, action=void|refund, or a new amountBase for a hold or an unsettled sale.
        api.MapPut("/transactions/{id:int}", async (int id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                var t = transactions.Find(x => x.Id == id);
                if (t == null) return Error(404, "Transaction not found");
                var status = form["status"].ToString().ToUpperInvariant();
                if (form["action"] == "void") status = "VOID";
                if (status != "")
                {
                    var allowed = status == "CAPTURE" ? t.Status == "HOLD" : status == "VOID" && t.Status is "HOLD" or "CAPTURE";
                    if (allowed) t.Status = status;
                    var message = allowed ? $"Transaction set to {status}" : $"A {t.Status} transaction cannot be set to {status}";
                    if (form["action"] == "void") return Reply(t, allowed, message);
                    return Results.Json(new { transactionId = t.Id, status = t.Status, responseMessage = message });
                }
                if (form["action"] == "refund")
                {
                    var left = t.Amount - transactions.Where(x => x.RefundOf == t.Id).Sum(x => x.Amount);
                    var amount = form.ContainsKey("amountBase") ? Amount(form["amountBase"]) : left;
                    if (t.Action != "CHARGE" || t.Status != "CAPTURE" || amount <= 0 || amount > left) return Reply(t, false, $"Refund of {Money(amount)} declined: {Money(left)} refundable from a {t.Status} transaction");
                    var refund = new Transaction { Id = ++seq, Action = "REFUND", Amount = amount, Invoice = t.Invoice, Status = "CAPTURE", RefundOf = t.Id, LastFour = t.LastFour };
                    transactions.Add(refund);
                    return Reply(refund, true, "Refund approved");
                }
                var newAmount = Amount(form["amountBase"]);
                if (t.Status is not ("HOLD" or "CAPTURE") || newAmount <= 0 || newAmount > Cards.Limit) return Reply(t, false, $"Amount change to {Money(newAmount)} declined on a {t.Status} transaction");
                t.Amount = newAmount;
                if (form.ContainsKey("invoiceNumber")) t.Invoice = form["invoiceNumber"];
                return Reply(t, true, "Amount changed");
            }
        });

        api.MapGet("/transactions", () => { lock (gate) return Results.Json(new { results = transactions.Select(Record).ToList() }); });

        api.MapGet("/transactions/{id:int}", (int id) =>
        {
            lock (gate)
            {
                var t = transactions.Find(x => x.Id == id);
                return t == null ? Error(404, "Transaction not found") : Results.Json(Record(t));
            }
        });

        api.MapGet("/transactions/{id:int}/receipts/latest/thermal", (int id) =>
        {
            lock (gate)
            {
                var t = transactions.Find(x => x.Id == id);
                return t == null ? Error(404, "Transaction not found")
                    : Results.Content($"<html><body><pre>Transaction {t.Id}\n{t.Action} {t.Status}\nCard XXXX{t.LastFour}\nInvoice {t.Invoice}\nAmount {Money(t.Amount)}\n{t.Created:u}</pre></body></html>", "text/html");
            }
        });

        api.MapGet("/customers", (int? limit, int? offset) =>
        {
            lock (gate) return Results.Json(new { results = customers.Skip(offset ?? 0).Take(limit ?? 50).Select(c => new { customerId = c.Id, c.FirstName, c.LastName, c.CompanyName, c.Email, c.Phone }).ToList() });
        });

        api.MapPost("/customers", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                if (string.IsNullOrEmpty(form["firstName"]) && string.IsNullOrEmpty(form["lastName"]) && string.IsNullOrEmpty(form["companyName"])) return Error(400, "A name is required");
                var c = new Customer(++seq, form["firstName"], form["lastName"], form["companyName"], form["email"], form["phone"]);
                customers.Add(c);
                return Results.Json(new { customerId = c.Id, c.FirstName, c.LastName, c.CompanyName, c.Email, c.Phone });
            }
        });

        api.MapGet("/customers/{id:int}/vaults", (int id) =>
        {
            lock (gate) return customers.Exists(c => c.Id == id) ? Results.Json(new { results = vaults.Where(v => v.CustomerId == id).Select(VaultRecord).ToList() }) : Error(404, "Customer not found");
        });

        api.MapPost("/customers/{id:int}/vaults", async (int id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                if (!customers.Exists(c => c.Id == id)) return Error(404, "Customer not found");
                if (!Cards.Valid(form["cardNumber"])) return Error(400, "Invalid card number");
                var v = new Vault(++seq, id, form["cardNumber"]!, form["cardExpMonth"]!, form["cardExpYear"]!, !vaults.Exists(x => x.CustomerId == id));
                vaults.Add(v);
                return Results.Json(VaultRecord(v));
            }
        });
    }
}
