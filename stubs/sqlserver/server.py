#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server (and its SQL Browser), which cannot run here. It speaks TDS 7.4
# on 127.0.0.1 without encryption, enough for Mono's System.Data.SqlClient, and answers the
# statements MSSQLExpressPlugin's MSSQLConnector sends: SQL sign-in (a wrong password gets error 18456),
# sys.sysdatabases, INFORMATION_SCHEMA.TABLES/VIEWS/ROUTINES (definitions cut at 4000 characters, as
# there), sys.sql_modules with OBJECT_ID(name) (whole definitions), sys.database_files (int arithmetic
# overflows as on the real server, CAST(... AS bigint) widens it),
# BACKUP DATABASE ... TO DISK, RESTORE FILELISTONLY and RESTORE DATABASE ... WITH MOVE, as plain
# batches or through sp_executesql. Its databases are files in the folder given with --data: each
# database is a data file (<name>.mdf, JSON with its tables, views and routines) and a log file
# (<name>_log.ldf); sysdatabases.json lists them. BACKUP writes a real backup file (one JSON line
# per backup set, appended like NOINIT), RESTORE writes the files back at the MOVE targets.
# The SQL Browser answer (SSRP on UDP 1434) gives the TCP port for host\instance.
# Start: python3 stubs/sqlserver/server.py --port 14330 --data DIR [--instance SQLEXPRESS]
#        [--login sa:Hemligt1 ...] [--create-db NAME:table1,table2,view=V,proc=P,func=F ...]
#        [--browser-port 1434 | 0 for none]
# Stdlib only.
import argparse, base64, datetime, json, os, re, socket, socketserver, struct, sys, threading, zlib

VERSION = (15, 0, 2000)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
LOCK = threading.RLock()


class SqlError(Exception):
    def __init__(self, number, message, cls=16, state=1):
        Exception.__init__(self, message)
        self.number, self.message, self.cls, self.state = number, message, cls, state


# ----------------------------------------------------------------------------- databases on disk

class Store:
    SYSTEM = ['master', 'tempdb', 'model', 'msdb']

    def __init__(self, folder):
        self.folder = os.path.abspath(folder)
        os.makedirs(self.folder, exist_ok=True)
        self.catalog_path = os.path.join(self.folder, 'sysdatabases.json')
        self.dbs = []
        if os.path.exists(self.catalog_path):
            with open(self.catalog_path) as f:
                self.dbs = json.load(f)
        for name in self.SYSTEM:
            if not self.find(name):
                self.create(name, {})

    def save(self):
        with open(self.catalog_path, 'w') as f:
            json.dump(self.dbs, f, indent=1)

    def find(self, name):
        for db in self.dbs:
            if db['name'].lower() == (name or '').lower():
                return db
        return None

    def get(self, name):
        db = self.find(name)
        if not db:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        return db

    def data_file(self, db):
        return [f for f in db['files'] if f['Type'] == 'D'][0]['PhysicalName']

    def content(self, name):
        with open(self.data_file(self.get(name))) as f:
            return json.load(f)

    def create(self, name, content):
        mdf = os.path.join(self.folder, name + '.mdf')
        ldf = os.path.join(self.folder, name + '_log.ldf')
        write_file(mdf, encode_content(content))
        write_file(ldf, json.dumps({'log': []}).encode())
        self.add(name, [{'LogicalName': name, 'PhysicalName': mdf, 'Type': 'D', 'FileGroupName': 'PRIMARY'},
                        {'LogicalName': name + '_log', 'PhysicalName': ldf, 'Type': 'L', 'FileGroupName': None}])

    def add(self, name, files):
        old = self.find(name)
        if old:
            self.dbs.remove(old)
        dbid = old['dbid'] if old else max([d['dbid'] for d in self.dbs] + [4]) + 1
        if name in self.SYSTEM:
            dbid = self.SYSTEM.index(name) + 1
        self.dbs.append({'name': name, 'dbid': dbid, 'crdate': datetime.datetime.now().isoformat(), 'files': files})
        self.dbs.sort(key=lambda d: d['dbid'])
        self.save()


def encode_content(content):
    return json.dumps({'tables': content.get('tables', []), 'views': content.get('views', []),
                       'routines': content.get('routines', [])}, indent=1, sort_keys=True).encode()


def write_file(path, data):
    d = os.path.dirname(path)
    if d:
        os.makedirs(d, exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data)


