/*
 * Writes AI output into the active editor document at a place chosen by a menu item.
 * PrepareForOutputAsync must run first: it captures the selection and picks the comment prefix
 * from the file extension. Depending on the output mode it then opens a line, comments out the
 * selection or deletes it, and leaves one edit point in _insertionPoint. InsertTextAsync writes a
 * whole response and AppendToStreamingOutputAsync writes streamed pieces through that edit point.
 * In InsertAsComment mode both add the comment prefix after each line break, and while
 * _insertionPoint is null both do nothing.
 */
using AIStudio.Options.Core;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using System.IO;
using System.Threading.Tasks;

public class EditorService
{
    private readonly DTE2 _dte;
    private TextSelection? _selection;
    /// <summary>
    /// Where output goes; null means nothing is prepared or a write failed, and the writers then
    /// return without touching the document.
    /// </summary>
    private EditPoint? _insertionPoint;
    private OutputMode _currentMode;
    private MenuItem? _currentMenuItem;
    private bool _isFirstChunk = true;
    /// <summary>
    /// Set on each prepare from the active file's extension, such as "# " for a .py file.
    /// </summary>
    private string _commentPrefix;

    // Fields to store prepared text and positions
    private string? _preparedText;
    /// <summary>
    /// Copies of the selection's top and bottom taken before any mode edits the text, so output
    /// positions are derived from where the selection was.
    /// </summary>
    private EditPoint? _preparedStartPoint;
    private EditPoint? _preparedEndPoint;

    public EditorService(DTE2 dte)
    {
        _dte = dte;
    }

    /// <summary>
    /// Falls back to "// " when no document is active; the extension is lowercased, so Script.PY
    /// maps to "# " just as script.py does.
    /// </summary>
    private string GetCommentPrefix()
    {
        ThreadHelper.ThrowIfNotOnUIThread();

        var document = _dte.ActiveDocument;
        if (document == null) return "// ";  // Default fallback

        // Get the file extension
        var extension = Path.GetExtension(document.FullName).ToLower();

        return GetCommentPrefixForExtension(extension);
    }

    /// <summary>
    /// Matches the lowercased extension, dot included, against fixed lists, for example ".m" gives
    /// "% " and ".vb" gives "' "; anything unlisted gets "// ".
    /// </summary>
    private string GetCommentPrefixForExtension(string extension)
    {
        // Most languages use //
        if (extension == ".cs" || extension == ".cpp" || extension == ".c" ||
            extension == ".js" || extension == ".ts" || extension == ".java" ||
            extension == ".php")
            return "// ";

        // Hash-style comments
        if (extension == ".py" || extension == ".r" || extension == ".rb" ||
            extension == ".pl")
            return "# ";

        // Visual Basic
        if (extension == ".vb")
            return "' ";

        // Fortran
        if (extension == ".f" || extension == ".f90" || extension == ".f95" ||
            extension == ".f03")
            return "! ";

        // Double-dash style
        if (extension == ".sql" || extension == ".lua" || extension == ".hs")
            return "-- ";

        // Matlab
        if (extension == ".m")
            return "% ";

        // Default to // for unknown types
        return "// ";
    }

    /// <summary>
    /// The prefix is read before the mode-specific step because the comment modes write it during
    /// preparation.
    /// </summary>
    public async Task PrepareForOutputAsync(MenuItem menuItem)
    {
        try
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Cleared first, so a document whose selection is not a TextSelection prepares
            // nothing and later inserts do nothing, instead of writing at an earlier position.
            _insertionPoint = null;
            _selection = _dte.ActiveDocument.Selection as TextSelection;
            if (_selection == null) return;

            _currentMode = menuItem.OutputMode;
            _currentMenuItem = menuItem;
            _isFirstChunk = true;
            _commentPrefix = GetCommentPrefix();

            // Store the current text and positions
            _preparedText = _selection.Text;
            _preparedStartPoint = _selection.TopPoint.CreateEditPoint();
            _preparedEndPoint = _selection.BottomPoint.CreateEditPoint();

            // A mode not listed here leaves _insertionPoint null, so later writes do nothing.
            switch (_currentMode)
            {
                case OutputMode.Insert:
                    PrepareInsertPosition(menuItem.OutputPosition);
                    break;
                case OutputMode.CommentAndInsertBelow:
                    PrepareCommentAndInsertBelow();
                    break;
                case OutputMode.InsertAsComment:
                    PrepareCommentPosition(menuItem.OutputPosition);
                    break;
                case OutputMode.Replace:
                    PrepareReplace();
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            // On failure nothing stays prepared, so a later write cannot land at a stale position.
            _selection = null;
            _insertionPoint = null;
            throw;
        }
    }

