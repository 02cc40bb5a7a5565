# Stand-in for the product's update server: offers the folder that it is given as one package.
# Usage: python3 server.py PORT VERSION FOLDER; serves HTTPS on 127.0.0.1:PORT with a self-signed
# certificate for localhost, made beside this file when it is missing.
import hashlib
import http.server
import io
import json
import os
import ssl
import subprocess
import sys
import zipfile

port, version, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]
here = os.path.dirname(os.path.abspath(__file__))
certificate, key = os.path.join(here, "cert.pem"), os.path.join(here, "key.pem")
if not os.path.exists(certificate):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", certificate], check=True, capture_output=True)

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
    for root, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(root, name)
            archive.write(path, os.path.relpath(path, folder))
    # Each version's package differs from the others', as a real server's would.
    archive.writestr(zipfile.ZipInfo("version.txt"), version)
package = buffer.getvalue()
answers = {
    "/api/client": json.dumps({"available": True, "version": version, "packageSizeBytes": len(package),
                               "packageSha256": hashlib.sha256(package).hexdigest(),
                               "packageUrl": "/package.zip"}).encode(),
    "/package.zip": package,
}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = answers.get(self.path)
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
