#!/usr/bin/env python3
# Stand-in for the vendor's backup server, which cannot be had here (see README, "stubs").
# It speaks what Communicator (Welmelio.Common) sends: HTTPS POST, multipart/form-data, XML replies
# <response><result type="ok|error|challange">...</result></response>, files as
# application/octet-stream.
#
#   python3 stubs/backupserver/server.py --port PORT --data DIR
#
# Listens on 127.0.0.1:PORT. Everything it keeps is in DIR:
#   tls/          local CA and a server certificate for 127.0.0.1, made with openssl at the first
#                 start and reused after; the CA is put in Mono's trusted store of the user
#                 (~/.config/.mono) at every start, so the client sees no policy error
#   store.json    folders and files with their full history (every version, rename and delete
#                 keeps its date, so a listing as of a date gives the state at that date)
#   blobs/        the uploaded content of each file version
#
# Sign-in is a plain stand-in: an unauthenticated request is answered with a "challange" that
# carries the server certificate; the login that follows (its RSA-encrypted fields are not
# checked) opens a session held in a cookie (kept in memory: after a restart the client signs in
# again). A login that carries request=VerifyClient is that VerifyClient's answer, so it is refused.
#
# Licence and purchase checks stay in force: as a licence server it always refuses
# (VerifyClient and GetLicenseLimit answer type="error"), and GetActivePlugins lists no add-on
# module as paid.
#
# FOR TESTS AND TRIES ONLY: a POST with request=TestSetPaidPlugin and plugin=<GUID> marks that
# module as paid, so that GetActivePlugins lists it from then on. No client code sends it.
import argparse
import base64
import fcntl
import hashlib
import http.server
import json
import os
import re
import secrets
import shutil
import ssl
import subprocess
import sys
import tempfile
import threading
from datetime import datetime, timezone
from xml.sax.saxutils import escape, quoteattr

STORE_VERSION = 1
COOKIE = "WSESSION"
ERR_REFUSED, ERR_UNKNOWN, ERR_ARGS, ERR_NOTFOUND, ERR_EXISTS = 1001, 2001, 3001, 4004, 7003


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%d %H:%M:%S")


class Fail(Exception):
    def __init__(self, code, text):
        Exception.__init__(self, text)
        self.code = code


# ---------------------------------------------------------------- TLS
def openssl(*args):
    subprocess.run(["openssl"] + list(args), check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def subject(crt):
    if not os.path.exists(crt):
        return ""
    return subprocess.run(["openssl", "x509", "-noout", "-subject", "-in", crt], stdout=subprocess.PIPE, text=True).stdout


def make_tls(data):
    tls = os.path.join(data, "tls")
    os.makedirs(tls, exist_ok=True)
    ca_key, ca_crt = os.path.join(tls, "ca.key"), os.path.join(tls, "ca.crt")
    key, crt = os.path.join(tls, "server.key"), os.path.join(tls, "server.crt")
    # Each data folder has its own CA, named apart (Mono's store files certificates by subject).
    if not (os.path.exists(ca_crt) and os.path.exists(ca_key)) or not re.search(r"stand-in CA [0-9a-f]{8}", subject(ca_crt)):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", ca_key, "-out", ca_crt,
                "-subj", "/O=Backup server stand-in/CN=Backup server stand-in CA " + secrets.token_hex(4),
                "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        for f in (key, crt):
            if os.path.exists(f):
                os.remove(f)
    if not (os.path.exists(crt) and os.path.exists(key)):
        csr, ext = os.path.join(tls, "server.csr"), os.path.join(tls, "server.ext")
        with open(ext, "w") as f:
            f.write("basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\n"
                    "extendedKeyUsage=serverAuth\nsubjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\n")
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr, "-subj", "/CN=127.0.0.1")
        openssl("x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-days", "3650",
                "-sha256", "-extfile", ext, "-out", crt)
    trust_ca(ca_crt)
    return crt, key


