/*
 * Runs a single-window, tray-resident signer: it downloads a document named in its arguments, lets
 * the user pick a certificate and signs the file. Load, or a request relayed from another instance
 * through WndProc, goes to ProcessarParametros, which shows the document name, fills the
 * certificate list and starts an async download. Completion leads to FileIsPDF, which retries
 * empty files and then runs a PdfReader check on a worker. Signing runs on a second worker: PDFs
 * get a positioned stamp and an optional upload, and other files get a .p7s. Shared fields (args,
 * filePath, isPDF, sigSel, DownloadCount) carry state between these stages, and the status helpers
 * marshal UI updates onto the form's thread.
 */
using AssinadorDigital.Utils;
using AssinadorWF.Utils;
using iTextSharp.text.pdf;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AssinadorWF
{
    public class MainForm : Form
    {
        /// <summary>
        /// Created by BwPDF_DoWork after a successful PDF check, or lazily by the positioning
        /// button. Assinar reads the stamp position and page from it, and LimparTela disposes it
        /// and sets it to null.
        /// </summary>
        private SignaturePositionSelector sigSel;
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Parsed lazily on first read. WndProc overwrites the backing field _args, so later reads
        /// see the relayed request. A count of zero means the app was started without a document.
        /// </summary>
        private Dictionary<string, string> args
        {
            get
            {
                if (_args == null)
                {
                    _args = WebUtil.GetCommandLineArgs();
                }
                return _args;
            }
        }
        /// <summary>
        /// Holds the random temp path of the current download. LimparTela deletes the whole
        /// directory that contains it.
        /// </summary>
        private string filePath = "";
        /// <summary>
        /// Reset at the start of each Assinar and replaced after a successful upload. The
        /// completion handler shows it.
        /// </summary>
        private string successMessage = "Assinado com sucesso";
        /// <summary>
        /// Counts consecutive download attempts. FileIsPDF stops retrying once it exceeds 2 and
        /// resets it to 0 on a non-empty file. btnTentarNovamente_Click treats 0 as meaning the
        /// download itself succeeded.
        /// </summary>
        private int DownloadCount = 0;
        private Dictionary<string, string> _args = null;
        /// <summary>
        /// Set from the PDF check result. It chooses between stamped PDF signing and a detached
        /// signature in Assinar.
        /// </summary>
        private bool isPDF = false;
        private LogAssinatura logForm;

        /// <summary>
        /// Lets ShowWindow choose between restoring a hidden form and only bringing a visible one
        /// to the front.
        /// </summary>
        private bool minimizedToTray;
        private NotifyIcon notifyIcon;
        private Timer timerMinimizar;
        private BackgroundWorker bwPDF;
        private BackgroundWorker bwAssinar;

        private IContainer components = null;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel lblCarregando;
        private ToolStripProgressBar toolStripProgressBar1;
        private Label lblDoc;
        private Label label1;
        private PictureBox pictureBox2;
        private PictureBox pictureBox1;
        private Label lblCertificado;
        private Button btnPosicionarCarimbo;
        private ComboBox cmbCertificado;
        private Button btnCancelar;
        private Button btnAssinar;
        private Button btnClose;
        private PictureBox pictureStatus;
        private Panel pnlDefault;
        private Panel pnlStatus;
        private Label label2;
        private Label lblDocName;
        private TextBox txtStatus;
        private ToolStripStatusLabel lblVersionNumber;
        private Button btnTentarNovamente;

        /// <summary>
        /// Without arguments, base.OnShown is skipped. The form shows a loading message for 3.7
        /// seconds and then hides itself in the tray to wait for a relayed request.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            if (args.Count == 0)
            {
                pnlStatusLoading("Carregando aplicativo...");
                timerMinimizar = new Timer();
                timerMinimizar.Interval = 3700;
                timerMinimizar.Tick += TimerMinimizar_Tick;
                timerMinimizar.Start();
            }
            else
                base.OnShown(e);
        }

        private void TimerMinimizar_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tick fires only once. It is skipped when the user has already
            // sent the form to the tray.
            timerMinimizar.Stop();
            if (!minimizedToTray)
            {
                MinimizarNotificacao();
            }
        }

        /// <summary>
        /// Any exception from log setup, the version label or parameter processing ends on the
        /// failure panel. That is why pnlStatusFailure checks logForm for null.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                initializeLogForm();

                lblVersionNumber.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();

                pnlStatus.Visible = false;
                pnlDefault.Visible = true;
                btnTentarNovamente.Visible = false;

                ProcessarParametros();
            }
            catch (Exception ex)
            {
                pnlStatusFailure(ex.Message);
            }
        }

        /// <summary>
        /// The order matters: the name label and certificate list are filled before the
        /// asynchronous download starts. WndProc also calls this for relayed requests.
        /// </summary>
        private void ProcessarParametros()
        {
            if (args.Count > 0)
            {
                CarregarNomeArquivo();
                CarregarCertificados();
                BaixarArquivo();
            }
        }

        /// <summary>
        /// Must run before any status helper, because pnlStatusLoading and pnlStatusSuccess append
        /// to logForm without a null check.
        /// </summary>
        private void initializeLogForm()
        {
            logForm = new LogAssinatura();
            logForm.Limpar();
            logForm.AdicionarLog("Iniciando assinador v" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ".");
        }

        #region Certificados

        /// <summary>
        /// The first certificate is preselected. With none found, the combo stays empty and Assinar
        /// later fails with the "select a certificate" message.
        /// </summary>
        private void CarregarCertificados()
        {
            cmbCertificado.Items.Clear();

            var list = CertificateUtils.GetCertificates();

            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    cmbCertificado.Items.Add(item);
                }
                cmbCertificado.SelectedIndex = 0;
            }
        }

        #endregion

        /// <summary>
        /// A new worker is created on each click so that Assinar runs off the UI thread. By
        /// convention a string result means an error.
        /// </summary>
        private void btnAssinar_Click(object sender, EventArgs e)
        {
            bwAssinar = new BackgroundWorker();
            bwAssinar.DoWork += Assinar;
            bwAssinar.RunWorkerCompleted += BwAssinar_RunWorkerCompleted;
            bwAssinar.RunWorkerAsync();
        }

        private void BwAssinar_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A string result is an error message. Any other result (Assinar sets true) is
            // success, and the form then drops to the tray.
            if (e.Result is string)
            {
                var errMessage = e.Result as string;
                pnlStatusFailure(errMessage);
            }
            else
            {
                pnlStatusSuccess(successMessage);
                MinimizarNotificacao();
            }
        }

        /// <summary>
        /// Cancelling only sends the form to the tray, and that also clears the screen and deletes
        /// the downloaded file.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            MinimizarNotificacao();
        }

        #region Download e funções de arquivo

        /// <summary>
        /// Sign and position stay disabled until the type check finishes. Each call counts as one
        /// attempt and downloads to a fresh random name, so a retry never reuses a partial file.
        /// </summary>
        private void BaixarArquivo()
        {
            string urlArquivo;
            // The same "url" value is later parsed by Assinar for the security code that follows
            // "?chave=".
            args.TryGetValue("url", out urlArquivo);

            btnAssinar.Enabled = false;
            btnPosicionarCarimbo.Enabled = false;
            pnlStatusLoading("Baixando arquivo...");
            DownloadCount++;
            var client = new WebClient();

            // CreateDirectory does nothing when the shared temp folder already exists.
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "temp");
            Directory.CreateDirectory(filePath);
            filePath = Path.Combine(filePath, Path.GetRandomFileName());

            // WebClient raises these events through the synchronization context of the thread that
            // started the download, so the handlers update controls directly.
            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            client.DownloadFileAsync(new System.Uri(urlArquivo), filePath);
        }

        /// <summary>
        /// A report id takes precedence over the filename: laudo=123 shows "Laudo 123" even when
        /// filename is given. With neither value, both labels stay hidden.
        /// </summary>
        private void CarregarNomeArquivo()
        {
            String nomeArquivo;
            args.TryGetValue("filename", out nomeArquivo);
            String idLaudo;
            args.TryGetValue("laudo", out idLaudo);

            if (!String.IsNullOrWhiteSpace(idLaudo))
            {
                lblDoc.Visible = true;
                lblDocName.Visible = true;
                lblDocName.Text = "Laudo " + idLaudo;
            }
            else if (!String.IsNullOrWhiteSpace(nomeArquivo))
            {
                lblDoc.Visible = true;
                lblDocName.Visible = true;
                lblDocName.Text = nomeArquivo;
            }
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // An error shows the failure panel. A cancelled download does nothing. Only a clean
            // finish fills the progress bar and moves on to the type check.
            if (e.Error != null)
            {
                pnlStatusFailure("Erro ao baixar arquivo: " + e.Error.Message);
            }
            else if (!e.Cancelled)
            {
                try
                {
                    pnlStatusLoading("Carregamento completo");
                    toolStripProgressBar1.Value = 100;

                    FileIsPDF(filePath);
                }
                catch (Exception exc)
                {
                    pnlStatusFailure("Erro ao baixar arquivo: " + exc.Message);
                }
            }
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            toolStripProgressBar1.Value = e.ProgressPercentage;
        }

        #endregion

        /// <summary>
        /// Runs on the worker thread, so every control access goes through Invoke or the
        /// marshalling status helpers. The URL, filename and certificate are validated, in that
        /// order, before any signing. All failures become a string in e.Result.
        /// </summary>
        private void Assinar(object sender, DoWorkEventArgs e)
        {
            try
            {
                pnlStatusLoading("Assinando...");
                successMessage = "Assinado com sucesso";

                string apiUrl;
                args.TryGetValue("url", out apiUrl);
                string origemRequest;
                args.TryGetValue("client", out origemRequest);
                string nomeUsuario;
                args.TryGetValue("usuario", out nomeUsuario);
                String idArquivo;
                args.TryGetValue("id_arquivo", out idArquivo);
                String nomeArquivo;
                args.TryGetValue("filename", out nomeArquivo);
                String tipo;
                args.TryGetValue("tipo", out tipo);
                String orgao;
                args.TryGetValue("orgao", out orgao);
                String uploadUrl;
                args.TryGetValue("upload_url", out uploadUrl);

                string certificateName = string.Empty;
                if(cmbCertificado.Items.Count > 0)
                {
                    // Invoke is synchronous, so certificateName is filled before the emptiness
                    // check below. The combo must be read on the UI thread.
                    Invoke((MethodInvoker)delegate
                    {
                        certificateName = cmbCertificado.SelectedItem.ToString();
                    });
                }              

                if (string.IsNullOrEmpty(apiUrl))
                {
                    throw new ArgumentNullException(null, "URL incorreto ou não encontrado.");
                }

                if (string.IsNullOrEmpty(nomeArquivo))
                {
                    throw new ArgumentNullException(null, "Nome do arquivo não informado.");
                }

                if (string.IsNullOrEmpty(certificateName))
                {
                    throw new ArgumentNullException(null, "É necessário selecionar um Certificado ou Token.");
                }

                if (isPDF)
                {
                    DigitalSigner signer = new DigitalSigner();

                    // Converts the stamp position chosen on the page image into PDF lower-left
                    // coordinates for the signer.
                    Point sigLL = sigSel.ImagePointToPDF(sigSel.StampPosition);
                    signer.SignatureLLX = sigLL.X;
                    signer.SignatureLLY = sigLL.Y;
                    signer.SignaturePage = sigSel.SignaturePage;

                    signer.ReportSigningProgress += Signer_ReportSigningProgress;

                    // Every client value other than "web" (compared without case) signs without
                    // confirmation.
                    bool semConfirmacao = origemRequest.ToLower() != "web";
                    String pdf = "";
                    // Only the exact string "true" takes the upload path. It generates a
                    // 12-character code and a 6-character password, passes them to SignPDF and
                    // sends them with the upload.
                    if(tipo == "true")
                    {
                        string code = WebUtil.gerarChave(12);
                        string senha = WebUtil.gerarChave(6);
                        pdf = signer.SignPDF(filePath, certificateName, nomeArquivo, semConfirmacao, origemRequest, nomeUsuario, code, senha);

                        Signer_ReportSigningProgress(this, "Enviando arquivo assinado para o servidor");
                        int attempts = 1;
                        bool uploadSuccess = false;
                        IRestResponse response = null;

                        // The increment clause runs only after a failed attempt that is not the
                        // last. Trace: attempt 1 fails, attempts becomes 2, the error content and
                        // "Tentando novamente (2/3)" are reported, then a 500 ms pause. If attempt
                        // 3 fails, the break skips the clause. The result is at most three
                        // requests and two retry messages.
                        for (; attempts <= 3; attempts++, 
                            Signer_ReportSigningProgress(this, "Erro: " + response?.Content),
                            Signer_ReportSigningProgress(this, "Tentando novamente (" + attempts + "/3)"), 
                            System.Threading.Thread.Sleep(500))
                        {                            
                            // The security code is everything after "?chave=": a URL ending in
                            // "?chave=abc" gives "abc".
                            string codigoSeguranca = apiUrl.Substring(apiUrl.IndexOf("?chave=") + 7);

                            response = WebUtil.GenerateRequest(nomeArquivo, pdf, codigoSeguranca, origemRequest,
                                nomeUsuario, code, senha, uploadUrl);

                            // Success requires both a successful response and status 201 Created.
                            // Any other 2xx code counts as a failed attempt.
                            if (response.IsSuccessful && response.StatusCode == HttpStatusCode.Created)
                            {
                                uploadSuccess = true;
                                break;
                            }

                            if (attempts == 3)
                                break;
                        }

                        if (uploadSuccess)
                        {
                            if (origemRequest.ToLower() == "web")
                                successMessage = "Assinado com sucesso. Uma cópia foi salva no Assinador Digital de Defesa Social para validações futuras.";
                            else
                                successMessage = "Assinado e carregado para o GDL com sucesso.";

                            Signer_ReportSigningProgress(this, "Arquivo enviado com sucesso (" + (response?.Content ?? "--") + "). Código: " + code);
                        }
                        else
                        {
                            // A failed upload returns early with the last response body appended.
                            // The signed PDF is then not offered to the user.
                            e.Result = "Erro ao enviar arquivo para servidor.\r\n\r\n\r\n" + response?.Content;
                            return;
                        }
                    }
                    else
                    {
                        pdf = signer.SignPDF(filePath, certificateName, nomeArquivo, semConfirmacao, origemRequest, nomeUsuario, "", "");
                    }
                    
                    // Only the "web" client gets a save dialog for the signed PDF. An empty result
                    // path skips it.
                    if(!String.IsNullOrEmpty(pdf) && origemRequest.ToLower() == "web")
                    {
                        Signer_ReportSigningProgress(this, "Abrindo arquivo assinado");
                        copiarArquivo(nomeArquivo, pdf);
                    }
                    e.Result = true;
                }
                else
                {
                    // Non-PDF files get a detached signature. An empty byte array counts as
                    // failure, and anything else is offered for saving as .p7s.
                    var signed = DigitalSigner.SignFile(filePath, certificateName, false);
                    if (signed.Length > 0)
                    {
                        SaveSignatureFile(signed, nomeArquivo);
                        e.Result = true;
                    }
                    else
                    {
                        e.Result = "Erro desconhecido ao assinar arquivo.";
                        return;
                    }
                }
            }
            catch (CryptographicException ex)
            {
                e.Result = "Falha ao acessar os dados do certificado.\r\n" + ex.Message;
            }
            catch (Exception ex)
            {
                e.Result = ex.Message;
            }
        }

        private void AbrirArquivo(string filePath)
        {
            var startinfo = new ProcessStartInfo(filePath);
            startinfo.UseShellExecute = true;
            Process.Start(startinfo);
        }

        /// <summary>
        /// Uses Invoke (synchronous), so the worker waits until the dialog closes before setting
        /// e.Result. The suggested name is the original name without its extension. An existing
        /// target file is overwritten.
        /// </summary>
        private void copiarArquivo(string origFileName, string tempFilePath)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    copiarArquivo(origFileName, tempFilePath);
                });
            }
            else
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = "Salvar arquivo assinado";
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(origFileName);
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = "pdf";
                saveFileDialog.Filter = "Arquivos PDF(*.pdf)|*.pdf|Todos os arquivo(*.*)|*.*";
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                DialogResult res = saveFileDialog.ShowDialog();

                if (res == DialogResult.OK)
                {
                    File.Copy(tempFilePath, saveFileDialog.FileName, true);
                }
            }
        }

        /// <summary>
        /// Signer progress reuses the loading panel, so each message is shown and logged.
        /// </summary>
        private void Signer_ReportSigningProgress(object sender, string statusMessage)
        {
            pnlStatusLoading(statusMessage);
        }

        /// <summary>
        /// Empty downloads are retried. Trace: the first download makes DownloadCount 1; if empty
        /// it retries (2), if empty again it retries (3), and a third empty file fails because 3
        /// &gt; 2. A non-empty file resets the count and checks the type off the UI thread.
        /// </summary>
        private void FileIsPDF(string filepath)
        {
            long size = new FileInfo(filepath).Length;

            if (size < 1)
            {
                if (DownloadCount > 2)
                {
                    pnlStatusFailure("Erro ao baixar arquivo");
                }
                else
                {
                    pnlStatusLoading("Arquivo parece incorreto, tentando baixar novamente");
                    BaixarArquivo();
                }
            }
            else
            {
                DownloadCount = 0;
                pnlStatusLoading("Verificando tipo...");
                bwPDF = new BackgroundWorker();
                bwPDF.DoWork += BwPDF_DoWork;
                bwPDF.RunWorkerCompleted += BwPDF_RunWorkerCompleted;
                bwPDF.RunWorkerAsync(filepath);
            }
        }

        private void BwPDF_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BwPDF_DoWork always sets a bool, so the cast holds. Positioning is enabled only for
            // PDFs, while signing is enabled for both kinds.
            isPDF = (bool)e.Result;

            if (isPDF)
            {
                pnlStatusLoading("Arquivo é do tipo PDF.");
                btnPosicionarCarimbo.Enabled = true;
            }
            else
            {
                pnlStatusLoading("Arquivo não PDF.");
            }

            btnAssinar.Enabled = true;

            pnlDefaultShow();
        }

        /// <summary>
        /// Opening the file with PdfReader is the PDF test: any exception while opening makes the
        /// result false. A failure to build the selector is only logged, so the result stays true
        /// and the positioning button retries the creation.
        /// </summary>
        private void BwPDF_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var filepath = e.Argument as string;
                using (var pdfReader = new PdfReader(filepath))
                {
                    e.Result = true;
                }

                try
                {
                    sigSel = new SignaturePositionSelector(filePath);
                }
                catch (Exception ex)
                {
                    logForm.AdicionarLog(ex.Message);
                }
            }
            catch
            {
                e.Result = false;
            }
        }

        /// <summary>
        /// Uses BeginInvoke, so the worker queues the dialog and continues without waiting for it.
        /// copiarArquivo instead uses Invoke.
        /// </summary>
        private void SaveSignatureFile(byte[] data, string filename)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    SaveSignatureFile(data, filename);
                });
            }
            else
            {
                using (var sf = new SaveFileDialog())
                {
                    sf.Filter = "Signature files (*.p7s) | *.p7s";
                    // Appends the extension to the full original name: "contrato.pdf" is suggested
                    // as "contrato.pdf.p7s".
                    sf.FileName = filename + ".p7s";

                    if (sf.ShowDialog() == DialogResult.OK)
                    {
                        using (FileStream fs = new FileStream(sf.FileName, FileMode.Create))
                        {
                            fs.Write(data, 0, data.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the selector on demand if the background check could not. It does nothing for
        /// non-PDF files.
        /// </summary>
        private void btnPosicionarCarimbo_Click(object sender, EventArgs e)
        {
            if (sigSel == null && isPDF)
            {
                sigSel = new SignaturePositionSelector(filePath);
            }
            if (sigSel != null)
            {
                sigSel.ShowDialog();
            }
        }

        #region Status StripPanel

        /// <summary>
        /// Copies the last status text into the status strip so it stays visible once the status
        /// panel is hidden.
        /// </summary>
        private void pnlDefaultShow()
        {
            pnlDefault.Visible = true;
            pnlStatus.Visible = false;

            lblCarregando.Text = txtStatus.Text;
        }

        /// <summary>
        /// Calls from other threads are re-posted with BeginInvoke. Each message replaces the
        /// status text, hides the retry button and is appended to the log.
        /// </summary>
        private void pnlStatusLoading(String message = "Assinando...")
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    pnlStatusLoading(message);
                });
            }
            else
            {
                pictureStatus.Image = Properties.Resources.loading;
                txtStatus.Text = message;
                btnTentarNovamente.Visible = false;
                pnlDefault.Visible = false;
                pnlStatus.Visible = true;
                logForm.AdicionarLog(txtStatus.Text);
            }
        }

        private void pnlStatusSuccess(String message)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    pnlStatusSuccess(message);
                });
            }
            else
            {
                pictureStatus.Image = Properties.Resources._checked;
                txtStatus.Text = message;
                pnlStatus.Visible = true;
                pnlDefault.Visible = false;
                logForm.AdicionarLog(txtStatus.Text);
            }
        }

        /// <summary>
        /// Shows the retry button. The null check covers failures raised in MainForm_Load before
        /// the log window exists.
        /// </summary>
        private void pnlStatusFailure(String errorMessage)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    pnlStatusFailure(errorMessage);
                });
            }
            else
            {
                pictureStatus.Image = Properties.Resources.cancel;
                txtStatus.Text = errorMessage;
                pnlStatus.Visible = true;
                pnlDefault.Visible = false;
                btnTentarNovamente.Visible = true;

                if (logForm != null)
                {
                    logForm.AdicionarLog("ERRO: " + txtStatus.Text);
                }
            }
        }

        #endregion

        /// <summary>
        /// Closing only hides the form in the tray. Exiting is done from the tray menu.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            MinimizarNotificacao();
        }

        private void btnFecharPermanente_Click(object sender, EventArgs e)
        {
            // The icon is disposed before exit so it does not stay in the notification area.
            notifyIcon.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// Clicking the status text toggles the log window and places it just below the main form.
        /// </summary>
        private void lblCarregando_Click(object sender, EventArgs e)
        {
            if (!logForm.Visible)
            {
                logForm.Show(this);
                logForm.Location = new Point(this.Location.X, this.Location.Y + this.Height);
            }
            else
            {
                logForm.Hide();
            }
        }

        /// <summary>
        /// A zero count means the last download succeeded (FileIsPDF reset it), so the failure came
        /// from signing and the form just returns to the default panel. Otherwise the count is
        /// reset and a fresh set of download attempts begins.
        /// </summary>
        private void btnTentarNovamente_Click(object sender, EventArgs e)
        {
            if (DownloadCount == 0)
            {
                pnlStatus.Visible = false;
                pnlDefault.Visible = true;
                btnTentarNovamente.Visible = false;
            }
            else
            {
                DownloadCount = 0;
                BaixarArquivo();
            }

        }

        /// <summary>
        /// Another instance passes its arguments through a temp file named after the assembly title
        /// and then sends this message. The file is read and deleted. Read errors are swallowed,
        /// which keeps the previous arguments. The request is then processed and the window shown.
        /// base.WndProc runs for every message.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == SingleInstance.WM_SHOWFIRSTINSTANCE)
            {
                try
                {
                    var pipeFile = Path.Combine(Path.GetTempPath(), ProgramInfo.AssemblyTitle);
                    var text = File.ReadAllText(pipeFile);
                    File.Delete(pipeFile);
                    _args = WebUtil.ParseArgs(text);
                }
                catch
                {
                }
                ProcessarParametros();
                ShowWindow();
            }
            base.WndProc(ref message);
        }

        #region Show e hide
        /// <summary>
        /// Any earlier tray icon and its menu are disposed first, so only one icon exists. The menu
        /// offers Abrir (restore) and Sair (exit). Hiding the form also clears its state for the
        /// next request.
        /// </summary>
        private void MinimizarNotificacao()
        {
            if (notifyIcon != null)
            {
                notifyIcon.ContextMenu.Dispose();
                notifyIcon.Dispose();
            }

            var notificationMenu = new ContextMenu();
            notificationMenu.MenuItems.Add(new MenuItem("A&brir", NotifyIconClick));
            notificationMenu.MenuItems.Add(new MenuItem("S&air", btnFecharPermanente_Click));

            notifyIcon = new NotifyIcon();
            notifyIcon.DoubleClick += NotifyIconClick;
            notifyIcon.ContextMenu = notificationMenu;
            notifyIcon.Icon = this.Icon;
            notifyIcon.Text = ProgramInfo.AssemblyTitle;
            notifyIcon.Visible = true;

            WindowState = FormWindowState.Minimized;
            this.Hide();
            minimizedToTray = true;

            LimparTela();
        }

        /// <summary>
        /// Resets the labels and the selector and deletes the download's parent directory, which is
        /// the shared temp folder, with all its contents. Deletion errors are ignored.
        /// </summary>
        private void LimparTela()
        {
            pnlStatusLoading("Aguardando link...");
            lblDoc.Visible = false;
            lblDocName.Visible = false;
            lblCarregando.Text = "";

            if (sigSel != null)
            {
                sigSel.Dispose();
                sigSel = null;
            }

            try
            {
                if (!String.IsNullOrWhiteSpace(filePath)
                    && File.Exists(filePath))
                    Directory.Delete(Path.GetDirectoryName(filePath), true);
            }
            catch { }
        }

        /// <summary>
        /// From the tray, the icon is hidden and the form is shown normally again. A form that is
        /// already visible is only brought to the front.
        /// </summary>
        public void ShowWindow()
        {
            if (minimizedToTray)
            {
                notifyIcon.Visible = false;
                Show();
                WindowState = FormWindowState.Normal;
                minimizedToTray = false;
            }
            else
            {
                WinApi.ShowToFront(Handle);
            }
        }

        private void NotifyIconClick(object sender, EventArgs e)
        {
            ShowWindow();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. pnlDefault and pnlStatus share the same bounds (12,139, 581x110), so
        /// the status helpers swap them by toggling Visible. MainForm_Load is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.statusStrip1 = new StatusStrip();
            this.lblCarregando = new ToolStripStatusLabel();
            this.toolStripProgressBar1 = new ToolStripProgressBar();
            this.lblVersionNumber = new ToolStripStatusLabel();
            this.lblDoc = new Label();
            this.label1 = new Label();
            this.pnlDefault = new Panel();
            this.lblCertificado = new Label();
            this.btnPosicionarCarimbo = new Button();
            this.cmbCertificado = new ComboBox();
            this.btnCancelar = new Button();
            this.btnAssinar = new Button();
            this.pnlStatus = new Panel();
            this.btnTentarNovamente = new Button();
            this.txtStatus = new TextBox();
            this.btnClose = new Button();
            this.pictureStatus = new PictureBox();
            this.pictureBox1 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.label2 = new Label();
            this.lblDocName = new Label();
            this.statusStrip1.SuspendLayout();
            this.pnlDefault.SuspendLayout();
            this.pnlStatus.SuspendLayout();
            ((ISupportInitialize)(this.pictureStatus)).BeginInit();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.lblCarregando,
            this.toolStripProgressBar1,
            this.lblVersionNumber});
            this.statusStrip1.Location = new Point(0, 262);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(605, 22);
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // lblCarregando
            // 
            this.lblCarregando.Name = "lblCarregando";
            this.lblCarregando.Size = new Size(198, 17);
            this.lblCarregando.Spring = true;
            this.lblCarregando.Click += new EventHandler(this.lblCarregando_Click);
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new Size(350, 16);
            // 
            // lblVersionNumber
            // 
            this.lblVersionNumber.Name = "lblVersionNumber";
            this.lblVersionNumber.Size = new Size(40, 17);
            this.lblVersionNumber.Text = "v 1.0.0";
            // 
            // lblDoc
            // 
            this.lblDoc.AutoSize = true;
            this.lblDoc.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblDoc.Location = new Point(42, 115);
            this.lblDoc.Name = "lblDoc";
            this.lblDoc.Size = new Size(84, 18);
            this.lblDoc.TabIndex = 8;
            this.lblDoc.Text = "Documento:";
            this.lblDoc.Visible = false;
            // 
            // label1
            // 
            this.label1.Font = new Font("Calibri", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(38, 82, 145);
            this.label1.Location = new Point(103, 25);
            this.label1.Name = "label1";
            this.label1.Size = new Size(396, 22);
            this.label1.TabIndex = 10;
            this.label1.Text = "Assinador Digital de Defesa Social";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlDefault
            // 
            this.pnlDefault.Controls.Add(this.lblCertificado);
            this.pnlDefault.Controls.Add(this.btnPosicionarCarimbo);
            this.pnlDefault.Controls.Add(this.cmbCertificado);
            this.pnlDefault.Controls.Add(this.btnCancelar);
            this.pnlDefault.Controls.Add(this.btnAssinar);
            this.pnlDefault.Location = new Point(12, 139);
            this.pnlDefault.Name = "pnlDefault";
            this.pnlDefault.Size = new Size(581, 110);
            this.pnlDefault.TabIndex = 14;
            // 
            // lblCertificado
            // 
            this.lblCertificado.AutoSize = true;
            this.lblCertificado.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblCertificado.Location = new Point(30, 13);
            this.lblCertificado.Name = "lblCertificado";
            this.lblCertificado.Size = new Size(196, 18);
            this.lblCertificado.TabIndex = 9;
            this.lblCertificado.Text = "Selecione o Certificado Digital:";
            // 
            // btnPosicionarCarimbo
            // 
            this.btnPosicionarCarimbo.Enabled = false;
            this.btnPosicionarCarimbo.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnPosicionarCarimbo.Location = new Point(183, 70);
            this.btnPosicionarCarimbo.Name = "btnPosicionarCarimbo";
            this.btnPosicionarCarimbo.Size = new Size(146, 30);
            this.btnPosicionarCarimbo.TabIndex = 11;
            this.btnPosicionarCarimbo.Text = "Posicionar carimbo";
            this.btnPosicionarCarimbo.UseVisualStyleBackColor = true;
            this.btnPosicionarCarimbo.Click += new EventHandler(this.btnPosicionarCarimbo_Click);
            // 
            // cmbCertificado
            // 
            this.cmbCertificado.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbCertificado.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cmbCertificado.FormattingEnabled = true;
            this.cmbCertificado.Location = new Point(33, 34);
            this.cmbCertificado.Name = "cmbCertificado";
            this.cmbCertificado.Size = new Size(510, 26);
            this.cmbCertificado.TabIndex = 7;
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = DialogResult.Cancel;
            this.btnCancelar.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.Location = new Point(440, 70);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new Size(103, 30);
            this.btnCancelar.TabIndex = 10;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.UseVisualStyleBackColor = true;
            this.btnCancelar.Click += new EventHandler(this.btnCancelar_Click);
            // 
            // btnAssinar
            // 
            this.btnAssinar.Enabled = false;
            this.btnAssinar.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnAssinar.Location = new Point(335, 70);
            this.btnAssinar.Name = "btnAssinar";
            this.btnAssinar.Size = new Size(99, 30);
            this.btnAssinar.TabIndex = 8;
            this.btnAssinar.Text = "Assinar";
            this.btnAssinar.UseVisualStyleBackColor = true;
            this.btnAssinar.Click += new EventHandler(this.btnAssinar_Click);
            // 
            // pnlStatus
            // 
            this.pnlStatus.Controls.Add(this.btnTentarNovamente);
            this.pnlStatus.Controls.Add(this.txtStatus);
            this.pnlStatus.Controls.Add(this.btnClose);
            this.pnlStatus.Controls.Add(this.pictureStatus);
            this.pnlStatus.Location = new Point(12, 139);
            this.pnlStatus.Name = "pnlStatus";
            this.pnlStatus.Size = new Size(581, 110);
            this.pnlStatus.TabIndex = 15;
            this.pnlStatus.Visible = false;
            // 
            // btnTentarNovamente
            // 
            this.btnTentarNovamente.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnTentarNovamente.Location = new Point(335, 70);
            this.btnTentarNovamente.Name = "btnTentarNovamente";
            this.btnTentarNovamente.Size = new Size(137, 30);
            this.btnTentarNovamente.TabIndex = 4;
            this.btnTentarNovamente.Text = "Tentar Novamente";
            this.btnTentarNovamente.UseVisualStyleBackColor = true;
            this.btnTentarNovamente.Visible = false;
            this.btnTentarNovamente.Click += new EventHandler(this.btnTentarNovamente_Click);
            // 
            // txtStatus
            // 
            this.txtStatus.BackColor = SystemColors.Menu;
            this.txtStatus.BorderStyle = BorderStyle.None;
            this.txtStatus.Enabled = false;
            this.txtStatus.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtStatus.Location = new Point(95, 13);
            this.txtStatus.Multiline = true;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new Size(458, 52);
            this.txtStatus.TabIndex = 3;
            this.txtStatus.Text = "Status do Assinador\r\nLinha 2\r\nLinha 3";
            // 
            // btnClose
            // 
            this.btnClose.Font = new Font("Calibri", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new Point(237, 70);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(92, 30);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Fechar";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // pictureStatus
            // 
            this.pictureStatus.Location = new Point(33, 13);
            this.pictureStatus.Name = "pictureStatus";
            this.pictureStatus.Size = new Size(56, 53);
            this.pictureStatus.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureStatus.TabIndex = 0;
            this.pictureStatus.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.DravoRo;
            this.pictureBox1.Location = new Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(85, 96);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 13;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = Properties.Resources.DRABETRO;
            this.pictureBox2.Location = new Point(505, 12);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(88, 96);
            this.pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 12;
            this.pictureBox2.TabStop = false;
            // 
            // label2
            // 
            this.label2.Font = new Font("Microsoft Sans Serif", 9.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = Color.Black;
            this.label2.Location = new Point(100, 47);
            this.label2.Name = "label2";
            this.label2.Size = new Size(399, 23);
            this.label2.TabIndex = 16;
            this.label2.Text = "¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯";
            this.label2.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblDocName
            // 
            this.lblDocName.AutoSize = true;
            this.lblDocName.Font = new Font("Calibri", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblDocName.Location = new Point(132, 115);
            this.lblDocName.Name = "lblDocName";
            this.lblDocName.Size = new Size(97, 18);
            this.lblDocName.TabIndex = 17;
            this.lblDocName.Text = "Não carregado";
            this.lblDocName.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(238, 238, 238);
            this.ClientSize = new Size(605, 284);
            this.Controls.Add(this.pnlStatus);
            this.Controls.Add(this.lblDocName);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.lblDoc);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pnlDefault);
            this.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Assinador Digital";
            this.Load += new EventHandler(this.MainForm_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.pnlDefault.ResumeLayout(false);
            this.pnlDefault.PerformLayout();
            this.pnlStatus.ResumeLayout(false);
            this.pnlStatus.PerformLayout();
            ((ISupportInitialize)(this.pictureStatus)).EndInit();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            ((ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
