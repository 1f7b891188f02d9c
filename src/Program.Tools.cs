/*
 * Finds every public method marked [McpServerTool] on the types in this assembly marked
 * [McpServerToolType]. ExecuteTool runs one of these by name with JSON arguments, and
 * GetAvailableTools lists their names and descriptions. Both go through AllTools, which scans the
 * assembly again on every call.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using ModelContextProtocol.Server;

/// <summary>
/// The methods SYSAFEN_ToolDispatcher looks up on Program: run an [McpServerTool] by name, and list
/// the tools.
/// </summary>
public partial class Program
{
    /// <summary>
    /// A tool's name is the attribute's Name, or the method name when that is null. Duplicate names
    /// are kept, so ExecuteTool uses whichever comes first.
    /// </summary>
    private static IEnumerable<(MethodInfo Method, string Name)> AllTools() =>
        typeof(Program).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            .Select(m => (Method: m, Attribute: m.GetCustomAttribute<McpServerToolAttribute>()))
            .Where(x => x.Attribute != null)
            .Select(x => (x.Method, x.Attribute!.Name ?? x.Method.Name));

    private static async Task<string> ExecuteTool(IServiceProvider sp, string toolName, Dictionary<string, JsonElement> args)
    {
        var tool = AllTools().FirstOrDefault(t => t.Name == toolName);
        if (tool.Method == null)
        {
            return "Fehler: Unbekanntes Tool '" + toolName + "'.";
        }

        // Instance tools come from the service provider if it has that type registered; otherwise
        // ActivatorUtilities builds one with constructor injection.
        var target = tool.Method.IsStatic
            ? null
            : sp.GetService(tool.Method.DeclaringType!) ?? ActivatorUtilities.CreateInstance(sp, tool.Method.DeclaringType!);
        // Arguments are matched by parameter name. A missing argument takes the parameter's
        // default, else null.
        var arguments = tool.Method.GetParameters().Select(p =>
            args.TryGetValue(p.Name!, out var value) ? value.Deserialize(p.ParameterType)
            : p.HasDefaultValue ? p.DefaultValue
            : null).ToArray();

        var result = tool.Method.Invoke(target, arguments);
        // Only Task<string> is awaited. Any other result that is not a string, including other
        // task types, comes back as an empty string.
        if (result is Task<string> task)
        {
            return await task;
        }
        return result as string ?? "";
    }

    private static List<object> GetAvailableTools() =>
        AllTools()
            .Select(t => (object)new { name = t.Name, description = t.Method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "" })
            .ToList();
}