def seed(store, spec):
    """NAME:table1,table2,view=V,proc=P,func=F creates the database unless it exists."""
    name, _, items = spec.partition(':')
    if store.find(name):
        return
    content = {'tables': [], 'views': [], 'routines': []}
    for item in filter(None, items.split(',')):
        kind, _, obj = item.rpartition('=')
        if kind == 'view':
            content['views'].append({'schema': 'dbo', 'name': obj, 'definition': 'CREATE VIEW [dbo].[%s] AS SELECT 1 AS n' % obj})
        elif kind in ('proc', 'func'):
            rtype = 'PROCEDURE' if kind == 'proc' else 'FUNCTION'
            content['routines'].append({'schema': 'dbo', 'name': obj, 'type': rtype,
                                        'definition': 'CREATE %s [dbo].[%s] AS RETURN 0' % (rtype, obj)})
        else:
            content['tables'].append({'schema': 'dbo', 'name': obj, 'columns': [['id', 'int'], ['text', 'nvarchar']],
                                      'rows': [[i, '%s rad %d' % (obj, i)] for i in range(1, 4)]})
    store.create(name, content)


def host_path(path):
    """Paths from the client may carry Windows backslashes; relative ones go into the data folder."""
    path = (path or '').replace('\\', '/')
    return path if os.path.isabs(path) else os.path.join(STORE.folder, path)


# ----------------------------------------------------------------------------- SQL

TOKEN = re.compile(r"\s*(?:(--[^\n]*)|(\[(?:[^\]]|\]\])*\])|(N?'(?:[^']|'')*')|(@@?\w+)|(\d+(?:\.\d+)?)|(\w+)|(<>|!=|<=|>=|.))", re.S)


def tokenize(sql):
    out, pos = [], 0
    sql = sql.rstrip()
    while pos < len(sql):
        m = TOKEN.match(sql, pos)
        pos = m.end()
        comment, bracket, string, param, number, word, sym = m.groups()
        if comment:
            continue
        if bracket:
            out.append(('id', bracket[1:-1].replace(']]', ']')))
        elif string:
            out.append(('str', string.lstrip('N')[1:-1].replace("''", "'")))
        elif param:
            out.append(('param', param))
        elif number:
            out.append(('num', float(number) if '.' in number else int(number)))
        elif word:
            out.append(('word', word))
        elif sym.strip():
            out.append(('sym', sym))
    return out


class Parser:
    def __init__(self, sql, params):
        self.toks, self.i, self.params = tokenize(sql), 0, params

    def peek(self, k=0):
        return self.toks[self.i + k] if self.i + k < len(self.toks) else ('eof', None)

    def is_(self, *words):
        t = self.peek()
        return (t[0] == 'word' and t[1].upper() in words) or (t[0] == 'sym' and t[1] in words)

    def take(self, *words):
        if not self.is_(*words):
            t = self.peek()
            raise SqlError(102, "Incorrect syntax near '%s'." % (t[1] if t[1] is not None else 'end of batch'), 15)
        self.i += 1
        return self.toks[self.i - 1][1]

    def maybe(self, *words):
        if self.is_(*words):
            self.i += 1
            return True
        return False

    def name(self):
        t = self.peek()
        if t[0] not in ('word', 'id'):
            self.take('<name>')
        self.i += 1
        return t[1]

    def value(self):
        """A name, string or @parameter: the forms BACKUP/RESTORE take."""
        t = self.peek()
        if t[0] in ('param', 'str', 'num', 'word', 'id'):
            self.i += 1
            return self.param(t[1]) if t[0] == 'param' else t[1]
        self.take('<value>')

    def param(self, p):
        if p.lower() not in self.params:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % p, 15, 2)
        v = self.params[p.lower()]
        if v is MISSING:
            raise SqlError(8178, "The parameterized query expects the parameter '%s', which was not supplied." % p)
        return v

    def objname(self):
        parts = [self.name()]
        while self.maybe('.'):
            parts.append(self.name())
        return parts

    # expressions: (kind, ...) trees evaluated per row
    def expr(self):
        e = self.term()
        while self.is_('+', '-'):
            e = ('op', self.take('+', '-'), e, self.term())
        return e

    def term(self):
        e = self.factor()
        while self.is_('*', '/', '%'):
            e = ('op', self.take('*', '/', '%'), e, self.factor())
        return e

    def factor(self):
        t = self.peek()
        if self.maybe('('):
            e = self.expr()
            self.take(')')
            return e
        if self.maybe('-'):
            return ('op', '-', ('const', 0), self.factor())
        if t[0] in ('num', 'str'):
            self.i += 1
            return ('const', t[1])
        if t[0] == 'param':
            self.i += 1
            return ('const', self.param(t[1]))
        if self.is_('CAST') and self.peek(1)[1] == '(':
            self.i += 2
            e = self.expr()
            self.take('AS')
            kind = self.name().lower()
            self.take(')')
            return ('cast', kind, e)
        if self.is_('OBJECT_ID') and self.peek(1)[1] == '(':
            self.i += 2
            e = self.expr()
            self.take(')')
            return ('object_id', e, self.session)
        if t[0] in ('word', 'id') and not (t[0] == 'word' and t[1].upper() in KEYWORDS):
            return ('col', self.objname()[-1])
        self.take('<expression>')

    def condition(self):
        conds = []
        while True:
            left = self.expr()
            op = self.take('=', '<>', '!=', '<', '>', '<=', '>=')
            conds.append((op, left, self.expr()))
            if not self.maybe('AND'):
                return conds


