#!/usr/bin/env python3
"""Prints an account SAS uri for azurite's dev account (blob service; service, container and object
resources; every permission), for /AzSasUri. Usage: python3 stubs/azure-sas.py BLOB_ENDPOINT
where BLOB_ENDPOINT is e.g. https://127.0.0.1:47012/devstoreaccount1/; the account's name and key
come from AZ_ACCOUNT_NAME and AZ_ACCOUNT_KEY, which stubs/start exports.
"""
import base64, hashlib, hmac, os, sys, urllib.parse
from datetime import datetime, timedelta, timezone

ACCOUNT = os.environ["AZ_ACCOUNT_NAME"]
KEY = os.environ["AZ_ACCOUNT_KEY"]

expiry = (datetime.now(timezone.utc) + timedelta(days=1)).strftime("%Y-%m-%dT%H:%M:%SZ")
fields = {"sv": "2019-07-07", "ss": "b", "srt": "sco", "sp": "rwdlacup", "se": expiry, "spr": "https,http"}
to_sign = "\n".join([ACCOUNT, fields["sp"], fields["ss"], fields["srt"], "", expiry, "", fields["spr"], fields["sv"], ""])
fields["sig"] = base64.b64encode(hmac.new(base64.b64decode(KEY), to_sign.encode(), hashlib.sha256).digest()).decode()
print(sys.argv[1] + "?" + urllib.parse.urlencode(fields))
