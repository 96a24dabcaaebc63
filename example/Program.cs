/*
 * Builds a service container with the Handlebars e-mail template registration, resolves the engine
 * inside a scope, and prints the engine's name followed by one rendered template that uses several
 * of its helpers.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using Talrenia.EmailNote.Handlebars;
using Talrenia.EmailNote.Helpers;

var services = new ServiceCollection();
services.AddHandlebarsEmailTemplates();
using var provider = services.BuildServiceProvider();
// The tests show that each scope yields its own engine instance, so the engine is resolved here
// from a scope.
using var scope = provider.CreateScope();
var engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();

var template = @"Hello {{uppercase Name}},
your order of {{formatDate OrderDate ""MMM dd, yyyy""}} comes to {{formatCurrency Total}}.
Items: {{join Items}}
{{#ifEquals Status ""shipped""}}It is on its way.{{else}}We are packing it.{{/ifEquals}}";

var model = new { Name = "Ann", OrderDate = new DateTime(2026, 12, 1), Total = 59.9m, Status = "packing" };
// Status is set in both the model and the data, and the data entry wins, so ifEquals compares
// "shipped" and prints the first branch. Items exists only in the data.
var data = new Dictionary<string, object> { ["Items"] = new[] { "Tea", "Mug" }, ["Status"] = "shipped" };

Console.WriteLine($"Engine: {engine.EngineName}");
Console.WriteLine(await engine.RenderAsync(template, model, data));