KEYWORDS = {'FROM', 'WHERE', 'AND', 'AS', 'SELECT', 'ORDER'}
MISSING = object()


def evaluate(e, row):
    if e[0] == 'const':
        return e[1]
    if e[0] == 'col':
        for k in row:
            if k.lower() == e[1].lower():
                return row[k]
        raise SqlError(207, "Invalid column name '%s'." % e[1])
    if e[0] == 'cast':
        v = evaluate(e[2], row)
        return None if v is None else BigInt(v) if e[1] == 'bigint' else int(v) if e[1] == 'int' else v
    if e[0] == 'object_id':
        return object_id(evaluate(e[1], row), e[2].database)
    a, b = evaluate(e[2], row), evaluate(e[3], row)
    if a is None or b is None:
        return None
    if e[1] == '+':
        r = a + b
    elif e[1] == '-':
        r = a - b
    elif e[1] == '*':
        r = a * b
    elif e[1] == '%':
        r = a % b
    else:
        r = a // b if isinstance(a, int) and isinstance(b, int) else a / b
    # Integers are int unless one side is bigint (from CAST), as in SQL Server.
    if isinstance(a, BigInt) or isinstance(b, BigInt):
        return BigInt(r)
    if isinstance(r, int) and not -2**31 <= r < 2**31:
        raise SqlError(8115, "Arithmetic overflow error converting expression to data type int.")
    return r


class BigInt(int):
    """A bigint value; plain Python ints stand for int."""


def object_id(name, database):
    """The id of the table, view or routine [db.][schema.]name, or None."""
    parts = [a.replace(']]', ']') if a else b for a, b in re.findall(r"\[((?:[^\]]|\]\])*)\]|([^.\[\]]+)", name or '')]
    db = STORE.find(parts[-3] if len(parts) > 2 else database)
    if not db or not parts:
        return None
    schema = parts[-2] if len(parts) > 1 else 'dbo'
    content = STORE.content(db['name'])
    for o in content['tables'] + content['views'] + content['routines']:
        if o['schema'].lower() == schema.lower() and o['name'].lower() == parts[-1].lower():
            return module_id(o)
    return None


def module_id(o):
    """Object ids are stable numbers made from schema and name, unique within a database."""
    return zlib.crc32(('%s.%s' % (o['schema'], o['name'])).lower().encode()) & 0x7fffffff


def compare(op, a, b):
    if isinstance(a, str) and isinstance(b, str):
        a, b = a.lower().rstrip(), b.lower().rstrip()
    return {'=': a == b, '<>': a != b, '!=': a != b, '<': a < b, '>': a > b, '<=': a <= b, '>=': a >= b}[op]


class Result:
    """One statement's outcome: optional (columns, rows), rows affected, info messages."""
    def __init__(self, columns=None, rows=None, count=None, infos=()):
        self.columns, self.rows, self.count, self.infos = columns, rows, count, list(infos)


def execute(sql, params, session):
    """Runs a batch; yields Result or SqlError per statement (an error ends the batch)."""
    p = Parser(sql, params)
    p.session = session
    while p.peek()[0] != 'eof':
        if p.maybe(';'):
            continue
        try:
            with LOCK:
                yield statement(p, session)
        except SqlError as e:
            yield e
            return


def statement(p, session):
    if p.maybe('SELECT'):
        return select(p, session)
    if p.maybe('USE'):
        session.database = STORE.get(p.value())['name']
        return Result()
    if p.maybe('SET'):   # session options (SET NOCOUNT ON and the like) are accepted and ignored
        while p.peek()[0] not in ('eof',) and not p.is_(';'):
            p.i += 1
        return Result()
    if p.maybe('BACKUP'):
        p.take('DATABASE')
        return backup(p)
    if p.maybe('RESTORE'):
        return restore(p)
    p.take('SELECT')


def select(p, session):
    items = []
    if p.maybe('*'):
        items = None
    else:
        while True:
            e = p.expr()
            alias = None
            if p.maybe('AS') or (p.peek()[0] in ('word', 'id', 'str') and not p.is_(*KEYWORDS)):
                alias = p.name() if p.peek()[0] != 'str' else p.value()
            items.append((e, alias or (e[1] if e[0] == 'col' else '')))
            if not p.maybe(','):
                break
    if not p.maybe('FROM'):
        if items is None:
            p.take('FROM')
        return Result([(a, None) for e, a in items], [[evaluate(e, {}) for e, a in items]])
    columns, rows = table(p.objname(), session)
    where = p.condition() if p.maybe('WHERE') else []
    rows = [r for r in rows if all(compare(op, evaluate(a, r), evaluate(b, r)) for op, a, b in where)]
    if items is None:
        return Result(columns, [[r[c] for c, t in columns] for r in rows])
    types = dict((c.lower(), t) for c, t in columns)
    cols = [(a, types.get(e[1].lower()) if e[0] == 'col' else None) for e, a in items]
    return Result(cols, [[evaluate(e, r) for e, a in items] for r in rows])


