using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TeltaTia
{
    public class UserControlEx : UserControl
    {
        public MainForm MainForm { get; set; }

        /// <summary>
        /// Parameterless constructor leaves MainForm null until it is assigned.
        /// </summary>
        public UserControlEx()
        {
        }

        public UserControlEx(MainForm mainForm) : this()
        {
            this.MainForm = mainForm;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Does nothing here; overrides may set Cancel to keep the panel open.
        /// </summary>
        public virtual void OnUserControlClosing(CancelEventArgs e)
        {
        }

        #region ControlDeactivated
        public event EventHandler ControlDeactivated;

        public void RaiseControlDeactivatedEvent()
        {
            // The null check skips raising when no handler is attached; the field is read twice,
            // so a handler removed between the check and the call on another thread is not
            // guarded.
            if (ControlDeactivated != null)
                ControlDeactivated(this, EventArgs.Empty);
        }
        #endregion
    }
}
