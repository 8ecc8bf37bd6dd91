#!/usr/bin/env python3
"""Stand-in for the add-on files server that WAUMod's WowAceFilesServer reads.

Serves one folder on 127.0.0.1: python3 stubs/files_server.py FOLDER [PORT] (8080 when none is given).
At /latest.xml it builds, at each request, an RSS feed of the zips that the folder holds, each named
NAME-rREV.zip: an item for each add-on, from its newest zip, with its title NAME, version REV and an
enclosure with the zip's url, length and type. Each zip is served at its url.
"""
import http.server
import os
import re
import sys
from xml.sax.saxutils import escape, quoteattr

ZIP_NAME = re.compile(r"^(?P<name>.+)-r(?P<rev>[\d.]*\d)\.zip$")


def newest_zips(folder):
    newest = {}
    for file_name in os.listdir(folder):
        match = ZIP_NAME.match(file_name)
        if match:
            rev = tuple(int(n) for n in match.group("rev").split("."))
            name = match.group("name")
            if name not in newest or rev > newest[name][0]:
                newest[name] = (rev, match.group("rev"), file_name)
    return [(name,) + newest[name][1:] for name in sorted(newest)]


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/latest.xml":
            return super().do_GET()
        base = "http://%s/" % self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port)
        items = []
        for name, rev, file_name in newest_zips(self.directory):
            length = os.path.getsize(os.path.join(self.directory, file_name))
            items.append(
                "<item><title>%s</title><version>%s</version>"
                "<enclosure url=%s length=\"%d\" type=\"application/zip\" /></item>"
                % (escape(name), rev, quoteattr(base + file_name), length))
        body = ('<?xml version="1.0" encoding="utf-8"?>\n<rss version="2.0"><channel>'
                "<title>WAUMod files server stand-in</title>%s</channel></rss>\n" % "".join(items)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/rss+xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    folder = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port),
                                             lambda *a: Handler(*a, directory=folder))
    print("Serving %s at http://127.0.0.1:%d/latest.xml" % (folder, port), flush=True)
    server.serve_forever()
