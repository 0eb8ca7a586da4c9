/*
 * Lays out in code a fixed-size dialog, centred on screen, with three auto-sized labels and an OK
 * button. Populate then fills the labels with a product's name, version and date.
 */
using System.Windows.Forms;

namespace raldeVik
{
    public class FormAbout : Form
    {
        private Label labelProduct;
        private Label labelVersion;
        private Label labelDate;
        private Button buttonOK;

        public FormAbout()
        {
            labelProduct = new Label { Name = "labelProduct", Location = new System.Drawing.Point(12, 12), AutoSize = true };
            labelVersion = new Label { Name = "labelVersion", Location = new System.Drawing.Point(12, 36), AutoSize = true };
            labelDate = new Label { Name = "labelDate", Location = new System.Drawing.Point(12, 60), AutoSize = true };
            // With DialogResult OK, a click closes a modal dialog and returns OK, and AcceptButton
            // makes Enter do the same.
            buttonOK = new Button { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(200, 90) };
            Controls.Add(labelProduct);
            Controls.Add(labelVersion);
            Controls.Add(labelDate);
            Controls.Add(buttonOK);
            AcceptButton = buttonOK;
            ClientSize = new System.Drawing.Size(290, 125);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "FormAbout";
            Text = "Informazioni";
        }

        public void Populate(string ProductName, string ProductVersion, string ProductDate)
        {
            labelProduct.Text = ProductName;
            // The version and the date get a prefix but the name does not, so version "2.1" shows
            // as "Versione 2.1".
            labelVersion.Text = "Versione " + ProductVersion;
            labelDate.Text = "Data " + ProductDate;
        }
    }
}
