/*
 * Checks the Handlebars engine end to end. Each test renders a short template and compares the
 * exact output string. Together they cover model and data lookup, the scoped service registration,
 * and the formatting, comparison, text, list, arithmetic and block helpers.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Threading.Tasks;
using Talrenia.EmailNote.Helpers;
using Xunit;

namespace Talrenia.EmailNote.Handlebars.Tests
{
    public class HandlebarsTemplateEngineTests
    {
        /// <summary>
        /// Each call builds a new engine directly rather than through the container, so no renders
        /// share an engine. Model and data default to null for templates that use only literal
        /// arguments.
        /// </summary>
        private static Task<string> Render(string template, object model = null, IDictionary<string, object> data = null)
        {
            // The helpers format with the current culture; these tests expect en-US.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            return new HandlebarsTemplateEngine().RenderAsync(template, model, data);
        }

        [Fact]
        public async Task RendersModelAndData()
        {
            var data = new Dictionary<string, object> { ["Name"] = "Bob", ["Extra"] = "!" };
            // The data value "Bob" replaces the model's "Ann". Count comes only from the model and
            // Extra only from the data, which gives "Hi Bob, 3!".
            Assert.Equal("Hi Bob, 3!", await Render("Hi {{Name}}, {{Count}}{{Extra}}", new { Name = "Ann", Count = 3 }, data));
            // The keys of a dictionary model are looked up as if they were members.
            Assert.Equal("Hi Ann", await Render("Hi {{Name}}", new Dictionary<string, object> { ["Name"] = "Ann" }));
            // A model with an indexer (here a typed list) still gives its plain properties.
            Assert.Equal("2", await Render("{{Count}}", new List<string> { "a", "b" }));

            dynamic expando = new ExpandoObject();
            expando.Name = "Eve";
            // The cast to object makes the call bind statically rather than through dynamic
            // dispatch. The expando's members then resolve like dictionary keys.
            Assert.Equal("Hi Eve", await Render("Hi {{Name}}", (object)expando));
        }

        [Fact]
        public async Task RegistersScopedEngine()
        {
            using var provider = new ServiceCollection().AddHandlebarsEmailTemplates().BuildServiceProvider();
            using var first = provider.CreateScope();
            using var second = provider.CreateScope();

            var engine = first.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();
            Assert.IsType<HandlebarsTemplateEngine>(engine);
            Assert.Equal("Handlebars", engine.EngineName);
            Assert.Equal("Hi Ann", await engine.RenderAsync("Hi {{Name}}", new { Name = "Ann" }, null));
            // Two scopes must give different instances, which a singleton registration would fail.
            Assert.NotSame(engine, second.ServiceProvider.GetRequiredService<IEmailTemplateEngine>());
        }

        [Fact]
        public async Task FormatsDates()
        {
            // The cast is needed because an anonymous-type member cannot be initialised with an
            // untyped null.
            var model = new { Date = new DateTime(2026, 3, 5, 14, 7, 0), Missing = (object)null };
            // With no format argument, en-US prints the date as MM/dd/yyyy.
            Assert.Equal("03/05/2026", await Render("{{formatDate Date}}", model));
            Assert.Equal("2026-03-05 14:07", await Render("{{formatDate Date \"yyyy-MM-dd HH:mm\"}}", model));
            // A string argument is parsed as a date before it is formatted.
            Assert.Equal("Mar 05, 2026", await Render("{{formatDate \"2026-03-05\" \"MMM dd, yyyy\"}}"));
            Assert.Equal("Invalid Date", await Render("{{formatDate \"no date\"}}"));
            // Text that cannot be parsed gives "Invalid Date", but a null value gives an empty
            // string.
            Assert.Equal("", await Render("{{formatDate Missing}}", model));
        }

        [Fact]
        public async Task FormatsCurrency()
        {
            // en-US defaults to dollars, "GBP" switches the symbol to £, and a non-numeric value
            // renders as nothing.
            Assert.Equal("$1,234.50", await Render("{{formatCurrency 1234.5}}"));
            Assert.Equal("£1,234.50", await Render("{{formatCurrency 1234.5 \"GBP\"}}"));
            Assert.Equal("", await Render("{{formatCurrency \"abc\"}}"));
        }

        [Fact]
        public async Task FormatsNumbers()
        {
            Assert.Equal("1,234.57", await Render("{{formatNumber 1234.567 2}}"));
            // The second argument sets the number of decimal places. Without it, 1234.567 rounds
            // to 1,235.
            Assert.Equal("1,235", await Render("{{formatNumber 1234.567}}"));
        }

        [Fact]
        public async Task ChangesCaseAndTrims()
        {
            Assert.Equal("ABC|abc|[a b]", await Render("{{uppercase \"aBc\"}}|{{lowercase \"aBc\"}}|[{{trim \"  a b  \"}}]"));
        }

        [Fact]
        public async Task RendersEqualityBlocks()
        {
            var model = new { Count = 1 };
            // The number 1 matches the string "1" but not the number 2, and if_eq behaves the same
            // as ifEquals.
            Assert.Equal("yes", await Render("{{#ifEquals Count \"1\"}}yes{{else}}no{{/ifEquals}}", model));
            Assert.Equal("no", await Render("{{#ifEquals Count 2}}yes{{else}}no{{/ifEquals}}", model));
            Assert.Equal("yes", await Render("{{#if_eq Count \"1\"}}yes{{else}}no{{/if_eq}}", model));
            Assert.Equal("no", await Render("{{#if_eq Count 2}}yes{{else}}no{{/if_eq}}", model));
        }

        [Fact]
        public async Task UsesDefaultForEmptyValue()
        {
            Assert.Equal("none|kept", await Render("{{default \"\" \"none\"}}|{{default \"kept\" \"none\"}}"));
        }

        [Fact]
        public async Task TruncatesText()
        {
            // The suffix counts toward the limit: 2 characters plus "..." make 5, and 4 characters
            // plus "~" make 5. Shorter text is left unchanged.
            Assert.Equal("ab...", await Render("{{truncate \"abcdefgh\" 5}}"));
            Assert.Equal("abc", await Render("{{truncate \"abc\" 5}}"));
            Assert.Equal("abcd~", await Render("{{truncate \"abcdefgh\" 5 \"~\"}}"));
        }

        [Fact]
        public async Task JoinsLists()
        {
            var model = new { Items = new List<object> { "a", null, "b" } };
            // The null element is skipped, and the default separator is a comma followed by a
            // space.
            Assert.Equal("a, b", await Render("{{join Items}}", model));
            Assert.Equal("a;b", await Render("{{join Items \";\"}}", model));
        }

        [Fact]
        public async Task DoesArithmetic()
        {
            // 3 divided by 2 gives 1.5, not integer division, and dividing by zero renders as
            // nothing.
            Assert.Equal("5|1|6|1.5|", await Render("{{add 3 2}}|{{subtract 3 2}}|{{multiply 3 2}}|{{divide 3 2}}|{{divide 3 0}}"));
        }

        [Fact]
        public async Task FormatsPercentages()
        {
            // 1/3 gives 33.333…, shown with one decimal by default or with the given count, and a
            // zero denominator gives 0%.
            Assert.Equal("33.3%|33.33%|0%", await Render("{{percentage 1 3}}|{{percentage 1 3 2}}|{{percentage 1 0}}"));
        }

        [Fact]
        public async Task SplitsTextIntoBlocks()
        {
            // The block body renders once per piece with this bound to that piece, and the empty
            // piece between the two commas is kept.
            Assert.Equal("[a][][b]", await Render("{{#split \"a,,b\" \",\"}}[{{this}}]{{/split}}"));
        }
    }
}
