// Stand-in for the template parser XTemplate.TemplateParser. The syntax it reads: {name} for an
// object; a loop block between <!-- BEGIN name --> and <!-- END name -->, repeated once per row
// key in the order the keys were first added, with {field} for that row's field. An object or
// field that was never added renders empty.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace XTemplate
{
    public class TemplateParser
    {
        private static readonly Regex Markup = new Regex(@"<!-- BEGIN (\w+) -->(.*?)<!-- END \1 -->|\{(\w+)\}", RegexOptions.Singleline);

        private readonly string m_path;
        private readonly Dictionary<string, string> m_objects = new Dictionary<string, string>();
        private readonly Dictionary<string, OrderedDictionary> m_loops = new Dictionary<string, OrderedDictionary>();

        public TemplateParser(string path)
        {
            m_path = path;
        }

        public void AddObject(string name, string value)
        {
            m_objects[name] = value;
        }

        public void AddFieldToLoop(string loop, string rowKey, string field, string value)
        {
            if (!m_loops.ContainsKey(loop))
            {
                m_loops[loop] = new OrderedDictionary();
            }
            if (!m_loops[loop].Contains(rowKey))
            {
                m_loops[loop].Add(rowKey, new Dictionary<string, string>());
            }
            ((Dictionary<string, string>)m_loops[loop][rowKey])[field] = value;
        }

        /// <summary>
        /// Reads the template file and fills it in. A missing file throws.
        /// </summary>
        public string Parse()
        {
            return Fill(File.ReadAllText(m_path), new Dictionary<string, string>());
        }

        private string Fill(string text, Dictionary<string, string> row)
        {
            return Markup.Replace(text, match =>
            {
                if (match.Groups[1].Success)
                {
                    StringBuilder rows = new StringBuilder();
                    if (m_loops.ContainsKey(match.Groups[1].Value))
                    {
                        foreach (Dictionary<string, string> fields in m_loops[match.Groups[1].Value].Values)
                        {
                            rows.Append(Fill(match.Groups[2].Value, fields));
                        }
                    }
                    return rows.ToString();
                }
                string value;
                return row.TryGetValue(match.Groups[3].Value, out value) || m_objects.TryGetValue(match.Groups[3].Value, out value) ? value : "";
            });
        }
    }
}
