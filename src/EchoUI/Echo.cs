using System;
using System.Reflection;
using System.Windows.Forms;

namespace EchoUI
{
    public partial class Echo : Form
    {
        public static Echo EchoDialog;

        private delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object value);

        public Echo()
        {
            InitializeComponent();
            EchoDialog = this;
        }

        /// <summary>
        /// Sets a property of a control from any thread, through Invoke when the control's
        /// thread is another.
        /// </summary>
        public static void SetControlPropertyThreadSafe(Control control, string propertyName, object value)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new SetControlPropertyThreadSafeDelegate(SetControlPropertyThreadSafe), new object[] { control, propertyName, value });
            }
            else
            {
                control.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, control, new object[] { value });
            }
        }

        private void Echo_Load(object sender, EventArgs e)
        {
            global::Echo.Program.StartEcho();
        }

        private void runOnSystemStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            global::Echo.Program.RunOnStartup();
        }

        private void enableXMLDebugToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GARVEVEX.Station.config.DebugXML = !GARVEVEX.Station.config.DebugXML;
            enableXMLDebugToolStripMenuItem.Checked = GARVEVEX.Station.config.DebugXML;
        }

        private void quitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            notifyIcon1.Visible = false;
            Environment.Exit(0);
        }
    }
}
