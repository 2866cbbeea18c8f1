/*
 * Builds the read-only grids used by the browser forms and adds click-to-sort over plain bound
 * lists. Each grid's chosen column and direction live in a weak table keyed by the grid. A header
 * click updates that state and sorts at once. Any later rebind by a form reapplies the sort after
 * the binding event. ApplySort rebinds to a sorted copy while a flag stops that rebind from
 * scheduling another sort. Small button and child-window helpers complete the set.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Desktop.Browser;
internal static class BrowserFormHelpers
{
    /// <summary>
    /// Per-grid sort memory. PropertyName stays null until the first header click, so an unclicked
    /// grid keeps the order it was bound with.
    /// </summary>
    private sealed class GridSortState
    {
        public string? PropertyName { get; set; }
        public bool Descending { get; set; }
        public bool ApplyingSort { get; set; }
    }

    /// <summary>
    /// Weak keys let a closed form's grid be collected without removing its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, GridSortState> SortStates = new();

    public static DataGridView CreateGrid()
    {
        var grid = new DataGridView { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, AutoGenerateColumns=true, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=false, RowHeadersVisible=false, BackgroundColor=SystemColors.Window };
        grid.DataBindingComplete += (_,_)=>
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Sortable columns switch to programmatic mode, so the grid never sorts on its own
                // and the click handler below does the sorting.
                if (column.SortMode != DataGridViewColumnSortMode.NotSortable)
                {
                    column.SortMode=DataGridViewColumnSortMode.Programmatic;
                }
            }

            var state = SortStates.GetValue(grid, _ => new GridSortState());

            if (!state.ApplyingSort && state.PropertyName is not null)
            {
                // Mono drops a DataSource set while DataBindingComplete is still being raised, so
                // the re-sort runs after the event. The bind makes the first row current, so another
                // current row was chosen in between, such as a new session's, and stays current.
                grid.BeginInvoke(new Action(() => ApplySort(grid, state, grid.CurrentRow?.Index > 0)));
            }
        };
        grid.ColumnHeaderMouseClick += (_,args)=>
        {
            var column = grid.Columns[args.ColumnIndex];

            // Columns without a bound property can't be sorted, because ApplySort finds the column
            // and the item property by that name.
            if (column.SortMode == DataGridViewColumnSortMode.NotSortable
                || string.IsNullOrWhiteSpace(column.DataPropertyName))
            {
                return;
            }

            var state = SortStates.GetValue(grid, _ => new GridSortState());
            // Clicking the sorted column again flips the order, and any other column starts
            // ascending. For example, clicking Name, Name, Url gives Name ascending, Name
            // descending, then Url ascending.
            state.Descending = state.PropertyName == column.DataPropertyName && !state.Descending;
            state.PropertyName = column.DataPropertyName;
            ApplySort(grid, state, true);
        };
        return grid;
    }

    private static void ApplySort(DataGridView grid, GridSortState state, bool preserveSelection)
    {
        var sortingColumn = (from candidate in grid.Columns.Cast<DataGridViewColumn>()
                           where candidate.DataPropertyName==state.PropertyName
                           select candidate).FirstOrDefault();

        // No column for the remembered property, or no rows, leaves the grid as bound.
        if (sortingColumn is null || grid.Rows.Count==0)
        {
            return;
        }

        var sortColumnName = sortingColumn.Name;
        var selectedItem = preserveSelection ? grid.CurrentRow?.DataBoundItem : null;
        var selectedColumnName = preserveSelection ? grid.CurrentCell?.OwningColumn?.Name : null;
        var items = (from row in grid.Rows.Cast<DataGridViewRow>()
                    let item=row.DataBoundItem
                    where item is not null
                    select item).ToArray();

        if (items.Length==0)
        {
            return;
        }

        // The property is resolved once from the first item, ignoring case, and read through that
        // descriptor for every item.
        var property = TypeDescriptor.GetProperties(items[0]).Find(state.PropertyName!, ignoreCase:true);

        if (property is null)
        {
            return;
        }

        // OrderBy is stable, so rows with equal values keep their current relative order.
        var sorted = state.Descending
            ? items.OrderByDescending(item=>property.GetValue(item), GridValueComparer.Instance).ToArray()
            : items.OrderBy(item=>property.GetValue(item), GridValueComparer.Instance).ToArray();
        // An array typed to the item's runtime type, rather than object[], lets the grid generate
        // columns from the item's properties again.
        var array = Array.CreateInstance(items[0].GetType(), sorted.Length);
        Array.Copy(sorted, array, sorted.Length);
        // The flag makes the binding handler skip this rebind. The finally block clears it even if
        // binding throws.
        state.ApplyingSort=true;

        try
        {
            grid.DataSource=array;
        }
        finally
        {
            state.ApplyingSort=false;
        }

        var column = (from candidate in grid.Columns.Cast<DataGridViewColumn>()
                      where candidate.Name==sortColumnName
                      select candidate).FirstOrDefault();

        if (column is null)
        {
            return;
        }

        foreach (DataGridViewColumn currentColumn in grid.Columns)
        {
            currentColumn.HeaderCell.SortGlyphDirection=SortOrder.None;
        }

        column.HeaderCell.SortGlyphDirection=state.Descending ? SortOrder.Descending : SortOrder.Ascending;

        if (selectedItem is null)
        {
            return;
        }

        // The remembered item is matched by reference first, then by Equals, for a list holding
        // equal but different instances.
        var targetRow = (from row in grid.Rows.Cast<DataGridViewRow>()
                         where ReferenceEquals(row.DataBoundItem, selectedItem)
                         select row).FirstOrDefault()
                        ?? (from row in grid.Rows.Cast<DataGridViewRow>()
                            where Equals(row.DataBoundItem, selectedItem)
                            select row).FirstOrDefault();

        if (targetRow is null)
        {
            return;
        }

        var targetColumn = selectedColumnName is null
            ? null
            : (from candidate in grid.Columns.Cast<DataGridViewColumn>()
               where candidate.Name==selectedColumnName
               select candidate).FirstOrDefault();
        // The earlier column is reused only when visible, since an invisible column can't hold the
        // current cell. Otherwise the sort column is used.
        var columnIndex = targetColumn?.Visible==true ? targetColumn.Index : column.Index;
        grid.CurrentCell=targetRow.Cells[columnIndex];
    }

    private sealed class GridValueComparer : IComparer<object?>
    {
        public static GridValueComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort first, and strings compare by current culture ignoring case. Comparables of
        /// one type use their own order, and mixed types compare as text. For example, int 2 and
        /// int 10 give 2 first, but int 2 against long 10 compares "2" with "10", so 10 comes
        /// first.
        /// </summary>
        public int Compare(object? left, object? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left is null)
            {
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            if (left is string leftText && right is string rightText)
            {
                return StringComparer.CurrentCultureIgnoreCase.Compare(leftText, rightText);
            }

            if (left.GetType()==right.GetType() && left is IComparable comparable)
            {
                return comparable.CompareTo(right);
            }

            return StringComparer.CurrentCultureIgnoreCase.Compare(Convert.ToString(left), Convert.ToString(right));
        }
    }

    public static Button CreateButton(string label, EventHandler handler) { var b = new Button { Text=label, AutoSize=true, Margin=new Padding(3) }; b.UseVisualStyleBackColor = true; b.Click += handler; return b; }
    /// <summary>
    /// The child joins the parent if it is an MDI container, or the parent's own MDI container
    /// otherwise. With neither, it opens as a separate window.
    /// </summary>
    public static void ShowChild(Form parent, Form child) { var owner = parent.IsMdiContainer ? parent : parent.MdiParent; if (owner is not null) { child.MdiParent = owner; } child.Show(); child.Activate(); }
}
