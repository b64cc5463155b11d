#!/usr/bin/env python3
# Stand-in for the download server of the add-ons and the updates, which cannot be had here. It
# serves one folder on 127.0.0.1. Given a release file, it first puts it in that folder and writes
# latest.yml beside it (version, path, sha512 in Base64, size), as src/Updater.cs reads it. Point
# the program at it with DESIGN_UPDATES or DESIGN_AANVULLINGEN=http://127.0.0.1:PORT/.
# Usage: stubs/server.py FOLDER PORT [RELEASE-FILE VERSION]
import base64, hashlib, http.server, os, shutil, sys
from functools import partial

map, poort = sys.argv[1], int(sys.argv[2])
os.makedirs(map, exist_ok=True)
if len(sys.argv) > 4:
    uitgave, versie = sys.argv[3], sys.argv[4]
    naam = os.path.basename(uitgave)
    if os.path.abspath(uitgave) != os.path.abspath(os.path.join(map, naam)):
        shutil.copyfile(uitgave, os.path.join(map, naam))
    data = open(uitgave, "rb").read()
    sha = base64.b64encode(hashlib.sha512(data).digest()).decode()
    with open(os.path.join(map, "latest.yml"), "w") as f:
        f.write(f"version: {versie}\nfiles:\n  - url: {naam}\n    sha512: {sha}\n    size: {len(data)}\n"
                f"path: {naam}\nsha512: {sha}\n")
http.server.ThreadingHTTPServer(("127.0.0.1", poort),
    partial(http.server.SimpleHTTPRequestHandler, directory=map)).serve_forever()
