/*
 * Holds one row of a MenuDataGridView: an image and text shown in its two columns, a control type
 * or instance, and an Enabled flag that starts true and greys the row when false.
 */
using System;
using System.Drawing;

namespace TeltaTia
{
    /// <summary>
    /// datagrid menu 
    /// </summary>
    public class DataGridMenuItem
    {
        public DataGridMenuItem()
        {
            Enabled = true;
        }

        public Image Image
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public Type UserControlType
        {
            get;
            set;
        }

        public UserControlEx UserControl
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }
    }
}
