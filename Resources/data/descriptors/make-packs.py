#!/usr/bin/env python3
# Builds the descriptor packs that the game's DataManager reads in a player (Application.isPlaying): one pack per
# top folder of Resources/ (the first part of a descriptor's path; for "ui", one per folder inside it), at
# data/descriptors/<pack>/<pack>_.bytes (the DataManager's resource folder is "data/"; no platform token: the data
# comes from Resources, not a CDN). Each entry holds a file's text as bytes (the pack's "not a descriptor" form), which
# the DescrManager then parses as it parses the text files. Run it after changing a data file:
#   python3 Resources/data/descriptors/make-packs.py
import os, struct

MAGIC, VERSION = 721077, 60          # DataManager.PACK_HEADER_MAGIC, PACK_VERSION_NUMBER
HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(os.path.dirname(HERE))

def dotnet_string(s):
    # BinaryWriter.Write(string): the UTF-8 length as a 7-bit encoded int, then the bytes
    b = s.encode("utf-8"); n = len(b); out = bytearray()
    while n >= 0x80:
        out.append((n & 0x7F) | 0x80); n >>= 7
    out.append(n)
    return bytes(out) + b

# the pack of a url (DataManager.GetPackName): its first folder, or for the "ui" folder "ui_" and its second folder
packs = {}
for d, _, files in os.walk(ROOT):
    for f in files:
        url = os.path.relpath(os.path.join(d, f), ROOT).replace(os.sep, "/")
        parts = url.split("/")
        if parts[0] == "data" or len(parts) < 2 or not f.endswith((".txt", ".json")):
            continue
        pack = parts[0] + "_" + parts[1] if parts[0] == "ui" and len(parts) > 2 else parts[0]
        packs.setdefault(pack, []).append(url)

for pack in sorted(packs):
    urls = sorted(packs[pack])
    index, data = bytearray(), bytearray()
    for url in urls:
        with open(os.path.join(ROOT, url), "rb") as fh:
            text = fh.read()
        index += dotnet_string(url) + struct.pack("<i", len(data))
        data += struct.pack("<?i", False, len(text)) + text
    out = os.path.join(HERE, pack)
    os.makedirs(out, exist_ok=True)
    with open(os.path.join(out, pack + "_.bytes"), "wb") as fh:
        fh.write(struct.pack("<iii", MAGIC, VERSION, len(urls)) + index + data)
    print(pack, len(urls), "files")
