#!/usr/bin/env python3
"""Google Cloud Storage stand-in, written for this project (no served package does it): the JSON API
calls that Google.Cloud.Storage.V1's StorageClient makes when STORAGE_EMULATOR_HOST points it here,
kept in memory. Buckets are made with POST /b?project=P and {"name": B}, as the real API does.

Usage: python3 stubs/gcs.py [PORT]   (default 4443), bound to 127.0.0.1.
"""
import base64, gzip, hashlib, json, sys, threading, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

PAGE_SIZE = 1000
buckets = {}  # name -> {"project": p, "resource": {...}, "objects": {name: (resource, bytes)}}
uploads = {}  # upload id -> {"bucket": b, "name": n, "data": bytearray}
lock = threading.Lock()


def crc32c(data):
    crc = 0xFFFFFFFF
    for byte in data:
        crc = CRC_TABLE[(crc ^ byte) & 0xFF] ^ (crc >> 8)
    return (crc ^ 0xFFFFFFFF).to_bytes(4, "big")


def _table():
    table = []
    for i in range(256):
        crc = i
        for _ in range(8):
            crc = (crc >> 1) ^ 0x82F63B78 if crc & 1 else crc >> 1
        table.append(crc)
    return table


CRC_TABLE = _table()


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def object_resource(bucket, name, data, content_type):
    stamp = now()
    generation = str(uuid.uuid4().int % 10**16)
    return {"kind": "storage#object", "id": f"{bucket}/{name}/{generation}", "name": name, "bucket": bucket,
            "generation": generation, "metageneration": "1", "contentType": content_type or "application/octet-stream",
            "size": str(len(data)), "md5Hash": base64.b64encode(hashlib.md5(data).digest()).decode(),
            "crc32c": base64.b64encode(crc32c(data)).decode(), "timeCreated": stamp, "updated": stamp,
            "selfLink": f"/b/{bucket}/o/{quote(name, safe='')}"}


def condition_holds(objects, name, query):
    """ifGenerationMatch names the generation the object must have now, 0 meaning that there is none."""
    expected = query.get("ifGenerationMatch")
    return expected is None or expected == (objects[name][0]["generation"] if name in objects else "0")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("gcs: " + fmt % args + "\n")

    def reply(self, status, body=None, headers=None):
        data = body if isinstance(body, bytes) else (json.dumps(body).encode() if body is not None else b"")
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if isinstance(body, bytes) else "application/json")
        self.send_header("Content-Length", str(len(data)))
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def not_found(self, what):
        self.reply(404, {"error": {"code": 404, "message": f"No such {what}",
                                   "errors": [{"domain": "global", "reason": "notFound", "message": f"No such {what}"}]}})

    def condition_not_met(self):
        message = "At least one of the pre-conditions you specified did not hold."
        self.reply(412, {"error": {"code": 412, "message": message,
                                   "errors": [{"domain": "global", "reason": "conditionNotMet", "message": message}]}})

    def body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def route(self):
        url = urlsplit(self.path)
        return [unquote(p) for p in url.path.strip("/").split("/")], {k: v[0] for k, v in parse_qs(url.query).items()}

    def do_GET(self):
        parts, query = self.route()
        with lock:
            if parts == ["b"]:
                items = [b["resource"] for b in buckets.values() if b["project"] == query.get("project")]
                return self.reply(200, {"kind": "storage#buckets", "items": items})
            if len(parts) < 3 or parts[0] != "b" or parts[2] != "o" or parts[1] not in buckets:
                return self.not_found("bucket")
            objects = buckets[parts[1]]["objects"]
            if len(parts) == 3:
                names = sorted(n for n in objects if n.startswith(query.get("prefix", "")))
                start = int(query.get("pageToken", "0"))
                size = int(query.get("maxResults", PAGE_SIZE))
                page = {"kind": "storage#objects", "items": [objects[n][0] for n in names[start:start + size]]}
                if start + size < len(names):
                    page["nextPageToken"] = str(start + size)
                return self.reply(200, page)
            name = "/".join(parts[3:])
            if name not in objects:
                return self.not_found(f"object: {parts[1]}/{name}")
            resource, data = objects[name]
            return self.reply(200, data if query.get("alt") == "media" else resource)

    def do_DELETE(self):
        parts, _ = self.route()
        with lock:
            objects = buckets.get(parts[1], {}).get("objects", {}) if len(parts) > 3 else {}
            if objects.pop("/".join(parts[3:]), None) is None:
                return self.not_found("object")
            return self.reply(204)

    def do_POST(self):
        parts, query = self.route()
        body = self.body()
        with lock:
            if parts == ["b"]:
                name = json.loads(body)["name"]
                resource = {"kind": "storage#bucket", "id": name, "name": name, "timeCreated": now(), "updated": now()}
                buckets.setdefault(name, {"project": query.get("project"), "resource": resource, "objects": {}})
                return self.reply(200, buckets[name]["resource"])
            if parts[:3] == ["upload", "storage", "v1"] and query.get("uploadType") == "resumable":
                if parts[4] not in buckets:
                    return self.not_found("bucket")
                upload_id = uuid.uuid4().hex
                meta = json.loads(body or b"{}")
                if not condition_holds(buckets[parts[4]]["objects"], meta["name"], query):
                    return self.condition_not_met()
                uploads[upload_id] = {"bucket": parts[4], "name": meta["name"], "type": meta.get("contentType"), "data": bytearray()}
                location = f"http://{self.headers['Host']}/upload/storage/v1/b/{parts[4]}/o?uploadType=resumable&upload_id={upload_id}"
                return self.reply(200, {}, {"Location": location})
            if len(parts) == 9 and parts[0] == "b" and parts[4] == "rewriteTo":
                source, dest = buckets.get(parts[1]), buckets.get(parts[6])
                if source is None or dest is None or parts[3] not in source["objects"]:
                    return self.not_found("object")
                if not condition_holds(dest["objects"], parts[8], query):
                    return self.condition_not_met()
                _, data = source["objects"][parts[3]]
                resource = object_resource(parts[6], parts[8], data, source["objects"][parts[3]][0]["contentType"])
                dest["objects"][parts[8]] = (resource, data)
                return self.reply(200, {"kind": "storage#rewriteResponse", "done": True, "resource": resource,
                                        "totalBytesRewritten": str(len(data)), "objectSize": str(len(data))})
        self.not_found("resource")

    def do_PUT(self):
        _, query = self.route()
        body = self.body()
        with lock:
            upload = uploads.get(query.get("upload_id"))
            if upload is None:
                return self.not_found("upload")
            upload["data"] += body
            total = self.headers.get("Content-Range", "bytes */0").rsplit("/", 1)[1]
            if total == "*" or int(total) > len(upload["data"]):
                return self.reply(308, None, {"Range": f"bytes=0-{len(upload['data']) - 1}"})
            del uploads[query["upload_id"]]
            data = bytes(upload["data"])
            resource = object_resource(upload["bucket"], upload["name"], data, upload["type"])
            buckets[upload["bucket"]]["objects"][upload["name"]] = (resource, data)
            return self.reply(200, resource)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 4443
    print(f"Cloud Storage stand-in on http://127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
