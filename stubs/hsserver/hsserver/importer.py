# Stand-in for the replay server's importer, written for this project from the plugin's side
# (src/ReplaysUi.cs Import and UpdateImport, the ImportResult class):
#   python3 -m hsserver.importer --into DIR --known DIR [--known DIR ...] FILE...
# It prints one JSON line a file with ImportResult's fields (file, result, id, code, reason,
# detail, hero, place, start):
#   imported  the file was copied into DIR under its id (id.jsonl, or id.jsonl.gz when gzip'd);
#   exists    code alreadyIn, detail the name of the folder (a --known one or DIR) that has the id;
#   refused   a code and a reason (the plugin's import.reason codes): notFound, unreadable,
#             notReplay, empty.
# A file counts as a recording when its lines parse as PacketRecorder's JSON lines. The stand-in
# cannot read the game's packet bodies, so hero and place stay empty.
import argparse
import json
import os
import re
import shutil
import sys
import time

from . import recording

# The endings ReplaysUi.ImportTypes lets through, stripped to find a file's id.
ENDINGS = (".jsonl.gz", ".jsonl", ".gz", ".log")


def log(msg):
    print("hsserver.importer: " + msg, file=sys.stderr, flush=True)


def stem_of(name):
    low = name.lower()
    for end in ENDINGS:
        if low.endswith(end):
            return name[: -len(end)]
    return name


def id_for(name, path, lines):
    """The id the copy is kept under. A name that is already a recording's keeps it; any other
    gets the timestamp a recording's name has (the time it started: the file's last write less its
    last ms), so that the catalog scan and ReplayLibrary see it as a game."""
    stem = re.sub(r"[^A-Za-z0-9_.-]", "_", stem_of(name)).strip("._") or "game"
    if recording.ID_STAMP.match(stem) and recording.start_of(stem):
        return stem
    last = max(obj["ms"] for obj in lines)
    started = os.path.getmtime(path) - last / 1000.0
    return time.strftime("%Y%m%d_%H%M%S", time.localtime(started)) + "_" + stem


def result(name, kind, rec_id="", code="", reason="", detail=""):
    return {"file": name, "result": kind, "id": rec_id, "code": code, "reason": reason,
            "detail": detail, "hero": "", "place": 0, "start": recording.start_of(rec_id) if rec_id else ""}


def import_one(path, into, known):
    name = os.path.basename(path)
    if not os.path.isfile(path):
        return result(name, "refused", code="notFound", reason="no such file")
    try:
        lines = recording.read_lines(path)
        if not any(o["kind"] == "packet" and o["dir"] == "s2c" for o in lines):
            raise recording.NotRecording("empty", "holds no packets from a game server to replay")
    except recording.NotRecording as e:
        return result(name, "refused", code=e.code, reason=e.reason)
    except OSError as e:
        return result(name, "refused", code="unreadable", reason="can't be read: %s" % (e.strerror or e))
    rec_id = id_for(name, path, lines)
    for folder in list(known) + [into]:
        if recording.recording_in(folder, rec_id):
            where = os.path.basename(os.path.normpath(folder))
            return result(name, "exists", rec_id, code="alreadyIn", reason="already in " + where, detail=where)
    with open(path, "rb") as f:
        gz = f.read(2) == b"\x1f\x8b"
    dest = os.path.join(into, rec_id + (".jsonl.gz" if gz else ".jsonl"))
    temp = dest + ".%d.tmp" % os.getpid()
    try:
        os.makedirs(into, exist_ok=True)
        shutil.copyfile(path, temp)
        os.replace(temp, dest)
    except OSError as e:
        try:
            os.remove(temp)
        except OSError:
            pass
        return result(name, "refused", rec_id, code="unreadable", reason="can't be copied: %s" % (e.strerror or e))
    log("%s -> %s" % (path, dest))
    return result(name, "imported", rec_id)


def main(argv=None):
    ap = argparse.ArgumentParser(prog="python3 -m hsserver.importer", description="Copies recordings into a folder.")
    ap.add_argument("--into", required=True)
    ap.add_argument("--known", action="append", default=[])
    ap.add_argument("files", nargs="*")
    args = ap.parse_args(argv)
    # The plugin reads the output as UTF-8 (ReplaysUi.Import); json.dumps keeps it ASCII anyway.
    try:
        sys.stdout.reconfigure(encoding="utf-8")
    except (AttributeError, ValueError):
        pass
    for path in args.files:
        r = import_one(path, args.into, args.known)
        if r["result"] != "imported":
            log("%s: %s %s %s" % (path, r["result"], r["code"], r["reason"]))
        print(json.dumps(r), flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
