#!/usr/bin/env python3
"""Stand-in for the Supabase project that serves PC Deployment Toolkit's catalog (standard library only).

It answers GET /rest/v1/<table> the way PostgREST does for what the program sends (column=eq.value,
column=cs.{a,b}, order=column.asc|desc, select=*) from a JSON file of rows, and serves public storage
objects (GET /storage/v1/object/public/<bucket>/<file>) from stubs/storage/, where the sample catalog's
downloads lie. A request without the right apikey and Bearer token gets 401; another table, 404.
"""
import argparse
import json
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))


def default_key():
    with open(os.path.join(HERE, "..", "src", "App.config"), encoding="utf-8") as config:
        return re.search(r'key="SupabaseKey"\s+value="([^"]*)"', config.read()).group(1)


def as_text(value):
    """A column value as PostgREST compares it with a query's text."""
    if isinstance(value, bool):
        return "true" if value else "false"
    return "null" if value is None else str(value)


def apply_query(rows, query):
    order = None
    for column, condition in query:
        if column == "select":
            if condition != "*":
                raise ValueError(f"select={condition} is not supported")
        elif column == "order":
            order = condition
        elif condition.startswith("eq."):
            rows = [r for r in rows if as_text(r.get(column)) == condition[3:]]
        elif condition.startswith("cs.{") and condition.endswith("}"):
            wanted = [v.strip().strip('"') for v in condition[4:-1].split(",") if v.strip()]
            rows = [r for r in rows if all(v in (r.get(column) or []) for v in wanted)]
        else:
            raise ValueError(f"{column}={condition} is not supported")
    if order:
        column, _, direction = order.partition(".")
        rows = sorted(rows, key=lambda r: (r.get(column) is None, r.get(column)), reverse=direction == "desc")
    return rows


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        storage = "/storage/v1/object/public/"
        if url.path.startswith(storage):
            path = os.path.realpath(os.path.join(self.server.storage, unquote(url.path[len(storage):])))
            if not path.startswith(self.server.storage + os.sep) or not os.path.isfile(path):
                return self.send(404, b'{"message":"Object not found"}')
            with open(path, "rb") as stored:
                return self.send(200, stored.read(), "application/octet-stream")

        key = self.server.key
        if self.headers.get("apikey") != key or self.headers.get("Authorization") != f"Bearer {key}":
            return self.send(401, b'{"message":"Invalid API key"}')
        table = url.path[len("/rest/v1/"):] if url.path.startswith("/rest/v1/") else None
        if table != self.server.table:
            return self.send(404, json.dumps({"message": f"relation \"{table}\" does not exist"}).encode())
        try:
            rows = apply_query(self.server.rows, parse_qsl(url.query))
        except ValueError as error:
            return self.send(400, json.dumps({"message": str(error)}).encode())
        self.send(200, json.dumps(rows).encode())


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", default=os.path.join(HERE, "packages.json"), help="JSON file of the table's rows")
    parser.add_argument("--port", type=int, default=54321)
    parser.add_argument("--key", default=None, help="the API key to accept (default: SupabaseKey in src/App.config)")
    args = parser.parse_args()

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.key = args.key or default_key()
    server.table = os.path.splitext(os.path.basename(args.data))[0]
    server.storage = os.path.realpath(os.path.join(HERE, "storage"))
    with open(args.data, encoding="utf-8") as data:
        server.rows = json.load(data)
    print(f"Supabase stand-in serving table '{server.table}' on http://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
