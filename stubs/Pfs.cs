// Stand-in for the host's PFS file reader (LANNOLOR.PFS): reads PFS text files.
// Format: nested sections `[Name]` ... `EndSect  // Name`, keyword lines `Keyword = p1, p2, 'text'`
// (commas inside single quotes belong to the text, `//` outside quotes starts a comment, blank lines
// are skipped). Names are matched case-insensitively; indexes are 1-based. A missing section, keyword
// or parameter throws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LANNOLOR.PFS
{
    public class PFSFile
    {
        // Top-level sections are the children of this unnamed root.
        private readonly PFSSection _root = new PFSSection("");

        public PFSFile(string fileName)
        {
            var open = new Stack<PFSSection>();
            open.Push(_root);
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = StripComment(lines[i]).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var section = new PFSSection(line.Substring(1, line.Length - 2).Trim());
                    open.Peek().Sections.Add(section);
                    open.Push(section);
                }
                else if (line.StartsWith("EndSect", StringComparison.OrdinalIgnoreCase) && open.Count > 1)
                {
                    open.Pop();
                }
                else if (line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    var keyword = new PFSKeyword(line.Substring(0, eq).Trim());
                    foreach (string text in SplitParameters(line.Substring(eq + 1)))
                    {
                        keyword.Parameters.Add(new PFSParameter(text));
                    }
                    open.Peek().Keywords.Add(keyword);
                }
                else
                {
                    throw new InvalidDataException(string.Format("{0}({1}): unexpected line", fileName, i + 1));
                }
            }
            if (open.Count > 1)
            {
                throw new InvalidDataException(string.Format("{0}: section '{1}' has no EndSect", fileName, open.Peek().Name));
            }
        }

        public PFSSection GetTarget(string name, int index)
        {
            return _root.GetSection(name, index);
        }

        // The whole file is read by the constructor, so there is nothing left to release.
        public void Close()
        {
        }

        private static string StripComment(string line)
        {
            bool inQuote = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\'')
                {
                    inQuote = !inQuote;
                }
                else if (!inQuote && line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/')
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        // Splits on commas outside single quotes; quotes are removed from quoted parameters.
        private static List<string> SplitParameters(string text)
        {
            var result = new List<string>();
            if (text.Trim().Length == 0)
            {
                return result;
            }
            var current = new StringBuilder();
            bool inQuote = false;
            foreach (char c in text)
            {
                if (c == '\'')
                {
                    inQuote = !inQuote;
                    current.Append(c);
                }
                else if (c == ',' && !inQuote)
                {
                    result.Add(Unquote(current.ToString()));
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            result.Add(Unquote(current.ToString()));
            return result;
        }

        private static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }
    }

    public class PFSSection
    {
        internal PFSSection(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal List<PFSSection> Sections { get; } = new List<PFSSection>();

        internal List<PFSKeyword> Keywords { get; } = new List<PFSKeyword>();

        public PFSKeyword GetKeyword(string name)
        {
            return GetKeyword(name, 1);
        }

        public PFSKeyword GetKeyword(string name, int index)
        {
            PFSKeyword keyword = FindKeyword(name, index);
            if (keyword == null)
            {
                throw new KeyNotFoundException(string.Format("Keyword '{0}' ({1}) not found in section '{2}'", name, index, Name));
            }
            return keyword;
        }

        public PFSSection GetSection(string name, int index)
        {
            PFSSection section = FindNth(Sections, s => s.Name, name, index);
            if (section != null)
            {
                return section;
            }
            throw new KeyNotFoundException(string.Format("Section '{0}' ({1}) not found in section '{2}'", name, index, Name));
        }

        public int GetSectionsCount()
        {
            return Sections.Count;
        }

        public int GetSectionsCount(string name)
        {
            return Sections.FindAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)).Count;
        }

        // Null when absent (for optional keywords read inside this assembly).
        internal PFSKeyword FindKeyword(string name, int index)
        {
            return FindNth(Keywords, k => k.Name, name, index);
        }

        // The index-th (1-based) item whose name matches; null when there are fewer.
        private static T FindNth<T>(List<T> items, Func<T, string> nameOf, string name, int index)
        {
            return items.Where(item => string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(index - 1);
        }
    }

    public class PFSKeyword
    {
        internal PFSKeyword(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal List<PFSParameter> Parameters { get; } = new List<PFSParameter>();

        public PFSParameter GetParameter(int index)
        {
            if (index < 1 || index > Parameters.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), string.Format("Keyword '{0}' has no parameter {1}", Name, index));
            }
            return Parameters[index - 1];
        }
    }

    public class PFSParameter
    {
        private readonly string _text;

        internal PFSParameter(string text)
        {
            _text = text;
        }

        public int ToInt()
        {
            return int.Parse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
