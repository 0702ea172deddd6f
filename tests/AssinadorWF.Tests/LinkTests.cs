/*
 * Checks how link arguments are parsed and how the window reacts to a downloaded file. A PDF
 * enables stamp positioning, while a text file shows the laudo number and disables it. An empty
 * file or a missing file ends in a download error with a retry button. Servidor.Link builds a link
 * to a named file plus extra query arguments. The tests watch the status text, control state and
 * log counts through Tela.
 */
using AssinadorWF.Utils;
using System.Windows.Forms;
using Xunit;

namespace AssinadorWF.Tests
{
    public class LinkTests
    {
        [Fact]
        public void ParseArgs_LeOQueVemDepoisDaInterrogacaoEDecodificaOsValores()
        {
            // The url value is itself percent-encoded, so its inner ? and = stay part of the
            // value. Only the literal ? marks where the arguments start, and %20 decodes to a
            // space.
            var args = WebUtil.ParseArgs("assinador://abrir?url=http%3A%2F%2Fx%2Fa.pdf%3Fchave%3DAB&filename=Meu%20laudo.pdf&tipo=true");
            Assert.Equal(3, args.Count);
            Assert.Equal("http://x/a.pdf?chave=AB", args["url"]);
            Assert.Equal("Meu laudo.pdf", args["filename"]);
            // A string with no ? is parsed whole as an argument list.
            Assert.Equal("123", WebUtil.ParseArgs("laudo=123")["laudo"]);
            Assert.Empty(WebUtil.ParseArgs(""));
        }

        [Fact]
        public void LinkDePdf_BaixaEReconhecePdf()
        {
            using (var tela = new Tela(Servidor.Link("documento.pdf", "filename=relatorio.pdf&client=gdl")))
            {
                tela.Esperar(() => tela.Status == "Arquivo é do tipo PDF." && tela.Controle<Panel>("pnlDefault").Visible);
                Assert.Equal("relatorio.pdf", tela.Controle<Label>("lblDocName").Text);
                Assert.True(tela.Controle<Button>("btnAssinar").Enabled);
                Assert.True(tela.Controle<Button>("btnPosicionarCarimbo").Enabled);
            }
        }

        [Fact]
        public void LinkDeTexto_NaoEPdfEMostraOLaudo()
        {
            using (var tela = new Tela(Servidor.Link("nota.txt", "laudo=123&client=gdl")))
            {
                tela.Esperar(() => tela.Status == "Arquivo não PDF.");
                // With no filename argument, the name label is built from the laudo value.
                Assert.Equal("Laudo 123", tela.Controle<Label>("lblDocName").Text);
                Assert.True(tela.Controle<Button>("btnAssinar").Enabled);
                Assert.False(tela.Controle<Button>("btnPosicionarCarimbo").Enabled);
            }
        }

        [Fact]
        public void ArquivoVazio_BaixaTresVezesEDepoisTentaDeNovo()
        {
            using (var tela = new Tela(Servidor.Link("vazio.txt", "filename=vazio.txt")))
            {
                tela.Esperar(() => tela.Status == "Erro ao baixar arquivo" && tela.Controle<Button>("btnTentarNovamente").Visible);
                // Three download attempts log two retry messages, one before each repeat and none
                // after the last attempt.
                Assert.Equal(3, tela.VezesNoLog("Baixando arquivo..."));
                Assert.Equal(2, tela.VezesNoLog("Arquivo parece incorreto, tentando baixar novamente"));

                tela.Clicar("btnTentarNovamente");
                // Clicking the retry button starts a fourth download.
                tela.Esperar(() => tela.VezesNoLog("Baixando arquivo...") == 4);
            }
        }

        [Fact]
        public void ArquivoInexistente_MostraOErroETentarNovamente()
        {
            using (var tela = new Tela(Servidor.Link("nada.pdf", "filename=nada.pdf")))
            {
                // A missing file gives an error status with a detail appended after the colon.
                tela.Esperar(() => tela.Status.StartsWith("Erro ao baixar arquivo: ") && tela.Controle<Button>("btnTentarNovamente").Visible);
            }
        }
    }
}
