// Stand-in for the ADSI global catalog members the agent calls (Mono's System.DirectoryServices
// cannot Invoke, and there is no directory here). It answers from the LDIF file that the
// environment variable GC_LDIF names: GC://rootdse is its entry with the empty dn, and a search
// runs over every entry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly Dictionary<string, List<string>> Attributes;

        /// <summary>
        /// GC://rootdse binds to the rootDSE; any other path to the search root, with no
        /// attributes of its own.
        /// </summary>
        public DirectoryEntry(string path)
        {
            bool rootDse = path.Equals("GC://rootdse", StringComparison.OrdinalIgnoreCase);
            Attributes = rootDse ? Ldif.Read().First(e => e.ContainsKey("dn") && e["dn"][0] == "") : Ldif.NewEntry();
        }

        internal DirectoryEntry(Dictionary<string, List<string>> attributes)
        {
            Attributes = attributes;
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(Attributes); }
        }

        /// <summary>
        /// GET returns the first value of the named attribute.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (!methodName.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(methodName);
            }

            return Properties[(string)args[0]][0];
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, List<string>> attributes;

        internal PropertyCollection(Dictionary<string, List<string>> attributes)
        {
            this.attributes = attributes;
        }

        /// <summary>
        /// The attribute's values; empty when it has none.
        /// </summary>
        public IList this[string propertyName]
        {
            get
            {
                List<string> values;
                return attributes.TryGetValue(propertyName, out values) ? values : new List<string>();
            }
        }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
        }

        public string Filter { get; set; }

        /// <summary>
        /// The first entry matching an (attribute=value) filter, where * matches any run of
        /// characters and \xx is an escaped character, compared case-insensitively; or null.
        /// </summary>
        public SearchResult FindOne()
        {
            Match filter = Regex.Match(Filter, @"^\((?<attribute>[^=()]+)=(?<value>[^()]*)\)$");
            if (!filter.Success)
            {
                throw new ArgumentException("Unsupported filter: " + Filter);
            }

            string attribute = filter.Groups["attribute"].Value;
            string[] pieces = filter.Groups["value"].Value.Split('*').Select(p => Regex.Escape(Unescape(p))).ToArray();
            Regex value = new Regex("^" + string.Join(".*", pieces) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            Dictionary<string, List<string>> match = Ldif.Read().FirstOrDefault(
                e => e.ContainsKey(attribute) && e[attribute].Any(v => value.IsMatch(v)));
            return match == null ? null : new SearchResult(match);
        }

        public void Dispose()
        {
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\([0-9A-Fa-f]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }

    public class SearchResult
    {
        private readonly Dictionary<string, List<string>> attributes;

        internal SearchResult(Dictionary<string, List<string>> attributes)
        {
            this.attributes = attributes;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(attributes);
        }
    }

    /// <summary>
    /// Reads the entries of the GC_LDIF file: "attribute: value" lines ("attribute:: base64"),
    /// continued on lines that begin with a space, entries parted by blank lines.
    /// </summary>
    internal static class Ldif
    {
        internal static Dictionary<string, List<string>> NewEntry()
        {
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        internal static List<Dictionary<string, List<string>>> Read()
        {
            List<string> lines = new List<string>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("GC_LDIF")))
            {
                if (line.StartsWith(" ") && lines.Count > 0)
                {
                    lines[lines.Count - 1] += line.Substring(1);
                }
                else if (!line.StartsWith("#"))
                {
                    lines.Add(line);
                }
            }

            List<Dictionary<string, List<string>>> entries = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> entry = null;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    entry = null;
                    continue;
                }

                string name = line.Substring(0, colon);
                string value = line.Substring(colon + 1);
                value = value.StartsWith(":")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(1).Trim()))
                    : value.TrimStart(' ');
                if (entry == null)
                {
                    entry = NewEntry();
                    entries.Add(entry);
                }

                if (!entry.ContainsKey(name))
                {
                    entry[name] = new List<string>();
                }

                entry[name].Add(value);
            }

            return entries;
        }
    }
}
