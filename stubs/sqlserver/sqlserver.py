#!/usr/bin/env python3
"""Stand-in for SQL Server, for running and testing NotificationWS where SQL Server can't be had.

It is not SQL Server: it speaks the part of TDS 7.4 that Mono's SqlClient uses with Encrypt=false
(PRELOGIN without encryption, LOGIN7 with any login, SQL batches and RPC requests), keeps its data
in SQLite, and does the work of the stored procedures that NotificationWS calls on tables of its
own. A batch `exec NAME @p='text', ...` runs that procedure; any other batch, or sp_executesql
text, runs as it is on SQLite with its parameters bound. Guids are kept as lower-case text.

Start: python3 stubs/sqlserver/sqlserver.py [--port 1433] [--db FILE]
"""
import argparse
import datetime
import re
import socketserver
import sqlite3
import struct
import threading
import uuid

SCHEMA = """
CREATE TABLE IF NOT EXISTS tb_appsettings (AppKey TEXT PRIMARY KEY, AppValue TEXT, Description TEXT,
    AppModule TEXT, SystemUserId TEXT);
CREATE TABLE IF NOT EXISTS tb_dictionary ("Key" TEXT, Lang TEXT, Value TEXT, ValueCode TEXT,
    ValueAbbr TEXT, Module TEXT, SystemUserId TEXT, PRIMARY KEY ("Key", Lang));
CREATE TABLE IF NOT EXISTS tb_crm_layout_config (CrmLayoutElementId TEXT PRIMARY KEY, ParentId TEXT,
    Entity TEXT, ElementName TEXT, Security TEXT, Environment TEXT, SortOrder INTEGER,
    IsDefault INTEGER, IsDisabled INTEGER, sql_user TEXT);
CREATE TABLE IF NOT EXISTS tb_crm_layout_config_attr (CrmLayoutElementId TEXT, Name TEXT, Value TEXT);
CREATE TABLE IF NOT EXISTS tb_crm_page_module (PagePattern TEXT PRIMARY KEY, ModuleName TEXT,
    CommonPath TEXT, SystemUserId TEXT);
CREATE TABLE IF NOT EXISTS tb_log_error (LogErrorId TEXT PRIMARY KEY, Description TEXT, Module TEXT,
    SystemUserId TEXT, CreatedOn TEXT);
CREATE TABLE IF NOT EXISTS tb_systemuser (SystemUserId TEXT PRIMARY KEY, DomainName TEXT,
    FirstName TEXT, LastName TEXT, Matricola TEXT, FullName TEXT, Email TEXT);
CREATE TABLE IF NOT EXISTS tb_archiva_zip (SipGuid TEXT PRIMARY KEY, Status INTEGER, StatusLog TEXT,
    SipPayout BLOB, SystemUserId TEXT);
"""

# ---- the stored procedures: each gets the parameters by name (without "@") and a dict for the
# ---- output parameters, and returns a cursor whose rows are its result set, or None.


def select(db, source, p, where="", args=()):
    """A list procedure: @Fields (all columns when missing), then WHERE and ORDER BY."""
    sql = "SELECT %s FROM %s" % (p.get("Fields") or "*", source)
    conditions = ["(%s)" % c for c in (where, p.get("Filter")) if c]
    if conditions:
        sql += " WHERE " + " AND ".join(conditions)
    if p.get("OrderBy"):
        sql += " ORDER BY " + p["OrderBy"]
    return db.execute(sql, args)


def upsert(db, table, keys, p):
    """Inserts a row whose columns carry the parameters' names, or updates it by its keys."""
    columns = ", ".join('"%s"' % c for c in p)
    updates = ", ".join('"%s" = excluded."%s"' % (c, c) for c in p)
    db.execute("INSERT INTO %s (%s) VALUES (%s) ON CONFLICT (%s) DO UPDATE SET %s" % (
        table, columns, ", ".join("?" * len(p)), ", ".join('"%s"' % k for k in keys), updates),
        list(p.values()))


def layout_insert(db, p, out):
    out["CrmLayoutElementId"] = p["CrmLayoutElementId"] = str(uuid.uuid4())
    attributes = {k: p.pop(k) for k in list(p) if k.startswith("Attr_")}
    db.execute("INSERT INTO tb_crm_layout_config (%s) VALUES (%s)" % (
        ", ".join(p), ", ".join("?" * len(p))), list(p.values()))
    for name in sorted(k for k in attributes if k.endswith("_Name")):
        db.execute("INSERT INTO tb_crm_layout_config_attr VALUES (?, ?, ?)", (
            out["CrmLayoutElementId"], attributes[name], attributes.get(name[:-5] + "_Value")))


