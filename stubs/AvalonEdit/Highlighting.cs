// Stand-in for AvalonEdit's highlighting registry (ICSharpCode.AvalonEdit.Highlighting): it knows
// definitions by name only and holds no colouring rules.
using System;
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        private sealed class NamedDefinition : IHighlightingDefinition
        {
            public NamedDefinition(string name) => Name = name;
            public string Name { get; }
        }

        private readonly Dictionary<string, IHighlightingDefinition> _definitions =
            new Dictionary<string, IHighlightingDefinition>(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new HighlightingManager(
            "C#", "C++", "Java", "JavaScript", "PHP", "Python", "VB", "TSQL", "PowerShell",
            "XML", "HTML", "CSS", "MarkDown");

        private HighlightingManager(params string[] names)
        {
            foreach (var name in names)
            {
                _definitions[name] = new NamedDefinition(name);
            }
        }

        /// <summary>
        /// Returns null for a name it does not know.
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            return name != null && _definitions.TryGetValue(name, out var definition) ? definition : null;
        }
    }
}
