/*
 * Renders a DiffResult as rows in the DiffRepeater and lets the caller step between changed rows.
 * DisplayDiff builds one four-column Grid per line, holding the left and right line numbers, a +,
 * - or space marker, and the content, each tinted by line type. It also stores the result and
 * resets a cursor index. ScrollToNextChange and ScrollToPreviousChange move that cursor across the
 * changed lines and scroll to the row they land on. Clear drops the result, so both navigation
 * methods return false until another diff is displayed.
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TheCortexMDiff.Models;

namespace TheCortexMDiff.Views
{
    public sealed partial class DiffViewer : UserControl
    {
        /// <summary>
        /// The brushes are static and shared by every row of every viewer instance. The background
        /// brushes use an alpha of 40 so the row tint stays translucent behind the text.
        /// </summary>
        private static readonly SolidColorBrush AddedBg = new(Windows.UI.Color.FromArgb(40, 50, 205, 50));
        private static readonly SolidColorBrush RemovedBg = new(Windows.UI.Color.FromArgb(40, 220, 50, 50));
        private static readonly SolidColorBrush AddedFg = new(Windows.UI.Color.FromArgb(255, 100, 220, 100));
        private static readonly SolidColorBrush RemovedFg = new(Windows.UI.Color.FromArgb(255, 255, 100, 100));
        private static readonly SolidColorBrush UnchangedFg = new(Windows.UI.Color.FromArgb(255, 210, 210, 210));
        private static readonly SolidColorBrush LineNumBrush = new(Windows.UI.Color.FromArgb(255, 120, 120, 130));
        private static readonly FontFamily MonoFont = new FontFamily("Consolas");

        /// <summary>
        /// Null until DisplayDiff runs and again after Clear; both navigation methods check it
        /// before touching Lines.
        /// </summary>
        private DiffResult? _result;
        /// <summary>
        /// Index into _result.Lines of the change last scrolled to. A value of -1 means none yet,
        /// so a forward search starts at row 0 and a backward search finds nothing.
        /// </summary>
        private int _currentDiffIndex = -1;

        public DiffViewer()
        {
            this.InitializeComponent();
        }

        public void DisplayDiff(DiffResult result)
        {
            _result = result;
            _currentDiffIndex = -1;

            // A ready-made Grid is built for every line up front and handed to the repeater as its
            // items, rather than being generated from a template.
            var items = new List<FrameworkElement>(result.Lines.Count);

            foreach (var line in result.Lines)
            {
                var grid = new Grid();
                // The layout is two fixed 60-pixel number columns, a 20-pixel marker column, and a
                // star column that takes the remaining width for the content.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Unchanged rows keep no background; Added rows get the green tint and every other
                // type gets the red one.
                if (line.Type != DiffLineType.Unchanged)
                    grid.Background = line.Type == DiffLineType.Added ? AddedBg : RemovedBg;

                // A number of zero or less is shown as an empty cell. For example, a row with
                // LeftLine 12 and RightLine 0 shows only 12 in the left column.
                var leftNum = new TextBlock
                {
                    Text = line.LeftLine > 0 ? line.LeftLine.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    FontFamily = MonoFont,
                    FontSize = 12,
                    Foreground = LineNumBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Padding = new Thickness(0, 1, 4, 1)
                };
                Grid.SetColumn(leftNum, 0);
                grid.Children.Add(leftNum);

                var rightNum = new TextBlock
                {
                    Text = line.RightLine > 0 ? line.RightLine.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    FontFamily = MonoFont,
                    FontSize = 12,
                    Foreground = LineNumBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Padding = new Thickness(0, 1, 4, 1)
                };
                Grid.SetColumn(rightNum, 1);
                grid.Children.Add(rightNum);

                // Every type other than Added and Removed gets a blank marker, which keeps the
                // content column aligned.
                var prefix = line.Type switch
                {
                    DiffLineType.Added => "+",
                    DiffLineType.Removed => "-",
                    _ => " "
                };
                var prefixText = new TextBlock
                {
                    Text = prefix,
                    FontFamily = MonoFont,
                    FontSize = 12,
                    Foreground = line.Type == DiffLineType.Added ? AddedFg : line.Type == DiffLineType.Removed ? RemovedFg : UnchangedFg,
                    Padding = new Thickness(2, 1, 2, 1)
                };
                Grid.SetColumn(prefixText, 2);
                grid.Children.Add(prefixText);

                // Long content wraps within the star column instead of extending the row sideways,
                // so a single row can span several text lines.
                var contentText = new TextBlock
                {
                    Text = line.Content,
                    FontFamily = MonoFont,
                    FontSize = 12,
                    Foreground = line.Type == DiffLineType.Added ? AddedFg : line.Type == DiffLineType.Removed ? RemovedFg : UnchangedFg,
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(4, 1, 4, 1)
                };
                Grid.SetColumn(contentText, 3);
                grid.Children.Add(contentText);

                items.Add(grid);
            }

            // Assigning a new list replaces all rows from any earlier diff at once.
            DiffRepeater.ItemsSource = items;
        }

        public void Clear()
        {
            _result = null;
            _currentDiffIndex = -1;
            DiffRepeater.ItemsSource = null;
        }

        /// <summary>
        /// Searches forward from the row after the cursor, with no wrap-around. With changes at
        /// rows 3 and 7 and the cursor at -1, the first call goes to 3 and the second to 7. The
        /// third returns false and leaves the cursor at 7.
        /// </summary>
        public bool ScrollToNextChange()
        {
            if (_result == null) return false;

            for (int i = _currentDiffIndex + 1; i < _result.Lines.Count; i++)
            {
                if (_result.Lines[i].Type != DiffLineType.Unchanged)
                {
                    _currentDiffIndex = i;
                    ScrollToIndex(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches backward from the row before the cursor. While the cursor is still -1 the loop
        /// never runs, so this returns false until a forward step has happened.
        /// </summary>
        public bool ScrollToPreviousChange()
        {
            if (_result == null) return false;

            for (int i = _currentDiffIndex - 1; i >= 0; i--)
            {
                if (_result.Lines[i].Type != DiffLineType.Unchanged)
                {
                    _currentDiffIndex = i;
                    ScrollToIndex(i);
                    return true;
                }
            }
            return false;
        }

        private void ScrollToIndex(int index)
        {
            // The row itself is realized, laid out and brought to the top of the view, so rows of
            // any height, such as wrapped lines, are reached.
            var element = DiffRepeater.GetOrCreateElement(index);
            element.UpdateLayout();
            // The jump happens immediately without animation, so repeated navigation calls do not
            // queue up scrolling.
            element.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
        }
    }
}
