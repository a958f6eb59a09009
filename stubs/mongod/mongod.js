#!/usr/bin/env node
// Stand-in for MongoDB (mongod): no MongoDB server can be had on the project's machines, so this small
// server takes its place for LanrenorDbSetup's bootstrap/verify and for the tests of BelvoVex's services.
// It speaks the wire protocol MongoDB.Driver uses (OP_MSG, and OP_QUERY for the legacy first hello) and
// answers the commands the project's code sends: hello, SCRAM-SHA-1/256 against stored users (localhost
// exception while none exists), createUser, replSetInitiate, CRUD, aggregate, distinct, indexes, dbStats.
// Queries, update operators and pipelines are evaluated by mingo. Data lives in memory only.
//
//   node mongod.js --config <mongod.cfg>                 (net.port, replication.replSetName, security.*)
//   node mongod.js --port N [--replSet NAME] [--auth]   (tests)
// Listens on 127.0.0.1 only and prints "waiting for connections on 127.0.0.1:<port>" once listening.
'use strict';
const net = require('net');
const fs = require('fs');
const os = require('os');
const crypto = require('crypto');
const { BSON, EJSON, ObjectId, Long, Binary } = require('bson');
const mingo = require('mingo');
const { evalExpr } = require('mingo/core');

// ---------------------------------------------------------------- options
function readConfig(file) {
    // The subset of YAML that mongod.cfg uses: nested "key: value" maps by indentation, comments, quotes.
    const flat = {}, stack = [];
    for (const raw of fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, '').split(/\r?\n/)) {
        if (!raw.trim() || /^\s*(#|---|\.\.\.)/.test(raw)) continue;
        const indent = raw.search(/\S/);
        const m = /^([^:#]+?)\s*:(?:\s+(.*))?$/.exec(raw.trim());
        if (!m) continue;
        while (stack.length && stack[stack.length - 1].indent >= indent) stack.pop();
        const key = [...stack.map(s => s.key), m[1].replace(/^["']|["']$/g, '')].join('.');
        const value = scalar(m[2] || '');
        if (value === '') stack.push({ indent, key });
        else flat[key] = value;
    }
    return flat;
}

function scalar(text) {
    text = text.trim();
    if (text.startsWith("'")) {
        const m = /^'((?:[^']|'')*)'/.exec(text);
        return m ? m[1].replace(/''/g, "'") : text;
    }
    return text.replace(/\s+#.*$/, '');
}

function readOptions(argv) {
    const o = { port: 27017, bindIp: '127.0.0.1', replSet: '', auth: false, keyFile: '', dbPath: '' };
    // The config file is read first: options on the command line win over it, as with mongod.
    const at = argv.indexOf('--config');
    if (at >= 0) argv = [...argv.slice(at, at + 2), ...argv.slice(0, at), ...argv.slice(at + 2)];
    for (let i = 0; i < argv.length; i++) {
        const a = argv[i], next = () => argv[++i];
        if (a === '--config') {
            const c = readConfig(next());
            if (c['net.port']) o.port = Number(c['net.port']);
            if (c['net.bindIp']) o.bindIp = c['net.bindIp'];
            if (c['replication.replSetName']) o.replSet = c['replication.replSetName'];
            if (c['security.keyFile']) o.keyFile = c['security.keyFile'];
            if (c['security.authorization']) o.auth = c['security.authorization'] === 'enabled';
            if (c['storage.dbPath']) o.dbPath = c['storage.dbPath'];
        }
        else if (a === '--port') o.port = Number(next());
        else if (a === '--replSet') o.replSet = next();
        else if (a === '--auth') o.auth = true;
        else fail(`Unrecognized option: ${a}`);
    }
    if (!Number.isInteger(o.port) || o.port < 0 || o.port > 65535) fail(`Invalid port: ${o.port}`);
    if (o.keyFile) {
        // mongod refuses to start on a keyfile it cannot use; a keyfile also turns access control on.
        let key;
        try { key = fs.readFileSync(o.keyFile, 'utf8').replace(/\s/g, ''); }
        catch (e) { fail(`Error reading file ${o.keyFile}: ${e.message}`); }
        if (key.length < 6 || key.length > 1024) fail(`security key in ${o.keyFile} has length ${key.length}, must be between 6 and 1024 chars`);
        if (!/^[A-Za-z0-9+/=]+$/.test(key)) fail(`invalid char in key file ${o.keyFile}: only base64 characters are allowed`);
        o.auth = true;
    }
    if (o.dbPath && !fs.existsSync(o.dbPath)) fail(`Data directory ${o.dbPath} not found.`);
    return o;
}

function fail(message) {
    console.error(message);
    process.exit(1);
}

const opts = readOptions(process.argv.slice(2));

// ---------------------------------------------------------------- storage
class CommandError extends Error {
    constructor(code, codeName, message, extra) { super(message); Object.assign(this, { code, codeName, extra }); }
}
const err = (code, codeName, message, extra) => new CommandError(code, codeName, message, extra);

const dbs = new Map();           // db name -> Map(collection name -> { docs, indexes })
const cursors = new Map();       // cursor id -> { ns, docs, pos }
let nextCursorId = 1000n, nextConnectionId = 0, nextConversationId = 0;
let replConfig = null;           // replica set config once initiated

function collection(db, name, create) {
    let colls = dbs.get(db);
    if (!colls) {
        if (!create) return null;
        dbs.set(db, colls = new Map());
    }
    let coll = colls.get(name);
    if (!coll && create) {
        colls.set(name, coll = { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
    }
    return coll || null;
}

const newUuid = () => new Binary(Buffer.from(crypto.randomUUID().replace(/-/g, ''), 'hex'), 4);
const clone = doc => BSON.deserialize(BSON.serialize(doc));
const sameDoc = (a, b) => BSON.serialize(a).equals(BSON.serialize(b));
const canonical = v => EJSON.stringify(v === undefined ? null : v, { relaxed: false });
const isOperatorDoc = v => v && typeof v === 'object' && !Array.isArray(v) && Object.getPrototypeOf(v) === Object.prototype && Object.keys(v).some(k => k.startsWith('$'));

function pathValue(doc, path) {
    let v = doc;
    for (const part of path.split('.')) {
        if (v === null || typeof v !== 'object') return undefined;
        v = v[part];
    }
    return v;
}

// Unique indexes are checked against a map of the collection's keys, built once per command.
class UniqueGuard {
    constructor(db, name, coll) {
        this.ns = `${db}.${name}`;
        this.indexes = coll.indexes.filter(ix => ix.name === '_id_' || ix.unique).map(ix => ({
            ix, keys: new Map(), fields: Object.keys(ix.key),
            partial: ix.partialFilterExpression ? new mingo.Query(ix.partialFilterExpression) : null
        }));
        for (const doc of coll.docs) this.add(doc);
    }
    keyOf(entry, doc) {
        if (entry.partial && !entry.partial.test(doc)) return null;
        const values = entry.fields.map(f => pathValue(doc, f));
        return { values, text: canonical(values) };
    }
    check(doc, except) {
        for (const entry of this.indexes) {
            const key = this.keyOf(entry, doc);
            const holder = key && entry.keys.get(key.text);
            if (holder && holder !== except) {
                const keyValue = {};
                entry.fields.forEach((f, i) => keyValue[f] = key.values[i] === undefined ? null : key.values[i]);
                const shown = entry.fields.map(f => `${f}: ${EJSON.stringify(keyValue[f])}`).join(', ');
                throw err(11000, 'DuplicateKey', `E11000 duplicate key error collection: ${this.ns} index: ${entry.ix.name} dup key: { ${shown} }`,
                    { keyPattern: entry.ix.key, keyValue });
            }
        }
    }
    add(doc) {
        for (const entry of this.indexes) {
            const key = this.keyOf(entry, doc);
            if (key) entry.keys.set(key.text, doc);
        }
    }
    remove(doc) {
        for (const entry of this.indexes) {
            const key = this.keyOf(entry, doc);
            if (key && entry.keys.get(key.text) === doc) entry.keys.delete(key.text);
        }
    }
    replace(oldDoc, newDoc) {
        this.check(newDoc, oldDoc);
        this.remove(oldDoc);
        this.add(newDoc);
    }
}

// ---------------------------------------------------------------- users and SCRAM
const scram = {
    'SCRAM-SHA-1': { hash: 'sha1', size: 20, iterations: 10000, salt: 16 },
    'SCRAM-SHA-256': { hash: 'sha256', size: 32, iterations: 15000, salt: 28 }
};
const hmac = (hash, key, text) => crypto.createHmac(hash, key).update(text).digest();
const digest = (hash, data) => crypto.createHash(hash).update(data).digest();

function scramSecret(mechanism, user, password) {
    // SCRAM-SHA-1 runs on the MD5 digest of "user:mongo:password", SCRAM-SHA-256 on the SASLprep'd password.
    return mechanism === 'SCRAM-SHA-1' ? digest('md5', `${user}:mongo:${password}`).toString('hex') : password.normalize('NFKC');
}

function makeCredentials(mechanisms, user, password) {
    const credentials = {};
    for (const mechanism of mechanisms) {
        const m = scram[mechanism];
        if (!m) throw err(2, 'BadValue', `Unknown auth mechanism '${mechanism}'`);
        const salt = crypto.randomBytes(m.salt);
        const salted = crypto.pbkdf2Sync(scramSecret(mechanism, user, password), salt, m.iterations, m.size, m.hash);
        credentials[mechanism] = {
            iterationCount: m.iterations,
            salt: salt.toString('base64'),
            storedKey: digest(m.hash, hmac(m.hash, salted, 'Client Key')).toString('base64'),
            serverKey: hmac(m.hash, salted, 'Server Key').toString('base64')
        };
    }
    return credentials;
}

const usersCollection = () => collection('admin', 'system.users', false);
const anyUser = () => (usersCollection()?.docs.length ?? 0) > 0;
const findUser = (db, user) => usersCollection()?.docs.find(u => u._id === `${db}.${user}`) || null;
const authFailed = () => err(18, 'AuthenticationFailed', 'Authentication failed.');
const bytesOf = payload => payload instanceof Binary ? Buffer.from(payload.buffer.subarray(0, payload.position)) : Buffer.from(payload || '');

function saslStart(conn, db, cmd) {
    const m = scram[cmd.mechanism];
    if (!m) throw err(334, 'MechanismUnavailable', `Received authentication for mechanism ${cmd.mechanism} which is not enabled`);
    const text = bytesOf(cmd.payload).toString('utf8');
    const parts = /^[ny](?:,[^,]*)?,[^,]*,(n=([^,]*),r=([^,]*).*)$/.exec(text);
    if (!parts) throw err(17, 'ProtocolError', 'Invalid SCRAM client-first message');
    const name = parts[2].replace(/=2C/g, ',').replace(/=3D/g, '=');
    const user = findUser(db, name);
    const credential = user?.credentials?.[cmd.mechanism];
    if (!credential) throw authFailed();
    const nonce = parts[3] + crypto.randomBytes(24).toString('base64');
    const serverFirst = `r=${nonce},s=${credential.salt},i=${credential.iterationCount}`;
    conn.sasl = {
        id: ++nextConversationId, hash: m.hash, credential, user, nonce, serverFirst, clientFirstBare: parts[1],
        skipEmptyExchange: !!cmd.options?.skipEmptyExchange, step: 1
    };
    return { conversationId: conn.sasl.id, done: false, payload: new Binary(Buffer.from(serverFirst)), ok: 1 };
}

function saslContinue(conn, cmd) {
    const s = conn.sasl;
    if (!s || Number(cmd.conversationId) !== s.id) throw err(17, 'ProtocolError', 'No SASL session state found');
    if (s.step === 2) {
        conn.sasl = null;
        return { conversationId: s.id, done: true, payload: new Binary(Buffer.alloc(0)), ok: 1 };
    }
    conn.sasl = null;
    const text = bytesOf(cmd.payload).toString('utf8');
    const at = text.lastIndexOf(',p=');
    const nonce = /(?:^|,)r=([^,]*)/.exec(text)?.[1];
    if (at < 0 || nonce !== s.nonce) throw authFailed();
    const authMessage = `${s.clientFirstBare},${s.serverFirst},${text.slice(0, at)}`;
    const storedKey = Buffer.from(s.credential.storedKey, 'base64');
    const signature = hmac(s.hash, storedKey, authMessage);
    const proof = Buffer.from(text.slice(at + 3), 'base64');
    if (proof.length !== signature.length) throw authFailed();
    const clientKey = Buffer.from(proof.map((b, i) => b ^ signature[i]));
    if (!crypto.timingSafeEqual(digest(s.hash, clientKey), storedKey)) throw authFailed();
    const serverSignature = hmac(s.hash, Buffer.from(s.credential.serverKey, 'base64'), authMessage).toString('base64');
    conn.user = s.user;
    if (!s.skipEmptyExchange) conn.sasl = { ...s, step: 2 };
    return { conversationId: s.id, done: s.skipEmptyExchange, payload: new Binary(Buffer.from(`v=${serverSignature}`)), ok: 1 };
}

const noAuthCommands = new Set(['hello', 'isMaster', 'saslStart', 'saslContinue', 'ping', 'endSessions']);

// The project creates only users with the root role: signed in is allowed everything.
function authorize(conn, name) {
    if (!opts.auth || noAuthCommands.has(name) || !anyUser()) return;   // localhost exception: no user yet
    if (!conn.user) throw err(13, 'Unauthorized', `Command ${name} requires authentication`);
}

// ---------------------------------------------------------------- replica set
const myHosts = () => [`127.0.0.1:${server.address().port}`, `localhost:${server.address().port}`, `${os.hostname()}:${server.address().port}`];
const selfMember = config => config.members.find(m => myHosts().includes(String(m.host)));

const isPrimary = () => !opts.replSet || !!replConfig;

function requirePrimary() {
    if (!isPrimary()) throw err(10107, 'NotWritablePrimary', 'not primary');
}

function hello(conn, cmd, legacy) {
    const primary = isPrimary();
    const reply = {};
    if (legacy) reply.ismaster = primary; else reply.isWritablePrimary = primary;
    reply.helloOk = true;
    if (opts.replSet && replConfig) {
        const me = selfMember(replConfig);
        Object.assign(reply, {
            hosts: replConfig.members.map(m => m.host), setName: replConfig._id, setVersion: replConfig.version,
            secondary: !primary, primary: primary ? me.host : undefined, me: me.host,
            electionId: primary ? new ObjectId('7fffffff0000000000000001') : undefined
        });
    }
    else if (opts.replSet) {
        Object.assign(reply, { secondary: false, info: 'Does not have a valid replica set config', isreplicaset: true });
    }
    Object.assign(reply, {
        maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
        logicalSessionTimeoutMinutes: 30, connectionId: conn.id, minWireVersion: 0, maxWireVersion: 21, readOnly: false
    });
    if (typeof cmd.saslSupportedMechs === 'string') {
        const [db, ...name] = cmd.saslSupportedMechs.split('.');
        const user = findUser(db, name.join('.'));
        if (user) reply.saslSupportedMechs = Object.keys(user.credentials);
    }
    if (cmd.speculativeAuthenticate) {
        try {
            const { conversationId, done, payload } = saslStart(conn, cmd.speculativeAuthenticate.db || '$external', cmd.speculativeAuthenticate);
            reply.speculativeAuthenticate = { conversationId, done, payload };
        } catch { /* left out: the driver then authenticates the ordinary way and gets the error there */ }
    }
    reply.ok = 1;
    return reply;
}

function replSetInitiate(cmd) {
    if (!opts.replSet) throw err(76, 'NoReplicationEnabled', 'This node was not started with replication enabled.');
    if (replConfig) throw err(23, 'AlreadyInitialized', 'already initialized');
    const config = clone(cmd.replSetInitiate);
    if (config._id !== opts.replSet) {
        throw err(93, 'InvalidReplicaSetConfig', `Rejecting initiate with a set name that differs from command line set name, initiate set name: ${config._id}, command line set name: ${opts.replSet}`);
    }
    if (!Array.isArray(config.members) || config.members.length === 0) throw err(93, 'InvalidReplicaSetConfig', 'Replica set configuration must contain at least one member');
    if (!selfMember(config)) {
        throw err(93, 'InvalidReplicaSetConfig', `No host described in new configuration with {version: 1, term: 0} for replica set ${config._id} maps to this node`);
    }
    config.version = 1;
    config.term = 1;
    config.protocolVersion = Long.fromNumber(1);
    config.members = config.members.map(m => ({
        _id: m._id, host: String(m.host), arbiterOnly: false, buildIndexes: true, hidden: false, priority: 1, tags: {},
        secondaryDelaySecs: Long.fromNumber(0), votes: 1, ...m
    }));
    config.settings = { chainingAllowed: true, heartbeatIntervalMillis: 2000, electionTimeoutMillis: 10000, ...(config.settings || {}) };
    replConfig = config;
    console.log(`replica set ${config._id} initiated; this node is ${isPrimary() ? 'PRIMARY' : 'SECONDARY'}`);
    return { ok: 1 };
}

// ---------------------------------------------------------------- cursors
function cursorReply(ns, docs, batchSize, singleBatch) {
    const first = docs.slice(0, batchSize ?? (singleBatch ? docs.length : 101));
    let id = 0n;
    if (!singleBatch && (first.length < docs.length || (batchSize === 0 && docs.length))) cursors.set(String(id = nextCursorId++), { ns, docs, pos: first.length });
    return { cursor: { firstBatch: first, id: Long.fromBigInt(id), ns }, ok: 1 };
}

function getMore(cmd) {
    const key = String(cmd.getMore), c = cursors.get(key);
    if (!c) throw err(43, 'CursorNotFound', `cursor id ${key} not found`);
    const batch = c.docs.slice(c.pos, cmd.batchSize ? c.pos + cmd.batchSize : undefined);
    c.pos += batch.length;
    const done = c.pos >= c.docs.length;
    if (done) cursors.delete(key);
    return { cursor: { nextBatch: batch, id: done ? Long.fromNumber(0) : Long.fromString(key), ns: c.ns }, ok: 1 };
}

// ---------------------------------------------------------------- reading and writing
function matching(coll, filter, sort, options) {
    if (!coll) return [];
    const found = new mingo.Query(filter || {}, options).find(coll.docs);
    return sort && Object.keys(sort).length ? found.sort(sort).all() : found.all();
}

const project = (doc, projection) => projection && Object.keys(projection).length
    ? mingo.find([doc], {}, projection).all()[0] : doc;

function upsertSeed(query, out = {}) {
    // The equality parts of the filter become the fields of an upserted document.
    for (const [k, v] of Object.entries(query || {})) {
        if (k === '$and') v.forEach(q => upsertSeed(q, out));
        else if (k.startsWith('$')) continue;
        else if (!isOperatorDoc(v)) out[k] = v;
        else if ('$eq' in v) out[k] = v.$eq;
    }
    return out;
}

// Returns the new form of a document after update "u" (operators, a pipeline or a replacement).
function applyUpdate(doc, u, query, inserting) {
    if (Array.isArray(u)) return mingo.aggregate([clone(doc)], u)[0];
    if (!isOperatorDoc(u)) {
        if (u._id !== undefined && doc._id !== undefined && canonical(u._id) !== canonical(doc._id)) {
            throw err(66, 'ImmutableField', "After applying the update, the (immutable) field '_id' was found to have been altered");
        }
        return { _id: doc._id ?? u._id, ...u };
    }
    const ops = { ...u };
    if (ops.$setOnInsert) {
        if (inserting) ops.$set = { ...(ops.$set || {}), ...ops.$setOnInsert };
        delete ops.$setOnInsert;
    }
    const next = clone(doc);
    if (Object.keys(ops).length) mingo.update(next, ops, undefined, inserting ? undefined : query);
    if (!inserting && canonical(next._id) !== canonical(doc._id)) {
        throw err(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    return next;
}

function upsertDocument(query, u) {
    const { _id, ...seed } = upsertSeed(query);
    const base = _id === undefined ? {} : { _id };
    if (Object.keys(seed).length) mingo.update(base, { $set: seed });
    const doc = applyUpdate(base, u, query, true);
    return doc._id === undefined ? { _id: new ObjectId(), ...doc } : { _id: doc._id, ...doc };
}

function writeError(index, e) {
    if (!(e instanceof CommandError)) e = err(2, 'BadValue', e.message);
    return { index, code: e.code, codeName: e.codeName, errmsg: e.message, ...(e.extra || {}) };
}

function insertCommand(db, cmd) {
    requirePrimary();
    const coll = collection(db, cmd.insert, true), guard = new UniqueGuard(db, cmd.insert, coll);
    const writeErrors = [];
    let n = 0;
    (cmd.documents || []).forEach((doc, index) => {
        if (writeErrors.length && cmd.ordered !== false) return;
        try {
            if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
            guard.check(doc);
            guard.add(doc);
            coll.docs.push(doc);
            n++;
        } catch (e) { writeErrors.push(writeError(index, e)); }
    });
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

function updateCommand(db, cmd) {
    requirePrimary();
    const coll = collection(db, cmd.update, true), guard = new UniqueGuard(db, cmd.update, coll);
    const writeErrors = [], upserted = [];
    let n = 0, nModified = 0;
    (cmd.updates || []).forEach((op, index) => {
        if (writeErrors.length && cmd.ordered !== false) return;
        try {
            let targets = matching(coll, op.q);
            if (!op.multi) targets = targets.slice(0, 1);
            for (const doc of targets) {
                const next = applyUpdate(doc, op.u, op.q, false);
                n++;
                if (sameDoc(doc, next)) continue;
                guard.replace(doc, next);
                coll.docs[coll.docs.indexOf(doc)] = next;
                nModified++;
            }
            if (!targets.length && op.upsert) {
                const doc = upsertDocument(op.q, op.u);
                guard.check(doc);
                guard.add(doc);
                coll.docs.push(doc);
                upserted.push({ index, _id: doc._id });
                n++;
            }
        } catch (e) { writeErrors.push(writeError(index, e)); }
    });
    const reply = { n, nModified };
    if (upserted.length) reply.upserted = upserted;
    if (writeErrors.length) reply.writeErrors = writeErrors;
    reply.ok = 1;
    return reply;
}

function deleteCommand(db, cmd) {
    requirePrimary();
    const coll = collection(db, cmd.delete, false);
    let n = 0;
    for (const op of cmd.deletes || []) {
        let targets = matching(coll, op.q);
        if (op.limit) targets = targets.slice(0, op.limit);
        const gone = new Set(targets);
        if (gone.size) coll.docs = coll.docs.filter(d => !gone.has(d));
        n += gone.size;
    }
    return { n, ok: 1 };
}

function findAndModify(db, cmd) {
    requirePrimary();
    const name = cmd.findAndModify;
    const coll = collection(db, name, true);
    const target = matching(coll, cmd.query, cmd.sort)[0];
    const shown = doc => doc ? project(doc, cmd.fields) : null;
    const guard = new UniqueGuard(db, name, coll);
    if (target) {
        const next = applyUpdate(target, cmd.update, cmd.query, false);
        if (!sameDoc(target, next)) {
            guard.replace(target, next);
            coll.docs[coll.docs.indexOf(target)] = next;
        }
        return { lastErrorObject: { n: 1, updatedExisting: true }, value: shown(cmd.new ? next : target), ok: 1 };
    }
    if (!cmd.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
    const doc = upsertDocument(cmd.query, cmd.update);
    guard.check(doc);
    guard.add(doc);
    coll.docs.push(doc);
    return { lastErrorObject: { n: 1, updatedExisting: false, upserted: doc._id }, value: cmd.new ? shown(doc) : null, ok: 1 };
}

function findCommand(db, cmd) {
    const coll = collection(db, cmd.find, false);
    let docs = coll ? new mingo.Query(cmd.filter || {}).find(coll.docs, cmd.projection && Object.keys(cmd.projection).length ? cmd.projection : undefined) : null;
    if (docs) {
        if (cmd.sort && Object.keys(cmd.sort).length) docs = docs.sort(cmd.sort);
        if (cmd.skip) docs = docs.skip(cmd.skip);
        if (cmd.limit) docs = docs.limit(Math.abs(cmd.limit));
        docs = docs.all();
    }
    const single = cmd.singleBatch || cmd.limit < 0;
    return cursorReply(`${db}.${cmd.find}`, docs || [], cmd.batchSize || undefined, single);
}

// mingo has no $toObjectId; the counter's reports use it to join string ledger ids to ObjectId references.
const toObjectIdContext = mingo.Context.init({ expression: {
    $toObjectId: (obj, expr, options) => { const v = evalExpr(obj, expr, options); return v == null ? null : new ObjectId(v); }
} });

function aggregateCommand(db, cmd) {
    const name = cmd.aggregate, pipeline = [...(cmd.pipeline || [])];
    const options = {
        // $lookup reads the other collection; it is copied so that later stages cannot change the stored documents.
        collectionResolver: other => (collection(db, other, false)?.docs || []).map(clone),
        context: toObjectIdContext
    };
    // A leading $match only reads; the documents it lets through are copied, because mingo's stages change their input.
    const filter = pipeline[0]?.$match ? pipeline.shift().$match : {};
    const input = matching(collection(db, name, false), filter, null, options).map(clone);
    const docs = mingo.aggregate(input, pipeline, options);
    return cursorReply(`${db}.${name}`, docs, cmd.cursor?.batchSize);
}

function distinctCommand(db, cmd) {
    const spread = (v, parts) => {
        if (Array.isArray(v)) return v.flatMap(x => spread(x, parts));
        if (!parts.length) return [v];
        if (v === null || typeof v !== 'object' || v[parts[0]] === undefined) return [];
        return spread(v[parts[0]], parts.slice(1));
    };
    const seen = new Map();
    for (const doc of matching(collection(db, cmd.distinct, false), cmd.query)) {
        for (const v of spread(doc, cmd.key.split('.'))) seen.set(canonical(v), v);
    }
    return { values: [...seen.values()], ok: 1 };
}

function createIndexes(db, cmd) {
    requirePrimary();
    const created = !collection(db, cmd.createIndexes, false);
    const coll = collection(db, cmd.createIndexes, true), before = coll.indexes.length;
    for (const spec of cmd.indexes || []) {
        const { key, name, ...rest } = spec;
        delete rest.v; delete rest.ns; delete rest.background;
        if (!key || !Object.keys(key).length) throw err(67, 'CannotCreateIndex', 'Index keys cannot be empty.');
        const index = { v: 2, key, name: name || Object.entries(key).map(([k, v]) => `${k}_${v}`).join('_'), ...rest };
        const sameName = coll.indexes.find(ix => ix.name === index.name), sameKey = coll.indexes.find(ix => canonical(ix.key) === canonical(key));
        if (sameName && canonical(sameName.key) !== canonical(key)) throw err(86, 'IndexKeySpecsConflict', `An existing index has the same name as the requested index. Requested index: ${EJSON.stringify(index)}, existing index: ${EJSON.stringify(sameName)}`);
        if (sameKey && canonical(sameKey) !== canonical(index)) throw err(85, 'IndexOptionsConflict', `An equivalent index already exists with a different name and options. Requested index: ${EJSON.stringify(index)}, existing index: ${EJSON.stringify(sameKey)}`);
        if (sameKey) continue;
        coll.indexes.push(index);
        if (index.unique) {
            try { checkAll(db, cmd.createIndexes, coll, index); }
            catch (e) { coll.indexes.pop(); throw e instanceof CommandError ? err(e.code, e.codeName, `Index build failed: ${e.message}`, e.extra) : e; }
        }
    }
    const reply = { numIndexesBefore: before, numIndexesAfter: coll.indexes.length, createdCollectionAutomatically: created };
    if (before === coll.indexes.length) reply.note = 'all indexes already exist';
    reply.ok = 1;
    return reply;
}

function checkAll(db, name, coll, index) {
    const guard = new UniqueGuard(db, name, { docs: [], indexes: [index] });
    for (const doc of coll.docs) { guard.check(doc); guard.add(doc); }
}

function listCollections(db, cmd) {
    // ListCollectionNames asks for names only.
    const infos = [...(dbs.get(db) || new Map()).keys()].map(name => ({ name, type: 'collection' }));
    return cursorReply(`${db}.$cmd.listCollections`, matching({ docs: infos }, cmd.filter), cmd.cursor?.batchSize);
}

function dbStats(db) {
    const colls = [...(dbs.get(db) || new Map()).values()];
    const objects = colls.reduce((s, c) => s + c.docs.length, 0);
    const dataSize = colls.reduce((s, c) => s + c.docs.reduce((t, d) => t + BSON.calculateObjectSize(d), 0), 0);
    const indexes = colls.reduce((s, c) => s + c.indexes.length, 0);
    const fsStats = fs.statfsSync(opts.dbPath || os.tmpdir());
    return {
        db, collections: colls.length, views: 0, objects, avgObjSize: objects ? dataSize / objects : 0, dataSize, storageSize: dataSize,
        indexes, indexSize: 0, totalSize: dataSize, scaleFactor: 1,
        fsUsedSize: (fsStats.blocks - fsStats.bfree) * fsStats.bsize, fsTotalSize: fsStats.blocks * fsStats.bsize, ok: 1
    };
}

function createUser(db, cmd) {
    requirePrimary();
    if (findUser(db, cmd.createUser)) throw err(51003, 'Location51003', `User "${cmd.createUser}@${db}" already exists`);
    if (typeof cmd.pwd !== 'string' || !cmd.pwd) throw err(2, 'BadValue', 'Must provide a \'pwd\' field for all user documents, except those with \'$external\' as the user\'s source db');
    const roles = (cmd.roles || []).map(r => typeof r === 'string' ? { role: r, db } : { role: r.role, db: r.db });
    const users = collection('admin', 'system.users', true);
    users.docs.push({
        _id: `${db}.${cmd.createUser}`, userId: newUuid(),
        user: cmd.createUser, db, credentials: makeCredentials(cmd.mechanisms || ['SCRAM-SHA-1', 'SCRAM-SHA-256'], cmd.createUser, cmd.pwd), roles
    });
    return { ok: 1 };
}

// ---------------------------------------------------------------- dispatch
function runCommand(conn, cmd, legacy) {
    const name = Object.keys(cmd)[0], db = cmd.$db || 'admin';
    try {
        authorize(conn, name);
        switch (name) {
            case 'hello': case 'isMaster': return hello(conn, cmd, legacy || name !== 'hello');
            case 'ping': return { ok: 1 };
            case 'endSessions': return { ok: 1 };
            case 'saslStart': return saslStart(conn, db, cmd);
            case 'saslContinue': return saslContinue(conn, cmd);
            case 'createUser': return createUser(db, cmd);
            case 'replSetInitiate': return replSetInitiate(cmd);
            case 'insert': return insertCommand(db, cmd);
            case 'update': return updateCommand(db, cmd);
            case 'delete': return deleteCommand(db, cmd);
            case 'findAndModify': return findAndModify(db, cmd);
            case 'find': return findCommand(db, cmd);
            case 'getMore': return getMore(cmd);
            case 'killCursors': {
                const ids = (cmd.cursors || []).map(String);
                const killed = ids.filter(id => cursors.delete(id));
                return { cursorsKilled: killed.map(id => Long.fromString(id)), cursorsNotFound: ids.filter(id => !killed.includes(id)).map(id => Long.fromString(id)), cursorsAlive: [], cursorsUnknown: [], ok: 1 };
            }
            case 'distinct': return distinctCommand(db, cmd);
            case 'aggregate': return aggregateCommand(db, cmd);
            case 'createIndexes': return createIndexes(db, cmd);
            case 'listCollections': return listCollections(db, cmd);
            case 'create': {
                requirePrimary();
                if (collection(db, cmd.create, false)) throw err(48, 'NamespaceExists', `Collection ${db}.${cmd.create} already exists.`);
                collection(db, cmd.create, true);
                return { ok: 1 };
            }
            case 'drop': {
                requirePrimary();
                const coll = collection(db, cmd.drop, false);
                if (coll) dbs.get(db).delete(cmd.drop);
                return coll ? { nIndexesWas: coll.indexes.length, ns: `${db}.${cmd.drop}`, ok: 1 } : { ok: 1 };
            }
            case 'dbStats': return dbStats(db);
            default:
                console.error(`[mongod stand-in] no such command: '${name}'`);
                throw err(59, 'CommandNotFound', `no such command: '${name}'`);
        }
    } catch (e) {
        if (!(e instanceof CommandError)) e = err(2, 'BadValue', e.message);
        return { ok: 0, errmsg: e.message, code: e.code, codeName: e.codeName, ...(e.extra || {}) };
    }
}

// ---------------------------------------------------------------- wire protocol
const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
let nextRequestId = 1;

// Integers past 32 bits go back as int64, as the driver wrote them.
function toWire(v) {
    if (typeof v === 'number') return Number.isSafeInteger(v) && (v > 2147483647 || v < -2147483648) ? Long.fromNumber(v) : v;
    if (Array.isArray(v)) return v.map(toWire);
    if (v && typeof v === 'object' && Object.getPrototypeOf(v) === Object.prototype) {
        const out = {};
        for (const k of Object.keys(v)) if (v[k] !== undefined) out[k] = toWire(v[k]);
        return out;
    }
    return v;
}

function frame(responseTo, opCode, body) {
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + body.length, 0);
    header.writeInt32LE(nextRequestId++, 4);
    header.writeInt32LE(responseTo, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, body]);
}

function handleMessage(conn, socket, msg) {
    const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
    if (opCode === OP_MSG) {
        const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0), sequences = {};
        let pos = 20, body = {};
        while (pos < end) {
            const kind = msg[pos++], size = msg.readInt32LE(pos);
            if (kind === 0) body = BSON.deserialize(msg.subarray(pos, pos + size));
            else if (kind === 1) {
                const zero = msg.indexOf(0, pos + 4), docs = [];
                for (let p = zero + 1; p < pos + size; p += msg.readInt32LE(p)) docs.push(BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p))));
                sequences[msg.toString('utf8', pos + 4, zero)] = docs;
            }
            else throw new Error(`unknown OP_MSG section kind ${kind}`);
            pos += size;
        }
        const reply = runCommand(conn, Object.assign(body, sequences), false);
        if (flags & 2) return;   // moreToCome: the client expects no answer
        const out = Buffer.concat([Buffer.alloc(5), BSON.serialize(toWire(reply), { ignoreUndefined: true })]);
        socket.write(frame(requestId, OP_MSG, out));
    }
    else if (opCode === OP_QUERY) {
        const zero = msg.indexOf(0, 20), fullName = msg.toString('utf8', 20, zero);
        let pos = zero + 1 + 8;
        let query = BSON.deserialize(msg.subarray(pos, pos + msg.readInt32LE(pos)));
        if (query.$query) query = query.$query;
        query.$db = fullName.replace(/\.\$cmd$/, '');
        const doc = fullName.endsWith('.$cmd') ? runCommand(conn, query, true)
            : { ok: 0, errmsg: 'OP_QUERY is only supported for commands', code: 352, codeName: 'UnsupportedOpQueryCommand' };
        const head = Buffer.alloc(20);
        head.writeInt32LE(1, 16);   // responseFlags 0, cursorId 0, startingFrom 0, numberReturned 1
        socket.write(frame(requestId, OP_REPLY, Buffer.concat([head, BSON.serialize(toWire(doc), { ignoreUndefined: true })])));
    }
    else throw new Error(`unsupported opCode ${opCode}`);
}

const server = net.createServer(socket => {
    const conn = { id: ++nextConnectionId, user: null, sasl: null };
    let pending = Buffer.alloc(0);
    socket.setNoDelay(true);
    socket.on('data', chunk => {
        pending = pending.length ? Buffer.concat([pending, chunk]) : chunk;
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
            const length = pending.readInt32LE(0);
            const msg = pending.subarray(0, length);
            pending = pending.subarray(length);
            try { handleMessage(conn, socket, msg); }
            catch (e) { console.error(`[mongod stand-in] connection ${conn.id}: ${e.message}`); socket.destroy(); return; }
        }
    });
    socket.on('error', () => { });
});

if (!opts.bindIp.split(',').map(s => s.trim()).some(ip => ip === '127.0.0.1' || ip === 'localhost')) {
    console.log(`bindIp ${opts.bindIp} ignored: this stand-in listens on 127.0.0.1 only`);
}
server.on('error', e => fail(`cannot listen on 127.0.0.1:${opts.port}: ${e.message}`));
server.listen(opts.port, '127.0.0.1', () => {
    console.log(`mongod stand-in (replSet: ${opts.replSet || 'none'}, auth: ${opts.auth ? 'on' : 'off'}) waiting for connections on 127.0.0.1:${server.address().port}`);
});
for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => process.exit(0));
