#!/usr/bin/env python3
"""Stand-in for the update bucket, a server that can't be had here.

Usage: bucket.py CONTENT PORT
Packs each sub-folder of CONTENT (mrh, rules, loader35) into <component>/latest.zip,
with <component>/hashtag the SHA-256 of that zip (hex, no newline), and serves them on
127.0.0.1:PORT (0 takes a free port). Anything else, a missing component too, answers 404.
It prints "serving http://127.0.0.1:PORT" once it listens; point the program at that
address with the environment variable MLOADER_BUCKET."""
import hashlib
import http.server
import io
import os
import sys
import zipfile


def pack(content):
    files = {}
    for component in sorted(os.listdir(content)):
        source = os.path.join(content, component)
        if not os.path.isdir(source):
            continue
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
            for folder, _, names in os.walk(source):
                for name in sorted(names):
                    path = os.path.join(folder, name)
                    archive.write(path, os.path.relpath(path, source))
        files["/%s/latest.zip" % component] = buffer.getvalue()
        files["/%s/hashtag" % component] = hashlib.sha256(buffer.getvalue()).hexdigest().encode()
    return files


def main():
    files = pack(sys.argv[1])

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            body = files.get(self.path)
            if body is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler)
    print("serving http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
