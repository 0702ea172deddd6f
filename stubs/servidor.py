#!/usr/bin/env python3
"""Stand-in for the document server, which can't be had here.

    python3 stubs/servidor.py PORTA PASTA

Listens on 127.0.0.1:PORTA. GET /NOME serves PASTA/NOME (the query, such as
?chave=..., is read and ignored; 404 when there is no such file). POST of a
multipart form saves its file into PASTA under the file's own name, and the
other fields into NOME.campos.json beside it, then answers 201 Created with a
short JSON naming what it saved; 400 when the form has no file.
"""
import email.parser
import email.policy
import http.server
import json
import os
import sys
import urllib.parse


class Servidor(http.server.BaseHTTPRequestHandler):
    def caminho(self, nome):
        return os.path.join(self.server.pasta, os.path.basename(nome))

    def responder(self, status, corpo, tipo="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_GET(self):
        caminho = self.caminho(urllib.parse.unquote(urllib.parse.urlsplit(self.path).path))
        if not os.path.isfile(caminho):
            self.responder(404, b'{"erro": "arquivo nao encontrado"}')
            return
        with open(caminho, "rb") as arquivo:
            self.responder(200, arquivo.read(), "application/octet-stream")

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        cabecalho = ("Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")).encode()
        formulario = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(cabecalho + corpo)
        arquivo, campos = None, {}
        for parte in formulario.iter_parts() if formulario.is_multipart() else []:
            if parte.get_filename():
                arquivo = (parte.get_filename(), parte.get_payload(decode=True))
            else:
                campos[parte.get_param("name", header="content-disposition")] = parte.get_content().strip()
        if arquivo is None:
            self.responder(400, b'{"erro": "formulario sem arquivo"}')
            return
        nome = os.path.basename(arquivo[0])
        with open(self.caminho(nome), "wb") as saida:
            saida.write(arquivo[1])
        with open(self.caminho(nome + ".campos.json"), "w") as saida:
            json.dump(campos, saida)
        self.responder(201, json.dumps({"salvos": [nome, nome + ".campos.json"]}).encode())


if __name__ == "__main__":
    servidor = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Servidor)
    servidor.pasta = sys.argv[2]
    servidor.serve_forever()
