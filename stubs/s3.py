#!/usr/bin/env python3
"""S3 stand-in: moto's S3 server (moto comes with the machine's Python), bound to 127.0.0.1.

Usage: python3 stubs/s3.py [PORT]   (default 5000); then pass /S3ServiceUrl http://127.0.0.1:PORT
and any /S3AccessKey and /S3SecretKey. moto's server module imports flask_cors, which is not
installed here; with MOTO_DISABLE_GLOBAL_CORS=1 it is never called, so an empty module stands in.
"""
import os, sys, types

os.environ["MOTO_DISABLE_GLOBAL_CORS"] = "1"
sys.modules.setdefault("flask_cors", types.ModuleType("flask_cors")).CORS = None  # never called: see above

from moto.server import ThreadedMotoServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 5000
server = ThreadedMotoServer(ip_address="127.0.0.1", port=port)
server.start()
print(f"S3 stand-in on http://127.0.0.1:{port}", flush=True)
try:
    server._thread.join()
except KeyboardInterrupt:
    server.stop()
