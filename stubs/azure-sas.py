#!/usr/bin/env python3
"""Prints an account SAS uri for azurite's dev account (blob service; service, container and object
resources; every permission), for /AzSasUri. Usage: python3 stubs/azure-sas.py BLOB_ENDPOINT
where BLOB_ENDPOINT is e.g. https://127.0.0.1:47012/devstoreaccount1/
"""
import base64, hashlib, hmac, sys, urllib.parse
from datetime import datetime, timedelta, timezone

ACCOUNT = "devstoreaccount1"
# azurite's published dev account key, the same for every azurite
KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="

expiry = (datetime.now(timezone.utc) + timedelta(days=1)).strftime("%Y-%m-%dT%H:%M:%SZ")
fields = {"sv": "2019-07-07", "ss": "b", "srt": "sco", "sp": "rwdlacup", "se": expiry, "spr": "https,http"}
to_sign = "\n".join([ACCOUNT, fields["sp"], fields["ss"], fields["srt"], "", expiry, "", fields["spr"], fields["sv"], ""])
fields["sig"] = base64.b64encode(hmac.new(base64.b64decode(KEY), to_sign.encode(), hashlib.sha256).digest()).decode()
print(sys.argv[1] + "?" + urllib.parse.urlencode(fields))
