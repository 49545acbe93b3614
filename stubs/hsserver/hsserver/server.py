# Stand-in for the replay server `hsserver`, written for this project from the plugin's side of
# the protocol; the real one is not available here. Started as ReplayServerProcess starts it:
#   python3 -m hsserver --host H --control-port C --game-port G --game-handle N
#                       --recent DIR [--saved DIR] [--imported DIR]
# UDP on H:C takes the commands of src/ReplayControl.cs, ReplayTimeline.cs and ReplayLibrary.cs and
# answers each to its sender:
#   load ID         library=ready;id=ID;  or  library=error;id=ID;code=CODE;error=TEXT;detail=D;
#   points START    points=START;total=N;end=MS;gaps=A-B,...;combats=A-B,...; then a page of rows
#                   index|ms|turn|kind|verb|card|target|arg|back, one a line
#   status, faster, slower, speed N, step N, seek INDEX, time MS DIR, pastpick, combatdone,
#   blockat TYPE ENTITY
#                   speed=S;vt=MS;step=K;total=N;combat=0|1;shown=MS;rc=0|1;walk=W;mv=0|1;pend=MS;
#                   live=0|1;blk=B; then a line of text for the player (ReplayControl.Apply)
# TCP on H:G plays the loaded recording's server-to-client packets to a client that joins, framed
# as the client's game connection reads them (int32 LE type, int32 LE body length, body), paced
# by the replay's speed; what the client sends is read and dropped.
import argparse
import bisect
import os
import socket
import struct
import sys
import threading
import time

from . import recording

# The speeds `faster` and `slower` go through. `speed N` takes any N from 0 (the pause that
# ReplayTimeline.TogglePause sends) to the top of the ladder; ReplayTimeline.CycleSpeed sends 1-4.
LADDER = (0.25, 0.5, 1.0, 2.0, 4.0, 8.0)
MAX_SPEED = LADDER[-1]
# A reconnect is played in at most this long (real time), however long the game was away.
RECONNECT_PLAY_MS = 3000.0
# A points page stays well inside one datagram the client's UdpClient reads.
PAGE_ROWS = 200
PAGE_BYTES = 8000


def log(msg):
    print("hsserver: " + msg, file=sys.stderr, flush=True)


def num(x):
    """A number as the client's float.Parse reads it: invariant, no exponent, no trailing .0."""
    if x == int(x):
        return str(int(x))
    return ("%.3f" % x).rstrip("0").rstrip(".")


