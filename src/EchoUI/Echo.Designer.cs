namespace EchoUI
{
    partial class Echo
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.echoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.runOnSystemStartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wideOrbitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enableXMLDebugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lblServer = new System.Windows.Forms.Label();
            this.lblServerStatus = new System.Windows.Forms.Label();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.echoToolStripMenuItem,
            this.wideOrbitToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(304, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // echoToolStripMenuItem
            // 
            this.echoToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.runOnSystemStartToolStripMenuItem,
            this.quitToolStripMenuItem});
            this.echoToolStripMenuItem.Name = "echoToolStripMenuItem";
            this.echoToolStripMenuItem.Size = new System.Drawing.Size(45, 20);
            this.echoToolStripMenuItem.Text = "Echo";
            // 
            // runOnSystemStartToolStripMenuItem
            // 
            this.runOnSystemStartToolStripMenuItem.Name = "runOnSystemStartToolStripMenuItem";
            this.runOnSystemStartToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.runOnSystemStartToolStripMenuItem.Text = "Run on system start";
            this.runOnSystemStartToolStripMenuItem.Click += new System.EventHandler(this.runOnSystemStartToolStripMenuItem_Click);
            // 
            // quitToolStripMenuItem
            // 
            this.quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            this.quitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.quitToolStripMenuItem.Text = "Quit";
            this.quitToolStripMenuItem.Click += new System.EventHandler(this.quitToolStripMenuItem_Click);
            // 
            // wideOrbitToolStripMenuItem
            // 
            this.wideOrbitToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.enableXMLDebugToolStripMenuItem});
            this.wideOrbitToolStripMenuItem.Name = "wideOrbitToolStripMenuItem";
            this.wideOrbitToolStripMenuItem.Size = new System.Drawing.Size(72, 20);
            this.wideOrbitToolStripMenuItem.Text = "WideOrbit";
            this.wideOrbitToolStripMenuItem.Visible = false;
            // 
            // enableXMLDebugToolStripMenuItem
            // 
            this.enableXMLDebugToolStripMenuItem.Name = "enableXMLDebugToolStripMenuItem";
            this.enableXMLDebugToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.enableXMLDebugToolStripMenuItem.Text = "Enable XML Debug";
            this.enableXMLDebugToolStripMenuItem.Click += new System.EventHandler(this.enableXMLDebugToolStripMenuItem_Click);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(12, 40);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(87, 13);
            this.lblServer.TabIndex = 1;
            this.lblServer.Text = "RENRONOR server:";
            // 
            // lblServerStatus
            // 
            this.lblServerStatus.AutoSize = true;
            this.lblServerStatus.Location = new System.Drawing.Point(130, 40);
            this.lblServerStatus.Name = "lblServerStatus";
            this.lblServerStatus.Size = new System.Drawing.Size(16, 13);
            this.lblServerStatus.TabIndex = 2;
            this.lblServerStatus.Text = "...";
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = System.Drawing.SystemIcons.Application;
            this.notifyIcon1.Text = "RENRONOR.Echo";
            this.notifyIcon1.Visible = true;
            // 
            // Echo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(304, 71);
            this.Controls.Add(this.lblServerStatus);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Echo";
            this.Text = "RENRONOR.Echo";
            this.Load += new System.EventHandler(this.Echo_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem echoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem runOnSystemStartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem quitToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem wideOrbitToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem enableXMLDebugToolStripMenuItem;
        private System.Windows.Forms.Label lblServer;
        internal System.Windows.Forms.Label lblServerStatus;
        internal System.Windows.Forms.NotifyIcon notifyIcon1;
    }
}