SYSDATABASES = [('name', 'nvarchar'), ('dbid', 'smallint'), ('sid', 'varbinary'), ('mode', 'smallint'),
                ('status', 'int'), ('status2', 'int'), ('crdate', 'datetime'), ('reserved', 'datetime'),
                ('category', 'int'), ('cmptlevel', 'tinyint'), ('filename', 'nvarchar'), ('version', 'smallint')]
TABLES = [('TABLE_CATALOG', 'nvarchar'), ('TABLE_SCHEMA', 'nvarchar'), ('TABLE_NAME', 'nvarchar'), ('TABLE_TYPE', 'varchar')]
VIEWS = [('TABLE_CATALOG', 'nvarchar'), ('TABLE_SCHEMA', 'nvarchar'), ('TABLE_NAME', 'nvarchar'),
         ('VIEW_DEFINITION', 'nvarchar'), ('CHECK_OPTION', 'varchar'), ('IS_UPDATABLE', 'varchar')]
ROUTINES = [('SPECIFIC_CATALOG', 'nvarchar'), ('SPECIFIC_SCHEMA', 'nvarchar'), ('SPECIFIC_NAME', 'nvarchar'),
            ('ROUTINE_CATALOG', 'nvarchar'), ('ROUTINE_SCHEMA', 'nvarchar'), ('ROUTINE_NAME', 'nvarchar'),
            ('ROUTINE_TYPE', 'nvarchar'), ('DATA_TYPE', 'nvarchar'), ('ROUTINE_BODY', 'nvarchar'),
            ('ROUTINE_DEFINITION', 'nvarchar'), ('CREATED', 'datetime'), ('LAST_ALTERED', 'datetime')]
SQL_MODULES = [('object_id', 'int'), ('definition', 'nvarchar(max)')]
DATABASE_FILES = [('file_id', 'int'), ('type', 'tinyint'), ('type_desc', 'nvarchar'), ('name', 'nvarchar'),
                  ('physical_name', 'nvarchar'), ('state_desc', 'nvarchar'), ('size', 'int'), ('max_size', 'int')]
FILELIST = [('LogicalName', 'nvarchar'), ('PhysicalName', 'nvarchar'), ('Type', 'nchar'), ('FileGroupName', 'nvarchar'),
            ('Size', 'bigint'), ('MaxSize', 'bigint'), ('FileId', 'bigint')]


