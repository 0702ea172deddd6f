/*
 * Signs PDFs with a visible stamp, and signs arbitrary files as CMS, using a certificate found by
 * name through CertificateUtils. Before calling SignPDF, callers set SignatureLLX, SignatureLLY
 * and SignaturePage. SignPDF places the stamp rectangle and reserves space for the signature. It
 * then hashes the byte ranges outside that space into a detached CMS and writes the result into
 * the reserved slot, reporting each stage through ReportSigningProgress.
 */
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.util;

namespace AssinadorDigital.Utils
{
    public class DigitalSigner
    {
        public const int LarguraCarimbo = 200;
        public const int AlturaCarimbo = 70;
        /// <summary>
        /// Bytes reserved for the encoded CMS. The Contents slot stores it as hex, which is why
        /// twice this size plus 2 for the delimiters is excluded. An encoding longer than this
        /// makes the Array.Copy below throw.
        /// </summary>
        private const int TamanhoAssinatura = 16384;

        public int SignatureLLX { get; set; }
        public int SignatureLLY { get; set; }
        public int SignaturePage { get; set; } = 1;

        public event EventHandler<string> ReportSigningProgress;

        public string SignPDF(string filePath, string certificateName, string nomeArquivo, bool semConfirmacao,
            string origemRequest, string nomeUsuario, string code, string senha)
        {
            ReportSigningProgress?.Invoke(this, "Carregando certificado " + certificateName);
            var certificado = CertificateUtils.GetCertificate(certificateName);
            // The chain handed to iText holds only the signing certificate, converted to
            // BouncyCastle form.
            var cadeia = new[] { new X509CertificateParser().ReadCertificate(certificado.RawData) };

            // The output sits beside the input but is named after nomeArquivo, so "relatorio.pdf"
            // becomes "relatorio_assinado.pdf"; FileMode.Create overwrites an existing file of
            // that name.
            var assinado = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(nomeArquivo) + "_assinado.pdf");
            using (var reader = new PdfReader(filePath))
            using (var saida = new FileStream(assinado, FileMode.Create))
            {
                ReportSigningProgress?.Invoke(this, "Preparando assinatura");
                // Append mode (the last argument) writes a new revision after the existing bytes,
                // so earlier signatures stay valid when signing again.
                var stamper = PdfStamper.CreateSignature(reader, saida, '\0', null, true);
                var sap = stamper.SignatureAppearance;
                // In PDF points: the lower-left corner is at LLX/LLY on the chosen page, and the
                // rectangle is 200x70.
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(SignatureLLX, SignatureLLY,
                    SignatureLLX + LarguraCarimbo, SignatureLLY + AlturaCarimbo), SignaturePage, null);
                sap.Acro6Layers = true;
                sap.Location = origemRequest;
                sap.Layer2Text = "Assinado digitalmente por " + certificateName + "\nData: " + sap.SignDate.ToString("dd/MM/yyyy HH:mm:ss")
                    + (String.IsNullOrEmpty(nomeUsuario) ? "" : "\nUsuário: " + nomeUsuario)
                    + (String.IsNullOrEmpty(code) ? "" : "\nCódigo: " + code + "\nSenha: " + senha);
                sap.SetCrypto(null, cadeia, null, PdfSignatureAppearance.WincerSigned);
                sap.CryptoDictionary = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Detached)
                {
                    Name = certificateName,
                    Location = origemRequest,
                    Date = new PdfDate(sap.SignDate)
                };
                var exclusoes = new NullValueDictionary<PdfName, int>();
                exclusoes[PdfName.Contents] = TamanhoAssinatura * 2 + 2;
                // Fixes the file layout with a placeholder for Contents of the given size;
                // RangeStream then yields every byte except that placeholder.
                sap.PreClose(exclusoes);

                ReportSigningProgress?.Invoke(this, "Calculando assinatura");
                var faixas = sap.RangeStream;
                var intervalos = new MemoryStream();
                var buffer = new byte[8192];
                int lidos;
                while ((lidos = faixas.Read(buffer, 0, buffer.Length)) > 0)
                {
                    intervalos.Write(buffer, 0, lidos);
                }
                // Detached: only the byte ranges are signed, and they are not embedded in the CMS.
                var cms = new SignedCms(new ContentInfo(intervalos.ToArray()), true);
                // Passes semConfirmacao as ComputeSignature's silent flag, which suppresses
                // prompts such as certificate selection or PIN entry.
                cms.ComputeSignature(new CmsSigner(certificado), semConfirmacao);

                // Zero-padded to the reserved size, so the hex string fills exactly the excluded
                // slot.
                var conteudo = new byte[TamanhoAssinatura];
                var pkcs7 = cms.Encode();
                Array.Copy(pkcs7, conteudo, pkcs7.Length);
                var atualizacao = new PdfDictionary();
                atualizacao.Put(PdfName.Contents, new PdfString(conteudo).SetHexWriting(true));
                ReportSigningProgress?.Invoke(this, "Gravando arquivo assinado");
                sap.Close(atualizacao);
            }
            return assinado;
        }

        /// <summary>
        /// Produces the encoded CMS in memory and writes no file; with detached false the file's
        /// bytes are embedded in the result.
        /// </summary>
        public static byte[] SignFile(string filePath, string certificateName, bool detached)
        {
            var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(filePath)), detached);
            cms.ComputeSignature(new CmsSigner(CertificateUtils.GetCertificate(certificateName)));
            return cms.Encode();
        }
    }
}