def trust_ca(ca_crt):
    # Mono keeps its own trusted store (~/.config/.mono/{certs,new-certs}/Trust for the user).
    # cert-sync writes both the legacy and the BTLS form, but drops every certificate that is not
    # in the bundle it is given, so it gets the user store's certificates plus this CA.
    if shutil.which("cert-sync") is None:
        print("cert-sync saknas: installera ca-certificates-mono", file=sys.stderr)
        return
    pem = open(ca_crt).read()
    store = os.path.expanduser("~/.config/.mono/new-certs/Trust")
    os.makedirs(store, exist_ok=True)
    lock = open(os.path.join(os.path.dirname(store), ".backupserver.lock"), "w")
    fcntl.flock(lock, fcntl.LOCK_EX)  # servers started together must not drop each other's CA
    bundle = [pem]
    for n in sorted(os.listdir(store)):
        t = open(os.path.join(store, n)).read()
        if t.strip() != pem.strip():
            bundle.append(t)
    with tempfile.NamedTemporaryFile("w", suffix=".crt", delete=False) as f:
        f.write("\n".join(bundle))
    try:
        subprocess.run(["cert-sync", "--quiet", "--user", f.name], check=True, stdout=subprocess.DEVNULL)
    finally:
        os.remove(f.name)
        lock.close()


