// Stand-in for AvalonEdit's TextEditor (ICSharpCode.AvalonEdit), which the package registry here
// does not serve. It shows the text in a plain WPF text box and keeps the chosen highlighting
// definition without colouring the text.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}
