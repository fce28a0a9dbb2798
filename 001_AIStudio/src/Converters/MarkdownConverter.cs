/*
 * Turns a Markdown string into a WPF StackPanel whose children follow the source order. Fenced
 * code blocks become elements with an editor, built by a shared CodeBlockConverter, and the
 * Markdown between them is parsed with Markdig and shown as read-only FlowDocuments inside
 * RichTextBoxes. Convert scans the text line by line to split it at the fences, so Markdig only
 * ever parses the text outside them. Each Markdown run goes to AddMarkdownContent. That method
 * maps blocks through ConvertMarkdownBlockToFlowDocument and inlines through
 * ConvertMarkdownInline, and these recurse into lists, quotes, tables, emphasis and links. Colors
 * are read from the current Visual Studio theme at the moment the content is built, so a later
 * theme switch needs a fresh conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.VisualStudio.PlatformUI;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft;
using System.Windows.Input;
using Block = System.Windows.Documents.Block;
using Inline = System.Windows.Documents.Inline;

namespace AIStudio.Converters
{
    public class MarkdownConverter : IValueConverter
    {
        /// <summary>
        /// Built once and shared by every conversion. The advanced extensions supply the pipe
        /// tables and the extra emphasis kinds (strikethrough, subscript, superscript, mark,
        /// insert) that the block and inline mappers handle further down.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline =
            new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Build();
        /// <summary>
        /// Any line that begins with three backticks opens a fence, whatever follows them, and the
        /// text after the backticks becomes the language name.
        /// </summary>
        private static readonly Regex CodeBlockStartRegex = new Regex(@"^```.*$", RegexOptions.Multiline);
        /// <summary>
        /// A fence closes only on a line holding the backticks plus optional trailing whitespace,
        /// so a line such as "```js" inside an open block stays code, because only this pattern is
        /// checked there.
        /// </summary>
        private static readonly Regex CodeBlockEndRegex = new Regex(@"^```\s*$", RegexOptions.Multiline);
        private static readonly CodeBlockConverter CodeBlockConverter = new CodeBlockConverter();

        /// <summary>
        /// Returns null for anything that is not a string. An empty or whitespace-only string
        /// yields an empty StackPanel, because AddMarkdownContent adds nothing for whitespace.
        /// </summary>
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string text)
                return null;

            var stackPanel = new StackPanel();

            // All line endings become "\n" first, so the split below leaves no stray "\r" in code
            // lines, and the editor text is joined with a single separator.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = text.Split('\n');

            // Scanner state: the Markdown lines waiting to be rendered, whether a fence is open,
            // the lines of the open block, and the block whose editor receives them.
            // codeBlockResult is non-null only while a fence is open.
            StringBuilder currentMarkdown = new StringBuilder();
            bool inCodeBlock = false;
            List<string> codeLines = new List<string>(); // 建立代碼行集合
            CodeBlockResult codeBlockResult = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                if (inCodeBlock)
                {
                    // On a closing fence, the editor receives the final text and the state is
                    // reset for the next block, and the fence line itself is discarded.
                    if (CodeBlockEndRegex.IsMatch(line))
                    {
                        // 代碼塊結束
                        inCodeBlock = false;

                        // 將累積的代碼行設為完整文本
                        if (codeBlockResult?.Editor != null)
                        {
                            // Example: the lines "int a;" and "a++;" give the editor the text "int
                            // a;\na++;".
                            string fullCode = string.Join("\n", codeLines);
                            codeBlockResult.Editor.Text = fullCode;
                        }

                        codeBlockResult = null;
                        codeLines.Clear();
                    }
                    else
                    {
                        // 累積代碼行
                        codeLines.Add(line);

                        // 實時更新編輯器內容
                        if (codeBlockResult?.Editor != null)
                        {
                            // The editor text is rewritten after every line, so at any point it
                            // holds all the lines read so far, even if no closing fence ever
                            // follows.
                            string currentCode = string.Join("\n", codeLines);
                            codeBlockResult.Editor.Text = currentCode;
                        }
                    }
                }
                else
                {
                    if (CodeBlockStartRegex.IsMatch(line))
                    {
                        // 代碼塊開始前先處理之前積累的 Markdown
                        if (currentMarkdown.Length > 0)
                        {
                            // Markdown gathered before the fence is rendered first, which keeps
                            // the panel's children in source order.
                            AddMarkdownContent(stackPanel, currentMarkdown.ToString());
                            currentMarkdown.Clear();
                        }

                        inCodeBlock = true;
                        codeLines.Clear(); // 初始化代碼行集合

                        // Example: "```csharp " gives the language "csharp", and a bare fence
                        // gives an empty name.
                        string language = line.TrimStart('`').Trim();

                        // 使用統一的方法創建包含編輯器的代碼塊
                        codeBlockResult = CodeBlockConverter.CreateCodeBlockWithEditor(language, ""); // 初始為空
                        // The element is added at once, before its contents are known, and the
                        // following lines fill its editor.
                        stackPanel.Children.Add(codeBlockResult.Element);
                    }
                    else
                    {
                        // AppendLine restores a line break, so Markdig sees the original line
                        // structure, including blank lines that separate paragraphs.
                        currentMarkdown.AppendLine(line);
                    }
                }
            }

            // 處理剩餘內容
            if (!inCodeBlock && currentMarkdown.Length > 0)
            {
                // Markdown after the last closing fence is rendered here. If a fence is still
                // open, every line after it was collected as code and is never parsed as Markdown,
                // and its editor ends up holding all of those lines.
                AddMarkdownContent(stackPanel, currentMarkdown.ToString());
            }
            else if (inCodeBlock && codeLines.Count > 0)
            {
                // 如果還在代碼塊內且有累積的代碼行，確保編輯器內容被更新
                string fullCode = string.Join("\n", codeLines);
                if (codeBlockResult?.Editor != null)
                {
                    codeBlockResult.Editor.Text = fullCode;
                }
            }

            return stackPanel;
        }

        /// <summary>
        /// Renders one Markdown run as its own RichTextBox appended to the panel, and
        /// whitespace-only input adds nothing. Only top-level Markdig blocks are walked here, and
        /// nesting is left to the mappers. Kinds the mapper does not handle return null and are
        /// dropped.
        /// </summary>
        private void AddMarkdownContent(StackPanel stackPanel, string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return;

            // The zero border and margin and the transparent background let the box blend into the
            // panel. IsDocumentEnabled lets hyperlinks inside the read-only document receive
            // clicks.
            var richTextBox = new RichTextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                IsReadOnly = true,
                IsDocumentEnabled = true,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0),
            };

            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                LineHeight = 1.6,
                PagePadding = new Thickness(0),
                IsEnabled = true,
                IsHyphenationEnabled = true,
                TextAlignment = TextAlignment.Left,
            };

            // 只解析多餘空白但保留縮排
            var markdownDoc = Markdown.Parse(markdown.TrimEnd(), Pipeline);

            foreach (var block in markdownDoc)
            {
                var flowBlock = ConvertMarkdownBlockToFlowDocument(block);
                if (flowBlock != null)
                {
                    document.Blocks.Add(flowBlock);
                }
            }

            // The foreground is set on the document so every run inherits the theme's tool-window
            // text color. The System.Drawing color from the theme is copied channel by channel
            // into a WPF color.
            var themedColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey);
            var mediaColor = System.Windows.Media.Color.FromArgb(themedColor.A, themedColor.R, themedColor.G, themedColor.B);
            
            document.Foreground = new SolidColorBrush(mediaColor);

            richTextBox.Document = document;
            stackPanel.Children.Add(richTextBox);
        }

        /// <summary>
        /// Maps one top-level or nested Markdig block to a WPF block. Other kinds, such as thematic
        /// breaks, HTML blocks or indented code, return null, and every caller skips nulls.
        /// </summary>
        private Block ConvertMarkdownBlockToFlowDocument(Markdig.Syntax.Block block)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    // Level 1 headings get 24 units of space above them and other levels 16, with
                    // 8 below in every case.
                    var headingParagraph = new Paragraph
                    {
                        Margin = new Thickness(0, heading.Level == 1 ? 24 : 16, 0, 8)
                    };

                    if (heading.Inline != null)
                    {
                        foreach (var inline in heading.Inline)
                        {
                            var flowInline = ConvertMarkdownInline(inline);
                            if (flowInline != null)
                            {
                                headingParagraph.Inlines.Add(flowInline);
                            }
                        }
                    }

                    // 設置標題字體大小
                    switch (heading.Level)
                    {
                        case 1:
                            headingParagraph.FontSize = 24;
                            break;

                        case 2:
                            headingParagraph.FontSize = 20;
                            break;

                        case 3:
                            headingParagraph.FontSize = 16;
                            break;

                        case 4:
                            headingParagraph.FontSize = 14;
                            break;

                        // Levels 5 and 6 land here at 12, the same size as the document's body
                        // text, so only the bold weight sets them apart.
                        default:
                            headingParagraph.FontSize = 12;
                            break;
                    }
                    headingParagraph.FontWeight = FontWeights.Bold;

                    return headingParagraph;

                case ParagraphBlock paragraph:
                    var paragraphBlock = new Paragraph();
                    // Paragraph inlines are mapped one by one, and inline kinds the mapper does
                    // not handle are left out of the text.
                    if (paragraph.Inline != null)
                    {
                        foreach (var inline in paragraph.Inline)
                        {
                            var flowInline = ConvertMarkdownInline(inline);
                            if (flowInline != null)
                            {
                                paragraphBlock.Inlines.Add(flowInline);
                            }
                        }
                    }
                    return paragraphBlock;

                case ListBlock list:
                    // Top-level lists start at depth 0, and the depth grows only through nesting
                    // inside CreateList.
                    return CreateList(list);

                case QuoteBlock quote:
                    return CreateQuote(quote);

                // Tables reach this case only because the pipeline enables the table extension.
                case Markdig.Extensions.Tables.Table table:
                    return CreateTable(table);

                default:
                    return null;
            }
        }

        private Block CreateParagraph(ParagraphBlock paragraph)
        {
            var para = new Paragraph
            {
                LineHeight = 1.6,
                Margin = new Thickness(0, 0, 0, 10)
            };

            if (paragraph.Inline != null)
            {
                foreach (var inline in paragraph.Inline)
                {
                    var flowInline = ConvertMarkdownInline(inline);
                    if (flowInline != null)
                    {
                        para.Inlines.Add(flowInline);
                    }
                }
            }

            return para;
        }

        /// <summary>
        /// Builds a WPF list with disc markers, or decimal markers when ordered. Each nesting level
        /// adds 24 units of left margin on top of the enclosing item's indent, so depth 2 gives 48.
        /// Ordered lists also get 20 units of left padding.
        /// </summary>
        private Block CreateList(ListBlock list, int depth = 0)
        {
            var markdownList = new System.Windows.Documents.List
            {
                MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                Margin = new Thickness(depth * 24, 4, 0, 4),
                Padding = new Thickness(list.IsOrdered ? 20 : 0, 0, 0, 0)
            };

            foreach (var item in list.Cast<ListItemBlock>())
            {
                var listItem = new ListItem
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    Padding = new Thickness(6, 0, 0, 0)
                };

                // Each item's child blocks are converted through the general block mapper and
                // appended in order; a nested list is built once, one level deeper.
                foreach (var block in item)
                {
                    var flowBlock = block is ListBlock nestedMarkdownList
                        ? CreateList(nestedMarkdownList, depth + 1)
                        : ConvertMarkdownBlockToFlowDocument(block);
                    if (flowBlock != null)
                    {
                        listItem.Blocks.Add(flowBlock);
                    }
                }

                markdownList.ListItems.Add(listItem);
            }

            return markdownList;
        }

        /// <summary>
        /// Renders a block quote as a section with a left border 4 units wide. Its child blocks go
        /// through the general mapper, so nested quotes, lists and tables appear inside it.
        /// </summary>
        private Block CreateQuote(QuoteBlock quote)
        {
            var quoteBlock = new Section
            {
                Padding = new Thickness(20, 8, 8, 8),
                BorderThickness = new Thickness(4, 0, 0, 0),
                Margin = new Thickness(0, 8, 0, 16)
            };

            var borderColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBorderColorKey);
            // Only the theme color's RGB is kept, and an alpha of 100 out of 255 makes the border
            // about 40% opaque.
            var mediaBorderColor = System.Windows.Media.Color.FromArgb(100, borderColor.R, borderColor.G, borderColor.B);
            quoteBlock.BorderBrush = new SolidColorBrush(mediaBorderColor);
            
            var bgColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            // An alpha of 20 out of 255, under 8% opacity, gives only a faint tint of the theme
            // background behind the quote.
            var mediaBgColor = System.Windows.Media.Color.FromArgb(20, bgColor.R, bgColor.G, bgColor.B);
            quoteBlock.Background = new SolidColorBrush(mediaBgColor);

            foreach (var block in quote)
            {
                var flowBlock = ConvertMarkdownBlockToFlowDocument(block);
                if (flowBlock != null)
                {
                    quoteBlock.Blocks.Add(flowBlock);
                }
            }
            
            return quoteBlock;
        }

        /// <summary>
        /// Builds a table with a single row group. The first Markdig row is rendered as the header,
        /// with semibold text and a shaded background, and each later row as a plain body row. A
        /// cell with no content still becomes an empty WPF cell.
        /// </summary>
        private Block CreateTable(Markdig.Extensions.Tables.Table table)
        {
            var tableBlock = new Section();

            var flowTable = new System.Windows.Documents.Table();
            
            var bgColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            var mediaBgColor = ConvertToMediaColor(bgColor);
            
            //設置表格樣式
            flowTable.CellSpacing = 0;
            flowTable.BorderThickness = new Thickness(1);
            // One border brush, taken from the theme's border color, is shared by the table and
            // all of its cells.
            flowTable.BorderBrush = new SolidColorBrush(ConvertToMediaColor(VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBorderColorKey)));
            flowTable.Margin = new Thickness(0, 4, 0, 12);

            var tableRowGroup = new TableRowGroup();
            flowTable.RowGroups.Add(tableRowGroup);
            
            // Header row
            if (table.Count() > 0)
            {
                // If the first child is not a TableRow, no header is drawn, but Skip(1) below
                // still leaves it out of the body.
                var headerRow = table.First() as Markdig.Extensions.Tables.TableRow;
                if (headerRow != null)
                {
                    var tableRow = new System.Windows.Documents.TableRow();
                    foreach (var cell in headerRow.OfType<Markdig.Extensions.Tables.TableCell>())
                    {
                        // Header shading shifts the theme background: each channel rises by 60
                        // (capped at 255) on dark themes and falls by 30 (floored at 0) on light
                        // ones. Example: (30,30,30) gives (90,90,90), and (245,245,245) gives
                        // (215,215,215).
                        var tableCell = new System.Windows.Documents.TableCell
                        {
                            BorderThickness = new Thickness(1),
                            BorderBrush = flowTable.BorderBrush,
                            Padding = new Thickness(8, 4, 8, 4),
                            Background = new SolidColorBrush(
                                IsDarkTheme()
                                    ? System.Windows.Media.Color.FromArgb(255, (byte)Math.Min(mediaBgColor.R + 60, 255),
                                        (byte)Math.Min(mediaBgColor.G + 60, 255), (byte)Math.Min(mediaBgColor.B + 60, 255))
                                    : System.Windows.Media.Color.FromArgb(255, (byte)Math.Max(mediaBgColor.R - 30, 0),
                                        (byte)Math.Max(mediaBgColor.G - 30, 0), (byte)Math.Max(mediaBgColor.B - 30, 0)))
                        };
                        
                        var paragraph = new System.Windows.Documents.Paragraph();
                        if (cell.Count() > 0)
                        {
                            // Only the cell's first block is rendered, and only when it is a
                            // paragraph.
                            var cellContent = cell.First() as ParagraphBlock;
                            if (cellContent?.Inline != null)
                            {
                                foreach (var inline in cellContent.Inline)
                                {
                                    var flowInline = ConvertMarkdownInline(inline);
                                    if (flowInline != null)
                                    {
                                        paragraph.Inlines.Add(flowInline);
                                    }
                                }
                            }
                        }
                        // SemiBold is set on the paragraph so every run in a header cell inherits
                        // it.
                        paragraph.FontWeight = FontWeights.SemiBold;
                        tableCell.Blocks.Add(paragraph);
                        tableRow.Cells.Add(tableCell);
                    }
                    tableRowGroup.Rows.Add(tableRow);
                }
            }

            // Body rows
            foreach (var row in table.Skip(1))
            {
                var bodyRow = row as Markdig.Extensions.Tables.TableRow;
                if (bodyRow != null)
                {
                    var tableRow = new System.Windows.Documents.TableRow();
                    foreach (var cell in bodyRow.OfType<Markdig.Extensions.Tables.TableCell>())
                    {
                        var tableCell = new System.Windows.Documents.TableCell
                        {
                            BorderThickness = new Thickness(1),
                            BorderBrush = flowTable.BorderBrush,
                            Padding = new Thickness(8, 4, 8, 4)
                        };
                        
                        var paragraph = new System.Windows.Documents.Paragraph();
                        if (cell.Count() > 0)
                        {
                            var cellContent = cell.First() as ParagraphBlock;
                            if (cellContent?.Inline != null)
                            {
                                foreach (var inline in cellContent.Inline)
                                {
                                    var flowInline = ConvertMarkdownInline(inline);
                                    if (flowInline != null)
                                    {
                                        paragraph.Inlines.Add(flowInline);
                                    }
                                }
                            }
                        }
                        tableCell.Blocks.Add(paragraph);
                        tableRow.Cells.Add(tableCell);
                    }
                    tableRowGroup.Rows.Add(tableRow);
                }
            }

            tableBlock.Blocks.Add(flowTable);
            return tableBlock;
        }

        /// <summary>
        /// Maps one Markdig inline to a WPF inline; a soft line break becomes a space and a hard
        /// one a line break. Unsupported kinds, such as autolinks or HTML, return null and are
        /// omitted.
        /// </summary>
        private Inline ConvertMarkdownInline(Markdig.Syntax.Inlines.Inline inline)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    // The literal's content is a slice of the source text, and ToString returns
                    // just that slice.
                    return new Run(literal.Content.ToString());

                case EmphasisInline emphasis:
                    // Children are converted recursively, so nested emphasis, links and code keep
                    // their own formatting inside the span.
                    var span = new Span();

                    //處理內部內容
                    foreach (var child in emphasis)
                    {
                        var flowInline = ConvertMarkdownInline(child);
                        if (flowInline != null)
                        {
                            span.Inlines.Add(flowInline);
                        }
                    }

                    if (!span.Inlines.Any())
                    {
                        var firstLiteral = emphasis.FirstChild as LiteralInline;
                        if (firstLiteral != null)
                        {
                            span.Inlines.Add(new Run(firstLiteral.Content.ToString()));
                        }
                    }

                    // The extra delimiters keep their own meaning: "~~" strikes through, "~"
                    // and "^" make subscript and superscript, "==" marks and "++" inserts. With
                    // "*" or "_", two delimiters make bold and one makes italic; three or more
                    // leave the text plain.
                    if (emphasis.DelimiterChar == '~' && emphasis.DelimiterCount == 2)
                        span.TextDecorations = TextDecorations.Strikethrough;
                    else if (emphasis.DelimiterChar == '~')
                        span.BaselineAlignment = BaselineAlignment.Subscript;
                    else if (emphasis.DelimiterChar == '^')
                        span.BaselineAlignment = BaselineAlignment.Superscript;
                    else if (emphasis.DelimiterChar == '=')
                        span.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 255, 215, 0));
                    else if (emphasis.DelimiterChar == '+')
                        span.TextDecorations = TextDecorations.Underline;
                    else if (emphasis.DelimiterCount == 2)
                        span.FontWeight = FontWeights.Bold;
                    else if (emphasis.DelimiterCount == 1)
                        span.FontStyle = FontStyles.Italic;
                    
                    return span;

                // Image links are LinkInline too and take this path, so they render as hyperlinks
                // showing their alt text rather than as pictures.
                case LinkInline link:
                    // The fallback text, taken from the label, then the title, then the URL, is
                    // used only when the link has no child inlines. Bracketed link text becomes
                    // child inlines and is shown with its own formatting.
                    string displayText = string.Empty;
                    if (link.Label != null && link.Label.Length > 0)
                    {
                        displayText = link.Label;
                    }
                    else if (!string.IsNullOrEmpty(link.Title))
                    {
                        displayText = link.Title;
                    }
                    else
                    {
                        displayText = link.Url;
                    }

                    if (link.FirstChild != null)
                    {
                        var linkSpan = new Span();
                        foreach (var child in link)
                        {
                            var flowInline = ConvertMarkdownInline(child);
                            if (flowInline != null)
                            {
                                linkSpan.Inlines.Add(flowInline);
                            }
                        }
                        return CreateHyperlink(linkSpan, link.Url, link.Title);
                    }
                    else
                    {
                        return CreateHyperlink(new Run(displayText), link.Url, link.Title);
                    }

                case CodeInline code:
                    var codeRun = new Run(code.Content)
                    {
                        FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New")
                    };

                    var codeBackground = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
                    var foreground = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey);

                    // The tint lightens each channel by 30 on dark themes and darkens it by 30 on
                    // light ones, clamped to the range 0 to 255, at alpha 50 so the line's own
                    // background shows through. Example: (30,30,30) becomes (60,60,60) at alpha
                    // 50.
                    var mediaBgColor = IsDarkTheme()
                        ? System.Windows.Media.Color.FromArgb(50, (byte)Math.Min(codeBackground.R + 30, 255),
                            (byte)Math.Min(codeBackground.G + 30, 255), (byte)Math.Min(codeBackground.B + 30, 255))
                        : System.Windows.Media.Color.FromArgb(50, (byte)Math.Max(codeBackground.R - 30, 0),
                            (byte)Math.Max(codeBackground.G - 30, 0), (byte)Math.Max(codeBackground.B - 30, 0));

                    var inlineCode = new System.Windows.Controls.TextBlock();

                    inlineCode.TextWrapping = TextWrapping.Wrap;
                    inlineCode.Background = new SolidColorBrush(mediaBgColor);
                    inlineCode.Padding = new Thickness(4, 2, 4, 2);
                    inlineCode.Inlines.Add(codeRun);
                    
                    // Inline code is shown as a single run padded with one space on each side, so
                    // the tinted background reaches past the first and last characters. The font
                    // list is a WPF fallback chain, and the first installed family is used.
                    return new Run($" {code.Content} ")
                    {
                        FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New"),
                        Background = new SolidColorBrush(mediaBgColor)
                    };

                case LineBreakInline lineBreak:
                    return lineBreak.IsHard ? new LineBreak() : new Run(" ");
                    
                default:
                    return null;
            }
        }

        private string GetInlineText(LeafBlock block)
        {
            // 如果沒有內聯內容，直接返回空字串
            if (block.Inline == null)
                return string.Empty;

            // 只返回原始內容，不進行任何轉換
            var stringBuilder = new StringBuilder();
            foreach (var inline in block.Inline)
            {
                if (inline is LiteralInline literal)
                {
                    stringBuilder.Append(literal.Content);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// A theme counts as dark when the integer mean of the tool-window background's red, green
        /// and blue is below 128. Example: (37,37,38) sums to 112, giving a mean of 37 and so dark,
        /// while (128,128,128) counts as light. The theme is read again on every call.
        /// </summary>
        private bool IsDarkTheme()
        {
            var themeBackground = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            return (themeBackground.R + themeBackground.G + themeBackground.B) / 3 < 128;
        }

        private Block CreateLinkReferenceDefinition(LinkReferenceDefinitionGroup link)
        {
            var section = new Section();
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 4, 0, 4),
                FontSize = 12,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                    128,
                    VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey).R,
                    VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey).G,
                    VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey).B))
            };

            foreach (var def in link)
            {
                if (def is LinkReferenceDefinition linkDef)
                {
                    var run = new Run($"[{linkDef.Label}]: {linkDef.Url}");
                    if (!string.IsNullOrEmpty(linkDef.Title))
                    {
                        run.Text += $" \"{linkDef.Title}\"";
                    }
                    run.Text += Environment.NewLine;
                    paragraph.Inlines.Add(run);
                }
            }

            section.Blocks.Add(paragraph);
            return section;
        }
        
        /// <summary>
        /// Copies all four channels, alpha included, from the System.Drawing color returned by the
        /// theme service.
        /// </summary>
        private System.Windows.Media.Color ConvertToMediaColor(System.Drawing.Color drawingColor)
        {
            return System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }
        
        /// <summary>
        /// Relative addresses are kept as relative URIs, which the click handler leaves unopened;
        /// a malformed URL still throws UriFormatException and aborts the whole conversion.
        /// </summary>
        private Hyperlink CreateHyperlink(Inline content, string url, string tooltip)
        {
            // The tooltip shows the title above the URL, or just the URL when there is no title.
            // The link colors are fixed blues and do not follow the theme.
            var hyperlink = new Hyperlink(content)
            {
                NavigateUri = new Uri(url, UriKind.RelativeOrAbsolute),
                ToolTip = string.IsNullOrEmpty(tooltip) ? url : $"{tooltip}\n{url}",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 204)),
                Cursor = Cursors.Hand
            };
            
            hyperlink.TextDecorations = TextDecorations.Underline;
            
            // Hovering switches to a lighter blue, and leaving restores the base blue. Each
            // handler captures its own hyperlink.
            hyperlink.MouseEnter += (s, e) =>
            {
                hyperlink.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 151, 251));
            };
            
            hyperlink.MouseLeave += (s, e) =>
            {
                hyperlink.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 204));
            };
            
            hyperlink.Click += (sender, e) =>
            {
                try
                {
                    var navigateUri = hyperlink.NavigateUri;
                    // Only absolute http, https and mailto addresses are launched. Anything else,
                    // such as a file path or another scheme, makes the click do nothing.
                    if (navigateUri == null || !navigateUri.IsAbsoluteUri ||
                        (navigateUri.Scheme != Uri.UriSchemeHttp &&
                         navigateUri.Scheme != Uri.UriSchemeHttps &&
                         navigateUri.Scheme != Uri.UriSchemeMailto))
                    {
                        return;
                    }
                    var uri = navigateUri.AbsoluteUri;
                    // UseShellExecute hands the address to the system's default handler, such as
                    // the browser or mail client. Any failure to launch is caught and ignored, so
                    // a click never throws into the UI.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uri,
                        UseShellExecute = true
                    });
                }
                catch (Exception)
                {
                }
            };
            
            return hyperlink;
        }

        /// <summary>
        /// Conversion is one-way, and binding back throws.
        /// </summary>
        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotImplementedException();
        }
    }
}
