#!/usr/bin/env python3
# Stand-in for the traffic web service (a server that can't be had here). It answers the
# program's curver.php, trafficm.php and Synevia.exe from the files of that name in a folder,
# read afresh on each request. The program reaches it as its HTTP proxy (http_proxy), so a
# request line carries the whole URL; only its last path part is used.
# Usage: stubs/traffic-server.py [folder, default stubs/traffic] [port, default 8080]
import http.server, os, sys, urllib.parse

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "traffic")
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = os.path.basename(urllib.parse.urlsplit(self.path).path)
        path = os.path.join(folder, name)
        if not name or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
