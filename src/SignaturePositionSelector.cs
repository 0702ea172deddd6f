/*
 * A dialog for picking a page and a stamp position on a blank sheet drawn at 0.75 of the PDF page
 * size. The constructor reads every page size once. MostrarPagina resizes the sheet and reapplies
 * the position so it is clamped again. Clicks move the stamp and Paint draws it. ImagePointToPDF
 * turns the stamp's lower-left corner back into PDF points, flipping the Y axis.
 */
using AssinadorDigital.Utils;
using iTextSharp.text.pdf;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AssinadorWF
{
    /// <summary>
    /// Escolha da página e do lugar do carimbo. Não há renderizador de PDF: cada página
    /// aparece como uma folha em branco do tamanho dela.
    /// </summary>
    public class SignaturePositionSelector : Form
    {
        /// <summary>
        /// Screen pixels per PDF point. A Letter page of 612x792 points shows as 459x594.
        /// </summary>
        private const float Escala = 0.75f;
        private const int Margem = 36;
        /// <summary>
        /// The stamp in pixels: 200x70 points gives 150x52.5, which Ceiling makes 150x53.
        /// </summary>
        private static readonly Size Carimbo = Size.Ceiling(new SizeF(DigitalSigner.LarguraCarimbo * Escala, DigitalSigner.AlturaCarimbo * Escala));

        private readonly SizeF[] paginas;
        /// <summary>
        /// The stamp's lower-left corner in picture coordinates, where Y grows downward, so Y is
        /// the stamp's bottom edge.
        /// </summary>
        private Point stampPosition;

        private Label lblPagina;
        private NumericUpDown numPagina;
        private Panel pnlPagina;
        private PictureBox picPagina;
        private Button btnOK;

        public SignaturePositionSelector(string pdfPath)
        {
            using (var reader = new PdfReader(pdfPath))
            {
                paginas = new SizeF[reader.NumberOfPages];
                for (int i = 0; i < paginas.Length; i++)
                {
                    var tamanho = reader.GetPageSize(i + 1);
                    paginas[i] = new SizeF(tamanho.Width * Escala, tamanho.Height * Escala);
                }
            }
            InitializeComponent();
            // Value stays at the Minimum of 1, so ValueChanged does not fire and the first page is
            // shown explicitly on the next line.
            numPagina.Maximum = paginas.Length;
            MostrarPagina();
            // Default margin of 36 points is 27 pixels from the left and bottom, which
            // ImagePointToPDF turns back into (36, 36).
            StampPosition = new Point((int)Math.Round(Margem * Escala), picPagina.Height - (int)Math.Round(Margem * Escala));
        }

        public int SignaturePage
        {
            get { return (int)numPagina.Value; }
        }

        public Point StampPosition
        {
            get { return stampPosition; }
            // Clamps X to 0..Width-150 and Y to 53..Height, so the whole stamp stays on the sheet;
            // if the sheet is narrower than the stamp, X becomes 0.
            private set
            {
                // O carimbo fica inteiro dentro da folha
                stampPosition = new Point(
                    Math.Max(0, Math.Min(value.X, picPagina.Width - Carimbo.Width)),
                    Math.Min(picPagina.Height, Math.Max(value.Y, Carimbo.Height)));
                picPagina.Invalidate();
            }
        }

        public Point ImagePointToPDF(Point imagePoint)
        {
            // Undoes the scale and flips Y. For example, (150, 300) on a 594-pixel-high sheet
            // gives (200, (594-300)/0.75) = (200, 392).
            return new Point((int)Math.Round(imagePoint.X / Escala), (int)Math.Round((picPagina.Height - imagePoint.Y) / Escala));
        }

        private void MostrarPagina()
        {
            // The page number starts at 1, so it is shifted to index the array.
            picPagina.Size = Size.Round(paginas[SignaturePage - 1]);
            // Reassigning re-clamps the old position against the new sheet size, for example when
            // switching to a smaller page.
            StampPosition = stampPosition;
        }

        private void numPagina_ValueChanged(object sender, EventArgs e)
        {
            MostrarPagina();
        }

        private void picPagina_MouseClick(object sender, MouseEventArgs e)
        {
            StampPosition = e.Location;
        }

        private void picPagina_Paint(object sender, PaintEventArgs e)
        {
            // The rectangle's top is Y minus the stamp height, because the position is the
            // bottom-left corner.
            var carimbo = new Rectangle(new Point(StampPosition.X, StampPosition.Y - Carimbo.Height), Carimbo);
            e.Graphics.FillRectangle(Brushes.LightSteelBlue, carimbo);
            e.Graphics.DrawRectangle(Pens.SteelBlue, carimbo);
            e.Graphics.DrawString("Assinatura digital", Font, Brushes.Black, carimbo.X + 4, carimbo.Y + 4);
        }

        private void InitializeComponent()
        {
            this.lblPagina = new Label();
            this.numPagina = new NumericUpDown();
            this.pnlPagina = new Panel();
            this.picPagina = new PictureBox();
            this.btnOK = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.numPagina)).BeginInit();
            this.pnlPagina.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblPagina
            // 
            this.lblPagina.AutoSize = true;
            this.lblPagina.Location = new Point(12, 15);
            this.lblPagina.Name = "lblPagina";
            this.lblPagina.Text = "Página:";
            // 
            // numPagina
            // 
            this.numPagina.Location = new Point(70, 12);
            this.numPagina.Minimum = 1;
            this.numPagina.Name = "numPagina";
            this.numPagina.Size = new Size(60, 22);
            this.numPagina.TabIndex = 0;
            this.numPagina.ValueChanged += new EventHandler(this.numPagina_ValueChanged);
            // 
            // pnlPagina
            // 
            this.pnlPagina.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlPagina.AutoScroll = true;
            this.pnlPagina.BackColor = Color.Gray;
            this.pnlPagina.Controls.Add(this.picPagina);
            this.pnlPagina.Location = new Point(12, 44);
            this.pnlPagina.Name = "pnlPagina";
            this.pnlPagina.Size = new Size(476, 650);
            // 
            // picPagina
            // 
            this.picPagina.BackColor = Color.White;
            this.picPagina.Cursor = Cursors.Cross;
            this.picPagina.Location = new Point(5, 5);
            this.picPagina.Name = "picPagina";
            this.picPagina.MouseClick += new MouseEventHandler(this.picPagina_MouseClick);
            this.picPagina.Paint += new PaintEventHandler(this.picPagina_Paint);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(398, 9);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(90, 28);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // SignaturePositionSelector
            // 
            this.AcceptButton = this.btnOK;
            this.ClientSize = new Size(500, 706);
            this.Controls.Add(this.lblPagina);
            this.Controls.Add(this.numPagina);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.pnlPagina);
            this.Font = new Font("Calibri", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "SignaturePositionSelector";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Posicionar carimbo";
            ((System.ComponentModel.ISupportInitialize)(this.numPagina)).EndInit();
            this.pnlPagina.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
