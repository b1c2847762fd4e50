#!/usr/bin/env python3
"""Stand-in for the station directory's search API, for tests and local runs.

Serves /json/stations/search on 127.0.0.1 from a JSON file of directory entries with the
directory's own field names (stationuuid, name, countrycode, state, tags, url, url_resolved,
codec, bitrate, favicon, homepage, votes, lastcheckok), honouring limit, hidebroken, order=votes
and reverse. Point the program at it with WELDEBEX_DIRECTORY_URL=http://127.0.0.1:PORT.

Usage: server.py PORT ENTRIES.json
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Directory(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/json/stations/search":
            self.send_error(404)
            return
        query = {key: values[-1] for key, values in parse_qs(url.query).items()}
        with open(sys.argv[2], encoding="utf-8") as entries:
            rows = json.load(entries)
        if query.get("hidebroken") == "true":
            rows = [row for row in rows if row.get("lastcheckok") == 1]
        if query.get("order") == "votes":
            rows.sort(key=lambda row: row.get("votes", 0), reverse=query.get("reverse") == "true")
        if "limit" in query:
            rows = rows[:int(query["limit"])]
        body = json.dumps(rows).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *arguments):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Directory).serve_forever()
