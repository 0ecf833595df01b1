/*
 * A Windows Forms user control with designer-style setup: a 500 by 650 starting size that grows
 * and shrinks with its contents, and font-based scaling.
 */
using System.Windows.Forms;

namespace Ralmevik.Core.WebBrowser
{
    public partial class RalmevikUserControl : UserControl
    {
        private System.ComponentModel.IContainer components;

        public RalmevikUserControl()
        {
            InitializeComponent();
        }

        private void pnlMain_Paint(object sender, PaintEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            // components may be null, since nothing here assigns it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RalmevikUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Name = "RalmevikUserControl";
            this.Size = new System.Drawing.Size(500, 650);
            this.ResumeLayout(false);
        }
    }
}
