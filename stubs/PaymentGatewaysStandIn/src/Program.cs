// Stand-ins for the payment gateways that BRIBERIX.Core.Finance calls; they are billing services
// and not rebuilt. PayJunction's REST API is under /payjunction, Fiserv's CardPointe gateway under
// /cardconnect/rest and its terminal API under /terminal/api, Stripe's API under /stripe. Each
// approves or declines from the request (card check digit, expiry, amount against Gateway:Limit)
// and keeps the transactions it made in memory.
// Start: dotnet PaymentGatewaysStandIn.dll --urls http://127.0.0.1:PORT --PayJunction:User=U
//   --PayJunction:Pass=P --PayJunction:AppKey=K --Fiserv:User=U --Fiserv:Pass=P --Fiserv:Merchid=M
//   --Fiserv:AuthKey=A --Fiserv:Hsn=H --Stripe:SecretKey=sk_S [--Gateway:Limit=1000]
using PaymentGatewaysStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
Cards.Limit = app.Configuration.GetValue("Gateway:Limit", 1000m);
PayJunctionStandIn.Map(app, app.Configuration.GetSection("PayJunction"));
FiservStandIn.Map(app, app.Configuration.GetSection("Fiserv"));
StripeStandIn.Map(app, app.Configuration.GetSection("Stripe"));
app.Run();
