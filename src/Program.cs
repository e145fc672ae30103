/*
 * Reads command-line switches, connects to the SQL Server WMI provider and prints each
 * FilestreamSettings instance found, optionally filtered to one instance name. When an access
 * level is given, it calls EnableFilestream on every matched instance and then runs the same query
 * again to print the settings read after the change. CreateManagementScopeAll runs once before the
 * query; it returns the first provider namespace that connects, or null after printing the
 * collected errors. A bad access level, a failed connection, a failed method call or a WMI query
 * error each end the process with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace EnableFilestream
{
    class Program
    {
        /// <summary>
        /// Status that the result check below accepts alongside 0 as a successful change.
        /// </summary>
        const uint RESTART_REQUIRED = 0x80070BC3;

        static void Main(string[] args)
        {
            var options = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "/instance", "/instancename", "/accesslevel", "/?", "/help" };

            var key = string.Empty;
            // Each argument is grouped under the most recent recognised switch, and the switch is
            // the first element of its own group, so Skip(1).FirstOrDefault() yields the argument
            // after it. For example, "/Instance SQLEXPRESS /AccessLevel 1" becomes {"/instance":
            // "SQLEXPRESS", "/accesslevel": "1"}. Arguments before any switch fall under the empty
            // key. A switch with nothing after it maps to null. A repeated switch merges into one
            // group, so the value after its first occurrence wins.
            var argsDic = args
                .GroupBy(s =>
                {
                    // This relies on GroupBy calling the key selector in argument order, because
                    // the captured key carries over from one argument to the next.
                    if (options.Contains(s.ToLower()))
                        key = s.ToLower();
                    return key;
                })
                .ToDictionary(g => g.Key, g => g.Skip(1).FirstOrDefault());

            if (argsDic.Keys.Contains("/?") || argsDic.Keys.Contains("/help"))
            {
                Console.WriteLine("SQL Server Configuration - Enabled FILESTREAM.");
                Console.WriteLine("");
                Console.WriteLine("EnableFilestream [/Instance <InstanceName>] [/AccessLevel <0|1|2|3>]");
                Console.WriteLine();
                Console.WriteLine("  Default show current param.");
                Console.WriteLine();
                Console.WriteLine("  example");
                Console.WriteLine("    C:\\> EnableFilestream /Instance SQLEXPRESS /AccessLevel 1");

                return;
            }

            // Left null when no instance switch is given, so the query below lists every instance.
            string instanceName = null;
            int accessLevel = 1;
            bool setAccessLevel = false;

            // If both "/instance" and "/instancename" are given, "/instance" wins.
            if (argsDic.Keys.Contains("/instance"))
            {
                instanceName = argsDic["/instance"];
            }
            else if (argsDic.Keys.Contains("/instancename"))
            {
                instanceName = argsDic["/instancename"];
            }

            if (argsDic.Keys.Contains("/accesslevel"))
            {
                // An unparsable or missing value is rejected before anything is changed.
                if (!int.TryParse(argsDic["/accesslevel"], out accessLevel))
                {
                    Console.WriteLine("Invalid AccessLevel: {0}", argsDic["/accesslevel"]);
                    Environment.Exit(-1);
                }
                setAccessLevel = true;
            }

            try
            {
                var manScope = CreateManagementScopeAll();
                // The failure has already been printed by CreateManagementScopeAll, so this only
                // exits with -1, as a failing query does.
                if (manScope == null)
                    Environment.Exit(-1);
                var query = "SELECT * FROM FilestreamSettings";
                if (!string.IsNullOrEmpty(instanceName))
                {
                    // Backslashes are doubled before quotes are escaped, so the backslash added
                    // before a quote is not doubled again. For example, O'Name becomes O\'Name
                    // inside the WQL string literal.
                    var escapedName = instanceName.Replace("\\", "\\\\").Replace("'", "\\'");
                    query = string.Format("{0} WHERE InstanceName = '{1}'", query, escapedName);
                }
                var searcher = new ManagementObjectSearcher(manScope, new ObjectQuery(query));
                var queryCollection = searcher.Get();

                // Reached when no instance exists, or when the name filter matches none.
                if (queryCollection.Count == 0)
                {
                    Console.WriteLine("Not found SQL Server Instance.");
                    return;
                }

                foreach (ManagementObject m in queryCollection)
                {
                    Console.WriteLine("-----------------------------------");
                    Console.WriteLine("Current FILESTREAM configuration:");
                    Console.WriteLine("-----------------------------------");
                    Console.WriteLine("InstanceName: {0}", m["InstanceName"]);
                    Console.WriteLine("AccessLevel:  {0}", m["AccessLevel"]);
                    Console.WriteLine("ShareName:    {0}", m["ShareName"]);
                    Console.WriteLine("RsFxVersion:  {0}", m["RsFxVersion"]);
                    Console.WriteLine();

                    // Without an instance filter, every instance found gets the same access level.
                    if (setAccessLevel)
                    {
                        // Obtain in-parameters for the method
                        ManagementBaseObject inParams = m.GetMethodParameters("EnableFilestream");

                        // Add the input parameters.
                        inParams.SetPropertyValue("AccessLevel", accessLevel);
                        inParams.SetPropertyValue("ShareName", "");

                        // Execute the method and obtain the return values.
                        ManagementBaseObject outParams = m.InvokeMethod("EnableFilestream", inParams, null);

                        // List outParams
                        if (outParams != null)
                        {
                            uint returnValue = (uint)outParams.GetPropertyValue("ReturnValue");
                            if (returnValue == 0 || returnValue == RESTART_REQUIRED)
                            {
                                Console.WriteLine("Changed AccessLevel.");
                            }
                            else
                            {
                                Console.WriteLine("The call to EnableFilestream failed with status code {0}.", returnValue);
                                // Exiting here skips any remaining instances and the "New
                                // FILESTREAM configuration" listing.
                                Environment.Exit(-1);
                            }
                        }
                    }
                }

                if (setAccessLevel)
                {
                    // Get() runs the query again, so the printed values are read after the
                    // EnableFilestream calls.
                    foreach (ManagementObject m in searcher.Get())
                    {
                        Console.WriteLine();
                        Console.WriteLine("-----------------------------------");
                        Console.WriteLine("New FILESTREAM configuration:");
                        Console.WriteLine("-----------------------------------");
                        Console.WriteLine("InstanceName: {0}", m["InstanceName"]);
                        Console.WriteLine("AccessLevel:  {0}", m["AccessLevel"]);
                        Console.WriteLine("ShareName:    {0}", m["ShareName"]);
                        Console.WriteLine("RsFxVersion:  {0}", m["RsFxVersion"]);
                    }
                }
            }
            catch (ManagementException err)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + err.Message);
                Environment.Exit(-1);
            }
        }

        static ManagementScope CreateManagementScopeAll()
        {
            // Namespaces are tried in this order, and the first one whose Connect succeeds is
            // returned.
            var scopes = new List<ManagementPath>()
            {
                new ManagementPath(@"root\Microsoft\SqlServer\ComputerManagement15"),
                new ManagementPath(@"root\Microsoft\SqlServer\ComputerManagement14"),
                new ManagementPath(@"root\Microsoft\SqlServer\ComputerManagement13"),
                new ManagementPath(@"root\Microsoft\SqlServer\ComputerManagement12"),
            };

            var arch = Environment.Is64BitOperatingSystem ? 64 : 32;
            var options = new ConnectionOptions();
            // This context value asks WMI to load the provider built for the operating system's
            // bitness, so a 32-bit process on 64-bit Windows still reaches the 64-bit provider.
            options.Context.Add("__ProviderArchitecture", arch);

            var errors = new List<string>();
            foreach (var scopePath in scopes)
            {
                try
                {
                    var scope = new ManagementScope(scopePath, options);
                    scope.Connect();
                    return scope;
                }
                catch (ManagementException err)
                {
                    // Several namespaces can fail with the same message, so each distinct message
                    // is kept only once.
                    if (!errors.Contains(err.Message))
                        errors.Add(err.Message);
                }
            }
            // Joins the distinct messages with ", " in the order they were first seen.
            var errMsg = string.Empty;
            foreach (var msg in errors)
            {
                if (string.IsNullOrEmpty(errMsg))
                {
                    errMsg = msg;
                }
                else
                {
                    errMsg = errMsg + ", " + msg;
                }
            }
            Console.WriteLine("An error occurred while querying for WMI data: " + errMsg);
            // Main treats null as a connection failure and exits with -1, because the message has
            // already been printed.
            return null;
        }
    }
}
