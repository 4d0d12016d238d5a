#!/usr/bin/env python3
"""Stand-in for the vendor's licence server and update server, for tests and runs here.

Licence server (POST .../activate, .../status, .../deactivate): it ALWAYS refuses. activate and
deactivate answer 404 {"status": "not_found"}; status answers {"status": "not_found"}. It never
makes a machine licensed.
Update server (GET .../NAME): the file NAME from the folder given with --files (update.json,
installers), or 404.

  python3 stubs/server.py --port 8443 [--files DIR] [--cert CERT.pem --key KEY.pem]

With --cert and --key it speaks https. Point the control panel at it with the LicenseServer
setting in MuteXControlPanel.exe.config, e.g. http://127.0.0.1:8443/api/ .
"""
import argparse
import http.server
import json
import os
import ssl


class Handler(http.server.BaseHTTPRequestHandler):
    files = None

    def answer(self, code, body, kind='application/json'):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        action = self.path.rstrip('/').rsplit('/', 1)[-1]
        if action == 'status':
            code, body = 200, {'status': 'not_found', 'message': 'unknown licence key'}
        elif action in ('activate', 'deactivate'):
            code, body = 404, {'status': 'not_found', 'message': 'unknown licence key'}
        else:
            code, body = 404, {'status': 'error', 'message': 'no such call'}
        self.answer(code, json.dumps(body).encode())

    def do_GET(self):
        name = os.path.basename(self.path.split('?', 1)[0])
        path = os.path.join(self.files, name) if self.files and name else None
        if not path or not os.path.isfile(path):
            self.answer(404, b'{"status": "error", "message": "not found"}')
            return
        with open(path, 'rb') as f:
            self.answer(200, f.read(), 'application/json' if name.endswith('.json') else 'application/octet-stream')


def main():
    a = argparse.ArgumentParser()
    a.add_argument('--port', type=int, required=True)
    a.add_argument('--files')
    a.add_argument('--cert')
    a.add_argument('--key')
    o = a.parse_args()
    Handler.files = o.files
    server = http.server.ThreadingHTTPServer(('127.0.0.1', o.port), Handler)
    if o.cert:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(o.cert, o.key)
        server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print('listening on %d' % o.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
