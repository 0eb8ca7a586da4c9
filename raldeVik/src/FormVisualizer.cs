namespace raldeVik
{
    public partial class FormVisualizer
    {
        /// <summary>
        /// Imposta l'intervallo della barra di avanzamento e mostra la finestra
        /// </summary>
        public void Populate(int minimum, int maximum)
        {
            progressBar1.Minimum = minimum;
            progressBar1.Maximum = maximum;
            progressBar1.Value = progressBar1.Minimum;
            if (!Visible)
                Show();
            base.Refresh();
        }

        /// <summary>
        /// Mostra il testo e il passo corrente, ridisegnando subito la finestra
        /// </summary>
        public void Refresh(string text, int step)
        {
            textBox1.Text = text;
            if (step > progressBar1.Maximum)
                progressBar1.Maximum = step;
            progressBar1.Value = step < progressBar1.Minimum ? progressBar1.Minimum : step;
            base.Refresh();
        }
    }
}
