using System.Windows.Forms;

namespace TeltaTia
{
    partial class MenuDataGridView
    {
        #region Properties

        public DataGridMenuItem[] Items
        {
            get
            {
                return this.DataSource as DataGridMenuItem[];
            }
            set
            {
                this.DataSource = value;
            }
        }

        public DataGridMenuItem SelectedItem
        {
            get
            {
                if(this.SelectedRows.Count == 0)
                {
                    return null;
                }

                return this.SelectedRows[0].DataBoundItem as DataGridMenuItem;
            }
            set
            {
                this.ClearSelection();

                if(value == null || this.Items == null) { return; }

                foreach(DataGridViewRow row in this.Rows)
                {
                    if(row.DataBoundItem == value)
                    {
                        this.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }

        public DataGridViewRow SelectedRow
        {
            get
            {
                if(this.SelectedRows.Count == 0)
                {
                    return null;
                }

                return this.SelectedRows[0];
            }
            set
            {
                this.ClearSelection();

                foreach(DataGridViewRow row in this.Rows)
                {
                    if(row == value)
                    {
                        this.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }

        public DataGridMenuItem PrevSelectedItem
        {
            get
            {
                if(this.PrevSelectedRow == null)
                {
                    return null;
                }

                return this.PrevSelectedRow.DataBoundItem as DataGridMenuItem;
            }
        }

        public DataGridViewRow PrevSelectedRow
        {
            get;
            set;
        }

        #endregion
    }
}
