# Stand-in for the replay server's catalog scan, written for this project from the plugin's side
# (src/ReplayLibrary.cs reads the rows; ReplayServerProcess.ScanCatalog runs this module):
#   python3 -m hsserver.catalog --keep N --recent DIR [--saved DIR] [--imported DIR]
# Each folder's .catalog.txt gets a row a recording, newest first,
#   id|start|hero|place|turns|minutes|rating|change
# Rows of recordings still present are kept as they stand (their further columns too); a new
# recording gets what the file itself holds: the id from its name, the start from the name's
# timestamp, the minutes from its last ms, the rest empty (the stand-in cannot read the game's
# packet bodies). The Recent folder keeps only the newest N recordings; older files are deleted.
import argparse
import os
import sys

from . import recording

ROWS_FILE = ".catalog.txt"


def log(msg):
    print("hsserver.catalog: " + msg, file=sys.stderr, flush=True)


def recordings_of(folder):
    """id -> the files a folder holds for it (both forms, when both are there)."""
    found = {}
    for name in os.listdir(folder):
        if not recording.RECORDING_NAME.match(name) or not os.path.isfile(os.path.join(folder, name)):
            continue
        found.setdefault(recording.id_of(name), []).append(os.path.join(folder, name))
    return found


def new_row(rec_id, path):
    ms = recording.last_ms(path)
    # Whole minutes, rounded: ReplayLibrary parses the column as an int.
    minutes = "" if ms is None else str(int((ms + 30000) // 60000))
    return "|".join([rec_id, recording.start_of(rec_id), "", "", "", minutes, "", ""])


def scan_folder(folder, keep=None):
    """One folder's scan; keep trims it to the newest N recordings (the Recent folder only)."""
    if not folder or not os.path.isdir(folder):
        if folder:
            log("no folder %s: skipped" % folder)
        return
    found = recordings_of(folder)
    if keep is not None and keep >= 0 and len(found) > keep:
        # Ids begin with their timestamp, so a descending sort puts the newest first.
        for old in sorted(found, reverse=True)[keep:]:
            for path in found.pop(old):
                try:
                    os.remove(path)
                    log("%s: removed %s (keeping the newest %d)" % (folder, os.path.basename(path), keep))
                except OSError as e:
                    log("%s: can't remove %s: %s" % (folder, os.path.basename(path), e))
    rows_path = os.path.join(folder, ROWS_FILE)
    old_text = ""
    kept = {}
    if os.path.isfile(rows_path):
        try:
            with open(rows_path, encoding="utf-8-sig", newline="") as f:
                old_text = f.read()
        except OSError as e:
            log("can't read %s: %s" % (rows_path, e))
        for line in old_text.split("\n"):
            line = line.rstrip("\r")
            cut = line.find("|")
            if cut > 0 and line[:cut] not in kept:
                kept[line[:cut]] = line
    rows, added = [], 0
    for rec_id, paths in found.items():
        if rec_id in kept:
            rows.append(kept[rec_id])
        else:
            # The compressed file is the one ReplayLibrary.RecordingIn picks.
            paths.sort(key=lambda p: not p.endswith(".gz"))
            rows.append(new_row(rec_id, paths[0]))
            added += 1
    # As ReplayLibrary.SetRow sorts: descending ordinal, newest first.
    rows.sort(reverse=True)
    text = "\n".join(rows)
    dropped = sum(1 for rec_id in kept if rec_id not in found)
    if text == old_text:
        log("%s: %d games, unchanged" % (folder, len(rows)))
        return
    # Written beside and swapped in, so a failed write leaves the old catalog whole.
    temp = rows_path + ".tmp"
    try:
        with open(temp, "w", encoding="utf-8", newline="") as f:
            f.write(text)
        os.replace(temp, rows_path)
        log("%s: %d games (%d new, %d gone)" % (folder, len(rows), added, dropped))
    except OSError as e:
        log("can't write %s: %s" % (rows_path, e))
        try:
            os.remove(temp)
        except OSError:
            pass


def scan(recent, saved=None, imported=None, keep=None):
    scan_folder(recent, keep)
    for folder in (saved, imported):
        # Recent may be the same folder as another one (no saved root); it is trimmed only once.
        if folder and (not recent or os.path.abspath(folder) != os.path.abspath(recent)):
            scan_folder(folder)


def main(argv=None):
    ap = argparse.ArgumentParser(prog="python3 -m hsserver.catalog", description="One catalog scan, then exit.")
    ap.add_argument("--keep", type=int, required=True, help="recordings the Recent folder keeps")
    ap.add_argument("--recent", required=True)
    ap.add_argument("--saved")
    ap.add_argument("--imported")
    args = ap.parse_args(argv)
    scan(args.recent, args.saved, args.imported, args.keep)
    return 0


if __name__ == "__main__":
    sys.exit(main())
