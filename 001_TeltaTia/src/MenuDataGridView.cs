/*
 * Shows an array of DataGridMenuItem as a two-column menu grid of icon and text, and keeps the
 * selection off disabled items. Binding a source rebuilds the columns and greys disabled rows.
 * Each selection change either records the selected row in PrevSelectedRow or, if it lands on a
 * disabled item, moves the selection back to that row or to the first enabled one. EnableRow and
 * DisableRow change a row's colour and its item's flag together and raise RowEnabled or
 * RowDisabled. The overloads that take a row forward its Index.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TeltaTia
{
    /// <summary>
    /// Menu bar 
    /// </summary>
    public partial class MenuDataGridView : DataGridView
    {
        /// <summary>
        /// Initializes a new instance of the MenuDataGridView
        /// </summary>
        public MenuDataGridView()
        {
            // Columns are built by hand in OnDataSourceChanged, so automatic generation is off to
            // keep other item properties from getting columns of their own.
            this.AutoGenerateColumns = false;
        }

        protected override void OnDataSourceChanged(System.EventArgs e)
        {
            base.OnDataSourceChanged(e);

            // Clearing first means a rebind never stacks columns, and DataPropertyName ties each
            // column to the DataGridMenuItem property of the same name.
            this.Columns.Clear();
            this.Columns.Add(new DataGridViewImageColumn() { Name = "Image", DataPropertyName = "Image", ReadOnly = true });
            this.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Text", DataPropertyName = "Text", ReadOnly = true });
            this.Columns["Image"].Width = 44;
            this.Columns["Image"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // The last column is Text, so it takes whatever width the 44-pixel image column
            // leaves.
            this.Columns[this.Columns.Count - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            DataGridMenuItem item;
            foreach(DataGridViewRow row in Rows)
            {
                item = row.DataBoundItem as DataGridMenuItem;

                if(!item.Enabled)
                {
                    row.DefaultCellStyle.ForeColor = Color.Gray;
                }
            }
        }

        protected override void OnSelectionChanged(System.EventArgs e)
        {
            base.OnSelectionChanged(e);

            if(this.SelectedItem != null && !this.SelectedItem.Enabled)
            {
                // With no remembered row, as when a disabled item is the first selection after
                // binding, the first enabled row becomes the fallback. If no row is enabled, the
                // selection stays where it is.
                if(this.PrevSelectedRow == null)
                {
                    DataGridMenuItem item;
                    foreach(DataGridViewRow row in Rows)
                    {
                        item = row.DataBoundItem as DataGridMenuItem;
                        if(item != null && item.Enabled)
                        {
                            this.PrevSelectedRow = row;
                            break;
                        }
                    }
                }
                
                if(this.PrevSelectedRow != null)
                {
                    // The selection is cleared first, so with multi-select on the disabled row
                    // does not stay selected. Clearing raises SelectionChanged, which resets
                    // PrevSelectedRow, so the row is kept aside. Setting Selected raises it again;
                    // that pass sees an enabled item and records it as PrevSelectedRow.
                    DataGridViewRow fallback = this.PrevSelectedRow;
                    this.ClearSelection();
                    fallback.Selected = true;
                }
            }
            else
            {
                // An enabled or empty selection is remembered, so a later click on a disabled row
                // can return to it. SelectedRow gives null when nothing is selected.
                this.PrevSelectedRow = this.SelectedRow;
            }
        }

        #region Events

        public event EventHandler<DataGridViewRowEventArgs> RowEnabled;

        public event EventHandler<DataGridViewRowEventArgs> RowDisabled;

        #endregion

        #region Methods

        public void EnableRow(int rowIndex)
        {
            if(rowIndex < 0 || rowIndex >= Rows.Count) { return; }

            DataGridViewRow row = Rows[rowIndex];
            // The colour changes even when the row holds no DataGridMenuItem; only the flag and
            // the event need one.
            row.DefaultCellStyle.ForeColor = Color.Black;

            DataGridMenuItem item = row.DataBoundItem as DataGridMenuItem;
            if(item == null) { return; }

            item.Enabled = true;

            if(RowEnabled != null)
            {
                RowEnabled(this, new DataGridViewRowEventArgs(row));
            }
        }

        public void EnableRow(DataGridViewRow row)
        {
            if(row == null) { return; }
            EnableRow(row.Index);
        }

        public void DisableRow(int rowIndex)
        {
            if(rowIndex < 0 || rowIndex >= Rows.Count) { return; }

            DataGridViewRow row = Rows[rowIndex];
            row.DefaultCellStyle.ForeColor = Color.Gray;

            DataGridMenuItem item = row.DataBoundItem as DataGridMenuItem;
            if(item == null) { return; }

            item.Enabled = false;

            if(RowDisabled != null)
            {
                RowDisabled(this, new DataGridViewRowEventArgs(row));
            }
        }

        public void DisableRow(DataGridViewRow row)
        {
            if(row == null) { return; }
            DisableRow(row.Index);
        }

        public void SelectRow(int rowIndex)
        {
            // Selection is cleared before the range check, so an out-of-range index such as -1
            // leaves nothing selected.
            this.ClearSelection();

            if(rowIndex < 0 || rowIndex >= Rows.Count) { return; }

            DataGridViewRow row = Rows[rowIndex];
            // Moving CurrentCell raises SelectionChanged, so selecting a disabled row is
            // redirected by OnSelectionChanged.
            this.CurrentCell = row.Cells[0];
        }

        public void SelectRow(DataGridViewRow row)
        {
            if(row == null) { return; }
            SelectRow(row.Index);
        }
        #endregion
    }
}
