/*
 * A small modal dialog that, once shown, runs SheetRefresh.Go with bShowEsito and then closes
 * itself, so ShowDialog returns only after the refresh ends.
 */
using System;
using System.Windows.Forms;
using solleDex;

namespace drareLor_Message
{
    /// <summary>
    /// Finestra modale che, appena mostrata, esegue il Refresh del foglio attivo e si chiude.
    /// </summary>
    public class RefreshForm : Form
    {
        /// <summary>
        /// Set before the form is shown, because OnShown passes it to SheetRefresh.Go.
        /// </summary>
        public bool bShowEsito;

        public RefreshForm()
        {
            Controls.Add(new Label { Text = "Refresh in corso ...", AutoSize = true, Location = new System.Drawing.Point(12, 12) });
            ClientSize = new System.Drawing.Size(220, 40);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "RefreshForm";
            Text = "Refresh";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs synchronously on the UI thread, so the label stays on screen until the refresh
            // returns.
            SheetRefresh.Go(bShowEsito);
            Close();
        }
    }
}