# ---------------------------------------------------------------- storage
class Store:
    """Nodes (folders and files) with their history. Each history item holds the node's state
    from its date on: name, parent, deleted, and for files the version id in effect. Every file
    version has its own id (fileListId), so an old listing still downloads the old content."""

    def __init__(self, data):
        self.data = data
        self.blobs = os.path.join(data, "blobs")
        os.makedirs(self.blobs, exist_ok=True)
        self.path = os.path.join(data, "store.json")
        self.lock = threading.RLock()
        self.s = {"next": 1, "nodes": {}, "ids": {}, "versions": {}, "batches": {}, "nextBatch": 1,
                  "crypto": None, "primary": None, "paid": [], "machines": [], "databaseVersion": STORE_VERSION}
        if os.path.exists(self.path):
            with open(self.path) as f:
                self.s.update(json.load(f))

    def save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w") as f:
            json.dump(self.s, f)
        os.replace(tmp, self.path)

    def new_id(self):
        i = self.s["next"]
        self.s["next"] = i + 1
        return i

    def blob(self, ver):
        return os.path.join(self.blobs, str(ver))

    def node_of(self, some_id):
        n = self.s["ids"].get(str(some_id))
        if n is None:
            raise Fail(ERR_NOTFOUND, "Posten finns inte")
        return n, self.s["nodes"][str(n)]

    @staticmethod
    def state(node, date):
        # The item in effect at date: the latest dated item not after it (ties: the later one).
        best = None
        for h in node["history"]:
            if h["date"] <= date and (best is None or h["date"] >= best["date"]):
                best = h
        return best

    def live(self, date):
        """{node id: state} of every node present at date, reachable from the root."""
        st = {}
        for k, node in self.s["nodes"].items():
            h = self.state(node, date)
            if h is not None and not h["deleted"]:
                st[int(k)] = h
        ok = {}

        def reach(k):
            if k in ok:
                return ok[k]
            p = st[k]["parent"]
            ok[k] = False
            ok[k] = p is None or (p in st and self.s["nodes"][str(p)]["kind"] == "directory" and reach(p))
            return ok[k]
        return {k: h for k, h in st.items() if reach(k)}

    def check_parent(self, parent, name, date, skip=None):
        live = self.live(date)
        if parent is not None and (parent not in live or self.s["nodes"][str(parent)]["kind"] != "directory"):
            raise Fail(ERR_NOTFOUND, "Överordnad katalog finns inte")
        for k, h in live.items():
            if k != skip and h["parent"] == parent and h["name"] == name:
                raise Fail(ERR_EXISTS, "Posten finns redan")

    def create(self, kind, name, parent, date, meta=None):
        self.check_parent(parent, name, date)
        n = self.new_id()
        self.s["ids"][str(n)] = n
        item = {"date": date, "name": name, "parent": parent, "deleted": False, "ver": n}
        self.s["nodes"][str(n)] = {"kind": kind, "history": [item]}
        if kind == "file":
            self.s["versions"][str(n)] = dict(meta, node=n, date=date)
            open(self.blob(n), "wb").close()
        self.save()
        return n

    def change(self, some_id, date, meta):
        n, node = self.node_of(some_id)
        cur = self.state(node, date)
        if node["kind"] != "file" or cur is None or cur["deleted"]:
            raise Fail(ERR_NOTFOUND, "Filen finns inte")
        v = self.new_id()
        self.s["ids"][str(v)] = n
        self.s["versions"][str(v)] = dict(meta, node=n, date=date)
        open(self.blob(v), "wb").close()
        node["history"].append(dict(cur, date=date, ver=v))
        self.save()
        return v

    def rename(self, some_id, parent, name, date):
        n, node = self.node_of(some_id)
        cur = self.state(node, date)
        if cur is None or cur["deleted"]:
            raise Fail(ERR_NOTFOUND, "Posten finns inte")
        self.check_parent(parent, name, date, skip=n)
        p = parent
        while p is not None:  # a folder cannot be moved into itself
            if p == n:
                raise Fail(ERR_ARGS, "Katalogen kan inte flyttas in i sig själv")
            p = self.state(self.s["nodes"][str(p)], date)["parent"]
        node["history"].append(dict(cur, date=date, name=name, parent=parent))
        self.save()
        return cur["ver"]

    def delete(self, some_id, date):
        n, node = self.node_of(some_id)
        cur = self.state(node, date)
        if cur is None or cur["deleted"]:
            raise Fail(ERR_NOTFOUND, "Posten finns inte")
        node["history"].append(dict(cur, date=date, deleted=True))
        self.save()

    def upload(self, ver, begin, end, data):
        v = self.s["versions"].get(str(ver))
        if v is None:
            raise Fail(ERR_NOTFOUND, "Filen finns inte")
        if begin < 0 or end - begin + 1 != len(data) or end + 1 > v["sizeCompressed"]:
            raise Fail(ERR_ARGS, "Felaktigt intervall")
        path = self.blob(ver)
        if begin > os.path.getsize(path):
            raise Fail(ERR_ARGS, "Del saknas före början")
        with open(path, "r+b") as f:
            f.seek(begin)
            f.write(data)

    def complete(self, ver):
        return os.path.getsize(self.blob(ver)) >= self.s["versions"][str(ver)]["sizeCompressed"]

    def listing(self, date, path):
        live = self.live(date)
        # A file's id (any of its versions) lists that file alone, as it was at date.
        node = self.s["ids"].get(str(path)) if path is not None else None
        single = node is not None and self.s["nodes"][str(node)]["kind"] == "file"
        if single and node not in live:
            raise Fail(ERR_NOTFOUND, "Filen finns inte")
        if path is not None and not single and (path not in live or self.s["nodes"][str(path)]["kind"] != "directory"):
            raise Fail(ERR_NOTFOUND, "Katalogen finns inte")
        out = []
        for k in sorted(live):
            h = live[k]
            if (k != node) if single else (h["parent"] != path):
                continue
            if self.s["nodes"][str(k)]["kind"] == "directory":
                out.append("<directory name=%s fileListId=\"%d\" date=\"%s\" />" % (quoteattr(h["name"]), k, h["date"]))
            else:
                v = self.s["versions"][str(h["ver"])]
                out.append("<file name=%s fileListId=\"%d\" date=\"%s\" size=\"%d\" sizeCompressed=\"%d\" checksum=%s complete=\"%s\" />"
                           % (quoteattr(h["name"]), h["ver"], h["date"], v["size"], v["sizeCompressed"],
                              quoteattr(v["checksum"]), "true" if self.complete(h["ver"]) else "false"))
        return "".join(out)

    def usage(self):
        """Bytes stored for the versions in effect now, and for all other versions (history)."""
        vers = set(int(v) for v in self.s["versions"])
        active = set(h["ver"] for h in self.live(now()).values()) & vers
        size = lambda vs: sum(os.path.getsize(self.blob(v)) for v in vs)
        return size(active), size(vers - active)


