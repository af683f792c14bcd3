#!/usr/bin/env python3
"""Stand-in for the ValmeRia user-management server that the authentication plugin
(pGina.Plugin.ValmeRia) calls.

Serves HTTPS on 127.0.0.1 with the users given on its command line (--user NAME:PASSWORD).
At start it makes a self-signed certificate for localhost with openssl and adds it to Mono's
trust store with `cert-sync --user`, so the plugin (which accepts only certificates that
validate) reaches it at `localhost:PORT`.

    python3 stubs/valmeria_stub.py PORT --user alice:secret

PUT /api/v1/auth with {"name","password","type","resource"}: 204 for a matching name and
password, 401 with an error text for a wrong one, 400 with an error text when either is empty.
"""
import argparse
import json
import os
import ssl
import subprocess
import sys
import tempfile
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def make_certificate(folder):
    """Makes a self-signed certificate for localhost and trusts it in Mono's user store.

    cert-sync replaces the certificate trusted before; a subject of its own (hence a file name of
    its own in the store) keeps the new one where Mono's lookup finds it."""
    cert, key = os.path.join(folder, 'localhost.pem'), os.path.join(folder, 'localhost.key')
    subject = '/O=ValmeRia stand-in %s/CN=localhost' % uuid.uuid4().hex
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30',
                    '-subj', subject, '-addext', 'subjectAltName=DNS:localhost',
                    '-keyout', key, '-out', cert], check=True, stdout=sys.stderr, stderr=sys.stderr)
    subprocess.run(['cert-sync', '--user', cert], check=True, stdout=sys.stderr, stderr=sys.stderr)
    return cert, key


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, status, text=''):
        data = text.encode()
        self.send_response(status)
        if data:
            self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_PUT(self):
        length = int(self.headers.get('Content-Length') or 0)
        if self.path != '/api/v1/auth':
            return self.reply(404, 'not found\n')
        try:
            body = json.loads(self.rfile.read(length) or b'{}')
        except ValueError:
            return self.reply(400, 'malformed request\n')
        name, password = body.get('name') or '', body.get('password') or ''
        if not name or not password:
            return self.reply(400, 'name and password are required\n')
        if self.server.users.get(name) != password:
            return self.reply(401, 'invalid user name or password\n')
        self.reply(204)

    def log_message(self, fmt, *args):
        sys.stderr.write('%s\n' % (fmt % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('port', type=int)
    parser.add_argument('--user', action='append', default=[], help='NAME:PASSWORD')
    args = parser.parse_args()
    with tempfile.TemporaryDirectory() as folder:
        cert, key = make_certificate(folder)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
        server.users = dict(u.split(':', 1) for u in args.user)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        sys.stderr.write('ValmeRia stand-in listening on https://localhost:%d\n' % args.port)
        server.serve_forever()


if __name__ == '__main__':
    main()
