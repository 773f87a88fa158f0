using System.Windows.Input;
using System.Windows.Media;

namespace Portside.Ui;

/// <summary>
/// Rows of text in columns of star widths. Each row is its own grid with the same columns, so the
/// columns line up without the rows knowing about each other.
/// </summary>
public sealed class Table : StackPanel
{
    private readonly (string Header, double Width, bool Right)[] _columns;

    public Table(params (string Header, double Width, bool Right)[] columns) => _columns = columns;

    /// <summary>Replaces the rows; color gives each cell's brush by row and column, click makes rows clickable.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush> color, string emptyText,
        Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        // The header row only when some column has a header: a label/value table has none.
        if (_columns.Any(c => c.Header != ""))
            Children.Add(Line(_columns.Select(c => c.Header).ToArray(), (_, _) => Kit.Dim, false, 12, true));
        if (rows.Count == 0)
        {
            var empty = Kit.T(emptyText, 13, Kit.Dim, false, true);
            empty.Margin = new Thickness(0, 10, 0, 6);
            Children.Add(empty);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            int row = r;
            var line = Line(rows[r], (_, c) => color(row, c), wrap, 13, false);
            if (click != null)
            {
                line.Cursor = Cursors.Hand;
                line.MouseLeftButtonUp += (_, _) => click(row);
                line.MouseEnter += (_, _) => line.SetResourceReference(BackgroundProperty, "Hover");
                line.MouseLeave += (_, _) => line.Background = Brushes.Transparent;
            }
            Children.Add(line);
        }
    }

    private Border Line(string[] cells, Func<int, int, Brush> color, bool wrap, double size, bool bold)
    {
        var grid = new Grid();
        for (int c = 0; c < _columns.Length; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_columns[c].Width, GridUnitType.Star) });
            var text = Kit.T(c < cells.Length ? cells[c] : "", size, color(0, c), bold, wrap);
            text.Margin = new Thickness(c == 0 ? 0 : 8, 0, c == _columns.Length - 1 ? 0 : 8, 0);
            if (_columns[c].Right) text.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(text, c);
            grid.Children.Add(text);
        }
        // A transparent background so the whole row, gaps included, takes the pointer.
        return new Border
        {
            Child = grid, Padding = new Thickness(6, 8, 6, 8), Background = Brushes.Transparent,
            BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }
}
