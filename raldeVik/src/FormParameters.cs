/*
 * Shows a caller's grid of method parameters in a fixed dialog. DataGridViewPopulate names the
 * method and places that grid on the form. After the dialog closes, DataGridViewGet hands the same
 * grid back with the values typed into it. OK closes with DialogResult.OK and Annulla with Abort.
 */
using System.Windows.Forms;

namespace raldeVik
{
    public class FormParameters : Form
    {
        private Label labelMethod;
        private DataGridView dataGridView1;
        private Button buttonOK;
        private Button buttonAnnulla;

        public FormParameters()
        {
            labelMethod = new Label { Name = "labelMethod", Location = new System.Drawing.Point(12, 9), AutoSize = true };
            buttonOK = new Button { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(316, 230) };
            // Escape does nothing, because no CancelButton is set.
            buttonAnnulla = new Button { Name = "buttonAnnulla", Text = "Annulla", DialogResult = DialogResult.Abort, Location = new System.Drawing.Point(397, 230) };
            Controls.Add(labelMethod);
            Controls.Add(buttonOK);
            Controls.Add(buttonAnnulla);
            AcceptButton = buttonOK;
            ClientSize = new System.Drawing.Size(484, 265);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "FormParameters";
            Text = "Parametri";
        }

        /// <summary>
        /// Mostra il nome del metodo e la griglia dei parametri (Nome, Valore, Tipo): solo Valore è modificabile
        /// </summary>
        public void DataGridViewPopulate(string methodName, DataGridView dgv)
        {
            labelMethod.Text = methodName;
            // The caller's own grid object is placed on the form, so values typed in the dialog
            // land in its rows.
            dataGridView1 = dgv;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            // The grid needs at least three columns, or index 2 throws
            // ArgumentOutOfRangeException.
            dataGridView1.Columns[0].ReadOnly = true;
            dataGridView1.Columns[2].ReadOnly = true;
            dataGridView1.Location = new System.Drawing.Point(12, 30);
            dataGridView1.Size = new System.Drawing.Size(460, 190);
            Controls.Add(dataGridView1);
        }

        /// <summary>
        /// Restituisce la griglia con i valori digitati
        /// </summary>
        public DataGridView DataGridViewGet()
        {
            // Commits a cell that is still being edited when OK is pressed. If
            // DataGridViewPopulate has not been called first, dataGridView1 is null and this
            // throws.
            dataGridView1.EndEdit();
            return dataGridView1;
        }
    }
}
