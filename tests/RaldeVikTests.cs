/*
 * Drives two draneZa and raldeVik forms directly. The progress visualizer is populated, stepped
 * and read back through its named controls. The about box is modal, so it is opened inside
 * Dialogs.Run, whose handler reads the three labels and clicks OK.
 */
using System.Windows.Forms;
using draneZa;
using raldeVik;
using Xunit;

namespace Tests
{
    public class RaldeVikTests
    {
        [Fact]
        public void Visualizer_shows_progress_and_accepts_ZProxy_steps()
        {
            using (var fv = new FormVisualizer())
            {
                // After four Refresh calls the bar must read 4 and the text box only the last
                // label, so each call replaces the text rather than appending to it.
                fv.Populate(1, 0);
                for (int step = 1; step <= 4; step++)
                    fv.Refresh("Passo " + step, step);
                Assert.True(fv.Visible);
                Assert.Equal("Passo 4", Dialogs.Control<TextBox>(fv, "textBox1").Text);
                Assert.Equal(4, Dialogs.Control<ProgressBar>(fv, "progressBar1").Value);
                fv.Close();
            }
        }

        [Fact]
        public void ShowAbout_shows_product_and_closes_on_OK()
        {
            string shown = null;
            // The handler runs from the polling timer while ShowAbout blocks; clicking OK is what
            // lets the call return.
            Dialogs.Run(() => GeneralPurpose.ShowAbout("solleDex", "1.2.3", "01/12/2026"), form =>
            {
                shown = Dialogs.Control<Label>(form, "labelProduct").Text + " " + Dialogs.Control<Label>(form, "labelVersion").Text + " " + Dialogs.Control<Label>(form, "labelDate").Text;
                Dialogs.Control<Button>(form, "buttonOK").PerformClick();
            });
            Assert.Equal("solleDex Versione 1.2.3 Data 01/12/2026", shown);
        }
    }
}
