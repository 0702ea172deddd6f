/*
 * Helpers for the browser-launched flow: parsing the link's query into a dictionary, generating
 * random alphanumeric codes, and posting the signed PDF with its fields as multipart form data.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AssinadorWF.Utils
{
    public static class WebUtil
    {
        private const string Caracteres = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static Dictionary<string, string> GetCommandLineArgs()
        {
            // Arguments are joined with '&' so that a link split across several arguments parses
            // as one query.
            return ParseArgs(string.Join("&", Environment.GetCommandLineArgs().Skip(1)));
        }

        public static Dictionary<string, string> ParseArgs(string text)
        {
            var args = new Dictionary<string, string>();
            // Takes the text after the first '?', or the whole text if there is none, since -1 + 1
            // is 0. For "assinador:?url=x&client=gdl" this yields url and client. Empty pairs are
            // dropped.
            foreach (var par in text.Substring(text.IndexOf('?') + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on the first '=' only, so values may contain '='. A key without '=' gets
                // an empty value. Only values are unescaped, and a repeated key keeps its last
                // value.
                var chaveValor = par.Split(new[] { '=' }, 2);
                args[chaveValor[0]] = chaveValor.Length > 1 ? Uri.UnescapeDataString(chaveValor[1]) : "";
            }
            return args;
        }

        public static string gerarChave(int tamanho)
        {
            var bytes = new byte[tamanho];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Each random byte selects index byte mod 62; for example, byte 200 gives index 14,
            // the letter 'O'.
            return new string(bytes.Select(b => Caracteres[b % Caracteres.Length]).ToArray());
        }

        public static IRestResponse GenerateRequest(string nomeArquivo, string pdf, string codigoSeguranca, string origemRequest,
            string nomeUsuario, string code, string senha, string uploadUrl)
        {
            var request = new RestRequest(Method.POST);
            request.AlwaysMultipartFormData = true;
            request.AddFile("arquivo", File.ReadAllBytes(pdf), nomeArquivo, "application/pdf");
            request.AddParameter("chave", codigoSeguranca);
            request.AddParameter("client", origemRequest);
            request.AddParameter("usuario", nomeUsuario);
            request.AddParameter("codigo", code);
            request.AddParameter("senha", senha);
            // The response is returned as is; checking its status is left to the caller.
            return new RestClient(uploadUrl).Execute(request);
        }
    }
}