# ---------------------------------------------------------------- multipart
def parse_multipart(body, ctype):
    """Fields of the body up to its first closing boundary. Communicator reuses its body buffer
    after a challenge, so a resent request carries the old fields again after that boundary
    (an epilogue), which is ignored here."""
    b = None
    for p in ctype.split(";"):
        p = p.strip()
        if p.startswith("boundary="):
            b = p[9:].strip('"').encode()
    fields = {}
    if not b:
        return fields
    for part in (b"\r\n" + body).split(b"\r\n--" + b)[1:]:
        if part.startswith(b"--"):
            break
        head, _, value = part.partition(b"\r\n\r\n")
        name = None
        for line in head.split(b"\r\n"):
            if line.lower().startswith(b"content-disposition:"):
                for a in line.split(b";"):
                    a = a.strip()
                    if a.startswith(b"name="):
                        name = a[5:].strip(b'"').decode("utf-8")
        if name is not None and name not in fields:
            fields[name] = value
    return fields


# ---------------------------------------------------------------- requests
def ok(inner=""):
    return '<result type="ok">%s</result>' % inner


def el(name, value):
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "BackupServerStandIn/1"

    def log_message(self, fmt, *args):
        if self.server.verbose:
            http.server.BaseHTTPRequestHandler.log_message(self, fmt, *args)

    def reply(self, body, ctype="text/xml; charset=utf-8", cookie=None):
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        if cookie:
            self.send_header("Set-Cookie", "%s=%s; Path=/" % (COOKIE, cookie))
        self.end_headers()
        self.wfile.write(body)

    def xml(self, result, cookie=None):
        self.reply(('<?xml version="1.0" encoding="utf-8"?><response>%s</response>' % result).encode("utf-8"), cookie=cookie)

    def challenge(self):
        self.xml('<result type="challange">%s</result>' % el("publickey", self.server.pubkey))

    def session(self):
        for c in self.headers.get_all("Cookie") or []:
            for kv in c.split(";"):
                k, _, v = kv.strip().partition("=")
                if k == COOKIE and v in self.server.sessions:
                    return True
        return False

    def do_GET(self):
        # A plain GET is the client's connection probe: it is answered like an unauthenticated call.
        self.challenge()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        f = parse_multipart(body, self.headers.get("Content-Type", ""))
        t = {k: v.decode("utf-8", "replace") for k, v in f.items() if k != "data"}
        req = t.get("request")
        try:
            if req == "TestSetPaidPlugin":  # for tests and tries only, see the header
                with self.server.store.lock:
                    g = "{%s}" % t["plugin"].strip("{}").upper()
                    if g not in self.server.store.s["paid"]:
                        self.server.store.s["paid"].append(g)
                        self.server.store.save()
                return self.xml(ok())
            if "license" in t and "password" in t and req in (None, "VerifyClient"):
                # Login after a challenge: opens a session. One that carries VerifyClient is
                # answered as VerifyClient, and the licence server refuses.
                sid = secrets.token_hex(16)
                self.server.sessions.add(sid)
                if req == "VerifyClient":
                    raise_refused()
                return self.xml(ok(), cookie=sid)
            if not self.session():
                return self.challenge()
            with self.server.store.lock:
                res = self.handle_request(req, t, f)
            if isinstance(res, bytes):
                return self.reply(res, "application/octet-stream")
            self.xml(ok(res))
        except Fail as e:
            self.xml('<result type="error">%s<description lang="sv">%s</description></result>' % (el("code", e.code), escape(str(e))))
        except (KeyError, ValueError) as e:
            self.xml('<result type="error">%s<description lang="sv">Felaktig förfrågan: %s</description></result>' % (el("code", ERR_ARGS), escape(str(e))))

    def handle_request(self, req, t, f):
        st = self.server.store
        s = st.s
        date = t.get("date") or now()
        meta = lambda: {"size": int(t["size"]), "sizeCompressed": int(t["sizeCompressed"]), "checksum": t["checksum"]}
        if req in ("VerifyClient", "GetLicenseLimit"):
            raise_refused()
        if req == "GetHomeServer":
            return el("home", "127.0.0.1:%d" % self.server.server_address[1])
        if req == "GetActivePlugins":
            return "".join(el("plugin", g) for g in s["paid"])
        if req == "GetCurrentUsage":
            a, h = st.usage()
            return el("activeSize", a) + el("historySize", h)
        if req == "GetTimeSpan":
            dates = [h["date"] for n in s["nodes"].values() for h in n["history"]] or [now()]
            return el("oldestdate", min(dates)) + el("newestdate", max(dates))
        if req == "GetDatabaseVersion":
            return el("databaseVersion", s["databaseVersion"])
        if req == "UpgradeDatabase":
            if s["databaseVersion"] == STORE_VERSION:
                return ""
            s["databaseVersion"] = STORE_VERSION
            st.save()
            return el("extraInfo", "Lagringen uppgraderad till version %d" % STORE_VERSION)
        if req == "CreateSynchBatch":
            b = s["nextBatch"]
            s["nextBatch"] = b + 1
            s["batches"][str(b)] = {"opened": now(), "closed": None, "info": None}
            st.save()
            return el("batchId", b)
        if req == "CloseSynchBatch":
            b = s["batches"].get(str(int(t["batchID"])))
            if b is None or b["closed"]:
                raise Fail(ERR_NOTFOUND, "Batchen finns inte eller är redan stängd")
            b["closed"], b["info"] = now(), t.get("batchInfo")
            st.save()
            return ""
        if req == "UploadCrypto":
            base64.b64decode(t["crypto"], validate=True)
            s["crypto"] = t["crypto"]
            st.save()
            return ""
        if req == "DownloadCrypto":
            if not s["crypto"]:
                raise Fail(ERR_NOTFOUND, "Ingen krypteringsnyckel lagrad")
            return el("crypto", s["crypto"])
        if req == "MatchClientUUID":
            return el("uuidset", "true" if s["primary"] else "false") + el("isprimary", "true" if s["primary"] == t["clientuuid"] else "false")
        if req == "SetClientAsPrimary":
            s["primary"] = t["clientuuid"]
            if t.get("newPassword"):
                s["passwordHash"] = hashlib.sha256(t["newPassword"].encode("utf-8")).hexdigest()
            st.save()
            return ""
        if req == "Enterpriselogin":
            # No licence key is handed out. Paths and filters are those stored for the account
            # (none until set); the first machine seen is the primary one (restore 0).
            m = t["MachineID"]
            if m not in s["machines"]:
                s["machines"].append(m)
                st.save()
            return ("<paths>%s</paths><filters>%s</filters>" % ("".join(el("path", p) for p in s.get("entPaths", [])),
                                                                 "".join(el("filter", p) for p in s.get("entFilters", [])))
                    + el("restore", 0 if s["machines"][0] == m else 1))
        if req == "CreateDirectory":
            p = t.get("parent")
            return el("index", st.create("directory", t["directoryName"], int(p) if p else None, date))
        if req == "CreateFile":
            return el("index", st.create("file", t["fileName"], int(t["parent"]), date, meta()))
        if req == "ChangeFile":
            return el("index", st.change(int(t["fileID"]), date, meta()))
        if req == "DeleteEntry":
            st.delete(int(t["fileID"]), date)
            return ""
        if req == "RenameEntry":
            return el("index", st.rename(int(t["fileID"]), int(t["parent"]), t["name"], date))
        if req == "UploadFileChunk":
            st.upload(int(t["index"]), int(t["begin"]), int(t["end"]), f["data"])
            return ""
        if req == "GetFileList":
            p = t.get("path")
            return el("date", t["date"]) + "<filelist>%s</filelist>" % st.listing(t["date"], int(p) if p else None)
        if req == "GetFile":
            v = t["fileID"]
            if str(int(v)) not in s["versions"]:
                raise Fail(ERR_NOTFOUND, "Filen finns inte")
            with open(st.blob(int(v)), "rb") as fh:
                return fh.read()
        raise Fail(ERR_UNKNOWN, "Okänd förfrågan: %s" % req)


def raise_refused():
    raise Fail(ERR_REFUSED, "Licensen är inte giltig")


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the vendor's backup server")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--data", required=True)
    ap.add_argument("--verbose", action="store_true")
    a = ap.parse_args()
    os.makedirs(a.data, exist_ok=True)
    crt, key = make_tls(a.data)
    srv = Server(("127.0.0.1", a.port), Handler)
    srv.verbose = a.verbose
    srv.store = Store(a.data)
    srv.sessions = set()
    srv.pubkey = open(crt).read()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(crt, key)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    print("backupserver: https://127.0.0.1:%d/ data %s" % (a.port, os.path.abspath(a.data)), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
