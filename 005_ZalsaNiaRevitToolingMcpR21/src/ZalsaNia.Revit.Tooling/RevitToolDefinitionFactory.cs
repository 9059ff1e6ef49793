/*
 * Wraps an instance method of an existing tool class as a RevitToolDefinition through reflection.
 * When the definition is built, the method is looked up and its parameters become a JSON schema:
 * camelCase names, recursively mapped types, and any Description attribute or default value. Every
 * call to the delegate builds a new target through an (IRevitExecutor, IAgentLog) constructor,
 * binds JSON properties to parameters by name, invokes the method, awaits it if it returned a
 * Task, and serializes the result. Failures are logged with the elapsed time and rethrown, with
 * reflection's TargetInvocationException removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Logging;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling
{
    internal static class RevitToolDefinitionFactory
    {
        public static RevitToolDefinition FromLegacyMethod<TTool>(
            string name,
            string methodName,
            string description,
            IReadOnlyDictionary<string, string> capabilities)
            where TTool : class
        {
            return FromLegacyMethod(typeof(TTool), name, methodName, description, capabilities);
        }

        public static RevitToolDefinition FromLegacyMethod(
            Type toolType,
            string name,
            string methodName,
            string description,
            IReadOnlyDictionary<string, string> capabilities)
        {
            if (toolType == null) throw new ArgumentNullException(nameof(toolType));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Value must not be null or whitespace.", nameof(name));
            if (string.IsNullOrWhiteSpace(methodName)) throw new ArgumentException("Value must not be null or whitespace.", nameof(methodName));
            if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Value must not be null or whitespace.", nameof(description));
            if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));

            // The lookup is by name alone over public and non-public instance methods, so a static
            // method is not found and overloads of the same name make GetMethod throw
            // AmbiguousMatchException.
            var method = toolType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException(
                    $"Legacy Revit tool method '{toolType.FullName}.{methodName}' was not found.");
            // The same ParameterInfo array feeds both the schema and the binding at call time, so
            // schema property names and binding names come from the same ToCamelCase rule.
            var parameters = method.GetParameters();
            var schema = RevitToolSchemas.FromParameters(
                parameters.Select(parameter => new RevitToolSchemas.SchemaProperty(
                    ToCamelCase(parameter.Name ?? "argument"),
                    CreateParameterSchema(parameter),
                    IsRequired(parameter))).ToList());

            return new RevitToolDefinition(
                name,
                description,
                schema,
                RevitToolRegistry.ToolVersion,
                capabilities,
                context => InvokeLegacyMethodAsync(context, toolType, method, parameters));
        }

        private static async Task<string> InvokeLegacyMethodAsync(
            RevitToolInvocationContext context,
            Type toolType,
            MethodInfo method,
            IReadOnlyList<ParameterInfo> parameters)
        {
            var stopwatch = Stopwatch.StartNew();
            // The arguments are normalized here only to log their length; BindArguments normalizes
            // them again for parsing.
            var normalizedArgumentsLength = RevitToolJson.NormalizeArguments(
                context.ArgumentsJson).Length;
            context.Log.Debug(
                $"[Tool.{context.ToolName}] Legacy shared invocation start; " +
                $"target={toolType.Name}.{method.Name}; payloadBytes={normalizedArgumentsLength}.");
            try
            {
                // A new target is created on each call, so the tool instance carries no state from
                // one invocation to the next.
                var target = CreateTarget(
                    toolType,
                    context.Executor,
                    context.Log);
                var arguments = BindArguments(context, parameters);
                // A void method makes Invoke return null, and that is rejected here, so a wrapped
                // method must return a value or a Task.
                var invocation = method.Invoke(target, arguments)
                    ?? throw new InvalidOperationException(
                        $"Legacy Revit tool '{context.ToolName}' returned null invocation.");
                var result = await AwaitInvocationAsync(invocation, method.ReturnType).ConfigureAwait(false);
                stopwatch.Stop();
                context.Log.Debug(
                    $"[Tool.{context.ToolName}] Legacy shared invocation success; " +
                    $"elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // This catch also receives a constructor failure from CreateTarget, because
                // constructor.Invoke wraps it the same way method.Invoke does.
                stopwatch.Stop();
                context.Log.Error(
                    $"[Tool.{context.ToolName}] Legacy shared invocation failed; " +
                    $"elapsedMs={stopwatch.ElapsedMilliseconds}; " +
                    $"message={ex.InnerException.Message}",
                    ex.InnerException);
                // The inner exception is rethrown so callers see the tool's own exception type,
                // not the reflection wrapper.
                throw ex.InnerException;
            }
            catch (Exception ex)
            {
                // This catch receives binding errors, missing constructors, exceptions from an
                // awaited faulted Task (await throws them unwrapped), and serialization failures.
                stopwatch.Stop();
                context.Log.Error(
                    $"[Tool.{context.ToolName}] Legacy shared invocation failed; " +
                    $"elapsedMs={stopwatch.ElapsedMilliseconds}; " +
                    $"message={ex.Message}",
                    ex);
                throw;
            }
        }

        private static object CreateTarget(
            Type toolType,
            IRevitExecutor executor,
            IRevitToolLogger log)
        {
            // The constructor must take exactly (IRevitExecutor, ToolModel.IAgentLog) in that
            // order; the logger is adapted to IAgentLog before it is passed in.
            var constructor = toolType.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null,
                types: new[] { typeof(IRevitExecutor), typeof(ToolModel.IAgentLog) },
                modifiers: null) ?? throw new InvalidOperationException(
                    $"Legacy Revit tool '{toolType.FullName}' does not have the expected constructor.");
            return constructor.Invoke(new object[]
            {
                executor,
                new RevitToolAgentLogAdapter(log),
            });
        }

        private static object?[] BindArguments(
            RevitToolInvocationContext context,
            IReadOnlyList<ParameterInfo> parameters)
        {
            var argumentsJson = RevitToolJson.NormalizeArguments(context.ArgumentsJson);
            var node = RevitToolJson.ParseObject(
                context.ToolName,
                argumentsJson,
                context.Log);
            // The values array is positional and must line up with the parameters for
            // method.Invoke.
            var values = new object?[parameters.Count];
            for (var index = 0; index < parameters.Count; index++)
            {
                var parameter = parameters[index];
                var propertyName = ToCamelCase(parameter.Name ?? $"argument{index}");
                // Newtonsoft tries an exact name match first, then the first case-insensitive
                // match.
                var valueToken = node.GetValue(
                    propertyName,
                    StringComparison.OrdinalIgnoreCase);
                if (valueToken == null)
                {
                    valueToken = node.GetValue(
                        parameter.Name ?? propertyName,
                        StringComparison.OrdinalIgnoreCase);
                }
                // An explicit JSON null is treated the same as a missing property.
                if (valueToken == null || valueToken.Type == JTokenType.Null)
                {
                    if (parameter.HasDefaultValue)
                    {
                        values[index] = parameter.DefaultValue;
                    }
                    else if (!IsRequired(parameter))
                    {
                        values[index] = null;
                    }
                    else
                    {
                        context.Log.Warn(
                            $"[Tool.{context.ToolName}] Missing required argument; " +
                            $"argument={propertyName}; payloadBytes={argumentsJson.Length}.");
                        throw new InvalidOperationException(
                            $"Revit tool '{context.ToolName}' requires argument '{propertyName}'.");
                    }
                    continue;
                }

                try
                {
                    // The value is converted with Newtonsoft's default serializer; conversion
                    // errors raised as JsonException are rethrown as InvalidOperationException
                    // naming the argument.
                    values[index] = valueToken.ToObject(parameter.ParameterType);
                }
                catch (JsonException ex)
                {
                    context.Log.Warn(
                        $"[Tool.{context.ToolName}] Argument binding failed; " +
                        $"argument={propertyName}; payloadBytes={argumentsJson.Length}; " +
                        $"message={ex.Message}");
                    throw new InvalidOperationException(
                        $"Revit tool '{context.ToolName}' received invalid argument '{propertyName}'.",
                        ex);
                }
            }

            return values;
        }

        private static async Task<object?> AwaitInvocationAsync(object invocation, Type returnType)
        {
            // A synchronous method's return value is passed through unchanged.
            if (invocation is not Task task)
            {
                return invocation;
            }

            // Awaiting first lets a faulted task throw its own exception before Result is read.
            await task.ConfigureAwait(false);
            var taskType = task.GetType();
            // The declared type decides: an async method's Task is a Task<VoidTaskResult> at run time.
            if (!returnType.IsGenericType)
            {
                return null;
            }

            // Result is read by reflection because the generic argument is known only at run time;
            // for a method declared as Task<string>, this yields the string.
            var resultProperty = taskType.GetProperty(
                nameof(Task<object>.Result),
                BindingFlags.Instance | BindingFlags.Public);
            return resultProperty?.GetValue(task);
        }

        private static JObject CreateParameterSchema(ParameterInfo parameter)
        {
            // A [Description] attribute takes priority; otherwise a parameter named ElementId is
            // described as "Argument 'elementId'."
            var description = parameter.GetCustomAttribute<DescriptionAttribute>()?.Description
                ?? $"Argument '{ToCamelCase(parameter.Name ?? "argument")}'.";
            var schema = CreateTypeSchema(
                parameter.ParameterType,
                description,
                new HashSet<Type>());
            // DBNull stands for "no usable default", so no default key is written in that case; a
            // default of null is written as JSON null.
            if (parameter.HasDefaultValue && parameter.DefaultValue is not DBNull)
            {
                schema["default"] = parameter.DefaultValue == null
                    ? JValue.CreateNull()
                    : JToken.FromObject(parameter.DefaultValue);
            }
            return schema;
        }

        /// <summary>
        /// The order of checks matters: string is tested before the IEnumerable&lt;T&gt; check
        /// (string implements IEnumerable&lt;char&gt;), arrays before other enumerables, and object
        /// before property reflection.
        /// </summary>
        private static JObject CreateTypeSchema(
            Type type,
            string description,
            ISet<Type> visiting)
        {
            // Nullable<T> is unwrapped, so int? gets the integer schema; whether it may be left
            // out shows only in the required list built from IsRequired.
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                return CreateTypeSchema(underlying, description, visiting);
            }
            if (type == typeof(string)) return RevitToolSchemas.String(description);
            if (type == typeof(bool)) return RevitToolSchemas.Boolean(description);
            if (type == typeof(byte) || type == typeof(short)
                || type == typeof(int) || type == typeof(long))
            {
                return RevitToolSchemas.Integer(description);
            }
            if (type == typeof(float) || type == typeof(double)
                || type == typeof(decimal))
            {
                return RevitToolSchemas.Number(description);
            }
            if (type.IsEnum)
            {
                // An enum becomes a string schema whose allowed values are its member names.
                return RevitToolSchemas.String(description, Enum.GetNames(type));
            }
            if (type.IsArray)
            {
                var array = RevitToolSchemas.ArrayOf(CreateTypeSchema(
                    type.GetElementType() ?? typeof(object),
                    $"Item for {description}",
                    visiting));
                array["description"] = description;
                return array;
            }
            // Any type implementing IEnumerable<T>, such as List<int>, becomes an array whose
            // items use the element type's schema.
            if (TryGetEnumerableElementType(type, out var elementType))
            {
                var array = RevitToolSchemas.ArrayOf(CreateTypeSchema(
                    elementType,
                    $"Item for {description}",
                    visiting));
                array["description"] = description;
                return array;
            }
            if (type == typeof(object))
            {
                return new JObject { ["description"] = description };
            }
            // This guards against cycles: a type already on the current path gets a bare object
            // schema. For example, a Node type with a Node Child property renders Child as {type:
            // object}.
            if (!visiting.Add(type))
            {
                return new JObject
                {
                    ["type"] = "object",
                    ["description"] = description,
                };
            }

            try
            {
                // Only public, readable, non-indexer instance properties are included, and each
                // one is marked required.
                var properties = type.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public)
                    .Where(property => property.GetIndexParameters().Length == 0
                        && property.GetMethod != null)
                    .Select(property => new RevitToolSchemas.SchemaProperty(
                        ToCamelCase(property.Name),
                        CreateTypeSchema(
                            property.PropertyType,
                            $"Property '{ToCamelCase(property.Name)}'.",
                            visiting),
                        true))
                    .ToList();
                var schema = RevitToolSchemas.CreateObject(properties);
                schema["description"] = description;
                return schema;
            }
            finally
            {
                // Removing the type in finally means that only recursion along one path is cut,
                // and sibling properties of the same type still get full schemas.
                visiting.Remove(type);
            }
        }

        private static bool TryGetEnumerableElementType(Type type, out Type elementType)
        {
            if (type == typeof(string))
            {
                elementType = typeof(object);
                return false;
            }

            // Append(type) is needed because an interface type such as IEnumerable<int> does not
            // list itself among its own interfaces; if several IEnumerable<> interfaces match, the
            // first one wins.
            var enumerable = type.GetInterfaces().Append(type).FirstOrDefault(candidate =>
                candidate.IsGenericType
                && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable == null)
            {
                elementType = typeof(object);
                return false;
            }

            elementType = enumerable.GetGenericArguments()[0];
            return true;
        }

        private static bool IsRequired(ParameterInfo parameter)
        {
            // This feeds both the schema's required list and the missing-argument check in
            // BindArguments.
            return !parameter.HasDefaultValue
                && Nullable.GetUnderlyingType(parameter.ParameterType) == null;
        }

        private static string ToCamelCase(string name)
        {
            // Only the first character is lowercased, so "ElementIds" becomes "elementIds" and
            // "ID" becomes "iD"; null, blank or already-lowercase names are returned as they are.
            return string.IsNullOrWhiteSpace(name)
                || char.IsLower(name, 0)
                    ? name
                    : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