    private void PrepareInsertPosition(OutputPosition position)
    {
        switch (position)
        {
            case OutputPosition.Above:
                // Works on a copy so the stored start point is not moved; the line above is
                // checked and, when it holds text, a new line is opened after it to keep that line
                // intact. On the first line, where there is no line above, an empty one is opened.
                var aboveAnchor = _preparedStartPoint.CreateEditPoint();
                aboveAnchor.StartOfLine();
                if (aboveAnchor.Line == 1) aboveAnchor.Insert(Environment.NewLine);
                aboveAnchor.LineUp(1);

                // Check if the line above is empty
                var lineAbove = aboveAnchor.GetLines(aboveAnchor.Line, aboveAnchor.Line + 1);
                if (!string.IsNullOrEmpty(lineAbove.Trim()))
                {
                    aboveAnchor.EndOfLine();
                    aboveAnchor.Insert(Environment.NewLine);
                }
                _insertionPoint = aboveAnchor;
                break;

            // Unlike the other cases, this moves the selection itself: its active point goes to
            // the end of its line, a new line opens, and output goes at that point.
            case OutputPosition.Below:
                _selection.EndOfLine();
                _selection.NewLine();
                _insertionPoint = _selection.ActivePoint.CreateEditPoint();

                break;

            // Output goes in front of the first selected character, with the selected text left
            // after it.
            case OutputPosition.Start:
                _insertionPoint = _preparedStartPoint.CreateEditPoint();

                break;

            // Output goes after the last character of the selection's last line, even when the
            // selection ends mid-line.
            case OutputPosition.End:
                var endPoint = _preparedEndPoint.CreateEditPoint();
                endPoint.EndOfLine();
                _insertionPoint = endPoint;

                break;
        }
    }

    /// <summary>
    /// Re-reads the selection, deletes it and writes it back with the prefix after every "\n", so
    /// "a\nb" with "// " becomes "// a\n// b\n". Output is then written through the same edit
    /// point. A "\r\n" break keeps its "\r" in front of the inserted "\n// ".
    /// </summary>
    private void PrepareCommentAndInsertBelow()
    {
        var preparedStartPoint = _selection.TopPoint.CreateEditPoint();
        var preparedEndPoint = _selection.BottomPoint.CreateEditPoint();
        var preparedText = _selection.Text;

        var insertEditPoint = preparedStartPoint.CreateEditPoint();
        insertEditPoint.Delete(preparedEndPoint);
        insertEditPoint.Insert(_commentPrefix + preparedText.Replace("\n", "\n" + _commentPrefix) + "\n");
        _insertionPoint = insertEditPoint;
    }

