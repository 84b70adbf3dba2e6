# Stand-in for Anaquelia's local server, for running the launcher off Windows.
# Usage: python3 stubs/servidor.py PORT  (listens on 127.0.0.1)
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGINA = b"<!DOCTYPE html><html><head><title>Anaquelia local</title></head><body><h1>Anaquelia</h1></body></html>"


class Manejador(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/setup/estado":
            cuerpo, tipo = b"{}", "application/json"
        elif self.path == "/":
            cuerpo, tipo = PAGINA, "text/html; charset=utf-8"
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Manejador).serve_forever()
