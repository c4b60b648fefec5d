#!/usr/bin/env python3
"""Stand-in for the release download host, which can't be reached from here.

Serves the files of the folder given on the command line at /releases/<file name> over HTTPS on
127.0.0.1:443, so the setup form's download, cancel and resume run on this machine. Answers
"Range: bytes=N-" with 206 and the rest of the file, a plain GET with 200, and 404 for a file
it doesn't have. On its first start it makes a self-signed certificate for the release host
name, points that name at 127.0.0.1 in /etc/hosts and has Mono trust the certificate
(cert-sync --user), so it must run as root, as the user who runs the form.

    python3 stubs/release_server.py FOLDER
"""
import http.server
import os
import re
import shutil
import ssl
import subprocess
import sys

HOST = "downloads.heritage.example"
STATE = os.path.join(os.path.expanduser("~"), ".local", "share", "release-stand-in")


def prepare():
    cert = os.path.join(STATE, "cert.pem")
    key = os.path.join(STATE, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(STATE, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-quiet",
                        "-keyout", key, "-out", cert, "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST], check=True)
        subprocess.run(["cert-sync", "--user", cert], check=True)
    with open("/etc/hosts") as hosts:
        listed = re.search(r"^127\.0\.0\.1\s.*\b" + re.escape(HOST) + r"\b", hosts.read(), re.M)
    if not listed:
        with open("/etc/hosts", "a") as hosts:
            hosts.write("127.0.0.1 " + HOST + "\n")
    return cert, key


class Handler(http.server.BaseHTTPRequestHandler):
    folder = "."

    def do_GET(self):
        match = re.fullmatch(r"/releases/([^/]+)", self.path)
        path = os.path.join(self.folder, match.group(1)) if match else None
        if path is None or not os.path.isfile(path):
            self.send_error(404)
            return
        size = os.path.getsize(path)
        start = 0
        ranged = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if ranged:
            start = int(ranged.group(1))
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        with open(path, "rb") as source:
            source.seek(start)
            try:
                shutil.copyfileobj(source, self.wfile)
            except (BrokenPipeError, ConnectionResetError, ssl.SSLError):
                pass  # the installer cancelled


def main():
    Handler.folder = sys.argv[1]
    cert, key = prepare()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving " + Handler.folder + " as https://" + HOST + "/releases/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