def layout_delete(db, p, out):
    matched = "SELECT CrmLayoutElementId FROM tb_crm_layout_config WHERE " + p["Filter"]
    db.execute("DELETE FROM tb_crm_layout_config_attr WHERE CrmLayoutElementId IN (%s)" % matched)
    db.execute("DELETE FROM tb_crm_layout_config WHERE " + p["Filter"])


def dictionary_filter(db, p, out):
    given = [n for n in ("ElementName", "Entity", "CrmLayoutElementId") if p.get(n)]
    elements = "SELECT ElementName FROM tb_crm_layout_config" + "".join(
        (" AND " if i else " WHERE ") + "%s = ? COLLATE NOCASE" % n for i, n in enumerate(given))
    return select(db, "tb_dictionary", p, '"Key" IN (%s)' % elements, [p[n] for n in given])


def log_error(db, p, out):
    out["LogErrorId"] = str(uuid.uuid4())
    db.execute("INSERT INTO tb_log_error VALUES (?, ?, ?, ?, ?)", (
        out["LogErrorId"], p.get("Description"), p.get("Module"), p.get("SystemUserId"),
        datetime.datetime.now().isoformat(" ")))


PROCEDURES = {
    "tb_appsettings_list_g": lambda db, p, out: select(db, "tb_appsettings", p),
    "tb_appsettings_integrate": lambda db, p, out: upsert(db, "tb_appsettings", ["AppKey"], p),
    "tb_dictionary_list_g": lambda db, p, out: select(db, "tb_dictionary", p),
    "tb_dictionary_g_integrate": lambda db, p, out: upsert(db, "tb_dictionary", ["Key", "Lang"], p),
    "tb_dictionary_list_g_filter": dictionary_filter,
    "tb_crm_layout_config_list_g": lambda db, p, out: select(db, "tb_crm_layout_config", p),
    "tb_crm_layout_config_i": layout_insert,
    "tb_crm_layout_config_d_filter": layout_delete,
    "tb_crm_page_module_list_g": lambda db, p, out: select(db, "tb_crm_page_module", p),
    "tb_crm_page_module_i": lambda db, p, out: upsert(db, "tb_crm_page_module", ["PagePattern"], p),
    "tb_crm_page_module_g": lambda db, p, out: db.execute(
        "SELECT * FROM tb_crm_page_module WHERE ? LIKE PagePattern", (p.get("Page"),)),
    "tb_log_error_i": log_error,
    "tb_systemuser_list_g": lambda db, p, out: select(db, "tb_systemuser", p),
    "tb_archiva_zip_integrate": lambda db, p, out: upsert(db, "tb_archiva_zip", ["SipGuid"], p),
}

EXEC = re.compile(r"\s*exec(?:ute)?\s+(\w+)(.*)$", re.I | re.S)
EXEC_ARGUMENT = re.compile(r"\s*@(\w+)\s*=\s*'((?:[^']|'')*)'\s*(?:,|$)", re.S)

# ---- TDS: packets, tokens and the types that SqlClient sends

PLP_NULL = 0xFFFFFFFFFFFFFFFF
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
GUID, INTN, BITN, VARBINARY, VARCHAR, NVARCHAR = 0x24, 0x26, 0x68, 0xA5, 0xA7, 0xE7
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def done(kind=0xFD, status=0, count=0):
    return struct.pack("<BHHQ", kind, status, 0, count)


def error(message):
    text = message[:2000]
    return token(0xAA, struct.pack("<iBBH", 50000, 1, 16, len(text)) + text.encode("utf-16-le")
                 + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1))


def read_type_info(data, pos):
    kind = data[pos]
    if kind in (GUID, INTN, BITN):
        return data[pos:pos + 2], pos + 2
    if kind == VARBINARY:
        return data[pos:pos + 3], pos + 3
    if kind in (VARCHAR, NVARCHAR):
        return data[pos:pos + 8], pos + 8
    raise ValueError("parameter type 0x%02X is not supported" % kind)