    /// <summary>
    /// Same placements as PrepareInsertPosition, but each case writes the comment prefix at once,
    /// so the first output line is already commented. The writers add the prefix only after line
    /// breaks.
    /// </summary>
    private void PrepareCommentPosition(OutputPosition position)
    {
        switch (position)
        {
            case OutputPosition.Above:
                var aboveAnchor = _preparedStartPoint.CreateEditPoint();
                aboveAnchor.StartOfLine();
                if (aboveAnchor.Line == 1) aboveAnchor.Insert(Environment.NewLine);
                aboveAnchor.LineUp(1);

                // Check if the line above is empty
                var lineAbove = aboveAnchor.GetLines(aboveAnchor.Line, aboveAnchor.Line + 1);
                if (!string.IsNullOrEmpty(lineAbove.Trim()))
                {
                    aboveAnchor.EndOfLine();
                    aboveAnchor.Insert(Environment.NewLine);
                }
                _insertionPoint = aboveAnchor;
                _insertionPoint.Insert(_commentPrefix);
                break;

            case OutputPosition.Below:
                _selection.EndOfLine();
                _selection.NewLine();
                _insertionPoint = _selection.ActivePoint.CreateEditPoint();
                _insertionPoint.Insert(_commentPrefix);
                break;

            case OutputPosition.Start:
                _insertionPoint = _preparedStartPoint.CreateEditPoint();
                _insertionPoint.Insert(_commentPrefix);
                break;

            case OutputPosition.End:
                var endPoint = _preparedEndPoint.CreateEditPoint();
                endPoint.EndOfLine();
                _insertionPoint = endPoint;
                _insertionPoint.Insert(_commentPrefix);
                break;
        }
    }

    /// <summary>
    /// The insertion point is the stored start point itself, not a copy, so it stays where the
    /// deleted text began. An empty selection deletes nothing; Delete would remove the character
    /// after the caret.
    /// </summary>
    private void PrepareReplace()
    {
        _insertionPoint = _preparedStartPoint;
        if (!_selection.IsEmpty) _selection.Delete(1);
    }


    /// <summary>
    /// Writes a complete response. In InsertAsComment mode the text is split on "\n" and each later
    /// line gets "\n" plus the prefix first, so "x\ny" becomes "x" followed by "\n// y". A final
    /// "\n" is added for Above and Below placements to keep the following code on its own line. It
    /// is not added for Start or End, nor for Replace outside comment mode, where the output sits
    /// inline.
    /// </summary>
    public async Task InsertTextAsync(string text)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        if (_insertionPoint == null)
        {
            return;
        }

        try
        {
            if (_currentMode == OutputMode.InsertAsComment)
            {
                var lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        _insertionPoint.Insert("\n" + _commentPrefix);
                    }
                    _insertionPoint.Insert(lines[i]);
                }

                if (_currentMenuItem.OutputPosition != OutputPosition.Start &&
                    _currentMenuItem.OutputPosition != OutputPosition.End)
                {
                    _insertionPoint.Insert("\n");
                }
            }
            else
            {
                _insertionPoint.Insert(text);

                if (_currentMode != OutputMode.Replace &&
                    _currentMenuItem.OutputPosition != OutputPosition.Start &&
                    _currentMenuItem.OutputPosition != OutputPosition.End)
                {
                    _insertionPoint.Insert("\n");
                }
            }
        }
        catch (Exception ex)
        {
            // A failed write clears the insertion point, so further writes are skipped until
            // PrepareForOutputAsync runs again.
            _insertionPoint = null;
            throw;
        }
    }

    /// <summary>
    /// Writes one streamed piece with no trailing newline. In comment mode a piece ending in "\n"
    /// splits with an empty last element, so "ab\n" writes "ab" and then "\n// ", and the next
    /// piece lands on a line that is already commented.
    /// </summary>
    public async Task AppendToStreamingOutputAsync(string chunk)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        if (_insertionPoint == null)
        {
            return;
        }

        try
        {

            if (_currentMode == OutputMode.InsertAsComment)
            {
                var lines = chunk.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        _insertionPoint.Insert("\n" + _commentPrefix);
                    }
                    _insertionPoint.Insert(lines[i]);
                }
            }
            else
            {
                _insertionPoint.Insert(chunk);
            }
        }
        catch (Exception ex)
        {
            // As in InsertTextAsync, a failure stops all later pieces from being written.
            _insertionPoint = null;
            throw;
        }
    }

}