def table(parts, session):
    """Rows of a (virtual) table as dicts; names are [server.][db.][schema.]name."""
    name, schema = parts[-1], parts[-2] if len(parts) > 1 else 'dbo'
    dbname = parts[-3] if len(parts) > 2 else session.database
    db = STORE.get(dbname)
    key = (schema.lower(), name.lower())
    created = db['crdate']
    if key == ('sys', 'sysdatabases'):
        return SYSDATABASES, [dict(name=d['name'], dbid=d['dbid'], sid=b'\x01', mode=0, status=65544, status2=1627389952,
                                   crdate=d['crdate'], reserved=None, category=0, cmptlevel=150,
                                   filename=STORE.data_file(d), version=904) for d in STORE.dbs]
    if key == ('sys', 'database_files'):
        return DATABASE_FILES, [dict(file_id=i + 1, type=0 if f['Type'] == 'D' else 1,
                                     type_desc='ROWS' if f['Type'] == 'D' else 'LOG', name=f['LogicalName'],
                                     physical_name=f['PhysicalName'], state_desc='ONLINE',
                                     size=(os.path.getsize(f['PhysicalName']) + 8191) // 8192, max_size=-1)
                                for i, f in enumerate(db['files'])]
    content = STORE.content(db['name'])
    if key == ('information_schema', 'tables'):
        return TABLES, [dict(TABLE_CATALOG=db['name'], TABLE_SCHEMA=t['schema'], TABLE_NAME=t['name'], TABLE_TYPE='BASE TABLE')
                        for t in content['tables']] + \
                       [dict(TABLE_CATALOG=db['name'], TABLE_SCHEMA=v['schema'], TABLE_NAME=v['name'], TABLE_TYPE='VIEW')
                        for v in content['views']]
    if key == ('information_schema', 'views'):
        return VIEWS, [dict(TABLE_CATALOG=db['name'], TABLE_SCHEMA=v['schema'], TABLE_NAME=v['name'],
                            VIEW_DEFINITION=v['definition'][:4000], CHECK_OPTION='NONE', IS_UPDATABLE='NO') for v in content['views']]
    if key == ('information_schema', 'routines'):
        return ROUTINES, [dict(SPECIFIC_CATALOG=db['name'], SPECIFIC_SCHEMA=r['schema'], SPECIFIC_NAME=r['name'],
                               ROUTINE_CATALOG=db['name'], ROUTINE_SCHEMA=r['schema'], ROUTINE_NAME=r['name'],
                               ROUTINE_TYPE=r['type'], DATA_TYPE='int' if r['type'] == 'FUNCTION' else None,
                               ROUTINE_BODY='SQL', ROUTINE_DEFINITION=r['definition'][:4000], CREATED=created, LAST_ALTERED=created)
                          for r in content['routines']]
    if key == ('sys', 'sql_modules'):
        return SQL_MODULES, [dict(object_id=module_id(o), definition=o['definition']) for o in content['views'] + content['routines']]
    for t in content['tables']:
        if t['schema'].lower() == key[0] and t['name'].lower() == key[1]:
            return [tuple(c) for c in t['columns']], [dict(zip([c[0] for c in t['columns']], r)) for r in t['rows']]
    raise SqlError(208, "Invalid object name '%s'." % '.'.join(parts))


def with_options(p):
    opts = []
    if p.maybe('WITH'):
        while True:
            if p.maybe('MOVE'):
                logical = p.value()
                p.take('TO')
                opts.append(('MOVE', logical, p.value()))
            else:
                word = p.name().upper()
                opts.append((word, p.value() if p.maybe('=') else None))
            if not p.maybe(','):
                break
    return opts


def disk(p):
    p.take('DISK')
    p.take('=')
    return host_path(p.value())


def backup(p):
    try:
        return do_backup(p)
    except SqlError as e:
        e.follow = 'BACKUP DATABASE'
        raise


def do_backup(p):
    name = p.value()
    p.take('TO')
    path = disk(p)
    opts = with_options(p)
    db = STORE.get(name)
    files = []
    for f in db['files']:
        with open(f['PhysicalName'], 'rb') as fh:
            data = fh.read()
        files.append(dict(f, Size=len(data), data=base64.b64encode(data).decode()))
    bset = {'format': 'standin-mssql-backup/1', 'database': db['name'], 'date': datetime.datetime.now().isoformat(),
            'files': files}
    init = any(o[0] in ('INIT', 'FORMAT') for o in opts)
    try:
        with open(path, 'w' if init else 'a') as fh:
            fh.write(json.dumps(bset) + '\n')
    except OSError as e:
        raise_device(path, e)
    pages = sum((f['Size'] + 8191) // 8192 for f in files)
    return Result(infos=[(4035, "Processed %d pages for database '%s', file '%s' on file 1." % (pages, db['name'], files[0]['LogicalName'])),
                         (3014, 'BACKUP DATABASE successfully processed %d pages.' % pages)])


def raise_device(path, e):
    raise SqlError(3201, "Cannot open backup device '%s'. Operating system error %d(%s)." % (path, e.errno or 0, e.strerror), 16, 1)


def backup_set(path, opts):
    fileno = int(dict((o[0], o[1]) for o in opts if len(o) == 2).get('FILE') or 1)
    try:
        with open(path) as fh:
            sets = [json.loads(l) for l in fh if l.strip()]
    except OSError as e:
        raise_device(path, e)
    except ValueError:
        raise SqlError(3241, "The media family on device '%s' is incorrectly formed. SQL Server cannot process this media family." % path)
    if not 1 <= fileno <= len(sets):
        raise SqlError(3206, 'The backup set on file %d is not valid or does not exist.' % fileno)
    return sets[fileno - 1]


def restore(p):
    what = 'RESTORE FILELIST' if p.is_('FILELISTONLY') else 'RESTORE DATABASE'
    try:
        return do_restore(p)
    except SqlError as e:
        e.follow = what
        raise


def do_restore(p):
    if p.maybe('FILELISTONLY'):
        p.take('FROM')
        bset = backup_set(disk(p), with_options(p))
        return Result(FILELIST, [[f['LogicalName'], f['PhysicalName'], f['Type'], f['FileGroupName'], f['Size'],
                                  35184372080640, i + 1] for i, f in enumerate(bset['files'])])
    p.take('DATABASE')
    name = p.value()
    p.take('FROM')
    path = disk(p)
    opts = with_options(p)
    bset = backup_set(path, opts)
    moves = dict((o[1].lower(), host_path(o[2])) for o in opts if o[0] == 'MOVE')
    known = set(f['LogicalName'].lower() for f in bset['files'])
    for logical in moves:
        if logical not in known:
            raise SqlError(3234, "Logical file '%s' is not part of database '%s'. Use RESTORE FILELISTONLY to list the logical file names." % (logical, name))
    files = [{'LogicalName': f['LogicalName'], 'PhysicalName': moves.get(f['LogicalName'].lower(), f['PhysicalName']),
              'Type': f['Type'], 'FileGroupName': f['FileGroupName']} for f in bset['files']]
    for f in files:
        other = [d['name'] for d in STORE.dbs if d['name'].lower() != name.lower()
                 and any(os.path.abspath(g['PhysicalName']) == os.path.abspath(f['PhysicalName']) for g in d['files'])]
        if other:
            raise SqlError(1834, "The file '%s' cannot be overwritten.  It is being used by database '%s'." % (f['PhysicalName'], other[0]))
    for f, data in zip(files, bset['files']):
        write_file(f['PhysicalName'], base64.b64decode(data['data']))
    STORE.add(name, files)
    pages = sum((f['Size'] + 8191) // 8192 for f in bset['files'])
    return Result(infos=[(3014, 'RESTORE DATABASE successfully processed %d pages.' % pages)])


# ----------------------------------------------------------------------------- TDS

def us(s):       # US_VARCHAR
    b = (s or '').encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def bvar(s):     # B_VARCHAR
    b = (s or '').encode('utf-16-le')
    return struct.pack('<B', len(b) // 2) + b


def done(token, status, count=0):
    return struct.pack('<BHHQ', token, status | (0x10 if count is not None and status & 0x02 == 0 else 0), 0xC1, count or 0)


def message(token, number, text, cls, state=1):
    body = struct.pack('<iBB', number, state, cls) + us(text) + bvar(INSTANCE_HOST) + bvar('') + struct.pack('<i', 1)
    return struct.pack('<BH', token, len(body)) + body


def envchange(kind, new, old):
    body = struct.pack('<B', kind) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


INT_TYPES = {'tinyint': 1, 'smallint': 2, 'int': 4, 'bigint': 8}


def column_type(t, values):
    if t is None:
        v = next((v for v in values if v is not None), '')
        t = 'bigint' if isinstance(v, int) and not -2**31 <= v < 2**31 else 'int' if isinstance(v, int) else 'nvarchar'
    return t


def colmetadata(columns, rows):
    out, kinds = struct.pack('<BH', 0x81, len(columns)), []
    for i, (name, t) in enumerate(columns):
        t = column_type(t, [r[i] for r in rows])
        kinds.append(t)
        out += struct.pack('<IH', 0, 0x0001)
        if t in INT_TYPES:
            out += struct.pack('<BB', 0x26, INT_TYPES[t])
        elif t == 'datetime':
            out += struct.pack('<BB', 0x6F, 8)
        elif t == 'varbinary':
            out += struct.pack('<BH', 0xA5, 8000)
        elif t == 'nvarchar(max)':
            out += struct.pack('<BH', 0xE7, 0xFFFF) + COLLATION
        else:
            out += struct.pack('<BH', 0xE7, 8000) + COLLATION
        out += bvar(name)
    return out, kinds


def row(values, kinds):
    out = b'\xD1'
    for v, t in zip(values, kinds):
        if t in INT_TYPES:
            out += b'\x00' if v is None else struct.pack('<B', INT_TYPES[t]) + int(v).to_bytes(INT_TYPES[t], 'little', signed=t != 'tinyint')
        elif t == 'datetime':
            if v is None:
                out += b'\x00'
            else:
                d = datetime.datetime.fromisoformat(v)
                days = (d - datetime.datetime(1900, 1, 1)).days
                ticks = round((d.hour * 3600 + d.minute * 60 + d.second + d.microsecond / 1e6) * 300)
                out += struct.pack('<Bii', 8, days, ticks)
        elif t == 'nvarchar(max)':   # PLP: total length, one chunk, terminator
            b = None if v is None else str(v).encode('utf-16-le')
            out += b'\xFF' * 8 if b is None else struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'
        else:
            b = None if v is None else v if isinstance(v, bytes) else str(v).encode('utf-16-le')
            out += b'\xFF\xFF' if b is None else struct.pack('<H', len(b)) + b[:8000]
    return out


def results(batch, inner):
    """TDS tokens for a batch's statements; inner=True inside an RPC (DONEINPROC, all with DONE_MORE)."""
    parts, failed = [], False
    for r in batch:
        if isinstance(r, SqlError):
            body = message(0xAA, r.number, r.message, r.cls, r.state)
            if getattr(r, 'follow', None):
                body += message(0xAA, 3013, '%s is terminating abnormally.' % r.follow, 16)
            parts.append((body, 0x02, None))
            failed = True
            break
        body = b''.join(message(0xAB, number, text, 0) for number, text in r.infos)
        if r.columns is not None:
            meta, kinds = colmetadata(r.columns, r.rows)
            parts.append((body + meta + b''.join(row(v, kinds) for v in r.rows), 0, len(r.rows)))
        else:
            parts.append((body, 0, r.count))
    if not parts and not inner:
        parts.append((b'', 0, None))
    out = b''
    for n, (body, status, count) in enumerate(parts):
        more = 0x01 if inner or n < len(parts) - 1 else 0
        out += body + done(0xFF if inner else 0xFD, status | more, count)
    return out, failed


def read_type_value(buf, i):
    """Reads one RPC parameter's TYPE_INFO and value; returns (value, next index, is_default)."""
    t = buf[i]
    i += 1
    fixed = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3E: 8, 0x3B: 4, 0x3D: 8, 0x3A: 4, 0x7A: 4, 0x3C: 8}
    if t in fixed:
        n = fixed[t]
        return int.from_bytes(buf[i:i + n], 'little', signed=True), i + n
    if t in (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24, 0x6A, 0x6C):   # xxxN types: 1-byte max length
        i += 1
        if t in (0x6A, 0x6C):
            i += 2
        n = buf[i]
        v = buf[i + 1:i + 1 + n]
        return (int.from_bytes(v, 'little', signed=True) if n and t in (0x26, 0x68) else (v if n else None)), i + 1 + n
    if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):
        maxlen = struct.unpack_from('<H', buf, i)[0]
        i += 2 + (5 if t in (0xE7, 0xEF, 0xA7, 0xAF) else 0)
        if maxlen == 0xFFFF:   # PLP
            total = struct.unpack_from('<Q', buf, i)[0]
            i += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, i
            v = b''
            while True:
                n = struct.unpack_from('<I', buf, i)[0]
                i += 4
                if n == 0:
                    break
                v += buf[i:i + n]
                i += n
        else:
            n = struct.unpack_from('<H', buf, i)[0]
            i += 2
            if n == 0xFFFF:
                return None, i
            v = buf[i:i + n]
            i += n
        return (v.decode('utf-16-le') if t in (0xE7, 0xEF) else v.decode('latin-1') if t in (0xA7, 0xAF) else v), i
    if t in (0x63, 0x23, 0x22):   # ntext/text/image
        i += 4 + (5 if t != 0x22 else 0)
        n = struct.unpack_from('<i', buf, i)[0]
        i += 4
        if n < 0:
            return None, i
        v = buf[i:i + n]
        return (v.decode('utf-16-le') if t == 0x63 else v), i + n
    raise SqlError(8016, 'The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x%02X is not supported.' % t)


def rpc(buf, session):
    i = struct.unpack_from('<I', buf, 0)[0]   # skip ALL_HEADERS
    out = b''
    while i < len(buf):
        n = struct.unpack_from('<H', buf, i)[0]
        i += 2
        if n == 0xFFFF:
            proc = {10: 'sp_executesql'}.get(struct.unpack_from('<H', buf, i)[0], '#%d' % struct.unpack_from('<H', buf, i)[0])
            i += 2
        else:
            proc = buf[i:i + 2 * n].decode('utf-16-le')
            i += 2 * n
        i += 2   # option flags
        args = []
        try:
            while i < len(buf) and buf[i] not in (0x80, 0xFF):
                nl = buf[i]
                name = buf[i + 1:i + 1 + 2 * nl].decode('utf-16-le')
                status = buf[i + 1 + 2 * nl]
                value, i = read_type_value(buf, i + 2 + 2 * nl)
                args.append((name, MISSING if status & 0x02 else value))
        except SqlError as e:
            return out + results([e], False)[0]
        if i < len(buf):
            i += 1
        if proc.lower() not in ('sp_executesql', 'sys.sp_executesql'):
            r, failed = results([SqlError(2812, "Could not find stored procedure '%s'." % proc)], True)
        else:
            sql = args[0][1] if args else ''
            declared = re.findall(r'(@\w+)', args[1][1] or '') if len(args) > 1 else []
            params = dict((d.lower(), MISSING) for d in declared)
            params.update((n.lower(), v) for n, v in args[2:] if n)
            missing = [d for d in declared if params[d.lower()] is MISSING]
            if missing:   # SQL Server checks every declared parameter before running the statement
                r, failed = results([SqlError(8178, "The parameterized query '(%s)%s' expects the parameter '%s', which was not supplied."
                                              % (args[1][1], sql, missing[0]))], True)
            else:
                r, failed = results(execute(sql or '', params, session), True)
        out += r + struct.pack('<Bi', 0x79, 1 if failed else 0) + done(0xFE, 0x02 if failed else 0, None)
    return out


class Session:
    database = 'master'


class TdsHandler(socketserver.BaseRequestHandler):
    def recv_message(self):
        data, kind = b'', None
        while True:
            head = self.recv_exact(8)
            if head is None:
                return None, None
            kind, status, length = head[0], head[1], struct.unpack('>H', head[2:4])[0]
            data += self.recv_exact(length - 8) or b''
            if status & 0x01:
                return kind, data

    def recv_exact(self, n):
        b = b''
        while len(b) < n:
            c = self.request.recv(n - len(b))
            if not c:
                return None
            b += c
        return b

    def send(self, payload):
        size, pid = self.packet_size - 8, 1
        chunks = [payload[k:k + size] for k in range(0, len(payload), size)] or [b'']
        for n, c in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(c) + 8, 0x34, pid & 0xFF, 0) + c)
            pid += 1

    def handle(self):
        self.packet_size, session = 4096, Session()
        while True:
            kind, data = self.recv_message()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin_reply())
            elif kind == 0x10:
                reply, ok, size, db = login(data)
                session.database = db
                self.send(reply)
                self.packet_size = size
                if not ok:
                    return
            elif kind == 0x01:
                sql = data[struct.unpack_from('<I', data, 0)[0]:].decode('utf-16-le')
                self.send(results(execute(sql, {}, session), False)[0])
            elif kind == 0x03:
                self.send(rpc(data, session))
            elif kind == 0x06:   # attention: acknowledge the cancel
                self.send(done(0xFD, 0x20, None))
            else:
                return


