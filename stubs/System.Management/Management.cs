// Stand-in for WMI and SQL Server's WMI provider, used by builds off Windows, where the real
// System.Management package throws PlatformNotSupportedException. Only what src/Program.cs calls.
// The repository is the folder named by WMI_REPOSITORY: namespace root\A\B is its folder root/A/B,
// and class C is the file C.tsv there (a header line of property names, then one instance a line).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ManagementNamedValueCollection
    {
        // The values (such as __ProviderArchitecture) change nothing here.
        public void Add(string name, object value)
        {
        }
    }

    public class ConnectionOptions
    {
        public ManagementNamedValueCollection Context { get; } = new ManagementNamedValueCollection();
    }

    public class ManagementScope
    {
        readonly ManagementPath path;

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            this.path = path;
        }

        internal string Folder { get; private set; }

        public void Connect()
        {
            var repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(repository))
                throw new ManagementException("Invalid namespace");
            var folder = Path.Combine(new[] { repository }.Concat(path.Path.Split('\\')).ToArray());
            if (!Directory.Exists(folder))
                throw new ManagementException("Invalid namespace");
            Folder = folder;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        // SELECT * FROM <Class> [WHERE <Property> = '<literal>'], the literal escaping \ and ' with \.
        static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\[\\'])*)')?\s*$",
            RegexOptions.IgnoreCase);

        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(query.QueryString);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            var file = Path.Combine(scope.Folder, match.Groups[1].Value + ".tsv");
            if (!File.Exists(file))
                throw new ManagementException("Invalid class");

            var lines = File.ReadAllLines(file);
            var names = lines[0].Split('\t');
            var objects = new List<ManagementObject>();
            for (var i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length > 0)
                    objects.Add(new ManagementObject(file, i, names, lines[i].Split('\t')));
            }

            if (match.Groups[2].Success)
            {
                var property = match.Groups[2].Value;
                var literal = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                objects = objects
                    .Where(o => string.Equals((string)o[property], literal, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] => GetPropertyValue(propertyName);

        /// <summary>
        /// Values here are always the strings read from the class file, unlike WMI, which returns
        /// typed values such as a uint; an unknown name throws KeyNotFoundException here instead of
        /// WMI's ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName) => Properties[propertyName];

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Properties[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        const uint InvalidArgument = 0x80070057;

        readonly string file;
        readonly int line;
        readonly string[] names;

        internal ManagementObject(string file, int line, string[] names, string[] values)
        {
            this.file = file;
            this.line = line;
            this.names = names;
            for (var i = 0; i < names.Length; i++)
                Properties[names[i]] = values[i];
        }

        /// <summary>
        /// The method name is ignored and the object starts empty, so any property can be set on
        /// it; WMI instead returns the named method's declared parameters and rejects an unknown
        /// method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        // EnableFilestream stores an AccessLevel of 0 to 3 in the instance's line of its class file.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // The method name and options are ignored, so every call acts as EnableFilestream and
            // writes the change straight into the class file.
            var outParameters = new ManagementBaseObject();
            var level = Convert.ToInt32(inParameters.GetPropertyValue("AccessLevel"));
            if (level < 0 || level > 3)
            {
                outParameters.SetPropertyValue("ReturnValue", InvalidArgument);
                return outParameters;
            }

            Properties["AccessLevel"] = level.ToString();
            var lines = File.ReadAllLines(file);
            lines[line] = string.Join("\t", names.Select(n => Properties[n]));
            File.WriteAllLines(file, lines);
            outParameters.SetPropertyValue("ReturnValue", (uint)0);
            return outParameters;
        }
    }
}
