/*
 * Tests for signing and stamp placement: certificate listing, a visible PDF signature on a chosen
 * page and rectangle that is then signed again, CMS signing of a plain file, the form's validation
 * messages, and the selector's conversion of a click into a PDF point.
 */
using AssinadorDigital.Utils;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace AssinadorWF.Tests
{
    public class AssinaturaTests
    {
        private static string NovoPdf(params iTextSharp.text.Rectangle[] paginas)
        {
            // Each PDF gets its own temp folder, since SignPDF writes its output beside the input.
            var caminho = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "doc.pdf");
            Pdf.Criar(caminho, paginas);
            return caminho;
        }

        [Fact]
        public void Certificados_ListaOCertificadoComChavePeloNome()
        {
            Certificado.Importar();
            Assert.Contains(Certificado.Nome, CertificateUtils.GetCertificates());
        }

        [Fact]
        public void SignPDF_AssinaNaPaginaENoLugarPedidosComCodigoESenhaNoCarimbo()
        {
            Certificado.Importar();
            var signer = new DigitalSigner { SignatureLLX = 300, SignatureLLY = 700, SignaturePage = 2 };
            var passos = 0;
            // Counts progress events; the test only requires at least one.
            signer.ReportSigningProgress += (s, mensagem) => passos++;

            // Arguments in order: silent signing, origin "gdl", user "maria", code and password,
            // which should all appear in the stamp text.
            var pdf = signer.SignPDF(NovoPdf(PageSize.A4, PageSize.A4), Certificado.Nome, "relatorio.pdf", true, "gdl", "maria", "CODIGO123456", "SENHA1");

            Assert.True(passos > 0);
            using (var reader = new PdfReader(pdf))
            {
                var nome = reader.AcroFields.GetSignatureNames().Single();
                Assert.True(reader.AcroFields.VerifySignature(nome).Verify());
                // Field positions are page, llx, lly, urx, ury: here 2, 300, 700, 500 and 770.
                Assert.Equal(new float[] { 2, 300, 700, 300 + DigitalSigner.LarguraCarimbo, 700 + DigitalSigner.AlturaCarimbo }, reader.AcroFields.GetFieldPositions(nome));
                // Every stream object in the file is decoded as Windows-1252 to find the stamp's
                // appearance text.
                var textos = Enumerable.Range(1, reader.XrefSize - 1).Select(reader.GetPdfObject).OfType<PrStream>()
                    .Select(s => Encoding.GetEncoding(1252).GetString(PdfReader.GetStreamBytes(s)));
                Assert.Contains(textos, t => t.Contains("maria") && t.Contains("CODIGO123456") && t.Contains("SENHA1"));
            }
            // Signs the already signed file under a different output name. Append mode keeps the
            // first signature valid, so both verify and exactly two are present.
            using (var reader = new PdfReader(signer.SignPDF(pdf, Certificado.Nome, "segunda.pdf", true, "gdl", "", "", "")))
            {
                Assert.Equal(2, reader.AcroFields.GetSignatureNames().Count);
                Assert.All(reader.AcroFields.GetSignatureNames(), nome => Assert.True(reader.AcroFields.VerifySignature(nome).Verify()));
            }
        }

        [Fact]
        public void SignFile_AssinaComOConteudoDentro()
        {
            Certificado.Importar();
            var arquivo = Path.GetTempFileName();
            File.WriteAllText(arquivo, "texto de teste");

            var cms = new SignedCms();
            // detached false embeds the content, so the text can be read back from ContentInfo.
            cms.Decode(DigitalSigner.SignFile(arquivo, Certificado.Nome, false));

            // True checks only the signature value, not the certificate chain, since the test
            // certificate is not trusted.
            cms.CheckSignature(true);
            Assert.Equal("texto de teste", Encoding.ASCII.GetString(cms.ContentInfo.Content));
            Assert.Equal(Certificado.Nome, cms.SignerInfos[0].Certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
        }

        [Fact]
        public void Assinar_SemNomeDoArquivoOuSemCertificado_MostraOErro()
        {
            // Without filename the form reports the missing name; "try again" returns it to the
            // default panel.
            using (var tela = new Tela(Servidor.Link("documento.pdf", "client=gdl")))
            {
                tela.Esperar(() => tela.Status == "Arquivo é do tipo PDF." && tela.Controle<Panel>("pnlDefault").Visible);
                tela.Clicar("btnAssinar");
                tela.Esperar(() => tela.Status == "Nome do arquivo não informado.");

                tela.Clicar("btnTentarNovamente");
                Assert.True(tela.Controle<Panel>("pnlDefault").Visible);
            }
            using (var tela = new Tela(Servidor.Link("documento.pdf", "filename=doc.pdf&client=gdl")))
            {
                tela.Esperar(() => tela.Status == "Arquivo é do tipo PDF." && tela.Controle<Panel>("pnlDefault").Visible);
                // Empties the certificate list so that the certificate check is the one that
                // fails.
                tela.Em(() => { tela.Controle<ComboBox>("cmbCertificado").Items.Clear(); return true; });
                tela.Clicar("btnAssinar");
                tela.Esperar(() => tela.Status == "É necessário selecionar um Certificado ou Token.");
            }
        }

        [Fact]
        public void PosicaoDoCarimbo_PaginaEscolhidaECliqueViramPontoDoPdf()
        {
            var pdf = NovoPdf(PageSize.A4, PageSize.Letter);
            // The selector is built on the UI thread, where its controls must live.
            var pontos = Tela.NaTela(() =>
            {
                using (var selector = new SignaturePositionSelector(pdf))
                {
                    // Captured before any change: page 1 and the default point.
                    var padrao = new object[] { selector.SignaturePage, selector.ImagePointToPDF(selector.StampPosition) };
                    ((NumericUpDown)selector.Controls.Find("numPagina", true)[0]).Value = 2;
                    var pagina = selector.Controls.Find("picPagina", true)[0];
                    // Raises MouseClick through the protected OnMouseClick, as a real left click
                    // at (150, 300) would.
                    typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(pagina, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 150, 300, 0) });
                    return padrao.Concat(new object[] { pagina.Size, selector.SignaturePage, selector.ImagePointToPDF(selector.StampPosition) }).ToArray();
                }
            });

            // Letter is 612x792 points, which at 0.75 gives 459x594; the click (150, 300) becomes
            // (150/0.75, (594-300)/0.75) = (200, 392).
            Assert.Equal(new object[] { 1, new Point(36, 36), new Size(459, 594), 2, new Point(200, 392) }, pontos);
        }
    }
}
