// Stands in for Fiserv's CardPointe card gateway (/cardconnect/rest: auth, capture, void, refund,
// inquire, settlestat, profile; Basic auth; JSON) and its terminal API (/terminal/api: connect,
// listTerminals; the auth key as Authorization) as FiservPaymentProvider calls them. Billing
// services, not rebuilt: transactions and stored profiles are kept in memory.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace PaymentGatewaysStandIn;

public static class FiservStandIn
{
    private sealed class Transaction
    {
        public string Retref = ""; public decimal Amount; public string Currency = "USD"; public string? OrderId; public string Token = "";
        public string Status = "Authorized"; public bool Approved; public string Text = ""; public DateTime Created = DateTime.Now; public string? RefundOf;
    }

    private sealed record Account(string ProfileId, string AcctId, string Number, string Expiry, bool IsDefault);

    public static void Map(WebApplication app, IConfiguration settings)
    {
        var gate = new object();
        var transactions = new List<Transaction>();
        var accounts = new List<Account>();
        var connected = new HashSet<string>();
        long seq = 100000000000;
        var merchid = settings["Merchid"];
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings["User"]}:{settings["Pass"]}"));
        var hsns = (settings["Hsn"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        var gateway = app.MapGroup("/cardconnect/rest");
        gateway.AddEndpointFilter(async (context, next) => context.HttpContext.Request.Headers.Authorization == basic ? await next(context) : Results.Text("Unauthorized", statusCode: 401));
        var terminal = app.MapGroup("/terminal/api");
        terminal.AddEndpointFilter(async (context, next) => context.HttpContext.Request.Headers.Authorization == settings["AuthKey"] ? await next(context) : Results.Json(new { errorCode = 1, errorMessage = "Unauthorized" }, statusCode: 401));

        // "12.50" is dollars; digits alone are cents.
        static decimal Amount(JsonNode? node) => node?.ToString() is { } s && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? (s.Contains('.') ? a : a / 100) : -1;
        static string Money(decimal amount) => amount.ToString("F2", CultureInfo.InvariantCulture);
        static async Task<JsonObject> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        static IResult Reply(Transaction t) => Results.Json(new { merchid = (string?)null, retref = t.Retref, amount = Money(t.Amount), currency = t.Currency, orderid = t.OrderId, token = t.Token, respstat = t.Approved ? "A" : "C", respcode = t.Approved ? "00" : "05", resptext = t.Text, setlstat = t.Status, authcode = t.Approved ? t.Retref[^6..] : null });
        static IResult Refused(string retref, string text) => Results.Json(new { retref, respstat = "C", respcode = "05", resptext = text });

        gateway.MapGet("/", () => Results.Text("CardConnect REST Servlet"));

        // A sale (capture Y) or an authorization; the card is the account or a stored profile "profileid/acctid".
        gateway.MapPut("/auth", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (gate)
            {
                string? number = (string?)body["account"], expiry = (string?)body["expiry"];
                if ((string?)body["profile"] is { } profile)
                {
                    var account = accounts.Find(a => $"{a.ProfileId}/{a.AcctId}" == profile || (a.ProfileId == profile && a.IsDefault));
                    (number, expiry) = (account?.Number, account?.Expiry);
                }
                var t = new Transaction { Retref = (++seq).ToString(), Amount = Amount(body["amount"]), Currency = (string?)body["currency"] ?? "USD", OrderId = (string?)body["orderid"], Token = number?.Length >= 4 ? "9" + number[1..^4] + number[^4..] : "" };
                var decline = (string?)body["merchid"] != merchid ? "Invalid merchant" : Cards.Decline(number, expiry?.Length == 4 ? expiry[..2] : null, expiry?.Length == 4 ? expiry[2..] : null, t.Amount);
                (t.Approved, t.Text) = (decline == null, decline ?? "Approval");
                t.Status = decline != null ? "Declined" : (string?)body["capture"] == "Y" ? "Queued for Capture" : "Authorized";
                transactions.Add(t);
                return Reply(t);
            }
        });

        gateway.MapPut("/capture", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (gate)
            {
                var t = transactions.Find(x => x.Retref == (string?)body["retref"]);
                if (t == null || t.Status != "Authorized") return Refused((string?)body["retref"] ?? "", t == null ? "Txn not found" : $"Txn {t.Status}");
                var amount = body["amount"] == null ? t.Amount : Amount(body["amount"]);
                if (amount <= 0 || amount > t.Amount) return Refused(t.Retref, "Capture amount over authorization");
                (t.Amount, t.Status) = (amount, "Queued for Capture");
                return Reply(t);
            }
        });

