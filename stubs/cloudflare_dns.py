# Stands in for the Cloudflare API v4 (the DNS provider the ACME issuer calls) and for the authoritative DNS
# server of its zone example.test, for the tests in the sandbox (tests/sandbox/inside). One address (default
# 127.0.0.2) serves DNS on UDP port 53 (NS ns1.example.test with glue, A, TXT records added through the API)
# and the API on HTTP port 8089 under /client/v4 (Bearer token "test-token"). Usage: cloudflare_dns.py [address]
import itertools, json, socket, struct, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ADDR = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.2"
ZONE, NS = "example.test", "ns1.example.test"
TXT, RECORDS, ids, lock = {}, {}, itertools.count(1), threading.Lock()


def name(n):
    return b"".join(bytes([len(l)]) + l.encode() for l in n.split(".") if l) + b"\0"


def rr(owner, rtype, data):
    return name(owner) + struct.pack(">HHIH", rtype, 1, 60, len(data)) + data


def answer(q):
    tid, flags = struct.unpack(">HH", q[:4])
    i, labels = 12, []
    while q[i]:
        labels.append(q[i + 1:i + 1 + q[i]].decode().lower())
        i += 1 + q[i]
    qtype, owner = struct.unpack(">H", q[i + 1:i + 3])[0], ".".join(labels)
    ans, add, rcode = [], [], 0
    if owner != ZONE and not owner.endswith("." + ZONE):
        rcode = 5  # refused: not this server's zone
    elif qtype == 2 and owner == ZONE:
        ans.append(rr(owner, 2, name(NS)))
        add.append(rr(NS, 1, socket.inet_aton(ADDR)))
    elif qtype == 1 and owner == NS:
        ans.append(rr(owner, 1, socket.inet_aton(ADDR)))
    elif qtype == 16:
        with lock:
            ans += [rr(owner, 16, bytes([len(v)]) + v.encode()) for v in TXT.get(owner, [])]
    header = struct.pack(">HHHHHH", tid, 0x8400 | (flags & 0x0100) | rcode, 1, len(ans), 0, len(add))
    return header + q[12:i + 5] + b"".join(ans) + b"".join(add)


def dns():
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.bind((ADDR, 53))
    while True:
        q, peer = s.recvfrom(4096)
        try:
            s.sendto(answer(q), peer)
        except Exception as e:
            print("DNS:", e, flush=True)


class Api(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer test-token":
            return True
        self.reply(403, {"success": False, "errors": [{"code": 10000, "message": "Authentication error"}]})

    def do_GET(self):  # /client/v4/zones?name=<zone>
        if self.authorized():
            self.reply(200, {"success": True, "result": [{"id": "z1", "name": ZONE}] if "name=" + ZONE in self.path else []})

    def do_POST(self):  # /client/v4/zones/z1/dns_records
        if self.authorized():
            body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
            rid, record = "r%d" % next(ids), (body["name"].lower().rstrip("."), body["content"].strip('"'))
            with lock:
                RECORDS[rid] = record
                TXT.setdefault(record[0], []).append(record[1])
            self.reply(200, {"success": True, "result": {"id": rid}})

    def do_DELETE(self):  # /client/v4/zones/z1/dns_records/<id>
        if self.authorized():
            with lock:
                owner, value = RECORDS.pop(self.path.rsplit("/", 1)[1])
                TXT[owner].remove(value)
            self.reply(200, {"success": True, "result": {}})


threading.Thread(target=dns, daemon=True).start()
ThreadingHTTPServer((ADDR, 8089), Api).serve_forever()
