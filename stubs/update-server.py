#!/usr/bin/env python3
"""Stand-in for the maker's update server (not reachable from these machines).

It serves, over HTTPS on port 443 (for dl.firmware-vendor.example and www.firmware-vendor.example,
which stubs/with-stand-ins maps to this machine with a certificate the system trusts):

  GET /firmware/crmx/update.php?product=P&current=V   the newest version it holds for P when that
                                                      is newer than V, else "false"
  GET /updates/crmx?product=P&version=V               that firmware file

and answers the program's internet check (http://www.google.com) over HTTP on port 80, unless
started with --offline. The firmware folder holds files named P_V.crmx or P_V.cci, for example
10000102_2.3.4.crmx (stubs/make-firmware.py makes them).
"""
import argparse
import http.server
import os
import re
import ssl
import threading
import urllib.parse


def version_key(version):
    return [int(part) for part in version.split(".")] if re.fullmatch(r"\d+(\.\d+)*", version) else []


class Firmware(http.server.BaseHTTPRequestHandler):
    folder = "."

    def held(self, product):
        """The versions held for a product: {version: file name}."""
        found = {}
        for name in os.listdir(self.folder):
            match = re.fullmatch(r"([0-9A-Fa-f]+)_([\d.]+)\.(crmx|cci)", name)
            if match and match.group(1).upper() == product.upper():
                found[match.group(2)] = name
        return found

    def send(self, status, body, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        held = self.held(query.get("product", ""))
        if url.path == "/firmware/crmx/update.php":
            newest = max(held, key=version_key, default=None)
            newer = newest is not None and version_key(newest) > version_key(query.get("current", ""))
            self.send(200, (newest if newer else "false").encode())
        elif url.path == "/updates/crmx" and query.get("version") in held:
            with open(os.path.join(self.folder, held[query["version"]]), "rb") as f:
                self.send(200, f.read(), "application/octet-stream")
        else:
            self.send(404, b"not found")


class Online(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Length", "2")
        self.end_headers()
        self.wfile.write(b"OK")


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--firmware", required=True, help="folder of P_V.crmx and P_V.cci files")
    parser.add_argument("--cert", required=True, help="PEM file with the certificate and its key")
    parser.add_argument("--offline", action="store_true", help="leave the internet check unanswered")
    args = parser.parse_args()
    Firmware.folder = args.firmware

    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Firmware)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    if not args.offline:
        online = http.server.ThreadingHTTPServer(("127.0.0.1", 80), Online)
        threading.Thread(target=online.serve_forever, daemon=True).start()
    print("update server on 127.0.0.1:443%s" % ("" if args.offline else " and :80"), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
