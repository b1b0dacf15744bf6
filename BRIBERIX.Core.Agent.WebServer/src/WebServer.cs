/*
 * Runs a small Kestrel web host whose HTTP responses come from callbacks the caller registers.
 * Callers add providers through OnCacheDataGet, OnGeneralDataGet and OnProducerDiscovery, then
 * call StartServerAsync, which builds the host, adds listeners and a CORS policy, and routes the
 * request pipeline into Configure. The endpoint lambdas read the provider lists and handler field
 * at request time, so later registrations affect later requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Agent.WebServer
{
    public class WebServer
    {
        /// <summary>
        /// Each function is called with the "key" query value, and /cachedata joins every
        /// function's result in registration order.
        /// </summary>
        private readonly List<Func<string, string>> _cacheDataFuncs = new List<Func<string, string>>();
        private readonly List<Func<string>> _generalDataFuncs = new List<Func<string>>();
        /// <summary>
        /// Only one handler is held. It stays null until registered, and while null
        /// /ProducerDiscovery answers 503.
        /// </summary>
        private Func<Dictionary<string, object>, Task<string>>? _producerDiscoveryHandler;

        /// <summary>
        /// Configures the web server with the given application builder.
        /// </summary>
        /// <param name="app">The application builder.</param>
        public void Configure(IApplicationBuilder app)
        {
            // UseCors has to sit between UseRouting and UseEndpoints so the CORS middleware runs
            // for the matched endpoints.
            app.UseRouting();

            // This name must match the policy that StartServerAsync registers with AddCors.
            app.UseCors("AllowAny");

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync($"BRIBERIX.Core.Agent: [{Environment.MachineName ?? "UNKNOWN"}]: local web server");
                });

                endpoints.MapGet("/generaldata", async context =>
                {
                    if (_generalDataFuncs.Any())
                    {
                        // Select is lazy, so the functions run inside string.Join. For example,
                        // two functions returning {"a":1} and {"b":2} produce [{"a":1},{"b":2}].
                        // Results are inserted verbatim, so the reply is a JSON array only if each
                        // function returns JSON text.
                        var messages = _generalDataFuncs.Select(func => func());

                        string response = $"[{string.Join(",", messages)}]";
                        await context.Response.WriteAsync(response);
                    }
                    else
                    {
                        await context.Response.WriteAsync("No general data functions registered.");
                    }
                });

                endpoints.MapGet("/cachedata", async context =>
                {
                    // A missing key becomes an empty string, which leads to the else branch and a
                    // plain-text reply with the default status 200.
                    var cacheKey = context.Request.Query["key"].ToString();
                    if (!string.IsNullOrEmpty(cacheKey) && _cacheDataFuncs.Any())
                    {
                        var messages = _cacheDataFuncs.Select(func => func(cacheKey));

                        string response = $"[{string.Join(",", messages)}]";
                        await context.Response.WriteAsync(response);
                    }
                    else
                    {
                        await context.Response.WriteAsync("No cache data functions registered or invalid cache key.");
                    }
                });

                endpoints.MapPost("/ProducerDiscovery", async context =>
                {
                    try
                    {
                        using var reader = new StreamReader(context.Request.Body);
                        string requestBody = await reader.ReadToEndAsync();

                        if (string.IsNullOrEmpty(requestBody))
                        {
                            context.Response.StatusCode = 400;
                            await context.Response.WriteAsync("Empty request body");
                            return;
                        }

                        // Values come back as JsonElement instances, not as CLR primitives.
                        // Malformed JSON throws and is answered with 500 by the catch below. The
                        // literal body null deserializes to null and gets 400.
                        var discoveryRequest = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(requestBody);
                        
                        if (discoveryRequest == null)
                        {
                            context.Response.StatusCode = 400;
                            await context.Response.WriteAsync("Invalid JSON in request body");
                            return;
                        }

                        if (_producerDiscoveryHandler != null)
                        {
                            // The handler's string is written unchanged under a JSON content type.
                            // An exception thrown by the handler also ends in the 500 reply.
                            string response = await _producerDiscoveryHandler(discoveryRequest);
                            context.Response.ContentType = "application/json";
                            await context.Response.WriteAsync(response);
                        }
                        else
                        {
                            context.Response.StatusCode = 503;
                            await context.Response.WriteAsync("Producer discovery handler not available");
                        }
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 500;
                        await context.Response.WriteAsync($"Error processing producer discovery request: {ex.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Adds a function to get cache data.
        /// </summary>
        /// <param name="cacheDataFunc">The cache data function.</param>
        public void OnCacheDataGet(Func<string, string> cacheDataFunc)
        {
            // Duplicates are kept, so a function registered twice appears twice in each response.
            _cacheDataFuncs.Add(cacheDataFunc);
        }

        /// <summary>
        /// Adds a function to get general data.
        /// </summary>
        /// <param name="generalDataFunc">The general data function.</param>
        public void OnGeneralDataGet(Func<string>? generalDataFunc)
        {
            // A null argument is ignored, so the lambda in /generaldata never calls a null entry
            // added by this method.
            if (generalDataFunc != null)
            {
                _generalDataFuncs.Add(generalDataFunc);
            }
        }

        /// <summary>
        /// Adds a function to handle producer discovery requests.
        /// </summary>
        /// <param name="producerDiscoveryHandler">The producer discovery handler function.</param>
        public void OnProducerDiscovery(Func<Dictionary<string, object>, Task<string>> producerDiscoveryHandler)
        {
            // Registering again replaces the previous handler instead of adding a second one.
            _producerDiscoveryHandler = producerDiscoveryHandler;
        }

        /// <summary>
        /// Starts the web server.
        /// </summary>
        /// <param name="httpPort">The HTTP port. Default is 58772.</param>
        /// <param name="httpsPort">The HTTPS port. Default is 443.</param>
        /// <param name="pfxFilePath">The path to the PFX file. Default is an empty string.</param>
        /// <param name="pfxPassword">The PFX file password. Default is an empty string.</param>
        /// <returns>The host.</returns>
        public async Task<IHost> StartServerAsync(int httpPort = 58772, int httpsPort = 443, string pfxFilePath = "", string pfxPassword = "")
        {
            // The default builder also loads the standard configuration sources and logging
            // providers.
            var builder = Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.ConfigureKestrel(serverOptions =>
                    {
                        try
                        {
                            // If adding the HTTP listener throws, the exception is ignored and the
                            // HTTPS setup below still runs.
                            serverOptions.ListenAnyIP(httpPort);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // HTTPS is added only when a PFX path is given, and httpsPort is
                            // otherwise unused. A failure here leaves the host with whichever
                            // listeners were already added.
                            if (!string.IsNullOrEmpty(pfxFilePath))
                            {
                                serverOptions.ListenAnyIP(httpsPort, listenOptions =>
                                {
                                    listenOptions.UseHttps(pfxFilePath, pfxPassword);
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                    webBuilder.ConfigureServices(services =>
                    {
                        services.AddCors(options =>
                        {
                            options.AddPolicy("AllowAny", builder =>
                            {
                                builder.AllowAnyOrigin()
                                       .AllowAnyHeader()
                                       .AllowAnyMethod();
                            });
                        });
                    });
                    // The pipeline calls back into this instance, so the endpoints use this
                    // object's provider lists.
                    webBuilder.Configure(app => Configure(app));
                });

            // Build does not bind any ports. Listening starts only in StartAsync.
            var host = builder.Build();

            try
            {
                // Binding failures, such as a port already in use, surface here. The host is
                // disposed before the exception is rethrown, so the caller never receives a
                // half-started host.
                await host.StartAsync();
            }
            catch (Exception)
            {
                host.Dispose();
                throw;
            }

            // The caller owns the running host and is responsible for stopping and disposing it.
            return host;
        }
    }
}
