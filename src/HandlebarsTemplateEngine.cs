/*
 * Renders email templates with Handlebars: the constructor builds a private Handlebars environment
 * and registers custom helpers on it, and RenderAsync then compiles the template text, merges the
 * model and the extra data into one dynamic context, and runs the compiled template on it. In that
 * context, data entries overwrite model members with the same name. The helpers format dates,
 * currency and numbers, do decimal arithmetic, change strings, and compare values for block
 * rendering. Most helpers write nothing when arguments are missing or cannot be parsed; formatDate
 * and percentage write fallback text instead.
 */
using HandlebarsDotNet;
using Talrenia.EmailNote.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Talrenia.EmailNote.Handlebars
{
    public class HandlebarsTemplateEngine : IEmailTemplateEngine
    {
        /// <summary>
        /// Environment created by Handlebars.Create, so helpers registered here belong to this
        /// instance only and not to the static Handlebars environment.
        /// </summary>
        private readonly IHandlebars handlebars;
        public HandlebarsTemplateEngine()
        {
            var configuration = new HandlebarsConfiguration();

            handlebars = HandlebarsDotNet.Handlebars.Create(configuration);
            // Helpers are registered once per instance, before any call to RenderAsync, so every
            // template this engine compiles can use them.
            RegisterHelpers();
        }
        
        public string EngineName => "Handlebars";
               
        /// <summary>
        /// The template is compiled again on every call and nothing is cached; the work runs
        /// synchronously and is only wrapped in a completed task.
        /// </summary>
        public async Task<string> RenderAsync(string template, object model, IDictionary<string, object> data)
        {
            var templateFunc = handlebars.Compile(template);
            var context = MergeContext(model, data);
            return await Task.FromResult(templateFunc.Invoke(context));
        }

        /// <summary>
        /// Builds the render context by copying model members first and data entries second. For
        /// example, a model with Name "Ann" and data holding Name "Bob" renders {{Name}} as Bob.
        /// </summary>
        private object MergeContext(object? model, IDictionary<string, object> data)
        {
            // An ExpandoObject used through its dictionary interface lets keys be set by string
            // while the template resolves them as members.
            IDictionary<string, object> context = new ExpandoObject();

            // Add model properties
            if (model != null)
            {
                if (model is IDictionary<string, object> modelDict)
                {
                    foreach (var kvp in modelDict)
                        context[kvp.Key] = kvp.Value;
                }
                else if (model is ExpandoObject expandoModel)
                {
                    foreach (var kvp in expandoModel)
                        context[kvp.Key] = kvp.Value;
                }
                else
                {
                    // Use reflection for other objects
                    var type = model.GetType();
                    // Only public properties are read; fields and indexers are skipped, and a
                    // property whose getter throws makes the whole render throw.
                    var properties = type.GetProperties();

                    foreach (var prop in properties)
                    {
                        // Indexed properties are skipped because GetValue without index arguments
                        // would throw for them.
                        if (prop.GetIndexParameters().Length == 0)
                            context[prop.Name] = prop.GetValue(model);
                    }
                }
            }

            // Add data properties
            if (data != null)
            {
                // Runs after the model copy so that data entries win on any key clash.
                foreach (var kvp in data)
                    context[kvp.Key] = kvp.Value;
            }

            return context;
        }

        #region RegisterHelpers

        private void RegisterHelpers()
        {
            // Date formatting helper
            handlebars.RegisterHelper("formatDate", (writer, context, parameters) =>
            {
                // A missing or null first argument writes nothing at all, not "Invalid Date".
                if (parameters.Length > 0 && parameters[0] != null)
                {
                    DateTime date;
                    // A DateTime argument is used as is; anything else is parsed from its string
                    // form with the current culture.
                    if (parameters[0] is DateTime dateValue)
                        date = dateValue;
                    else if (!DateTime.TryParse(parameters[0]?.ToString(), out date))
                    {
                        writer.WriteSafeString("Invalid Date");
                        return;
                    }

                    // A null second argument gives a null format, which the default branch below
                    // turns back into MM/dd/yyyy.
                    var format = parameters.Length > 1 ? parameters[1]?.ToString() : "MM/dd/yyyy";
                    // Any format string outside the listed cases is passed to ToString as a custom
                    // format. The "/" and ":" separators and month names follow the current
                    // culture.
                    var formatted = format switch
                    {
                        "MM/dd/yyyy" => date.ToString("MM/dd/yyyy"),
                        "yyyy-MM-dd" => date.ToString("yyyy-MM-dd"),
                        "MMM dd, yyyy" => date.ToString("MMM dd, yyyy"),
                        "MM/dd/yyyy HH:mm" => date.ToString("MM/dd/yyyy HH:mm"),
                        "MM/dd/yyyy hh:mm tt" => date.ToString("MM/dd/yyyy hh:mm tt"),
                        "yyyy-MM-dd HH:mm:ss" => date.ToString("yyyy-MM-dd HH:mm:ss"),
                        "HH:mm" => date.ToString("HH:mm"),
                        "hh:mm tt" => date.ToString("hh:mm tt"),
                        "MMM dd, yyyy HH:mm" => date.ToString("MMM dd, yyyy HH:mm"),
                        _ => date.ToString(format ?? "MM/dd/yyyy")
                    };
                    writer.WriteSafeString(formatted);
                }
            });

            // Currency formatting helper
            handlebars.RegisterHelper("formatCurrency", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal amount))
                    {
                        // With USD the value is written the en-US way. For any other code, a
                        // specific culture whose region uses that ISO code is chosen, trying the
                        // current culture first, and en-US if no culture matches. For example, EUR
                        // with current culture de-DE uses de-DE.
                        var currency = parameters.Length > 1 ? parameters[1]?.ToString() ?? "USD" : "USD";
                        // USD is written the en-US way; another ISO code takes a culture whose region
                        // uses that currency, the current culture first, and an unknown code en-US.
                        var culture = currency == "USD" ? "en-US" : CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                            .OrderBy(c => c.Name != CultureInfo.CurrentCulture.Name)
                            .FirstOrDefault(c => new RegionInfo(c.Name).ISOCurrencySymbol == currency)?.Name ?? "en-US";
                        var formatted = amount.ToString("C", new CultureInfo(culture));
                        writer.WriteSafeString(formatted);
                    }
                }
            });

            // Number formatting helper
            handlebars.RegisterHelper("formatNumber", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal number))
                    {
                        // A missing, unparseable or non-positive count gives no decimals. For
                        // example, 1234.5 with 2 gives 1,234.50 under en-US.
                        var decimals = parameters.Length > 1 && int.TryParse(parameters[1]?.ToString(), out var d) ? d : 0;
                        var format = decimals > 0 ? $"N{decimals}" : "N0";
                        writer.WriteSafeString(number.ToString(format));
                    }
                }
            });

            // Uppercase helper
            handlebars.RegisterHelper("uppercase", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    // Write passes through the engine's encoder, unlike WriteSafeString.
                    // Uppercasing uses the current culture.
                    writer.Write(parameters[0]?.ToString()?.ToUpper() ?? "");
                }
            });

            // Lowercase helper
            handlebars.RegisterHelper("lowercase", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    writer.Write(parameters[0]?.ToString()?.ToLower() ?? "");
                }
            });

            // Conditional helper
            handlebars.RegisterHelper("ifEquals", (writer, options, context, parameters) =>
            {
                // Values are compared as strings, so the number 1 equals "1". With fewer than two
                // arguments, neither branch renders.
                if (parameters.Length >= 2)
                {
                    var first = parameters[0]?.ToString();
                    var second = parameters[1]?.ToString();

                    if (first == second)
                    {
                        options.Template(writer, context);
                    }
                    else
                    {
                        options.Inverse(writer, context);
                    }
                }
            });

            // Helper for "equals/eq" name
            handlebars.RegisterHelper("if_eq", (writer, options, context, parameters) =>
            {
                // Same string comparison as ifEquals, under another name.
                if (parameters.Length >= 2)
                {
                    var first = parameters[0]?.ToString();
                    var second = parameters[1]?.ToString();

                    if (first == second)
                    {
                        options.Template(writer, context);
                    }
                    else
                    {
                        options.Inverse(writer, context);
                    }
                }
            });

            // Default value helper
            handlebars.RegisterHelper("default", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    var value = parameters[0];
                    var defaultValue = parameters[1];
                    // Only null or an empty string falls back; 0 and false are kept, because their
                    // strings are "0" and "False".
                    var result = !string.IsNullOrEmpty(value?.ToString()) ? value : defaultValue;
                    writer.Write(result?.ToString() ?? "");
                }
            });

            // Truncate text helper
            handlebars.RegisterHelper("truncate", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    var text = parameters[0]?.ToString() ?? "";
                    // The default length is 50.
                    var maxLength = parameters.Length > 1 && int.TryParse(parameters[1]?.ToString(), out var len) ? len : 50;
                    var suffix = parameters.Length > 2 ? parameters[2]?.ToString() ?? "..." : "...";

                    if (text.Length <= maxLength)
                    {
                        writer.Write(text);
                    }
                    else
                    {
                        // The suffix counts toward maxLength: 60 characters with max 10 and "..."
                        // give 7 characters plus "...". If maxLength is smaller than the suffix
                        // length, only the suffix is written, which is longer than maxLength.
                        writer.Write(text.Substring(0, Math.Max(0, maxLength - suffix.Length)) + suffix);
                    }
                }
            });

            // Join array helper
            handlebars.RegisterHelper("join", (writer, context, parameters) =>
            {
                // A string is itself IEnumerable, so "abc" joins as "a, b, c". A value that is not
                // enumerable writes nothing.
                if (parameters.Length > 0 && parameters[0] is IEnumerable enumerable)
                {
                    var separator = parameters.Length > 1 ? parameters[1]?.ToString() ?? ", " : ", ";
                    var items = new List<string>();

                    foreach (var item in enumerable)
                    {
                        // Null items are dropped, not written as empty entries between separators.
                        if (item != null)
                        {
                            items.Add(item.ToString());
                        }
                    }

                    writer.Write(string.Join(separator, items));
                }
            });

            // Add numbers helper
            handlebars.RegisterHelper("add", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    // Both operands are parsed and written with the current culture, and anything
                    // unparseable writes nothing.
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal a) &&
                        decimal.TryParse(parameters[1]?.ToString(), out decimal b))
                    {
                        writer.WriteSafeString((a + b).ToString());
                    }
                }
            });

            // Subtract numbers helper
            handlebars.RegisterHelper("subtract", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal a) &&
                        decimal.TryParse(parameters[1]?.ToString(), out decimal b))
                    {
                        writer.WriteSafeString((a - b).ToString());
                    }
                }
            });

            // Multiply numbers helper
            handlebars.RegisterHelper("multiply", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal a) &&
                        decimal.TryParse(parameters[1]?.ToString(), out decimal b))
                    {
                        // Decimal arithmetic throws OverflowException when the product leaves the
                        // decimal range, and that fails the render.
                        writer.WriteSafeString((a * b).ToString());
                    }
                }
            });

            // Divide numbers helper
            handlebars.RegisterHelper("divide", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    // A zero divisor writes nothing, just like an unparseable operand.
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal a) &&
                        decimal.TryParse(parameters[1]?.ToString(), out decimal b) && b != 0)
                    {
                        writer.WriteSafeString((a / b).ToString());
                    }
                }
            });

            // Percentage helper
            handlebars.RegisterHelper("percentage", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    if (decimal.TryParse(parameters[0]?.ToString(), out decimal value) &&
                        decimal.TryParse(parameters[1]?.ToString(), out decimal total) && total != 0)
                    {
                        // The default is one decimal: value 1 and total 3 give 33.3%.
                        var decimals = parameters.Length > 2 && int.TryParse(parameters[2]?.ToString(), out var d) ? d : 1;
                        var percentage = (value / total * 100).ToString($"F{decimals}") + "%";
                        writer.WriteSafeString(percentage);
                        return;
                    }
                }

                // Reached on too few arguments, an unparseable number or a zero total.
                writer.WriteSafeString("0%");
            });

            // Split helper - splits a string into array and allows iteration
            handlebars.RegisterHelper("split", (output, options, context, arguments) =>
            {
                if (arguments.Length > 0)
                {
                    var text = arguments[0]?.ToString() ?? "";
                    var separator = arguments.Length > 1 ? arguments[1]?.ToString() ?? "," : ",";
                    // StringSplitOptions.None keeps empty pieces: "a,,b" renders the block three
                    // times, and an empty text renders it once with an empty piece.
                    var parts = text.Split(new[] { separator }, StringSplitOptions.None);

                    foreach (var part in parts)
                    {
                        options.Template(output, part);
                    }
                }
            });

            // Trim helper - removes leading and trailing whitespace
            handlebars.RegisterHelper("trim", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    writer.Write(parameters[0]?.ToString()?.Trim() ?? "");
                }
            });
        }

        #endregion RegisterHelpers

    }
}
