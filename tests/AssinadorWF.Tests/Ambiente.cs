/*
 * Shared test fixtures. Tela opens MainForm on one dedicated UI thread and drives it through
 * Invoke. Servidor starts a Python stub server on a free port that serves generated documents.
 * Certificado imports the test certificate once per process, and Pdf writes simple documents.
 * Parallel tests are disabled because the UI thread, the server and the certificate store are
 * shared.
 */
using AssinadorWF.Utils;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssinadorWF.Tests
{
    /// <summary>
    /// O MainForm aberto com um link como o programa o recebe, no thread de tela que serve a todos os testes:
    /// sob o Mono, o contexto de sincronização do Windows Forms fica preso ao primeiro thread que o cria.
    /// </summary>
    sealed class Tela : IDisposable
    {
        /// <summary>
        /// The static initializer starts the UI thread once per test process; every NaTela call is
        /// marshalled through this control.
        /// </summary>
        private static readonly Control ui = IniciarThreadDeTela();
        public MainForm Form { get; private set; }

        public Tela(string link)
        {
            Certificado.Importar();
            // The form is created and shown on the UI thread. _args is set by reflection in place
            // of the command line, so the link goes through the same ParseArgs as a real launch.
            Form = NaTela(() =>
            {
                var form = new MainForm();
                Campo("_args").SetValue(form, WebUtil.ParseArgs(link));
                form.Show();
                return form;
            });
        }

        private static Control IniciarThreadDeTela()
        {
            Control controle = null;
            var pronto = new ManualResetEventSlim();
            // The control is created on the new thread before signalling, so it has a handle for
            // Invoke. Application.Run then keeps a message loop alive without a main form. Being a
            // background thread, it does not keep the process alive.
            var thread = new Thread(() =>
            {
                controle = new Control();
                controle.CreateControl();
                pronto.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits so the control is assigned before it is returned.
            pronto.Wait();
            return controle;
        }

        public static T NaTela<T>(Func<T> acao)
        {
            // Invoke blocks until the delegate has run on the UI thread and rethrows its exception
            // to the caller.
            return (T)ui.Invoke(acao);
        }

        private static FieldInfo Campo(string nome)
        {
            return typeof(MainForm).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public T Em<T>(Func<T> acao)
        {
            return NaTela(acao);
        }

        public T Controle<T>(string nome) where T : Control
        {
            // Searches all nested controls and takes the first match; a missing name throws on the
            // [0] index.
            return Em(() => (T)Form.Controls.Find(nome, true)[0]);
        }

        public string Status => Em(() => Controle<TextBox>("txtStatus").Text);

        public LogAssinatura LogForm => (LogAssinatura)Campo("logForm").GetValue(Form);

        public string Log => Em(() => LogForm.Controls.Find("txtLog", true)[0].Text);

        public int VezesNoLog(string texto)
        {
            // Counts lines that contain the text, not total occurrences.
            return Log.Split('\n').Count(linha => linha.Contains(texto));
        }

        public void Clicar(string botao)
        {
            Em(() => { Controle<Button>(botao).PerformClick(); return true; });
        }

        public void Esperar(Func<bool> condicao, int segundos = 30)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            // The condition is evaluated on the UI thread every 100 ms until it holds or the time
            // limit passes.
            while (!Em(condicao))
            {
                // On timeout the failure message includes the current status and the full log.
                Assert.True(DateTime.Now < limite, "tempo esgotado; status: " + Status + "\n" + Log);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Only the form closes; the UI thread keeps running for the next test.
            Em(() => { Form.Close(); return true; });
        }
    }

    /// <summary>stubs/servidor.py numa porta livre, servindo uma pasta temporária com os documentos dos testes.</summary>
    static class Servidor
    {
        /// <summary>
        /// A new random temp folder for each test run.
        /// </summary>
        public static readonly string Pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public static readonly string Url;

        static Servidor()
        {
            Pdf.Criar(Path.Combine(Pasta, "documento.pdf"), PageSize.A4);
            File.WriteAllText(Path.Combine(Pasta, "nota.txt"), "texto de teste");
            File.WriteAllText(Path.Combine(Pasta, "vazio.txt"), "");

            var porta = PortaLivre();
            var raiz = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until stubs/servidor.py is found. TrimEnd removes a
            // trailing '/' so that GetDirectoryName moves up one level.
            while (!File.Exists(Path.Combine(raiz, "stubs", "servidor.py")))
                raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            var processo = Process.Start(new ProcessStartInfo("python3", $"{raiz}/stubs/servidor.py {porta} {Pasta}") { UseShellExecute = false });
            // Kills the stub when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => processo.Kill();
            Url = $"http://127.0.0.1:{porta}/";
            // Polls until the stub accepts connections. There are 100 retries 100 ms apart; after
            // that the exception filter is false and the SocketException propagates.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    new TcpClient("127.0.0.1", porta).Close();
                    break;
                }
                catch (SocketException) when (tentativa < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int PortaLivre()
        {
            // Port 0 lets the system choose a free port, which is released again so the stub or a
            // test can use it.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            var porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
            return porta;
        }

        /// <summary>O link que a página web monta para um documento do servidor.</summary>
        public static string Link(string documento, string resto)
        {
            return "assinador:?url=" + Uri.EscapeDataString(Url + documento + "?chave=ABC123") + "&" + resto;
        }
    }

    /// <summary>O certificado de teste (teste.pfx, senha "teste") no repositório pessoal do Mono, com a chave.</summary>
    static class Certificado
    {
        public const string Nome = "Assinante de Teste";
        private static bool importado;

        /// <summary>
        /// Adds the certificate, then imports its key, into the personal store with the password
        /// "teste"; the flag skips this after the first call.
        /// </summary>
        public static void Importar()
        {
            if (importado)
                return;
            foreach (var acao in new[] { "-add", "-importKey" })
            {
                var certmgr = Process.Start(new ProcessStartInfo("certmgr", acao + " -c -p teste My teste.pfx")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                // Stdout is drained before waiting, so a full output pipe cannot block certmgr.
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
            }
            importado = true;
        }
    }

    static class Pdf
    {
        public static void Criar(string caminho, params Rectangle[] paginas)
        {
            // At least one size is required. NewPage on the still-empty first page adds nothing,
            // so there is one page per size, each with its own size set by SetPageSize.
            var documento = new Document(paginas[0]);
            PdfWriter.GetInstance(documento, new FileStream(caminho, FileMode.Create));
            documento.Open();
            foreach (var pagina in paginas)
            {
                documento.SetPageSize(pagina);
                documento.NewPage();
                documento.Add(new Paragraph("Documento de teste"));
            }
            documento.Close();
        }
    }
}
