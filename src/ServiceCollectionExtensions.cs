/*
 * Registers HandlebarsTemplateEngine as the scoped IEmailTemplateEngine, so each scope builds its
 * own engine and helper set.
 */
using Microsoft.Extensions.DependencyInjection;
using Talrenia.EmailNote.Helpers;

namespace Talrenia.EmailNote.Handlebars
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddHandlebarsEmailTemplates(this IServiceCollection services)
        {
            services.AddScoped<IEmailTemplateEngine, HandlebarsTemplateEngine>();
            return services;
        }
    }
}
