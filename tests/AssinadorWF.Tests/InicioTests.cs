/*
 * Checks what the signer window does at startup when it is given no link. It checks the status
 * text, the version label, hiding the form, and showing or hiding the log window by clicking the
 * status label. Each test builds a Tela with an empty link and disposes it at the end. Control
 * reads and clicks go through Em, and Esperar waits until a condition holds.
 */
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AssinadorWF.Tests
{
    public class InicioTests
    {
        [Fact]
        public void SemLink_MostraCarregandoEVaiParaABandeja()
        {
            using (var tela = new Tela(""))
            {
                tela.Esperar(() => tela.Status == "Carregando aplicativo...", 2);
                Assert.Equal("v1.0.0.0", tela.Em(() => ((StatusStrip)tela.Form.Controls.Find("statusStrip1", false)[0]).Items["lblVersionNumber"].Text));
                // Once the form is no longer visible, the status has moved on from loading to
                // waiting for a link.
                tela.Esperar(() => !tela.Form.Visible, 8);
                Assert.Equal("Aguardando link...", tela.Status);
            }
        }

        [Fact]
        public void CliqueNoStatus_MostraEEscondeOLog()
        {
            using (var tela = new Tela(""))
            {
                var status = tela.Em(() => ((StatusStrip)tela.Form.Controls.Find("statusStrip1", false)[0]).Items["lblCarregando"]);
                var log = tela.LogForm;
                tela.Em(() => { status.PerformClick(); return true; });
                Assert.True(tela.Em(() => log.Visible));
                // Substring(11) skips the first eleven characters of the log, so the check starts
                // at the message text.
                Assert.StartsWith("Iniciando assinador v1.0.0.0.", tela.Log.Substring(11));

                // AdicionarLog runs on a separate thread, so this shows that an entry written from
                // outside the form's thread still reaches the log.
                var worker = new Thread(() => log.AdicionarLog("linha de um worker"));
                worker.Start();
                worker.Join();
                // The entry appears after a " - " separator, which follows the leading prefix.
                tela.Esperar(() => tela.Log.Contains(" - linha de um worker"));

                tela.Em(() => { log.Limpar(); return true; });
                Assert.Equal("", tela.Log);
                // A second click on the same status label hides the log again.
                tela.Em(() => { status.PerformClick(); return true; });
                Assert.False(tela.Em(() => log.Visible));
            }
        }
    }
}
