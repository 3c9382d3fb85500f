// Replaces the partner's banking web service: serves its ObvifenBankingService contract over SOAP.
using Brivalin.obvifenBankingService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

namespace BrivalinBankingService
{
    /// <summary>
    /// Starts the banking service at /ObvifenBankingService, on http://localhost:8085 unless
    /// --urls says otherwise.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        /// <summary>
        /// Builds the service, ready to start.
        /// </summary>
        public static WebApplication CreateApp(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls("http://localhost:8085");
            }
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<ObvifenBankingService, BankingService>();

            WebApplication app = builder.Build();
            ((IApplicationBuilder)app).UseSoapEndpoint<ObvifenBankingService>("/ObvifenBankingService", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
            return app;
        }
    }
}
