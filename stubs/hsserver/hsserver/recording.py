# Stand-in for the replay server's reading of recordings, written for this project from the
# plugin's side: the files are what src/PacketRecorder.cs writes, one JSON object a line,
#   {"seq":N,"ms":MS,"kind":"connect"|"reconnect"|"packet"|"note",...}
# and a packet line adds "dir":"c2s"|"s2c","type":T,"len":N,"body":"BASE64". A file is named
# yyyyMMdd_HHmmss_gameN.jsonl (or .jsonl.gz); its id is the name without the extension.
import base64
import binascii
import gzip
import json
import os
import re
import zlib
from datetime import datetime

# The names ReplayLibrary.RecordingName matches: only these are games of a folder.
RECORDING_NAME = re.compile(r"^\d{8}_\d{6}_.+\.jsonl(\.gz)?$")
ID_STAMP = re.compile(r"^(\d{8})_(\d{6})_")
KINDS = ("connect", "reconnect", "packet", "note")
# ReplayLibrary.RecordingIn prefers the compressed file when both exist.
EXTENSIONS = (".jsonl.gz", ".jsonl")
# The catalog's start column. ReplayLibrary keeps it as text and Texts.Date shows it in the
# player's language, so it is written in the invariant ISO 8601 form that any date parser reads.
START_FORMAT = "%Y-%m-%dT%H:%M:%S"


class NotRecording(Exception):
    """The file was read, but its lines are not a recording: code and reason for the caller."""

    def __init__(self, code, reason):
        super().__init__(reason)
        self.code = code
        self.reason = reason


def id_of(name):
    """The id of a recording file name, or None when the name is not a recording's."""
    for ext in EXTENSIONS:
        if name.endswith(ext):
            return name[: -len(ext)]
    return None


def recording_in(folder, rec_id):
    """The file a folder keeps for an id, compressed preferred; None when it has none."""
    if not folder:
        return None
    for ext in EXTENSIONS:
        path = os.path.join(folder, rec_id + ext)
        if os.path.isfile(path):
            return path
    return None


def start_of(rec_id):
    """The start column from the timestamp that the name begins with; "" when it has none."""
    m = ID_STAMP.match(rec_id)
    if not m:
        return ""
    try:
        return datetime.strptime(m.group(1) + m.group(2), "%Y%m%d%H%M%S").strftime(START_FORMAT)
    except ValueError:
        return ""


def read_text(path):
    """The file's text; gzip is told by its magic bytes, so a .gz of any name is read too.
    A gzip stream cut short (a recording copied while being written) gives what it holds."""
    with open(path, "rb") as f:
        raw = f.read()
    if raw[:2] == b"\x1f\x8b":
        try:
            raw = gzip.decompress(raw)
        except (EOFError, OSError, zlib.error):
            d = zlib.decompressobj(16 + zlib.MAX_WBITS)
            try:
                raw = d.decompress(raw)
            except zlib.error as e:
                raise OSError("not a readable gzip file: %s" % e)
    try:
        return raw.decode("utf-8-sig")
    except UnicodeDecodeError as e:
        raise NotRecording("notReplay", "not UTF-8 text (%s)" % e.reason)


def parse_line(line):
    """One line as a recording's JSON object, or raises ValueError saying why not."""
    obj = json.loads(line)
    if not isinstance(obj, dict):
        raise ValueError("not a JSON object")
    seq, ms, kind = obj.get("seq"), obj.get("ms"), obj.get("kind")
    if not isinstance(seq, int) or isinstance(seq, bool):
        raise ValueError("no seq number")
    if not isinstance(ms, (int, float)) or isinstance(ms, bool):
        raise ValueError("no ms number")
    if kind not in KINDS:
        raise ValueError("unknown kind %r" % (kind,))
    if kind == "packet":
        if obj.get("dir") not in ("c2s", "s2c"):
            raise ValueError("packet without dir c2s or s2c")
        if not isinstance(obj.get("type"), int) or not isinstance(obj.get("body"), str):
            raise ValueError("packet without type or body")
        try:
            obj["_body"] = base64.b64decode(obj["body"], validate=True)
        except (binascii.Error, ValueError):
            raise ValueError("packet body is not base64")
    return obj


def kind_of(line):
    try:
        return parse_line(line)["kind"]
    except ValueError:
        return None


def read_lines(path):
    """Every line of a recording as a parsed object. Raises OSError when the file cannot be
    read and NotRecording when its lines are not this format. A line that a process died writing
    (PacketRecorder says so) is left out, not refused: the last line without its newline, or one
    that the recorder closed when it went on with a `reconnect` line."""
    text = read_text(path)
    lines = [line.strip() for line in text.split("\n")]
    complete = text.endswith("\n")
    out = []
    for n, line in enumerate(lines, 1):
        if not line:
            continue
        try:
            out.append(parse_line(line))
        except ValueError as e:
            if out and ((n == len(lines) and not complete) or kind_of(next((l for l in lines[n:] if l), "")) == "reconnect"):
                continue
            raise NotRecording("notReplay", "line %d is not a recording line: %s" % (n, e))
    if not out:
        raise NotRecording("empty", "holds no recording lines")
    return out


def last_ms(path):
    """The last ms a recording holds, reading it as far as it reads (for the catalog)."""
    try:
        text = read_text(path)
    except (OSError, NotRecording):
        return None
    last = None
    for line in text.split("\n"):
        line = line.strip()
        if not line:
            continue
        try:
            ms = json.loads(line).get("ms")
        except (ValueError, AttributeError):
            continue
        if isinstance(ms, (int, float)) and not isinstance(ms, bool):
            last = ms if last is None else max(last, ms)
    return last


class Point:
    __slots__ = ("index", "ms", "kind", "type", "body")

    def __init__(self, ms, kind, ptype=None, body=None):
        self.index = -1
        self.ms = ms
        self.kind = kind
        self.type = ptype
        self.body = body


class Recording:
    """A loaded recording as the server plays it: a point of each server-to-client packet (kind
    "pk", its ms), a point of kind "rc" at each reconnect line with a gap from the line before it
    (where the connection dropped) to the reconnect, and the end (the last ms in the file)."""

    def __init__(self, rec_id, path):
        self.id = rec_id
        self.path = path
        lines = read_lines(path)
        points, gaps = [], []
        prev_ms = None
        for obj in lines:
            ms = obj["ms"]
            if obj["kind"] == "packet" and obj["dir"] == "s2c":
                points.append(Point(ms, "pk", obj["type"], obj["_body"]))
            elif obj["kind"] == "reconnect":
                # PacketRecorder.Resume raises the offsets by the time nothing was recorded, so the
                # reconnect's ms minus the line before it is how long the game was away.
                gaps.append((prev_ms if prev_ms is not None else ms, ms))
                points.append(Point(ms, "rc"))
            prev_ms = ms
        if not any(p.kind == "pk" for p in points):
            raise NotRecording("empty", "holds no packets from a game server to replay")
        # The timeline is searched in clock order (ReplayTimeline.LastAtOrBefore); a stable sort
        # keeps the file's order of packets with the same ms.
        points.sort(key=lambda p: p.ms)
        for i, p in enumerate(points):
            p.index = i
        self.points = points
        self.gaps = gaps
        self.start_ms = lines[0]["ms"]
        self.end_ms = max(obj["ms"] for obj in lines)
        self.packets = sum(1 for p in points if p.kind == "pk")
