/*
 * Modal dialog for choosing the server. The combo box is filled from the stored list. OK connects
 * to the typed or chosen address and saves it only when the connection succeeds. Remove passes the
 * box's text on for deletion and refreshes the list. ShowModalDialog is the entry point that loads
 * the list before blocking in ShowDialog. Enter triggers OK, and Escape or Cancel closes the
 * dialog without connecting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Ralmevik.Core.Forms;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.Connection
{
    /// <summary>
    /// Lets the user pick, add or remove the Ralmevik server. The list is the one that
    /// RalmevikServerAddressUtils keeps; an address is stored and made active only once the server
    /// answers the connection test.
    /// </summary>
    public class ConnectionDialog : GenericForm
    {
        private ApplicationManager appManager;
        private Label lblServerAddress;
        private ComboBox cmbServerAddress;
        private Button btnRemove;
        private Button btnOk;
        private Button btnCancel;

        public ConnectionDialog()
        {
            appManager = ApplicationManager.GetInstance();
            // appManager is set first because InitializeComponent reads the OK and Cancel labels
            // through it.
            InitializeComponent();
        }

        public void ShowModalDialog(string title, int width, int height)
        {
            Text = title;
            Size = new Size(width, height);
            LoadServerAddresses();
            ShowDialog();
        }

        /// <summary>
        /// Items are in the URL form of GetServerURLFromElement, which RemoveServerAddress takes;
        /// the active server comes first.
        /// </summary>
        private void LoadServerAddresses()
        {
            cmbServerAddress.Items.Clear();
            foreach (XElement serverElement in RalmevikServerAddressUtils.GetAllServerAddresses())
            {
                cmbServerAddress.Items.Add(RalmevikServerAddressUtils.GetServerURLFromElement(serverElement));
            }
            if (cmbServerAddress.Items.Count > 0)
            {
                // An empty list leaves the box blank, so OK does nothing until an address is
                // typed.
                cmbServerAddress.SelectedIndex = 0;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (HideAccelIsSet())
            {
                ClearHideAccel();
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string serverAddress = cmbServerAddress.Text.Trim();
            if (string.IsNullOrEmpty(serverAddress))
            {
                // Blank or whitespace-only input returns silently, and the dialog stays open.
                return;
            }

            RalmevikServiceManager ralmevikServiceManager = RalmevikServiceManager.GetInstance();
            if (ralmevikServiceManager.Connect(serverAddress))
            {
                RalmevikServerAddressUtils.AddOrUpdateServerAddress(serverAddress, false);
                // The menu is loaded again, from the new server, the next time it opens.
                ralmevikServiceManager.IsMenuLoaded = false;
                // The dialog closes only after a successful connect; a failure shows a message and
                // keeps the dialog open for another try.
                Close();
            }
            else
            {
                MessageBoxUtils.Show(appManager.GetLanguageStringValue("messages.connectionFailed"), MessageBoxButtons.OK);
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // The trimmed box text is passed as it is, so a typed address must be in the same URL
            // form as the loaded items; the reload then shows the list as it stands.
            RalmevikServerAddressUtils.RemoveServerAddress(cmbServerAddress.Text.Trim());
            LoadServerAddresses();
        }

        private void InitializeComponent()
        {
            this.lblServerAddress = new Label();
            this.cmbServerAddress = new ComboBox();
            this.btnRemove = new Button();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblServerAddress
            // 
            this.lblServerAddress.AutoSize = true;
            this.lblServerAddress.Location = new Point(12, 15);
            this.lblServerAddress.Text = "Server address:";
            // 
            // cmbServerAddress
            // 
            this.cmbServerAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cmbServerAddress.Location = new Point(12, 35);
            this.cmbServerAddress.Size = new Size(360, 21);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnRemove.Location = new Point(135, 130);
            this.btnRemove.Size = new Size(75, 23);
            this.btnRemove.Text = "&Remove";
            this.btnRemove.Click += new EventHandler(this.btnRemove_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.Location = new Point(216, 130);
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.Text = appManager.GetButtonLanguageStringValue("messageBox.ok");
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(297, 130);
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.Text = appManager.GetButtonLanguageStringValue("messageBox.cancel");
            // 
            // ConnectionDialog
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(384, 174);
            this.Controls.Add(this.lblServerAddress);
            this.Controls.Add(this.cmbServerAddress);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
