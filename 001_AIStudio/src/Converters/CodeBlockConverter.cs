using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace AIStudio.Converters
{
    /// <summary>
    /// Builds the element shown for a fenced code block: a read-only editor in a monospace font,
    /// highlighted by the fence's language name when the editor knows it.
    /// </summary>
    public class CodeBlockConverter
    {
        /// <summary>
        /// Fence names that differ from the editor's own highlighting names; any other name is
        /// looked up as it is.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["csharp"] = "C#",
            ["cs"] = "C#",
            ["cpp"] = "C++",
            ["c"] = "C++",
            ["js"] = "JavaScript",
            ["ts"] = "JavaScript",
            ["typescript"] = "JavaScript",
            ["py"] = "Python",
            ["vbnet"] = "VB",
            ["sql"] = "TSQL",
            ["ps1"] = "PowerShell",
            ["xaml"] = "XML",
            ["md"] = "MarkDown",
            ["markdown"] = "MarkDown"
        };

        public CodeBlockResult CreateCodeBlockWithEditor(string language, string code)
        {
            var editor = new TextEditor
            {
                Text = code ?? "",
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas, Courier New"),
                SyntaxHighlighting = GetHighlighting(language)
            };

            var border = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = SystemColors.ActiveBorderBrush,
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(4),
                Child = editor
            };

            return new CodeBlockResult { Element = border, Editor = editor };
        }

        private static IHighlightingDefinition GetHighlighting(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return null;

            var name = LanguageAliases.TryGetValue(language, out var alias) ? alias : language;
            return HighlightingManager.Instance.GetDefinition(name);
        }
    }
}