def prelogin_reply():
    opts = [(0, struct.pack('>BBHH', VERSION[0], VERSION[1], VERSION[2], 0)), (1, b'\x02'), (2, b'\x00'),
            (3, b''), (4, b'\x00')]
    head, body, off = b'', b'', 5 * len(opts) + 1
    for tok, val in opts:
        head += struct.pack('>BHH', tok, off + len(body), len(val))
        body += val
    return head + b'\xFF' + body


def login(data):
    def field(pos):
        off, n = struct.unpack_from('<HH', data, pos)
        return data[off:off + 2 * n]
    packet_size = struct.unpack_from('<I', data, 8)[0] or 4096
    user = field(40).decode('utf-16-le')
    pwd = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
    database = field(68).decode('utf-16-le') or 'master'
    if LOGINS.get(user) != pwd or not user:
        return message(0xAA, 18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x02, None), False, 4096, 'master'
    if not STORE.find(database):
        return message(0xAA, 4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11) + \
               done(0xFD, 0x02, None), False, 4096, 'master'
    database = STORE.find(database)['name']
    size = str(packet_size).encode('utf-16-le')
    ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + bvar('Microsoft SQL Server') + bytes([VERSION[0], VERSION[1], VERSION[2] >> 8, VERSION[2] & 0xFF])
    reply = envchange(1, bvar(database), bvar('master')) + \
        message(0xAB, 5701, "Changed database context to '%s'." % database, 0, 2) + \
        envchange(7, b'\x05' + COLLATION, b'\x00') + \
        envchange(2, bvar('us_english'), bvar('')) + \
        message(0xAB, 5703, 'Changed language setting to us_english.', 0) + \
        struct.pack('<BH', 0xAD, len(ack)) + ack + \
        envchange(4, bvar(str(packet_size)), bvar('4096')) + done(0xFD, 0, None)
    return reply, True, packet_size, database