def clock(ms):
    s = max(0, int(ms // 1000))
    return "%d:%02d" % (s // 60, s % 60)


def clean(text):
    # A value may not hold ';' (it ends a field) nor a line break (rows are lines).
    return str(text).replace(";", ",").replace("\r", " ").replace("\n", " ")


class Replay:
    """The server's whole state, behind one lock. `pos` is where the replay stands on the
    recording's timeline (ms), `cur` the point it is on (-1 before the first), `vt` the replay's
    clock: both run at the speed while a game client is joined, so a watch starts at the start."""

    def __init__(self, folders):
        self.folders = folders
        self.cond = threading.Condition()
        self.rec = None
        self.speed = 1.0
        self.cur = -1
        self.pos = 0.0
        self.vt = 0.0
        self.ticked = time.monotonic()
        self.epoch = 0          # counts the moves, so each game stream follows them
        self.clients = set()
        self.past_pick = False  # `pastpick` came for the loaded replay
        self.pending = None     # a jump asked for before the pick: (cur, pos)
        self.blocks = 0         # blocks the client reported (`blockat`) since the last move
        self.combats_done = 0

    # ---- the clock
    def tick(self):
        now = time.monotonic()
        dt = (now - self.ticked) * 1000.0
        self.ticked = now
        rec = self.rec
        if rec is None or dt <= 0 or self.speed <= 0 or not self.clients:
            return
        self.vt += dt * self.speed
        before = self.pos
        left = dt
        while left > 0 and self.pos < rec.end_ms:
            gap = self.gap_at(self.pos)
            if gap:
                # Inside a reconnect the timeline runs fast enough to be through it within
                # RECONNECT_PLAY_MS, so the client's reconnect popup plays and the game goes on.
                rate = max(self.speed, (gap[1] - gap[0]) / RECONNECT_PLAY_MS)
                edge = gap[1]
            else:
                rate = self.speed
                edge = min([g[0] for g in rec.gaps if g[0] > self.pos] + [rec.end_ms])
            need = (edge - self.pos) / rate
            if need >= left:
                self.pos += left * rate
                left = 0
            else:
                self.pos = edge
                left -= need
        self.pos = min(self.pos, rec.end_ms)
        if self.pos >= before:
            pts = rec.points
            while self.cur + 1 < len(pts) and pts[self.cur + 1].ms <= self.pos:
                self.cur += 1

    def gap_at(self, ms):
        for a, b in self.rec.gaps:
            if a <= ms < b:
                return (a, b)
        return None

    # ---- moves
    def moved(self):
        self.epoch += 1
        self.blocks = 0
        self.cond.notify_all()

    def go_point(self, i):
        pts = self.rec.points
        self.cur = max(0, min(len(pts) - 1, i))
        self.pos = float(pts[self.cur].ms)
        self.moved()

    def at_time(self, ms, direction):
        """Where `time MS DIR` lands: kept between the first point and the end; inside a
        reconnect it goes to the reconnect's end (as ReplayTimeline.PreviewSeekTime does). The
        stand-in knows no combats, so DIR has no edge to choose."""
        rec = self.rec
        ms = max(float(rec.points[0].ms), min(float(rec.end_ms), ms))
        for a, b in rec.gaps:
            if a < ms < b:
                ms = float(b)
        cur = bisect.bisect_right([p.ms for p in rec.points], ms) - 1
        return cur, ms

    def jump(self, cur, pos):
        # A jump asked for while the joined client is still before its pick waits for
        # `pastpick` (ReplaySpeed.AnimationFactor: "a seek is pending and before the pick").
        if self.clients and not self.past_pick:
            self.pending = (cur, pos)
            return False
        self.pending = None
        self.cur, self.pos = cur, pos
        self.moved()
        return True

    # ---- replies
    def fields(self, walk=0, mv=False):
        rec = self.rec
        total = len(rec.points) if rec else 0
        rc = 1 if rec and self.gap_at(self.pos) else 0
        pend = self.pending[1] if self.pending else -1
        return ("speed=%s;vt=%s;step=%d;total=%d;combat=0;shown=%s;rc=%d;walk=%d;mv=%d;pend=%s;live=%d;blk=%d;"
                % (num(self.speed), num(round(self.vt)), self.cur + 1, total, num(round(self.pos)), rc,
                   walk, 1 if mv else 0, num(round(pend)), 1 if self.clients else 0, self.blocks))

    def where(self):
        rec = self.rec
        if rec is None:
            return "No replay loaded"
        if self.gap_at(self.pos):
            return "Replay: reconnecting at %s" % clock(self.pos)
        state = "paused" if self.speed <= 0 else ("at the end" if self.pos >= rec.end_ms else "%sx" % num(self.speed))
        return "Replay: event %d/%d, %s of %s, %s" % (self.cur + 1, len(rec.points), clock(self.pos), clock(rec.end_ms), state)

    def speed_text(self):
        return "Replay paused" if self.speed <= 0 else "Replay speed %sx" % num(self.speed)

    # ---- commands
    def command(self, line):
        parts = line.split()
        if not parts:
            return None
        cmd, args = parts[0], parts[1:]
        with self.cond:
            self.tick()
            if cmd == "load":
                return self.load(" ".join(args))
            if cmd == "points":
                return self.points(args)
            return self.control(cmd, args, line)

    def load(self, rec_id):
        if self.rec is not None and self.rec.id == rec_id:
            return "library=ready;id=%s;" % clean(rec_id)
        path = None
        # An id is a file name: no folder part may come with it.
        if rec_id and "/" not in rec_id and "\\" not in rec_id and rec_id not in (".", ".."):
            for folder in self.folders:
                path = recording.recording_in(folder, rec_id)
                if path:
                    break
        if not path:
            log("load %s: not in the library" % rec_id)
            return ("library=error;id=%s;code=notFound;error=no recording %s in the library;detail=%s;"
                    % (clean(rec_id), clean(rec_id), clean(rec_id)))
        try:
            rec = recording.Recording(rec_id, path)
        except recording.NotRecording as e:
            log("load %s: %s" % (path, e.reason))
            return ("library=error;id=%s;code=%s;error=%s %s;detail=%s;"
                    % (clean(rec_id), e.code, clean(os.path.basename(path)), clean(e.reason), clean(os.path.basename(path))))
        except OSError as e:
            log("load %s: %s" % (path, e))
            return ("library=error;id=%s;code=unreadable;error=%s can't be read: %s;detail=%s;"
                    % (clean(rec_id), clean(os.path.basename(path)), clean(e.strerror or e), clean(os.path.basename(path))))
        # Another game: the streams of the old one end, and the replay starts over at speed 1.
        for client in list(self.clients):
            client.close()
        self.rec = rec
        self.speed = 1.0
        self.cur = -1
        self.pos = float(rec.start_ms)
        self.vt = 0.0
        self.pending = None
        self.past_pick = False
        self.combats_done = 0
        self.moved()
        log("loaded %s: %d packets, %d points, %d reconnects, %s" % (path, rec.packets, len(rec.points), len(rec.gaps), clock(rec.end_ms)))
        return "library=ready;id=%s;" % clean(rec_id)

    def points(self, args):
        try:
            start = max(0, int(args[0]))
        except (IndexError, ValueError):
            start = 0
        rec = self.rec
        if rec is None:
            return "points=%d;total=0;end=0;gaps=;combats=;" % start
        head = ("points=%d;total=%d;end=%s;gaps=%s;combats=;"
                % (start, len(rec.points), num(rec.end_ms), ",".join("%s-%s" % (num(a), num(b)) for a, b in rec.gaps)))
        rows, size = [], len(head)
        for p in rec.points[start:start + PAGE_ROWS]:
            # The stand-in cannot read the packet bodies: turn, verb, card, target and arg stay
            # plain; going back to a point lands on its own time.
            row = "%d|%s|0|%s|||||%s" % (p.index, num(p.ms), p.kind, num(p.ms))
            if size + len(row) + 1 > PAGE_BYTES:
                break
            rows.append(row)
            size += len(row) + 1
        return "\n".join([head] + rows)

    def control(self, cmd, args, line):
        rec = self.rec
        walk, mv, text = 0, False, None
        if cmd == "status":
            text = self.where()
        elif cmd in ("faster", "slower"):
            if cmd == "faster":
                up = [s for s in LADDER if s > self.speed]
                self.speed = up[0] if up else self.speed
            else:
                down = [s for s in LADDER if s < self.speed]
                self.speed = down[-1] if down else self.speed
            self.cond.notify_all()
            text = self.speed_text()
            log(text)
        elif cmd == "speed":
            try:
                s = float(args[0])
                if s != s or s < 0:
                    raise ValueError
                self.speed = min(MAX_SPEED, s)
                self.cond.notify_all()
                text = self.speed_text()
                log(text)
            except (IndexError, ValueError):
                text = "Replay: speed takes a number from 0 to %s" % num(MAX_SPEED)
        elif cmd in ("step", "seek", "time") and rec is None:
            text = "No replay loaded"
        elif cmd == "step":
            try:
                n = int(args[0])
            except (IndexError, ValueError):
                n = 1
            was = self.cur
            # Before the first point there is nothing to step back to.
            if was >= 0 or n > 0:
                self.go_point(self.cur + n)
            walk, mv = max(0, self.cur - was), True
            if self.cur == was:
                text = "Replay: already at the %s, event %d/%d" % ("end" if n > 0 else "start", self.cur + 1, len(rec.points))
            else:
                text = "Replay: %s %d, event %d/%d at %s" % ("forward" if self.cur > was else "back", abs(self.cur - was),
                                                              self.cur + 1, len(rec.points), clock(self.pos))
        elif cmd == "seek":
            try:
                i = int(args[0])
            except (IndexError, ValueError):
                i = 0
            i = max(0, min(len(rec.points) - 1, i))
            mv = True
            if self.jump(i, float(rec.points[i].ms)):
                text = "Replay: event %d/%d at %s" % (self.cur + 1, len(rec.points), clock(self.pos))
            else:
                text = "Replay: to %s once the pick is over" % clock(rec.points[i].ms)
        elif cmd == "time":
            try:
                ms = float(args[0])
                direction = int(args[1]) if len(args) > 1 else 1
            except (IndexError, ValueError):
                ms, direction = self.pos, 1
            cur, pos = self.at_time(ms, direction)
            mv = True
            if self.jump(cur, pos):
                text = "Replay: %s, event %d/%d" % (clock(self.pos), self.cur + 1, len(rec.points))
            else:
                text = "Replay: to %s once the pick is over" % clock(pos)
        elif cmd == "pastpick":
            self.past_pick = True
            if self.pending:
                cur, pos = self.pending
                self.jump(cur, pos)
                log("past the pick: the jump to %s goes ahead" % clock(pos))
            text = self.where()
        elif cmd == "combatdone":
            self.combats_done += 1
            text = "%s (combat %d done)" % (self.where(), self.combats_done)
        elif cmd == "blockat":
            self.blocks += 1
            text = "Replay: block %s of entity %s" % (args[0] if args else "?", args[1] if len(args) > 1 else "?")
        else:
            text = "Replay server: unknown command '%s'" % clean(line)
        if cmd in ("step", "seek", "time") and rec is not None:
            log("%s -> event %d/%d at %s%s" % (line, self.cur + 1, len(rec.points), clock(self.pos),
                                               " (waits for the pick)" if self.pending else ""))
        return self.fields(walk, mv) + clean(text)


class GameClient:
    """One joined game client: a thread plays it the packets, another reads and drops its own."""

    def __init__(self, replay, sock, addr):
        self.replay = replay
        self.sock = sock
        self.addr = addr
        self.closed = False

    def close(self):
        if self.closed:
            return
        self.closed = True
        try:
            self.sock.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        self.sock.close()
        self.replay.clients.discard(self)
        self.replay.cond.notify_all()

    def start(self):
        threading.Thread(target=self.read, daemon=True).start()
        threading.Thread(target=self.play, daemon=True).start()

    def read(self):
        got = 0
        try:
            while True:
                data = self.sock.recv(65536)
                if not data:
                    break
                got += len(data)
        except OSError:
            pass
        with self.replay.cond:
            if not self.closed:
                log("game client %s:%d left (%d bytes from it dropped)" % (self.addr[0], self.addr[1], got))
            self.close()

    def play(self):
        r = self.replay
        with r.cond:
            rec = r.rec
            epoch = r.epoch
        sent = -1  # the last point this client has: a newcomer gets all up to the current point
        while True:
            frames = []
            with r.cond:
                if self.closed or r.rec is not rec:
                    return
                r.tick()
                if r.epoch != epoch:
                    epoch = r.epoch
                    # Back in time: the stream goes on from the point the replay went back to.
                    if r.cur < sent:
                        sent = r.cur
                for p in rec.points[sent + 1:r.cur + 1]:
                    if p.kind == "pk":
                        frames.append(struct.pack("<ii", p.type, len(p.body)) + p.body)
                if r.cur > sent:
                    sent = r.cur
                if not frames:
                    nxt = r.cur + 1
                    if r.speed <= 0 or nxt >= len(rec.points):
                        wait = 0.25
                    else:
                        wait = (rec.points[nxt].ms - r.pos) / (r.speed * 1000.0)
                        wait = max(0.002, min(0.1, wait))
                    r.cond.wait(wait)
                    continue
            try:
                self.sock.sendall(b"".join(frames))
            except OSError as e:
                with r.cond:
                    if not self.closed:
                        log("game client %s:%d: send failed: %s" % (self.addr[0], self.addr[1], e))
                    self.close()
                return


def serve_game(replay, listener, handle):
    while True:
        try:
            sock, addr = listener.accept()
        except OSError as e:
            log("game port: %s" % e)
            time.sleep(0.5)
            continue
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        client = GameClient(replay, sock, addr)
        with replay.cond:
            replay.tick()
            replay.clients.add(client)
            what = ("%s at event %d/%d" % (replay.rec.id, replay.cur + 1, len(replay.rec.points))
                    if replay.rec else "nothing loaded yet")
            log("game client %s:%d joined game %d: %s" % (addr[0], addr[1], handle, what))
            if replay.rec is None:
                client.close()
                continue
        client.start()


def serve_control(replay, udp):
    while True:
        try:
            data, addr = udp.recvfrom(65535)
        except ConnectionResetError:
            # Windows reports an earlier reply that found no listener on the next receive.
            continue
        except OSError as e:
            log("control port: %s" % e)
            time.sleep(0.5)
            continue
        line = data.decode("utf-8", "replace").strip()
        try:
            reply = replay.command(line)
        except Exception as e:  # one bad command must not end the server
            log("command %r failed: %r" % (line, e))
            reply = "Replay server: '%s' failed: %s" % (clean(line), clean(e))
        if reply is None:
            continue
        try:
            udp.sendto(reply.encode("utf-8"), addr)
        except OSError as e:
            log("reply to %s: %s" % (addr, e))


def main(argv=None):
    ap = argparse.ArgumentParser(prog="python3 -m hsserver", description="Stand-in for the replay server.")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--control-port", type=int, required=True)
    ap.add_argument("--game-port", type=int, required=True)
    ap.add_argument("--game-handle", type=int, default=1)
    ap.add_argument("--recent", required=True)
    ap.add_argument("--saved")
    ap.add_argument("--imported")
    args = ap.parse_args(argv)

    # `load` looks in Recent, then Saved, then Imported.
    folders = [f for f in (args.recent, args.saved, args.imported) if f]
    replay = Replay(folders)
    try:
        udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        udp.bind((args.host, args.control_port))
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        if os.name != "nt":
            listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        listener.bind((args.host, args.game_port))
        listener.listen(4)
    except OSError as e:
        log("can't listen on %s (control %d, game %d): %s" % (args.host, args.control_port, args.game_port, e))
        return 1
    log("control on udp %s:%d, game %d on tcp %s:%d; library %s" % (
        args.host, args.control_port, args.game_handle, args.host, args.game_port, ", ".join(folders)))
    threading.Thread(target=serve_game, args=(replay, listener, args.game_handle), daemon=True).start()
    try:
        serve_control(replay, udp)
    except KeyboardInterrupt:
        pass
    return 0
