#!/usr/bin/env python3
"""Stand-in for the launcher's update server (static files over HTTPS), not the real one.

Serves stubs/site/ on 127.0.0.1:8443 with a certificate made at start and trusted for this run
through XDG_CONFIG_HOME, writes the launcher's trust cache (feed at this server, allow 127.0.0.1)
under an XDG_DATA_HOME of the run, runs the launcher with --url=https://127.0.0.1:8443/ and stops
the server when the launcher closes. The site's manifest is signed with a throwaway key, so the
launcher refuses it."""
import functools, http.server, os, shutil, ssl, subprocess, sys, tempfile, threading

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = 8443
EXE = os.path.join(HERE, "..", "src", "bin", "Release", "net48", "RallaLio-Updater.exe")


def openssl(*args):
    return subprocess.run(["openssl"] + list(args), check=True, capture_output=True, text=True).stdout.strip()


def main():
    run = tempfile.mkdtemp(prefix="rallalio-")
    cert, key = os.path.join(run, "cert.pem"), os.path.join(run, "key.pem")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=127.0.0.1",
            "-addext", "subjectAltName=DNS:127.0.0.1,IP:127.0.0.1", "-keyout", key, "-out", cert)
    trust = os.path.join(run, "config", ".mono", "new-certs", "Trust")
    os.makedirs(trust)
    shutil.copy(cert, os.path.join(trust, openssl("x509", "-noout", "-hash", "-in", cert) + ".0"))
    cache = os.path.join(run, "data", "RallaLio")
    os.makedirs(cache)
    with open(os.path.join(cache, "confiavel.txt"), "w") as f:
        f.write("feed\thttps://127.0.0.1:%d/feed.txt\nallow\t127.0.0.1\n" % PORT)

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(HERE, "site"))
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    threading.Thread(target=httpd.serve_forever, daemon=True).start()
    env = dict(os.environ, XDG_CONFIG_HOME=os.path.join(run, "config"), XDG_DATA_HOME=os.path.join(run, "data"))
    try:
        return subprocess.run(["mono", EXE, "--url=https://127.0.0.1:%d/" % PORT] + sys.argv[1:], env=env).returncode
    finally:
        httpd.shutdown()
        shutil.rmtree(run, ignore_errors=True)


if __name__ == "__main__":
    sys.exit(main())