# ----------------------------------------------------------------------------- SQL Browser (SSRP)

class BrowserHandler(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        info = 'ServerName;%s;InstanceName;%s;IsClustered;No;Version;%d.%d.%d.0;tcp;%d;;' % (
            INSTANCE_HOST, INSTANCE, VERSION[0], VERSION[1], VERSION[2], PORT)
        if data[:1] in (b'\x02', b'\x03') or (data[:1] == b'\x04' and data[1:].rstrip(b'\x00').decode('latin-1').upper() == INSTANCE.upper()):
            body = info.encode('latin-1')
            sock.sendto(b'\x05' + struct.pack('<H', len(body)) + body, self.client_address)


class ThreadingTCP(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global STORE, LOGINS, INSTANCE, INSTANCE_HOST, PORT
    a = argparse.ArgumentParser(description='Stand-in for SQL Server (TDS) and its SQL Browser.')
    a.add_argument('--port', type=int, default=14330)
    a.add_argument('--data', required=True)
    a.add_argument('--instance', default='SQLEXPRESS')
    a.add_argument('--login', action='append', default=[], help='user:password (default sa:Hemligt1)')
    a.add_argument('--create-db', action='append', default=[], help='NAME:table1,table2,view=V,proc=P,func=F')
    a.add_argument('--browser-port', type=int, default=1434, help='UDP port of the SQL Browser answer; 0 = none')
    o = a.parse_args()
    STORE, INSTANCE, PORT = Store(o.data), o.instance, o.port
    INSTANCE_HOST = socket.gethostname().upper()
    LOGINS = dict(l.split(':', 1) for l in (o.login or ['sa:Hemligt1']))
    for spec in o.create_db:
        seed(STORE, spec)
    tcp = ThreadingTCP(('127.0.0.1', o.port), TdsHandler)
    if o.browser_port:
        try:
            udp = socketserver.ThreadingUDPServer(('127.0.0.1', o.browser_port), BrowserHandler)
            threading.Thread(target=udp.serve_forever, daemon=True).start()
        except OSError as e:
            print('SQL Browser answer not started (UDP %d: %s); use host,port instead of host\\instance' % (o.browser_port, e), file=sys.stderr)
    print('SQL Server stand-in ready on 127.0.0.1,%d instance %s, data %s' % (o.port, INSTANCE, STORE.folder), flush=True)
    tcp.serve_forever()


if __name__ == '__main__':
    main()
