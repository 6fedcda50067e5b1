/*
 * Builds and runs the web API with NLog logging, JSON controllers that write enums as strings, and
 * Swagger. Windows Negotiate authentication applies, and every endpoint requires an authenticated
 * user unless it opts out. The static configuration is initialized before XPO is registered, so
 * the HQR connection string exists for the unit of work.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using IposCoreWebApi;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Models;
using NLog.Web;
using System.Text.Json;
using System.Text.Json.Serialization;


internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Clears the default providers so that logging goes only through NLog.
        builder.Logging.ClearProviders();
        // NLog: Setup NLog for Dependency injection
        builder.Host.UseNLog();

        // Add services to the container.

        builder.Services.AddControllers().AddJsonOptions(options =>
        {
            options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();

        builder.Services.AddAuthorization(options =>
        {
            // By default, all incoming requests will be authorized according to the default policy.
            options.FallbackPolicy = options.DefaultPolicy;
        });

        ConfigurationHelper.Initialize(builder.Configuration);

        // The schema must already exist, and only the three listed entity types are mapped.
        builder.Services.AddXpoDefaultUnitOfWork(true, options => options
        .UseConnectionString(ConfigurationHelper.HQRConnectionString)
        .UseAutoCreationOption(AutoCreateOption.SchemaAlreadyExists)
        .UseEntityTypes(new System.Type[] {
            typeof(Contacts),
            typeof(Receipts),
            typeof(FidelityCards),
        }));


        var app = builder.Build();
        // Configure the HTTP request pipeline.
        app.UseSwagger();
        app.UseSwaggerUI();

        app.UseHttpsRedirection();

        // Authentication must come before authorization so the fallback policy sees the Negotiate
        // user.
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();

        app.Run();
    }
}
