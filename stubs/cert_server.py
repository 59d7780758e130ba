#!/usr/bin/env python3
"""Stand-in for the certificate download server that HttpsTlsCertificateManager asks for a new
TLS certificate (its address is the TlsCertUrl parameter).

It makes a transfer file the way the manager reads it: a zip whose entry "1" is a PKCS#12
certificate for 127.0.0.1 and localhost, protected by the password literal that SetupTlsCert
passes, used as it stands. It serves that file over HTTP on 127.0.0.1.

    python3 stubs/cert_server.py [--port 8899] [--file c.dat]
    --new      makes a new certificate for each download (by default the same file every time)
    --corrupt  serves bytes that are no transfer file
Then point the service at it: write http://127.0.0.1:8899/c.dat into
"<data folder>/lanlalix/TlsCertUrl.param".
"""
import argparse
import datetime
import http.server
import io
import ipaddress
import zipfile

from cryptography import x509
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import BestAvailableEncryption, pkcs12
from cryptography.x509.oid import NameOID

CERT_PASSWORD = b"<TLS_CERT_PASSWORD>"


def make_transfer_file():
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")])
    now = datetime.datetime.now(datetime.timezone.utc)
    cert = (x509.CertificateBuilder()
            .subject_name(name).issuer_name(name).public_key(key.public_key())
            .serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(days=1))
            .not_valid_after(now + datetime.timedelta(days=365))
            .add_extension(x509.SubjectAlternativeName([
                x509.DNSName("localhost"), x509.IPAddress(ipaddress.ip_address("127.0.0.1"))]), critical=False)
            .sign(key, hashes.SHA256()))
    pfx = pkcs12.serialize_key_and_certificates(b"localhost", key, cert, None, BestAvailableEncryption(CERT_PASSWORD))
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("1", pfx)
    return data.getvalue()


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=8899)
    parser.add_argument("--file", default="c.dat")
    parser.add_argument("--new", action="store_true")
    parser.add_argument("--corrupt", action="store_true")
    args = parser.parse_args()
    content = b"no transfer file" if args.corrupt else make_transfer_file()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            nonlocal content
            if self.path.lstrip("/") != args.file:
                self.send_error(404)
                return
            if args.new:
                content = make_transfer_file()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(content)))
            self.end_headers()
            self.wfile.write(content)

    print(f"serving http://127.0.0.1:{args.port}/{args.file}", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