        gateway.MapPut("/void", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (gate)
            {
                var t = transactions.Find(x => x.Retref == (string?)body["retref"]);
                if (t == null || t.Status is not ("Authorized" or "Queued for Capture")) return Refused((string?)body["retref"] ?? "", t == null ? "Txn not found" : $"Txn {t.Status}");
                t.Status = "Voided";
                return Reply(t);
            }
        });

        gateway.MapPut("/refund", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (gate)
            {
                var t = transactions.Find(x => x.Retref == (string?)body["retref"]);
                if (t == null || t.Status != "Queued for Capture" || t.RefundOf != null) return Refused((string?)body["retref"] ?? "", t == null ? "Txn not found" : $"Txn {t.Status}");
                var left = t.Amount - transactions.Where(x => x.RefundOf == t.Retref).Sum(x => x.Amount);
                var amount = body["amount"] == null ? left : Amount(body["amount"]);
                if (amount <= 0 || amount > left) return Refused(t.Retref, "Refund exceeds amount");
                var refund = new Transaction { Retref = (++seq).ToString(), Amount = amount, Currency = t.Currency, OrderId = t.OrderId, Token = t.Token, Status = "Queued for Capture", Approved = true, Text = "Approval", RefundOf = t.Retref };
                transactions.Add(refund);
                return Reply(refund);
            }
        });

        gateway.MapGet("/inquire/{retref}/{merchant}", (string retref, string merchant) =>
        {
            lock (gate)
            {
                var t = transactions.Find(x => x.Retref == retref);
                return t == null || merchant != merchid ? Refused(retref, "Txn not found") : Reply(t);
            }
        });

        // The day's transactions taken for settlement (MMDD), in one batch.
        gateway.MapGet("/settlestat", (string date) =>
        {
            lock (gate)
            {
                var txns = transactions.Where(t => t.Created.ToString("MMdd") == date && t.Status is "Queued for Capture" or "Voided")
                    .Select(t => new { retref = t.Retref, setlamount = Money(t.RefundOf == null ? t.Amount : -t.Amount), setlstat = t.Status, salesdocid = t.OrderId }).ToList();
                return Results.Json(txns.Count == 0 ? new object[0] : new object[] { new { merchid, batchid = date, hoststat = "GB", txns } });
            }
        });

        // A new profile, or (profile + profileupdate Y) another card in an existing one.
        gateway.MapPut("/profile", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (gate)
            {
                string number = (string?)body["account"] ?? "", expiry = (string?)body["expiry"] ?? "";
                var profileId = (string?)body["profile"];
                if (!Cards.Valid(number)) return Refused("", "Invalid card");
                if (profileId != null && !accounts.Exists(a => a.ProfileId == profileId)) return Refused("", "Profile not found");
                profileId ??= (++seq).ToString();
                var account = new Account(profileId, (accounts.Count(a => a.ProfileId == profileId) + 1).ToString(), number, expiry, !accounts.Exists(a => a.ProfileId == profileId));
                accounts.Add(account);
                return Results.Json(new { profileid = account.ProfileId, acctid = account.AcctId, respstat = "A", resptext = "Profile Saved", token = "9" + number[1..], accttype = Cards.Brand(number).ToUpperInvariant(), expiry, defaultacct = account.IsDefault ? "Y" : "N" });
            }
        });

        // profile/{profileid}/{acctid or empty}/{merchid}
        gateway.MapGet("/profile/{**path}", (string path) =>
        {
            var parts = path.Split('/');
            lock (gate)
            {
                var found = accounts.Where(a => a.ProfileId == parts[0] && (parts.Length < 3 || parts[1] == "" || parts[1] == a.AcctId)).ToList();
                return found.Count == 0 ? Results.Json(new[] { new { respstat = "C", resptext = "Profile not found" } })
                    : Results.Json(found.Select(a => new { profileid = a.ProfileId, acctid = a.AcctId, token = "9" + a.Number[1..], expiry = a.Expiry, accttype = Cards.Brand(a.Number).ToUpperInvariant(), defaultacct = a.IsDefault ? "Y" : "N" }).ToList());
            }
        });

        terminal.MapPost("/v2/connect", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var hsn = (string?)body["hsn"] ?? "";
            if ((string?)body["merchantId"] != merchid || !hsns.Contains(hsn)) return Results.Json(new { errorCode = 7, errorMessage = "Terminal not found" }, statusCode: 500);
            lock (gate) connected.Add(hsn);
            request.HttpContext.Response.Headers["X-CardConnect-SessionKey"] = Guid.NewGuid().ToString("N") + ";expires=" + DateTime.UtcNow.AddMinutes(10).ToString("o");
            return Results.Ok();
        });

        terminal.MapPost("/v3/listTerminals", async (HttpRequest request) =>
        {
            var body = await Body(request);
            if ((string?)body["merchantId"] != merchid) return Results.Json(new { errorCode = 1, errorMessage = "Invalid merchant" }, statusCode: 400);
            lock (gate) return Results.Json(new { terminalDetails = hsns.Select(h => new { hsn = h, merchantId = merchid, connect = connected.Contains(h) }).ToList() });
        });
    }
}