def read_value(data, pos, type_info):
    """Reads one parameter value, as the Python value it is kept as."""
    kind = type_info[0]
    if kind in (GUID, INTN, BITN):
        size = data[pos]
        raw, pos = data[pos + 1:pos + 1 + size], pos + 1 + size
        if not size:
            return None, pos
        if kind == GUID:
            return str(uuid.UUID(bytes_le=bytes(raw))), pos
        return int.from_bytes(raw, "little", signed=kind == INTN), pos
    if struct.unpack_from("<H", type_info, 1)[0] == 0xFFFF:  # (max): chunks (PLP)
        total, pos = struct.unpack_from("<Q", data, pos)[0], pos + 8
        if total == PLP_NULL:
            return None, pos
        raw = b""
        while True:
            size, pos = struct.unpack_from("<I", data, pos)[0], pos + 4
            if not size:
                break
            raw, pos = raw + data[pos:pos + size], pos + size
    else:
        size, pos = struct.unpack_from("<H", data, pos)[0], pos + 2
        if size == 0xFFFF:
            return None, pos
        raw, pos = data[pos:pos + size], pos + size
    if kind == NVARCHAR:
        return bytes(raw).decode("utf-16-le"), pos
    return (bytes(raw).decode("cp1252") if kind == VARCHAR else bytes(raw)), pos


def write_value(type_info, value):
    """Writes a value in the type that type_info declares: output parameters come back typed so."""
    kind = type_info[0]
    if value is None:
        return b"\x00" if kind in (GUID, INTN, BITN) else (
            struct.pack("<Q", PLP_NULL) if type_info[1:3] == b"\xff\xff" else b"\xff\xff")
    if kind == GUID:
        return b"\x10" + uuid.UUID(str(value)).bytes_le
    if kind in (INTN, BITN):
        return bytes([type_info[1]]) + int(value).to_bytes(type_info[1], "little", signed=True)
    raw = value.encode("utf-16-le" if kind == NVARCHAR else "cp1252") if isinstance(value, str) else value
    if type_info[1:3] == b"\xff\xff":
        return struct.pack("<Q", len(raw)) + (struct.pack("<I", len(raw)) + raw if raw else b"") + b"\0" * 4
    return struct.pack("<H", len(raw)) + raw


def result_set(cursor):
    """COLMETADATA and ROW tokens; each column is typed by the values that it holds."""
    rows = cursor.fetchall()
    types = []
    for i, column in enumerate(cursor.description):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            types.append(bytes([INTN, 8]))
        elif values and all(isinstance(v, bytes) for v in values):
            types.append(bytes([VARBINARY, 0xFF, 0xFF]))
        else:
            types.append(bytes([NVARCHAR, 0xFF, 0xFF]) + COLLATION)
    out = struct.pack("<BH", 0x81, len(types)) + b"".join(
        struct.pack("<IH", 0, 1) + t + b_varchar(c[0]) for t, c in zip(types, cursor.description))
    for row in rows:
        out += b"\xd1" + b"".join(write_value(t, v if t[0] != NVARCHAR or v is None else str(v))
                                  for t, v in zip(types, row))
    return out, len(rows)


