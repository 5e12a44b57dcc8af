/*
 * Hosts a window that loads a text file from the local disk or from an IFileSystemProvider, shows
 * it in a RichTextBox with regex-based colouring, and saves it back, optionally after making a
 * .bak copy. Loading fills the document with one paragraph, then HighlightSyntax rebuilds it as
 * one paragraph per line. The line-number gutter, caret status and both offset helpers rely on
 * that one-paragraph-per-line layout. Edits mark the file modified and restart two debounce
 * timers: one reruns highlighting, and one, when the preview is on, rewrites a temporary HTML file
 * shown in an embedded browser. The _isHighlighting flag is shared between the rebuild and the
 * TextChanged handler, so rewrites made by code are not treated as user edits.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CYNOVIA.Core.Models;
using CYNOVIA.Core.VFS;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    public partial class CodeEditorWindow : Window
    {
        /// <summary>
        /// The target path; for remote files it is passed to the provider as is, and its extension
        /// picks the language and decides whether live preview starts on load.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// When null or of local type, reading and saving go through System.IO directly on
        /// _filePath; any other provider type is used through its read and write streams.
        /// </summary>
        private readonly IFileSystemProvider? _provider;
        private readonly bool _isReadOnly;
        /// <summary>
        /// Set while code rewrites the document; CodeBox_TextChanged and HighlightSyntax both
        /// return early while it is true.
        /// </summary>
        private bool _isHighlighting = false;
        /// <summary>
        /// Set by user edits and cleared after loading and after a successful save; the Closing
        /// handler offers to save only while it is true and the window is editable.
        /// </summary>
        private bool _isModified = false;
        /// <summary>
        /// Zoom factor, kept within 0.5–3.5 by ApplyZoom; every paragraph created later gets 18 ×
        /// this as its line height, so new lines match the current zoom.
        /// </summary>
        private double _currentZoom = 1.0;

        /// <summary>
        /// Both timers are one-shot: each Tick stops its own timer before working, so a burst of
        /// edits produces a single run after the quiet interval.
        /// </summary>
        private readonly DispatcherTimer _livePreviewTimer;
        private readonly DispatcherTimer _highlightDebounceTimer;
        private string _tempPreviewFile = "";

        // Professional Syntax Highlighting Colors
        private static readonly SolidColorBrush BrushKeyword = new SolidColorBrush(Color.FromRgb(255, 121, 198)); // Pink
        private static readonly SolidColorBrush BrushType = new SolidColorBrush(Color.FromRgb(79, 172, 254));   // Blue
        private static readonly SolidColorBrush BrushString = new SolidColorBrush(Color.FromRgb(160, 230, 120)); // Green
        private static readonly SolidColorBrush BrushComment = new SolidColorBrush(Color.FromRgb(100, 125, 155)); // Grayish Blue
        private static readonly SolidColorBrush BrushNumber = new SolidColorBrush(Color.FromRgb(255, 205, 100)); // Gold
        private static readonly SolidColorBrush BrushTag = new SolidColorBrush(Color.FromRgb(0, 242, 254));    // Cyan
        private static readonly SolidColorBrush BrushAttribute = new SolidColorBrush(Color.FromRgb(156, 220, 254)); // Light Blue
        private static readonly SolidColorBrush BrushNormal = new SolidColorBrush(Color.FromRgb(220, 230, 245));  // Text

        /// <summary>
        /// Sets up labels, read-only mode, timers and event wiring; the file itself is read later,
        /// when the Loaded event fires.
        /// </summary>
        public CodeEditorWindow(string filePath, IFileSystemProvider? provider = null, bool isReadOnly = false)
        {
            InitializeComponent();

            _filePath = filePath;
            _provider = provider;
            _isReadOnly = isReadOnly;
            TxtFilePath.Text = Path.GetFileName(filePath);
            Title = $"{Path.GetFileName(filePath)} - Cyber Code {(isReadOnly ? "Viewer (F3)" : "Editor (F4)")}";

            if (isReadOnly)
            {
                // Read-only only blocks typing in the box; the Closing handler additionally checks
                // _isReadOnly before offering to save.
                CodeBox.IsReadOnly = true;
                BtnSave.Visibility = Visibility.Collapsed;
                TxtMode.Text = "Prohlížení (Jen pro čtení)";
            }

            // Each editor window writes its preview to a temp file of its own.
            _tempPreviewFile = Path.Combine(Path.GetTempPath(), $"mycmd_live_preview_{Guid.NewGuid():N}.html");

            _livePreviewTimer = new DispatcherTimer();
            _livePreviewTimer.Interval = TimeSpan.FromMilliseconds(350);
            _livePreviewTimer.Tick += (s, e) =>
            {
                _livePreviewTimer.Stop();
                UpdateLivePreview();
            };

            _highlightDebounceTimer = new DispatcherTimer();
            _highlightDebounceTimer.Interval = TimeSpan.FromMilliseconds(500);
            _highlightDebounceTimer.Tick += (s, e) =>
            {
                _highlightDebounceTimer.Stop();
                HighlightSyntax();
            };

            // Attached with AddHandler so that the line-number column can follow the editor's
            // vertical scrolling through CodeBox_ScrollChanged.
            CodeBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(CodeBox_ScrollChanged));

            // The window shows an empty editor until the read finishes; a failed read is reported
            // by LoadFileContentAsync itself.
            Loaded += async (s, e) => await LoadFileContentAsync();
            // A save on close cancels this close, awaits the save and then closes the window
            // whatever the outcome; SaveAsync reports its own errors.
            Closing += async (s, e) =>
            {
                if (!_isReadOnly && _isModified)
                {
                    if (CyberMessageBox.Confirm(this, "Soubor byl upraven. Chcete jej před zavřením uložit?", "Uložit změny", CyberDialogType.Question))
                    {
                        e.Cancel = true;
                        await SaveAsync();
                        // Clearing the flag before calling Close makes the second pass through
                        // this handler skip the question and fall through to deleting the preview
                        // file; this happens even when the save failed.
                        _isModified = false;
                        Close();
                        return;
                    }
                }

                try
                {
                    // The window's preview file is removed on close. Any failure to delete it is
                    // ignored.
                    if (File.Exists(_tempPreviewFile)) File.Delete(_tempPreviewFile);
                }
                catch { }
            };
        }

        #region File Loading & Detection

        /// <summary>
        /// Reads the whole file as UTF-8 text, then fills the editor, colours it and numbers the
        /// lines. A local path that does not exist yields an empty editor rather than an error.
        /// Provider and read errors end in an error dialog.
        /// </summary>
        private async Task LoadFileContentAsync()
        {
            try
            {
                string content = "";
                if (_provider != null && _provider.ProviderType != FileSystemType.Local)
                {
                    using Stream stream = await _provider.OpenReadAsync(_filePath);
                    using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    content = await reader.ReadToEndAsync();
                }
                else if (File.Exists(_filePath))
                {
                    content = await File.ReadAllTextAsync(_filePath, Encoding.UTF8);
                }

                // The language must be chosen first, because HighlightSyntax picks its regex from
                // the combo box index.
                DetectLanguage();
                // SetEditorText puts the whole file in one paragraph; the next call splits it into
                // one paragraph per line, which UpdateLineNumbers then counts.
                SetEditorText(content);
                HighlightSyntax();
                UpdateLineNumbers();
                // Cleared only after the document is built, so loading never counts as an edit.
                _isModified = false;

                // Auto-enable live preview for web/php files
                string ext = Path.GetExtension(_filePath).ToLowerInvariant();
                // ".xhtml" turns on the preview here, while DetectLanguage maps it to plain text
                // colouring.
                if (ext == ".html" || ext == ".htm" || ext == ".php" || ext == ".xhtml")
                {
                    BtnLivePreview.IsChecked = true;
                    ToggleLivePreview(true);
                }
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, $"Nelze načíst soubor:\n{ex.Message}", "Chyba", CyberDialogType.Error);
            }
        }

        /// <summary>
        /// Maps the lowercased extension to a combo box index. It never yields 0, so after it runs
        /// the automatic case in HighlightSyntax is no longer selected. For example "Main.TSX"
        /// gives ".tsx" and index 3; a file with no extension gives 11.
        /// </summary>
        private void DetectLanguage()
        {
            string ext = Path.GetExtension(_filePath).ToLowerInvariant();
            int index = ext switch
            {
                ".cs" or ".csx" => 1, // C#
                ".py" or ".pyw" => 2, // Python
                ".js" or ".ts" or ".jsx" or ".tsx" => 3, // JS/TS
                ".htm" or ".php" or ".html" => 4, // HTML/PHP
                ".css" or ".scss" or ".less" => 5, // CSS
                ".json" => 6, // JSON
                ".sql" => 7, // SQL
                ".sh" or ".ps1" or ".bat" or ".cmd" or ".bash" => 8, // Shell
                ".cpp" or ".hpp" or ".c" or ".h" => 9, // C/C++
                ".md" => 10, // Markdown
                _ => 11 // Plain Text
            };
            CmbLanguage.SelectedIndex = index;
        }

        /// <summary>
        /// TextRange.Text ends each paragraph with "\r\n", including the last one, so the trailing
        /// line breaks are cut off; blank lines at the very end of a file are removed along with
        /// them.
        /// </summary>
        private string GetEditorText()
        {
            TextRange range = new TextRange(CodeBox.Document.ContentStart, CodeBox.Document.ContentEnd);
            return range.Text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Replaces the document with a single paragraph holding the raw text, line breaks
        /// included. The flag keeps the resulting TextChanged from marking the file modified or
        /// scheduling a highlight.
        /// </summary>
        private void SetEditorText(string text)
        {
            _isHighlighting = true;
            CodeBox.Document.Blocks.Clear();
            Paragraph p = new Paragraph(new Run(text));
            p.Margin = new Thickness(0);
            p.LineHeight = 18.0 * _currentZoom;
            CodeBox.Document.Blocks.Add(p);
            _isHighlighting = false;
        }

        #endregion

        #region Syntax Highlighting Engine

        /// <summary>
        /// Rebuilds the document as one paragraph per line, each split into coloured runs by
        /// FormatLineTokens, then restores the caret and scroll position. The caret is saved as a
        /// character offset and turned back into a pointer afterwards, because pointers into the
        /// old blocks are useless once those blocks are removed. Any exception is swallowed, and
        /// finally still resets the flag.
        /// </summary>
        private void HighlightSyntax()
        {
            // Replacing the lines raises TextChanged. The flag makes CodeBox_TextChanged ignore
            // that event and stops this method from running again inside itself.
            if (_isHighlighting) return;
            _isHighlighting = true;

            try
            {
                // Save current selection and scroll position
                int caretOffset = new TextRange(CodeBox.Document.ContentStart, CodeBox.CaretPosition).Text.Length;
                // Scroll offsets are captured before the lines are replaced, which resets scrolling,
                // and are restored at the end.
                double vOffset = CodeBox.VerticalOffset;
                double hOffset = CodeBox.HorizontalOffset;

                string text = GetEditorText();
                // An empty document is left as is; the early return still passes through finally,
                // so the flag is cleared.
                if (string.IsNullOrEmpty(text))
                {
                    UpdateLineNumbers();
                    return;
                }

                int lang = CmbLanguage.SelectedIndex;
                // Auto-detect language by default if index is 0
                if (lang == 0) DetectLanguage();
                // Read again because DetectLanguage may just have changed the index.
                lang = CmbLanguage.SelectedIndex;

                // "\r\n" is listed first, so a Windows line break splits once: "a\r\nb" gives two
                // lines, not three with an empty one between.
                string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Only a staging container; its blocks are moved into CodeBox.Document below.
                FlowDocument newDoc = new FlowDocument
                {
                    PageWidth = 5000,
                    TextAlignment = TextAlignment.Left
                };

                foreach (string line in lines)
                {
                    Paragraph p = new Paragraph();
                    p.Margin = new Thickness(0);
                    p.LineHeight = 18.0 * _currentZoom;

                    // Blank lines still get a paragraph of their own, so the paragraph count
                    // equals the line count for the gutter and the offset helpers.
                    if (string.IsNullOrEmpty(line))
                    {
                        p.Inlines.Add(new Run(""));
                    }
                    else
                    {
                        FormatLineTokens(p, line, lang);
                    }

                    newDoc.Blocks.Add(p);
                }

                // The lines replace the old ones in the same document. With undo steps to keep, this
                // is one change block, so the history stays and the pass is one undo step.
                var blocks = new System.Collections.Generic.List<Block>(newDoc.Blocks);
                // The blocks are detached from the staging document before being added to CodeBox,
                // since a block can belong to only one document at a time.
                newDoc.Blocks.Clear();
                bool keepUndo = CodeBox.CanUndo;
                if (keepUndo) CodeBox.BeginChange();
                CodeBox.Document.Blocks.Clear();
                CodeBox.Document.Blocks.AddRange(blocks);
                if (keepUndo) CodeBox.EndChange();
                UpdateLineNumbers();

                // Restore cursor position
                TextPointer pos = GetTextPointerAtOffset(CodeBox.Document.ContentStart, caretOffset);
                if (pos != null)
                {
                    CodeBox.CaretPosition = pos;
                }
                CodeBox.ScrollToVerticalOffset(vOffset);
                CodeBox.ScrollToHorizontalOffset(hOffset);
            }
            catch
            {
                // Ignore parsing glitches
            }
            finally
            {
                _isHighlighting = false;
            }
        }

        /// <summary>
        /// Walks forward from start, adding the length of each text run and two for each paragraph
        /// end, until the count reaches offset; the pointer is then placed inside that run. Run
        /// ends and other element edges add nothing. Tracing the earlier example with offset 5:
        /// "ab" brings the count to 2, the first paragraph's end brings it to 4, and in "cd" the
        /// target lies one character in, just after c. If the walk runs off the end, start is
        /// returned.
        /// </summary>
        private TextPointer GetTextPointerAtOffset(TextPointer start, int offset)
        {
            TextPointer pointer = start;
            int count = 0;
            while (pointer != null && count < offset)
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    int runLen = pointer.GetTextInRun(LogicalDirection.Forward).Length;
                    if (count + runLen >= offset)
                    {
                        return pointer.GetPositionAtOffset(offset - count);
                    }
                    count += runLen;
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                }
                else if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementEnd)
                {
                    if (pointer.Parent is Paragraph)
                    {
                        count += 2; // Newline character represented as breaks
                    }
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                }
                else
                {
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                }
            }
            return pointer ?? start;
        }

        /// <summary>
        /// Colours one line. It builds a regex of alternatives for the chosen language, adds
        /// uncoloured runs for the gaps between matches, and adds one coloured run per match. The
        /// colour is chosen from the match's leading characters, not from which alternative
        /// matched. Each line is matched on its own, so a block comment or PHP block is only
        /// recognised when it opens and closes on the same line.
        /// </summary>
        private void FormatLineTokens(Paragraph p, string line, int lang)
        {
            // Universal highlighting logic based on language
            string pattern;

            if (lang == 4) // HTML/PHP
            {
                // At each position the alternatives are tried left to right, so a PHP block or
                // HTML comment wins over the tag and operator rules that would also match its
                // first characters.
                pattern = @"(<\?(?:php)?[\s\S]*?\?>)" + // PHP Block
                          @"|(<!--[\s\S]*?-->)" + // HTML Comment
                          @"|(</?[a-zA-Z0-9\-:]+)" + // HTML Tag
                          @"|(\b[a-zA-Z0-9\-:]+=(?:""[^""]*""|'[^']*'))" + // Attribute
                          @"|(""[^""\\]*(?:\\.[^""\\]*)*""|'[^'\\]*(?:\\.[^'\\]*)*')" + // String
                          @"|(\d+(?:\.\d+)?)" + // Number
                          @"|([<>/=])" + // Operators
                          @"|(\b(?:echo|function|var|let|const|class|return|if|else|while|for|foreach|include|require)\b)"; // Keywords
            }
            else if (lang == 1 || lang == 3 || lang == 9) // C#, JS/TS, C/C++
            {
                // Matching moves left to right through the line, so whichever of a comment or a
                // string starts first claims its span; in x = "a//b" the slashes stay inside the
                // string.
                pattern = @"(//[^\r\n]*)" + // Comment
                          @"|(/\*[\s\S]*?\*/)" + // Block Comment
                          @"|(""[^""\\]*(?:\\.[^""\\]*)*""|'[^'\\]*(?:\\.[^'\\]*)*')" + // String
                          @"|(\b\d+(?:\.\d+)?\b)" + // Number
                          @"|(\b(?:public|private|protected|internal|class|interface|struct|enum|static|void|string|int|bool|double|float|var|let|const|function|async|await|return|if|else|for|foreach|while|new|using|namespace|import|export|from|try|catch|finally|throw|switch|case|break|continue|default|typeof|null|true|false|this|base|super)\b)" + // Keyword
                          @"|(\b(?:Task|List|Dictionary|IEnumerable|Console|Math|Convert|System|Window|Document|Array|Object|Promise)\b)"; // Type
            }
            else if (lang == 2) // Python
            {
                // Names in the last group, such as print or len, fall through to the final else
                // branch below and get the keyword colour.
                pattern = @"(#[^\r\n]*)" + // Comment
                          @"|(""[^""\\]*(?:\\.[^""\\]*)*""|'[^'\\]*(?:\\.[^'\\]*)*')" + // String
                          @"|(\b\d+(?:\.\d+)?\b)" + // Number
                          @"|(\b(?:def|class|import|from|return|if|elif|else|for|while|try|except|finally|with|as|pass|break|continue|lambda|yield|raise|in|is|not|and|or|True|False|None|self)\b)" + // Keyword
                          @"|(\b(?:print|len|range|str|int|float|list|dict|set|tuple|open|type)\b)"; // Type
            }
            else if (lang == 7) // SQL
            {
                // SQL strings escape a quote by doubling it, so 'it''s' matches as one string;
                // with IgnoreCase, lower-case select and from are coloured too.
                pattern = @"(--[^\r\n]*)" + // Comment
                          @"|('(?:''|[^'])*')" + // String
                          @"|(\b\d+(?:\.\d+)?\b)" + // Number
                          @"|(\b(?:SELECT|FROM|WHERE|INSERT|INTO|UPDATE|DELETE|JOIN|LEFT|RIGHT|INNER|OUTER|GROUP|BY|ORDER|HAVING|CREATE|TABLE|DATABASE|INDEX|ALTER|DROP|TRUNCATE|VIEW|UNION|ALL|AS|AND|OR|NOT|IN|EXISTS|LIKE|IS|NULL|COUNT|SUM|AVG|MIN|MAX|DISTINCT)\b)"; // Keyword
            }
            else if (lang == 6) // JSON
            {
                // The key alternative keeps the colon in the match, for example "id":; because it
                // starts with a quote, it is coloured like a string value.
                pattern = @"(""[^""\\]*(?:\\.[^""\\]*)*""\s*:)" + // Key
                          @"|(""[^""\\]*(?:\\.[^""\\]*)*"")" + // String Value
                          @"|(\b\d+(?:\.\d+)?\b)" + // Number
                          @"|(\b(?:true|false|null)\b)"; // Keyword
            }
            else
            {
                // The fallback for indexes 0, 5, 8, 10 and 11 (CSS, shell, Markdown, plain text):
                // // and # comments, double-quoted strings and whole numbers.
                pattern = @"(//[^\r\n]*)|(#[^\r\n]*)|(""[^""\\]*(?:\\.[^""\\]*)*"")|(\b\d+\b)";
            }

            // IgnoreCase applies to every pattern, so keyword lists match in any letter case.
            MatchCollection matches = Regex.Matches(line, pattern, RegexOptions.IgnoreCase);
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                if (match.Index > lastIndex)
                {
                    p.Inlines.Add(new Run(line.Substring(lastIndex, match.Index - lastIndex)) { Foreground = BrushNormal });
                }

                string val = match.Value;
                SolidColorBrush brush = BrushNormal;

                // The checks run in order and the first hit wins. For example, "<!-- x -->" is a
                // comment even though it starts with "<", "<div" is a tag, class="a" is an
                // attribute because it contains "=", "42" is a number, and "return" falls through
                // to the keyword colour.
                if (val.StartsWith("//") || val.StartsWith("/*") || val.StartsWith("#") || val.StartsWith("<!--") || val.StartsWith("--"))
                {
                    brush = BrushComment;
                }
                else if (val.StartsWith("\"") || val.StartsWith("'") || val.StartsWith("`"))
                {
                    brush = BrushString;
                }
                else if (val.StartsWith("<?") || val.StartsWith("</") || val.StartsWith("<"))
                {
                    brush = BrushTag;
                }
                else if (val.Contains("="))
                {
                    brush = BrushAttribute;
                }
                else if (char.IsDigit(val[0]))
                {
                    brush = BrushNumber;
                }
                else
                {
                    brush = BrushKeyword;
                }

                p.Inlines.Add(new Run(val) { Foreground = brush });
                // Moves past the match, so the next gap starts right after it.
                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < line.Length)
            {
                p.Inlines.Add(new Run(line.Substring(lastIndex)) { Foreground = BrushNormal });
            }
        }

        #endregion

        #region Event Handlers & Zoom

        /// <summary>
        /// Only vertical movement is mirrored, so the gutter's horizontal position never changes.
        /// </summary>
        private void CodeBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
            {
                ScrollLineNumbers.ScrollToVerticalOffset(e.VerticalOffset);
            }
        }

        /// <summary>
        /// Writes the numbers 1 to the paragraph count, with at least 1, each on its own line.
        /// These match the file's lines only after HighlightSyntax has split the text into one
        /// paragraph per line.
        /// </summary>
        private void UpdateLineNumbers()
        {
            int lines = CodeBox.Document.Blocks.Count;
            if (lines <= 0) lines = 1;

            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= lines; i++)
            {
                sb.AppendLine(i.ToString());
            }
            TxtLineNumbers.Text = sb.ToString();
        }

        /// <summary>
        /// Handles user edits: it marks the file modified, updates the character count and restarts
        /// the timers. Rewrites made by code are skipped through the flag, and the null checks
        /// cover events raised before the named controls are assigned.
        /// </summary>
        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isHighlighting) return;
            if (TxtCharCount == null || BtnLivePreview == null || CodeBox == null) return;

            _isModified = true;
            string text = GetEditorText();
            // N0 adds the current culture's group separators, for example 12345 as "12,345".
            TxtCharCount.Text = $"Znaků: {text.Length:N0}";

            // Stopping and starting again restarts the countdown, so highlighting runs 500 ms
            // after the last edit rather than once per keystroke. Undo and redo bring back a
            // coloured state and start none, which would clear the redo steps.
            _highlightDebounceTimer.Stop();
            if (e.UndoAction != UndoAction.Undo && e.UndoAction != UndoAction.Redo) _highlightDebounceTimer.Start();

            // The preview timer is restarted only while the preview toggle is on, so hidden
            // previews are never rewritten.
            if (BtnLivePreview.IsChecked == true)
            {
                _livePreviewTimer.Stop();
                _livePreviewTimer.Start();
            }
        }

        /// <summary>
        /// Shows the caret's 1-based line and column. The line is the caret paragraph's position
        /// among the document's blocks, counted from the top. The column is the text length from
        /// the paragraph start to the caret, plus one. Errors are ignored and leave the previous
        /// status text.
        /// </summary>
        private void CodeBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (TxtCursorPos == null || CodeBox == null) return;
            try
            {
                TextPointer pointer = CodeBox.CaretPosition;
                Paragraph? p = pointer.Paragraph;
                if (p != null)
                {
                    int lineIndex = 1;
                    foreach (Block b in CodeBox.Document.Blocks)
                    {
                        if (b == p) break;
                        lineIndex++;
                    }

                    // The +1 turns the zero-based count of characters into a 1-based column.
                    int colIndex = new TextRange(p.ContentStart, pointer).Text.Length + 1;
                    TxtCursorPos.Text = $"Řádek: {Math.Max(1, lineIndex)}, Sloupec: {Math.Max(1, colIndex)}";
                }
            }
            catch { }
        }

        private void BtnRehighlight_Click(object sender, RoutedEventArgs e)
        {
            HighlightSyntax();
        }

        #endregion

        #region Live Preview

        private void BtnLivePreview_Click(object sender, RoutedEventArgs e)
        {
            ToggleLivePreview(BtnLivePreview.IsChecked == true);
        }

        /// <summary>
        /// Showing splits the editor and the preview into equal star columns and refreshes the
        /// preview at once. Hiding gives the preview column zero width and collapses the splitter,
        /// leaving the editor column's width as it was.
        /// </summary>
        private void ToggleLivePreview(bool show)
        {
            if (show)
            {
                ColPreview.Width = new GridLength(1, GridUnitType.Star);
                ColEditor.Width = new GridLength(1, GridUnitType.Star);
                SplitterPreview.Visibility = Visibility.Visible;
                PreviewContainer.Visibility = Visibility.Visible;
                UpdateLivePreview();
            }
            else
            {
                ColPreview.Width = new GridLength(0);
                SplitterPreview.Visibility = Visibility.Collapsed;
                PreviewContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Renders the current text as a page. PHP blocks become labelled badges, and text without
        /// an "&lt;html" tag is wrapped in a minimal document. The result is written to the temp
        /// file and the browser navigates to it. Failures, including write errors, are ignored, so
        /// the browser keeps showing whatever it last loaded.
        /// </summary>
        private void UpdateLivePreview()
        {
            try
            {
                string text = GetEditorText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = "<div style='font-family:sans-serif; color:#888; padding:20px;'>Dokument je prázdný</div>";
                }

                // Auto-wrap PHP tags visually so preview doesn't crash
                string previewContent = Regex.Replace(text, @"<\?(?:php)?[\s\S]*?\?>", match =>
                {
                    // Code longer than 50 characters is cut to 47 characters plus "...", so a
                    // 60-character block becomes 50. The text is HTML-encoded, so its angle
                    // brackets show literally instead of being parsed.
                    string code = match.Value.Trim();
                    if (code.Length > 50) code = code.Substring(0, 47) + "...";
                    return $"<div style='display:inline-block; background:#7B1FA2; color:#FFFFFF; padding:2px 8px; border-radius:4px; font-size:11px; font-family:Consolas,monospace; margin:2px;'>⚙ {HttpUtility.HtmlEncode(code)}</div>";
                }, RegexOptions.IgnoreCase);

                string html = previewContent;
                // The check ignores case; a page with its own html element is written unchanged.
                if (!previewContent.Contains("<html", StringComparison.OrdinalIgnoreCase))
                {
                    html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'/>
    <style>
        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; padding: 16px; line-height: 1.5; }}
    </style>
</head>
<body>
{previewContent}
</body>
</html>";
                }

                File.WriteAllText(_tempPreviewFile, html, Encoding.UTF8);
                LiveBrowser.Navigate(new Uri(_tempPreviewFile));
            }
            catch { }
        }

        #endregion

        #region Zoom & Font Scaling

        /// <summary>
        /// Clamps the factor to 0.5–3.5 and scales font size (base 12) and line height (base 18)
        /// together for the editor and the gutter, so the numbers stay aligned with their lines.
        /// For example 1.15 gives a font size of 13.8, a line height of 20.7 and "115%". Existing
        /// paragraphs are updated here; new ones read _currentZoom when they are created.
        /// </summary>
        private void ApplyZoom(double zoom)
        {
            _currentZoom = Math.Max(0.5, Math.Min(3.5, zoom));
            double newSize = 12.0 * _currentZoom;

            CodeBox.FontSize = newSize;
            TxtLineNumbers.FontSize = newSize;
            TxtLineNumbers.LineHeight = 18.0 * _currentZoom;

            TxtZoom.Text = $"{_currentZoom * 100:0}%";

            // Update line height for all paragraphs
            foreach (Block b in CodeBox.Document.Blocks)
            {
                if (b is Paragraph p)
                {
                    p.LineHeight = 18.0 * _currentZoom;
                }
            }
        }

        /// <summary>
        /// The buttons step by 0.15 and Ctrl+wheel by 0.1; from 3.4, a step in gives 3.55, which
        /// the clamp brings back to 3.5.
        /// </summary>
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(_currentZoom + 0.15);
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_currentZoom - 0.15);

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An exact match, so holding Shift or Alt with Ctrl does not zoom; Handled stops the
            // box from scrolling as well.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (e.Delta > 0) ApplyZoom(_currentZoom + 0.1);
                else ApplyZoom(_currentZoom - 0.1);
            }
        }

        #endregion

        #region Toolbar & Undo/Redo/Search

        /// <summary>
        /// A highlighting pass is an undo step that changes no text, so undo and redo go on until
        /// the text changes.
        /// </summary>
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            string before = GetEditorText();
            while (CodeBox.CanUndo) { CodeBox.Undo(); if (GetEditorText() != before) break; }
            // The undone text can have a different number of paragraphs, so the gutter is rebuilt.
            UpdateLineNumbers();
        }

        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            string before = GetEditorText();
            while (CodeBox.CanRedo) { CodeBox.Redo(); if (GetEditorText() != before) break; }
            UpdateLineNumbers();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e) => await SaveAsync();

        /// <summary>
        /// Writes the editor text back as UTF-8, after an optional .bak copy chosen in settings.
        /// Local files are copied and written through System.IO. Provider files are streamed, with
        /// the backup made by reading the original and writing it to the .bak path. On success the
        /// modified flag is cleared and a confirmation is shown; on failure an error dialog appears
        /// and the flag stays set.
        /// </summary>
        private async Task SaveAsync()
        {
            try
            {
                // Automatic backup creation
                if (SettingsManager.Instance.Current.EditorCreateBackupBakOnSave)
                {
                    try
                    {
                        if (_provider == null || _provider.ProviderType == FileSystemType.Local)
                        {
                            if (File.Exists(_filePath))
                            {
                                // The backup sits next to the file with ".bak" appended, for
                                // example "index.php.bak", and replaces any earlier backup.
                                string bakPath = _filePath + ".bak";
                                File.Copy(_filePath, bakPath, overwrite: true);
                            }
                        }
                        else
                        {
                            // For remote files (FTP/SFTP), download original, then upload .bak
                            string bakRemotePath = _filePath + ".bak";
                            using Stream origStream = await _provider.OpenReadAsync(_filePath);
                            using Stream bakStream = await _provider.OpenWriteAsync(bakRemotePath);
                            await origStream.CopyToAsync(bakStream);
                        }
                    }
                    catch { } // Silently ignore backup failures to avoid blocking the main save
                }

                string content = GetEditorText();

                if (_provider != null && _provider.ProviderType != FileSystemType.Local)
                {
                    using MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                    using Stream stream = await _provider.OpenWriteAsync(_filePath);
                    await ms.CopyToAsync(stream);
                }
                else
                {
                    await File.WriteAllTextAsync(_filePath, content, Encoding.UTF8);
                }

                _isModified = false;
                CyberMessageBox.Show(this, "Soubor byl úspěšně uložen.", "Uloženo", CyberDialogType.Info);
            }
            catch (Exception ex)
            {
                CyberMessageBox.Show(this, $"Chyba při ukládání souboru:\n{ex.Message}", "Chyba", CyberDialogType.Error);
            }
        }

        private void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            FindBar.Visibility = FindBar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // Focus goes to the query box only when the bar has just been shown.
            if (FindBar.Visibility == Visibility.Visible) TxtSearchQuery.Focus();
        }

        private void BtnCloseFind_Click(object sender, RoutedEventArgs e) => FindBar.Visibility = Visibility.Collapsed;
        private void BtnFindNext_Click(object sender, RoutedEventArgs e) => FindNextText();

        private void TxtSearchQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) FindNextText();
        }

        private void FindNextText()
        {
            string query = TxtSearchQuery.Text;
            // An empty query does nothing: no search and no "not found" message.
            if (string.IsNullOrEmpty(query)) return;

            // Searching starts at the end of the selection (the caret when nothing is selected), so
            // repeated Find Next moves past the last match. If nothing is found, the second search
            // wraps around to the start of the document.
            TextPointer startPointer = CodeBox.Selection.End;
            TextRange range = FindTextInRange(new TextRange(startPointer, CodeBox.Document.ContentEnd), query)
                              ?? FindTextInRange(new TextRange(CodeBox.Document.ContentStart, CodeBox.Document.ContentEnd), query);

            if (range != null)
            {
                CodeBox.Selection.Select(range.Start, range.End);
                CodeBox.Focus();
            }
            else
            {
                CyberMessageBox.Show(this, $"Text '{query}' nebyl nalezen.", "Hledání", CyberDialogType.Info);
            }
        }

        /// <summary>
        /// Looks for searchText, ignoring case, in the range's plain text, then turns the string
        /// index into pointers. The start is found by walking index characters from the range
        /// start, and the end by walking the query length from there. Returns null when there is no
        /// match.
        /// </summary>
        private TextRange FindTextInRange(TextRange searchRange, string searchText)
        {
            int index = searchRange.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return null;
            TextPointer startPointer = GetTextPositionAtOffset(searchRange.Start, index);
            TextPointer endPointer = GetTextPositionAtOffset(startPointer, searchText.Length);
            return new TextRange(startPointer, endPointer);
        }

        /// <summary>
        /// Moves forward characterCount characters as counted in TextRange.Text: text runs count by
        /// their length and each paragraph end counts two. For lines "ab" and "cd", a count of 4
        /// passes "ab" (2 left) and the paragraph end (0 left), then lands at the start of "cd". If
        /// the document ends first, the last position reached is returned.
        /// </summary>
        private TextPointer GetTextPositionAtOffset(TextPointer position, int characterCount)
        {
            while (position != null)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    int runLen = position.GetTextRunLength(LogicalDirection.Forward);
                    if (characterCount <= runLen) return position.GetPositionAtOffset(characterCount) ?? position;
                    characterCount -= runLen;
                }
                // TextRange.Text ends each paragraph with "\r\n", which the index counts as two.
                else if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementEnd && position.Parent is Paragraph)
                {
                    characterCount -= 2;
                }
                TextPointer next = position.GetNextContextPosition(LogicalDirection.Forward);
                if (next == null) return position;
                position = next;
            }
            return CodeBox.Document.ContentStart;
        }

        #endregion

        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Recolours after a manual language change; before the window has loaded, the event
            // does nothing.
            if (IsLoaded) HighlightSyntax();
        }

        /// <summary>
        /// Keyboard shortcuts: Ctrl+S saves, Ctrl+F toggles the find bar, and Ctrl+Z, Ctrl+Y or
        /// Ctrl+Shift+Z go through the toolbar's undo and redo loops. The modifier checks are
        /// exact, so any other combination falls through to the box's default handling.
        /// </summary>
        private void CodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                e.Handled = true;
                SaveAsync();
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                e.Handled = true;
                BtnFind_Click(sender, e);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                // The key is taken only when there is something to undo; otherwise it reaches the
                // box's own handling.
                if (CodeBox.CanUndo)
                {
                    e.Handled = true;
                    BtnUndo_Click(sender, e);
                }
            }
            else if ((Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y) ||
                     (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z))
            {
                if (CodeBox.CanRedo)
                {
                    e.Handled = true;
                    BtnRedo_Click(sender, e);
                }
            }
        }
    }
}
