/*
 * Calls two private static methods of Program, ExecuteTool and GetAvailableTools, through
 * reflection and exposes them as public methods. Both lookups run once, when the static fields are
 * initialized. A lookup that finds nothing yields an error string or an empty list instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace DalvaRia
{
    /// <summary>
    /// Tool-call dispatcher entry point.
    /// - SYSAFEN_ToolDispatcher uses reflection to call private MCP tool methods without direct symbol binding.
    ///
    /// This file is intentionally small and dependency-light:
    /// - Finds the private static ExecuteTool and GetAvailableTools methods in Program by name.
    /// - Invokes MCP tool methods via reflection.
    /// </summary>
    public static class SYSAFEN_ToolDispatcher
    {
        private static readonly System.Reflection.MethodInfo? _executeToolMethod =
            typeof(Program).GetMethod("ExecuteTool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        private static readonly System.Reflection.MethodInfo? _getAvailableToolsMethod =
            typeof(Program).GetMethod("GetAvailableTools", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        public static async Task<string> ExecuteToolAsync(IServiceProvider sp, string toolName, Dictionary<string, JsonElement> args)
        {
            if (_executeToolMethod == null)
            {
                return "Fehler: Tool-Dispatcher nicht initialisiert (ExecuteTool Method not found). tool='" + toolName + "'";
            }

            // The invoked method must return Task<string>. Exceptions it throws synchronously
            // arrive wrapped in TargetInvocationException, while faults of the returned task
            // surface at the await.
            var taskObj = _executeToolMethod.Invoke(null, new object[] { sp, toolName, args });
            if (taskObj == null)
            {
                return "Fehler: Tool-Dispatcher Invoke lieferte kein Ergebnis. tool='" + toolName + "'";
            }

            return await (Task<string>)taskObj;
        }

        public static List<object> GetAvailableTools()
        {
            if (_getAvailableToolsMethod == null)
            {
                return new List<object>();
            }

            // A null result from the invoked method also yields an empty list.
            return (List<object>?)_getAvailableToolsMethod.Invoke(null, null) ?? new List<object>();
        }
    }
}
