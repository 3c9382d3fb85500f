/*
 * Hosts the banking web app inside the test process on a loopback port chosen by FreePort, starts
 * it synchronously in the constructor and publishes its endpoint through the process-wide
 * BRIVALIN_SERVICE_URL variable. Dispose stops the app. The assembly attribute makes tests run one
 * at a time, because they share this variable and the service state.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Brivalin.obvifenBankingService;
using BrivalinBankingService;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivalin.Tests
{
    /// <summary>
    /// Starts the banking stand-in in-process on a free loopback port and points
    /// BRIVALIN_SERVICE_URL at it.
    /// </summary>
    public sealed class BankingServiceFixture : IDisposable
    {
        public string Url { get; }
        public BankingService Bank { get; }
        private readonly WebApplication app;

        public BankingServiceFixture()
        {
            string origin = "http://127.0.0.1:" + FreePort();
            app = Program.CreateApp(new[] { "--urls", origin, "--Logging:LogLevel:Default=Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            // The cast requires the registered ObvifenBankingService to be the concrete
            // BankingService, which tests use to read stored orders through GetOrder.
            Bank = (BankingService)app.Services.GetRequiredService<ObvifenBankingService>();
            Url = origin + "/ObvifenBankingService";
            Environment.SetEnvironmentVariable("BRIVALIN_SERVICE_URL", Url);
        }

        /// <summary>
        /// A loopback port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 makes the operating system pick a free port, which is read back and then
            // released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The app is stopped before it is disposed.
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
