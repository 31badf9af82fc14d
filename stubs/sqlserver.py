"""Stand-in for SQL Server holding the Configuration Logging database.

Speaks as much of TDS 7.4 as the service's SqlClient uses (no TLS) on 127.0.0.1:PORT and hands
every statement to SQLite on DBFILE, which does the real work. On an empty DBFILE it first
creates the tables of stubs/ConfigLogging.sql and src/SBend/Alerts.sql.

    python3 stubs/sqlserver.py PORT DBFILE
"""
import datetime, os, socketserver, sqlite3, struct, sys

HERE = os.path.dirname(os.path.abspath(__file__))
SCHEMA = [os.path.join(HERE, "ConfigLogging.sql"), os.path.join(HERE, "..", "src", "SBend", "Alerts.sql")]
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
EPOCH = datetime.datetime(1900, 1, 1)
INTN, BITN, DATETIMN, NVARCHAR = 0x26, 0x68, 0x6F, 0xE7


def parse_datetime(text):
    return datetime.datetime.fromisoformat(text.decode() if isinstance(text, bytes) else text)


# Columns declared DATETIME or bit come out of SQLite as these types, so they go out typed.
sqlite3.register_converter("DATETIME", parse_datetime)
sqlite3.register_converter("BIT", lambda value: bool(int(value)))


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def done(status, cmd, rows):
    return struct.pack("<BHHQ", 0xFD, status, cmd, rows)


def column_type(values):
    for value in values:
        if isinstance(value, bool):
            return BITN
        if isinstance(value, int):
            return INTN
        if isinstance(value, datetime.datetime):
            return DATETIMN
        if value is not None:
            return NVARCHAR
    return NVARCHAR


def type_info(kind):
    if kind == NVARCHAR:
        return bytes([NVARCHAR]) + struct.pack("<H", 8000) + COLLATION
    return bytes([kind, {INTN: 4, BITN: 1, DATETIMN: 8}[kind]])


def encode(kind, value):
    if kind == NVARCHAR:
        if value is None:
            return b"\xff\xff"
        data = str(value).encode("utf-16-le")
        return struct.pack("<H", len(data)) + data
    if value is None:
        return b"\x00"
    if kind == INTN:
        return struct.pack("<Bi", 4, int(value))
    if kind == BITN:
        return struct.pack("<BB", 1, int(bool(value)))
    if not isinstance(value, datetime.datetime):
        value = parse_datetime(value)
    delta = value - EPOCH
    return struct.pack("<BiI", 8, delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))


def result(cursor):
    """The tokens of one statement's result: its rows, or the count of rows it changed."""
    if cursor.description is None:
        return done(0x10, 0xC3, max(cursor.rowcount, 0))
    rows = cursor.fetchall()
    kinds = [column_type(row[i] for row in rows) for i in range(len(cursor.description))]
    out = bytearray(struct.pack("<BH", 0x81, len(kinds)))
    for kind, column in zip(kinds, cursor.description):
        out += struct.pack("<IH", 0, 0x0001) + type_info(kind) + b_varchar(column[0])
    for row in rows:
        out += b"\xd1" + b"".join(encode(kind, value) for kind, value in zip(kinds, row))
    return bytes(out + done(0x10, 0xC1, len(rows)))


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("sqlserver-stub") + b_varchar("") + struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body + done(0x02, 0, 0)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, count):
        self.pos += count
        return self.data[self.pos - count:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def name(self):
        return self.take(self.unpack("<B") * 2).decode("utf-16-le")


def read_param(reader):
    """One RPC parameter: its name and its value as SQLite takes it."""
    name = reader.name()
    reader.take(1)  # status flags
    kind = reader.unpack("<B")
    if kind == NVARCHAR:
        reader.take(2 + 5)
        length = reader.unpack("<H")
        return name, None if length == 0xFFFF else reader.take(length).decode("utf-16-le")
    reader.take(1)  # max length
    data = reader.take(reader.unpack("<B"))
    if not data:
        return name, None
    if kind == DATETIMN:
        days, ticks = struct.unpack("<iI", data)
        return name, str(EPOCH + datetime.timedelta(days=days, seconds=ticks / 300))
    if kind in (INTN, BITN):
        return name, int.from_bytes(data, "little", signed=True)
    raise ValueError("parameter type 0x%02X is not served by this stand-in" % kind)


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        """One whole message: its type and its payload, or None when the client has gone."""
        payload = b""
        while True:
            header = self.read(8)
            if header is None:
                return None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, kind, payload):
        size = 4096 - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = 1 if number == len(chunks) else 0
            self.request.sendall(struct.pack(">BBHHBB", kind, last, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        db = sqlite3.connect(self.server.dbfile, timeout=10, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES)
        try:
            while True:
                message = self.receive()
                if message is None:
                    return
                kind, payload = message
                if kind == 0x12:
                    self.send(0x04, prelogin())
                elif kind == 0x10:
                    self.send(0x04, login())
                elif kind in (0x01, 0x03):
                    self.send(0x04, self.execute(db, kind, payload))
        finally:
            db.close()

    def execute(self, db, kind, payload):
        reader = Reader(payload)
        reader.take(struct.unpack("<I", payload[:4])[0])  # ALL_HEADERS
        params = {}
        try:
            if kind == 0x01:
                sql = reader.take(len(payload)).decode("utf-16-le")
            else:
                reader.take(2 + 2 + 2)  # 0xFFFF, proc id 10 (sp_executesql), option flags
                sql = read_param(reader)[1]
                read_param(reader)  # the parameters' declarations
                while reader.pos < len(payload):
                    name, value = read_param(reader)
                    params[name.lstrip("@")] = value
            return result(db.execute(sql, params))
        except (sqlite3.Error, ValueError) as ex:
            return error(str(ex))


def prelogin():
    options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
    offset, table, data = 5 * len(options) + 1, b"", b""
    for token, value in options:
        table += struct.pack(">BHH", token, offset + len(data), len(value))
        data += value
    return table + b"\xff" + data


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xe3" + struct.pack("<H", len(body)) + body


def login():
    ack = b"\x01" + bytes([0x74, 0, 0, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0])
    return (envchange(1, b_varchar("ConfigLogging"), b_varchar("master"))
            + envchange(7, bytes([5]) + COLLATION, b"\x00")
            + envchange(4, b_varchar("4096"), b_varchar("4096"))
            + b"\xad" + struct.pack("<H", len(ack)) + ack
            + done(0, 0, 0))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    port, dbfile = int(sys.argv[1]), sys.argv[2]
    db = sqlite3.connect(dbfile)
    if not db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall():
        for path in SCHEMA:
            with open(path) as script:
                db.executescript(script.read())
    db.close()
    server = Server(("127.0.0.1", port), Handler)
    server.dbfile = dbfile
    print("SQL Server stand-in on 127.0.0.1:%d, database %s" % (port, dbfile), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
