/*
 * Bundles a UI element and an AvalonEdit text editor so both travel as one result.
 */
using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace AIStudio.Converters
{
    public class CodeBlockResult
    {
        public UIElement Element { get; set; }
        public TextEditor Editor { get; set; }
    }
}
