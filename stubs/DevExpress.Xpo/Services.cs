// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;
using DevExpress.Xpo.DB;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.Xpo
{
    public static class XpoServiceCollectionExtensions
    {
        /// <summary>Registers the data layer (one for the application, or one per scope) and one UnitOfWork per scope (request).</summary>
        public static IServiceCollection AddXpoDefaultUnitOfWork(this IServiceCollection services, bool useDataLayerAsSingletone, Action<DataLayerOptionsBuilder> options)
        {
            var builder = new DataLayerOptionsBuilder();
            options(builder);
            if (useDataLayerAsSingletone) services.AddSingleton(_ => builder.Create());
            else services.AddScoped(_ => builder.Create());
            return services.AddScoped(sp => new UnitOfWork(sp.GetRequiredService<IDataLayer>()));
        }
    }

    public class DataLayerOptionsBuilder
    {
        string connectionString;
        AutoCreateOption autoCreateOption;
        Type[] entityTypes = Array.Empty<Type>();

        public DataLayerOptionsBuilder UseConnectionString(string connectionString) { this.connectionString = connectionString; return this; }
        public DataLayerOptionsBuilder UseAutoCreationOption(AutoCreateOption autoCreateOption) { this.autoCreateOption = autoCreateOption; return this; }
        public DataLayerOptionsBuilder UseEntityTypes(params Type[] entityTypes) { this.entityTypes = entityTypes; return this; }

        internal IDataLayer Create()
        {
            foreach (var t in entityTypes) ClassInfo.Get(t);
            return XpoDefault.GetDataLayer(connectionString, autoCreateOption);
        }
    }
}
