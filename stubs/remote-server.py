#!/usr/bin/env python3
"""Stand-in for the workspace's HTTPS server, for trying and testing LorreZo on this machine.

It serves only what the program and its bundled forms call: health, sign-in, the signed-in user with
its CSRF token, logout, password change, attachments, contract documents and the update downloads.
Accounts come from DATA/accounts.json ({"login": "password"}); files from DATA/attachments and
DATA/download. On its first start it makes a certificate for the three server names beside itself,
and on every start has Mono trust it (cert-sync --user), since the program accepts only a trusted
HTTPS server.
"""
import argparse, hashlib, http.server, json, os, secrets, ssl, subprocess, threading

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, 'server-cert.pem'), os.path.join(HERE, 'server-key.pem')
NAMES = ['buh.workspace.example', 'bh.workspace.example', 'erp.workspace.example']
COMPATIBLE = {'ok': True, 'app': 'zentanex-unified', 'api_version': 1}


def ensure_certificate():
    # Each certificate gets its own subject: cert-sync names the stored copy by the subject's hash,
    # and two certificates under one name would remove each other.
    if not (os.path.exists(CERT) and os.path.exists(KEY)):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-keyout', KEY, '-out', CERT,
                        '-subj', '/CN=%s/OU=stand-in %s' % (NAMES[0], secrets.token_hex(4)), '-addext', 'subjectAltName=' + ','.join('DNS:' + n for n in NAMES),
                        '-addext', 'basicConstraints=critical,CA:TRUE'], check=True, capture_output=True)
    # The user's Mono store keeps only the list it was last given, so another checkout's stand-in
    # may have replaced this one: it is synced on every start (unchanged, it is left as it is).
    subprocess.run(['cert-sync', '--user', CERT], check=True, capture_output=True)


class Handler(http.server.BaseHTTPRequestHandler):
    # Set by main: the data folder, the accounts and the sessions (token -> {"login", "csrf"}).
    data = accounts = sessions = None
    lock = threading.Lock()

    def log_message(self, *args):
        pass

    def reply(self, status, body=b'', kind='application/json', headers=()):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def fail(self, status, message):
        self.reply(status, {'ok': False, 'error': message})

    def session(self):
        for item in self.headers.get('Cookie', '').split(';'):
            name, _, value = item.strip().partition('=')
            if name == 'zx_session' and value in self.sessions:
                return value, self.sessions[value]
        return None, None

    def body(self):
        try:
            return json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        except ValueError:
            return {}

    def file(self, folder, name):
        # Only plain file names: no folders, no hidden files.
        path = os.path.join(self.data, folder, name)
        if not name or '/' in name or name.startswith('.') or not os.path.isfile(path):
            return None
        with open(path, 'rb') as f:
            return f.read()

    def do_GET(self):
        path = self.path.split('?', 1)[0]
        token, session = self.session()
        if path == '/api/health':
            return self.reply(200, COMPATIBLE)
        if path == '/api/me':
            if not session:
                return self.fail(401, 'Не выполнен вход.')
            return self.reply(200, dict(COMPATIBLE, user=session['login'], csrf=session['csrf']))
        if path.startswith('/attachments/'):
            if not session:
                return self.fail(401, 'Не выполнен вход.')
            name = path[len('/attachments/'):]
            content = self.file('attachments', name)
            if content is None:
                return self.fail(404, 'Файл не найден.')
            etag = '"' + hashlib.sha256(content).hexdigest()[:32] + '"'
            if self.headers.get('If-None-Match') == etag:
                return self.reply(304, headers=[('ETag', etag)])
            return self.reply(200, content, 'application/octet-stream', [('ETag', etag), ('Content-Disposition', 'attachment; filename="%s"' % name)])
        if path.startswith('/contract-docs/'):
            host = self.headers.get('Host', NAMES[0])
            return self.reply(302, headers=[('Location', 'https://%s/attachments/%s' % (host, path[len('/contract-docs/'):]))])
        if path.startswith('/download/'):
            content = self.file('download', path[len('/download/'):])
            if content is None:
                return self.fail(404, 'Файл не найден.')
            return self.reply(200, content, 'application/json' if path.endswith('.json') else 'application/octet-stream')
        self.fail(404, 'Не найдено.')

    def do_POST(self):
        path = self.path.split('?', 1)[0]
        token, session = self.session()
        request = self.body()
        if path == '/api/login':
            login, password = str(request.get('login', '')), str(request.get('password', ''))
            with self.lock:
                if login not in self.accounts or self.accounts[login] != password:
                    return self.fail(401, 'Неверный логин или пароль.')
                token = secrets.token_urlsafe(32)
                self.sessions[token] = {'login': login, 'csrf': secrets.token_urlsafe(32)}
            return self.reply(200, COMPATIBLE, headers=[('Set-Cookie', 'zx_session=%s; Path=/; HttpOnly; Secure; SameSite=Strict' % token)])
        if path not in ('/api/logout', '/api/password'):
            return self.fail(404, 'Не найдено.')
        if not session:
            return self.fail(401, 'Не выполнен вход.')
        # State changes need the session's CSRF token and the server's own origin.
        if self.headers.get('X-CSRF-Token') != session['csrf'] or self.headers.get('Origin') != 'https://' + self.headers.get('Host', ''):
            return self.fail(403, 'Запрос отклонён.')
        with self.lock:
            if path == '/api/password':
                if self.accounts.get(session['login']) != request.get('current') or not request.get('new'):
                    return self.fail(400, 'Неверный текущий пароль.')
                self.accounts[session['login']] = str(request['new'])
            self.sessions.pop(token, None)
        self.reply(200, {'ok': True})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--data', default=os.path.join(HERE, 'data'))
    args = parser.parse_args()
    ensure_certificate()
    with open(os.path.join(args.data, 'accounts.json'), encoding='utf-8') as f:
        Handler.accounts = json.load(f)
    Handler.data, Handler.sessions = args.data, {}
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('https://%s:%d/' % (NAMES[0], args.port), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
