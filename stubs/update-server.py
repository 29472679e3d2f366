#!/usr/bin/env python3
# Stand-in for the app's update server (Settings.Server), which cannot be had: serves GET /api/version
# and GET /package.zip over HTTPS on localhost. The zip is built from FOLDER (it holds
# "RP Helper/RP Helper.exe" and the rest); sha256 and size are the served zip's own, unless
# --sha256, --size or --url replace them in /api/version (to see the app refuse them).
import argparse, hashlib, http.server, io, json, os, ssl, zipfile

a = argparse.ArgumentParser()
a.add_argument('folder'); a.add_argument('version'); a.add_argument('--notes', default='')
a.add_argument('--port', type=int, default=8443)
a.add_argument('--cert', required=True); a.add_argument('--key', required=True)
a.add_argument('--sha256'); a.add_argument('--size', type=int); a.add_argument('--url')
o = a.parse_args()

buf = io.BytesIO()
with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
    for root, _, files in os.walk(o.folder):
        for f in files:
            z.write(os.path.join(root, f), os.path.relpath(os.path.join(root, f), o.folder))
package = buf.getvalue()
info = json.dumps({'version': o.version, 'notes': o.notes,
                   'url': o.url or 'https://localhost:%d/package.zip' % o.port,
                   'sha256': o.sha256 or hashlib.sha256(package).hexdigest(),
                   'size': o.size or len(package)}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = {'/api/version': info, '/package.zip': package}.get(self.path)
        if body is None:
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(('localhost', o.port), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(o.cert, o.key)
server.socket = tls.wrap_socket(server.socket, server_side=True)
print('serving %s on https://localhost:%d' % (o.version, o.port), flush=True)
server.serve_forever()
