/*
 * End-to-end tests of the upload flow through MainForm against the stub server. One test covers a
 * successful sign-and-upload and checks the posted fields and the file afterwards. The other
 * covers an unreachable upload URL, which is retried and reported.
 */
using AssinadorDigital.Utils;
using iTextSharp.text.pdf;
using System.IO;
using System.Linq;
using Xunit;

namespace AssinadorWF.Tests
{
    public class EnvioTests
    {
        [Fact]
        public void TipoTrue_AssinaComCodigoESenhaEEnviaAoServidor()
        {
            // upload_url points back at the stub server, which stores the received file under its
            // filename and the form fields beside it as JSON.
            var link = Servidor.Link("documento.pdf", "filename=enviado.pdf&client=gdl&usuario=maria&tipo=true&upload_url=" + Servidor.Url);
            using (var tela = new Tela(link))
            {
                tela.Esperar(() => tela.Status == "Arquivo é do tipo PDF." && tela.Controle<System.Windows.Forms.Panel>("pnlDefault").Visible);
                tela.Clicar("btnAssinar");
                tela.Esperar(() => tela.Log.Contains("Assinado e carregado para o GDL com sucesso."));
            }

            var campos = File.ReadAllText(Path.Combine(Servidor.Pasta, "enviado.pdf.campos.json"));
            // The generated code has 12 characters and the password 6, both drawn from the
            // alphanumeric set; if there is no match, the group is empty and NotEmpty fails.
            var codigo = System.Text.RegularExpressions.Regex.Match(campos, "\"codigo\": \"([A-Za-z0-9]{12})\"").Groups[1].Value;
            var senha = System.Text.RegularExpressions.Regex.Match(campos, "\"senha\": \"([A-Za-z0-9]{6})\"").Groups[1].Value;
            Assert.Contains("\"chave\": \"ABC123\"", campos);
            Assert.Contains("\"usuario\": \"maria\"", campos);
            Assert.NotEmpty(codigo);
            Assert.NotEmpty(senha);
            using (var reader = new PdfReader(Path.Combine(Servidor.Pasta, "enviado.pdf")))
            {
                Assert.True(reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single()).Verify());
            }
        }

        [Fact]
        public void ServidorFora_TentaDeNovoEMostraOErro()
        {
            // A fresh free port where nothing listens, so every upload attempt fails.
            var link = Servidor.Link("documento.pdf", "filename=perdido.pdf&client=gdl&tipo=true&upload_url=http://127.0.0.1:" + Servidor.PortaLivre() + "/");
            using (var tela = new Tela(link))
            {
                tela.Esperar(() => tela.Status == "Arquivo é do tipo PDF." && tela.Controle<System.Windows.Forms.Panel>("pnlDefault").Visible);
                tela.Clicar("btnAssinar");
                tela.Esperar(() => tela.Status.StartsWith("Erro ao enviar arquivo para servidor."));
                // Two retries are logged before the error is shown.
                Assert.Equal(2, tela.VezesNoLog("Tentando novamente"));
            }
        }
    }
}
