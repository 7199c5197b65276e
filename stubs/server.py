#!/usr/bin/env python3
"""Stand-in for the launcher's update server (not the real one, which cannot be had here).

Publishes a release from a client folder and a launcher executable: each file is gzipped into
blobs/ under its SHA-256 and listed in manifest.json in the form the launcher's Manifest.Parse
reads. Serves that release, site.json and lives.json over HTTPS on 127.0.0.1 with a self-signed
certificate made at start by openssl, and accepts TCP connections on the site's game-server port
as the game server stand-in. With --ini it writes a launcher.ini pointing at itself, with the pin
of its certificate.
"""
import argparse, base64, datetime, gzip, hashlib, http.server, json, os, shutil, socket, ssl
import subprocess, sys, threading

HERE = os.path.dirname(os.path.abspath(__file__))


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def blob(out, data):
    """Stores data gzipped under its SHA-256 and returns (sha, gzipped size)."""
    sha = sha256(data)
    packed = gzip.compress(data)
    with open(os.path.join(out, "blobs", sha + ".gz"), "wb") as f:
        f.write(packed)
    return sha, len(packed)


def publish(client, launcher, out, version):
    shutil.rmtree(out, ignore_errors=True)
    os.makedirs(os.path.join(out, "blobs"))
    files = []
    for folder, _, names in os.walk(client):
        for name in sorted(names):
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                data = f.read()
            sha, gz = blob(out, data)
            path = os.path.relpath(full, client).replace(os.sep, "/")
            files.append({"path": path, "sha256": sha, "size": len(data), "gzSize": gz, "mode": 0})
    with open(launcher, "rb") as f:
        exe = f.read()
    launcher_sha, _ = blob(out, exe)
    manifest = {
        "version": version, "commit": "stand-in",
        "published": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "launcher": {"sha256": launcher_sha, "size": len(exe)},
        "files": sorted(files, key=lambda f: f["path"]),
    }
    with open(os.path.join(out, "manifest.json"), "w") as f:
        json.dump(manifest, f)
    for name in ("site.json", "lives.json"):
        shutil.copy(os.path.join(HERE, name), os.path.join(out, name))
    return manifest


def certificate(out):
    """Self-signed certificate; the pin is the Base64 SHA-256 of the RSA public key (PKCS#1 DER),
    the bytes that .NET's X509Certificate.GetPublicKey gives."""
    key, cert = os.path.join(out, "key.pem"), os.path.join(out, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key,
                    "-out", cert, "-days", "30", "-subj", "/CN=127.0.0.1"], check=True, capture_output=True)
    pub = subprocess.run(["openssl", "x509", "-in", cert, "-pubkey", "-noout"], check=True, capture_output=True).stdout
    der = subprocess.run(["openssl", "rsa", "-pubin", "-RSAPublicKey_out", "-outform", "DER"], input=pub,
                         check=True, capture_output=True).stdout
    return key, cert, base64.b64encode(hashlib.sha256(der).digest()).decode()


def game_server(port):
    """Accepts and closes TCP connections, so the launcher's status check sees the server up."""
    with socket.create_server(("127.0.0.1", port)) as s:
        while True:
            conn, _ = s.accept()
            conn.close()


class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--client", default=os.path.join(HERE, "client"), help="client folder to publish")
    ap.add_argument("--launcher", required=True, help="launcher executable to publish")
    ap.add_argument("--out", required=True, help="folder the release is published into")
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--version", type=int, default=1)
    ap.add_argument("--ini", help="write a launcher.ini for this server here")
    a = ap.parse_args()

    publish(a.client, a.launcher, a.out, a.version)
    key, cert, pin = certificate(a.out)
    base = "https://127.0.0.1:%d/" % a.port
    if a.ini:
        with open(a.ini, "w") as f:
            f.write("manifest=%smanifest.json\nblobs=%sblobs/\nsite=%ssite.json\nlives=%slives.json\npin=%s\n"
                    % (base, base, base, base, pin))

    with open(os.path.join(HERE, "site.json")) as f:
        threading.Thread(target=game_server, args=(json.load(f)["serverPort"],), daemon=True).start()

    handler = lambda *args: Quiet(*args, directory=a.out)
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    print("stand-in server on %s (pin %s)" % (base, pin), flush=True)
    httpd.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
