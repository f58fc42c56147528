// Stand-in for the unserved ZymLabs.NSwag.FluentValidation package: written for Belbeno.Oik.Web,
// it carries only what the app uses.
using System;
using System.Linq;
using System.Reflection;
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NJsonSchema;
using NJsonSchema.Generation;

namespace ZymLabs.NSwag.FluentValidation
{
    /// <summary>
    /// Copies FluentValidation rules into generated JSON schemas: NotNull/NotEmpty make a property
    /// required (NotEmpty on a string also sets MinLength 1), InclusiveBetween sets Minimum/Maximum.
    /// Rules with a When/Unless condition, rules on the whole object and anything that cannot be
    /// resolved are skipped.
    /// </summary>
    public class FluentValidationSchemaProcessor : ISchemaProcessor
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// This stub takes only the service provider, while the ZymLabs package's processor can
        /// also be given its own list of rules to apply.
        /// </summary>
        public FluentValidationSchemaProcessor(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public void Process(SchemaProcessorContext context)
        {
            var type = context.ContextualType.Type;
            var schema = context.Schema.ActualSchema;
            if (schema.Properties.Count == 0)
                return;

            using var scope = _serviceProvider.CreateScope();
            var validator = ResolveValidator(scope.ServiceProvider, type);
            if (validator == null)
                return;

            foreach (var member in validator.CreateDescriptor().GetMembersWithValidators())
            {
                // A rule on the whole object (RuleFor(q => q)) has no property name.
                if (string.IsNullOrEmpty(member.Key))
                    continue;
                var clrProperty = type.GetProperty(member.Key, BindingFlags.Public | BindingFlags.Instance);
                if (clrProperty == null)
                    continue;
                var schemaName = FindSchemaPropertyName(schema, clrProperty);
                if (schemaName == null)
                    continue;
                var schemaProperty = schema.Properties[schemaName];

                foreach (var (propertyValidator, component) in member)
                {
                    if (component.HasCondition || component.HasAsyncCondition)
                        continue;

                    // This stub maps only these three rule kinds. The ZymLabs package also turns
                    // length, regular-expression, e-mail and comparison rules into schema
                    // keywords, so those rules leave the schema unchanged here.
                    switch (propertyValidator)
                    {
                        case INotNullValidator:
                            AddRequired(schema, schemaName);
                            break;
                        case INotEmptyValidator:
                            AddRequired(schema, schemaName);
                            if (clrProperty.PropertyType == typeof(string))
                                schemaProperty.MinLength = Math.Max(schemaProperty.MinLength ?? 0, 1);
                            break;
                        case IInclusiveBetweenValidator between:
                            if (TryToDecimal(between.From, out var from))
                                schemaProperty.Minimum = from;
                            if (TryToDecimal(between.To, out var to))
                                schemaProperty.Maximum = to;
                            break;
                    }
                }
            }
        }

        private static IValidator? ResolveValidator(IServiceProvider provider, Type type)
        {
            try
            {
                var validatorType = typeof(IValidator<>).MakeGenericType(type);
                return provider.GetService(validatorType) as IValidator;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string? FindSchemaPropertyName(JsonSchema schema, PropertyInfo property)
        {
            var jsonName = property.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName;
            if (!string.IsNullOrEmpty(jsonName))
                return schema.Properties.ContainsKey(jsonName) ? jsonName : null;
            return schema.Properties.Keys.FirstOrDefault(k =>
                string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static void AddRequired(JsonSchema schema, string name)
        {
            if (!schema.RequiredProperties.Contains(name))
                schema.RequiredProperties.Add(name);
        }

        private static bool TryToDecimal(object? value, out decimal result)
        {
            try
            {
                result = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                return value != null;
            }
            catch (Exception)
            {
                result = 0;
                return false;
            }
        }
    }
}