class Session(socketserver.BaseRequestHandler):
    packet_size = 4096

    def read_message(self):
        kind, status, payload = None, 0, b""
        while True:
            header = self.read_exactly(8)
            if header is None:
                return None, 0, None
            kind, last = header[0], header[1]
            status |= last
            payload += self.read_exactly(struct.unpack(">H", header[2:4])[0] - 8)
            if last & 0x01:
                return kind, status, payload

    def read_exactly(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send_message(self, payload):
        room, packet = self.packet_size - 8, 1
        for start in range(0, max(len(payload), 1), room):
            chunk = payload[start:start + room]
            last = 1 if start + room >= len(payload) else 0
            self.request.sendall(struct.pack(">BBHHBB", 0x04, last, len(chunk) + 8, 0, packet % 256, 0) + chunk)
            packet += 1

    def handle(self):
        while True:
            kind, status, payload = self.read_message()
            if kind is None:
                return
            if kind == 0x12:
                self.send_message(self.prelogin())
            elif kind == 0x10:
                self.send_message(self.login())
            elif kind == 0x06:
                self.send_message(done(status=DONE_ATTN))
            elif kind in (0x01, 0x03):
                reset = token(0xE3, b"\x12\x00\x00") if status & 0x08 else b""
                with self.server.lock:
                    self.send_message(reset + (self.batch(payload) if kind == 0x01 else self.rpc(payload)))
            else:
                self.send_message(error("request type 0x%02X is not supported" % kind) + done(status=DONE_ERROR))

    @staticmethod
    def prelogin():
        # VERSION, ENCRYPTION (not supported), INSTOPT, MARS
        options, head, data = [(0, bytes([16, 0, 0x0F, 0xA0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")], b"", b""
        for option, value in options:
            head += struct.pack(">BHH", option, 5 * len(options) + 1 + len(data), len(value))
            data += value
        return head + b"\xff" + data

    def login(self):
        size = str(self.packet_size)
        return (token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("sqlserver.py") + bytes([16, 0, 0x0F, 0xA0]))
                + token(0xE3, b"\x01" + b_varchar("NotificationWS") + b_varchar("master"))
                + token(0xE3, b"\x04" + b_varchar(size) + b_varchar(size))
                + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
                + done())

    def batch(self, payload):
        text = payload[struct.unpack_from("<I", payload)[0]:].decode("utf-16-le")
        call = EXEC.match(text)
        if call:
            arguments, rest = {}, call.group(2)
            while rest.strip():
                argument = EXEC_ARGUMENT.match(rest)
                if not argument:
                    return error("Incorrect syntax near '%s'." % rest.strip()[:40]) + done(status=DONE_ERROR)
                arguments[argument.group(1)] = argument.group(2).replace("''", "'")
                rest = rest[argument.end():]
            return self.run(call.group(1).lower(), arguments, [], 0xFD)
        return self.run(None, {"stmt": text}, [], 0xFD)

    def rpc(self, payload):
        pos = struct.unpack_from("<I", payload)[0]  # past ALL_HEADERS
        size, pos = struct.unpack_from("<H", payload, pos)[0], pos + 2
        if size == 0xFFFF:
            procedure_id, pos = struct.unpack_from("<H", payload, pos)[0], pos + 2
            name = "sp_executesql" if procedure_id == 10 else "procedure id %d" % procedure_id
        else:
            name, pos = payload[pos:pos + 2 * size].decode("utf-16-le"), pos + 2 * size
        pos += 2  # option flags
        arguments, outputs = {}, []
        try:
            while pos < len(payload):
                size = payload[pos]
                # sp_executesql's statement and declarations come first, with no names
                parameter = payload[pos + 1:pos + 1 + 2 * size].decode("utf-16-le").lstrip("@") or (
                    "stmt", "params")[len(arguments)]
                flags, pos = payload[pos + 1 + 2 * size], pos + 2 + 2 * size
                type_info, pos = read_type_info(payload, pos)
                arguments[parameter], pos = read_value(payload, pos, type_info)
                if flags & 0x01:
                    outputs.append((len(arguments) - 1, parameter, type_info))
        except ValueError as e:
            return error(str(e)) + done(0xFE, DONE_ERROR)
        if name == "sp_executesql":
            arguments.pop("params", None)
            return self.run(None, arguments, outputs, 0xFE)
        return self.run(name.lower(), arguments, outputs, 0xFE)

    def run(self, procedure, arguments, outputs, last):
        """Runs a procedure, or (procedure None) the text of arguments["stmt"] with the others bound."""
        db, out, answer = self.server.db, {}, b""
        try:
            if procedure is None:
                cursor = db.execute(arguments.pop("stmt"), arguments)
            elif procedure in PROCEDURES:
                cursor = PROCEDURES[procedure](db, arguments, out)
            else:
                raise sqlite3.Error("Could not find stored procedure '%s'." % procedure)
        except (sqlite3.Error, KeyError, ValueError) as e:
            return error(str(e)) + done(last, DONE_ERROR)
        count = cursor.rowcount if cursor is not None and cursor.rowcount > 0 else 0
        if cursor is not None and cursor.description:
            answer, count = result_set(cursor)
            answer += done(0xFF, DONE_COUNT | DONE_MORE, count) if last == 0xFE else b""
        if last == 0xFE:
            answer += struct.pack("<Bi", 0x79, 0)
            for ordinal, name, type_info in outputs:
                answer += struct.pack("<BH", 0xAC, ordinal) + b_varchar("@" + name) + b"\x01" + struct.pack(
                    "<IH", 0, 1) + type_info + write_value(type_info, out.get(name, arguments.get(name)))
        return answer + done(last, DONE_COUNT, count)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--db", default=":memory:")
    options = parser.parse_args()
    server = Server(("127.0.0.1", options.port), Session)
    server.db = sqlite3.connect(options.db, check_same_thread=False, isolation_level=None)
    server.db.executescript(SCHEMA)
    server.lock = threading.Lock()
    print("sqlserver.py listening on 127.0.0.1:%d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
