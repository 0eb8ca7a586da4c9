namespace raldeVik
{
    public partial class FormVisualizer : System.Windows.Forms.Form
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public FormVisualizer()
        {
            // This call is required by the designer.
            InitializeComponent();
        }



        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            labelInElabor = new System.Windows.Forms.Label();
            textBox1 = new System.Windows.Forms.TextBox();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            SuspendLayout();
            // 
            // labelInElabor
            // 
            labelInElabor.AutoSize = true;
            labelInElabor.Location = new System.Drawing.Point(1, 9);
            labelInElabor.Name = "labelInElabor";
            labelInElabor.Size = new System.Drawing.Size(90, 13);
            labelInElabor.TabIndex = 0;
            labelInElabor.Text = "in elaborazione ...";
            labelInElabor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // textBox1
            // 
            textBox1.Location = new System.Drawing.Point(97, 9);
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(403, 20);
            textBox1.TabIndex = 1;
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(4, 38);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(496, 15);
            progressBar1.TabIndex = 2;
            // 
            // FormVisualizer
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(512, 60);
            Controls.Add(progressBar1);
            Controls.Add(textBox1);
            Controls.Add(labelInElabor);
            Name = "FormVisualizer";
            Text = "Visualizer";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelInElabor;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
