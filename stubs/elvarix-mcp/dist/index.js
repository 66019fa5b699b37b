// Stand-in for the elvarix-mcp server: node index.js --transport http --port N [--config FILE].
// Listens on 127.0.0.1:N, answers GET /health with 200, prints a line on start and one a request,
// and keeps ~/.elvarix/locks/elvarix-mcp-N.lock ({"pid": ...}) while it runs.
'use strict';
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

function arg(name) {
    const i = process.argv.indexOf(name);
    return i > 0 ? process.argv[i + 1] : undefined;
}

const port = Number(arg('--port') || 3000);
const config = arg('--config');
if (config) {
    try {
        fs.readFileSync(config);
    } catch (e) {
        console.error('cannot read config file ' + config + ': ' + e.message);
        process.exit(1);
    }
}
const lockDir = path.join(os.homedir(), '.elvarix', 'locks');
const lockPath = path.join(lockDir, 'elvarix-mcp-' + port + '.lock');

const server = http.createServer((req, res) => {
    console.log(new Date().toISOString() + ' ' + req.method + ' ' + req.url);
    if (req.method === 'GET' && req.url === '/health') {
        res.writeHead(200, { 'Content-Type': 'application/json' });
        res.end('{"status":"ok"}');
    } else {
        res.writeHead(404);
        res.end();
    }
});
server.on('error', (e) => {
    console.error(e.message);
    process.exit(1);
});
server.listen(port, '127.0.0.1', () => {
    fs.mkdirSync(lockDir, { recursive: true });
    fs.writeFileSync(lockPath, JSON.stringify({ pid: process.pid, port: port }));
    console.log('elvarix-mcp stand-in listening on http://127.0.0.1:' + port +
        ' (transport ' + (arg('--transport') || 'http') + ')');
});

process.on('exit', () => {
    try {
        if (JSON.parse(fs.readFileSync(lockPath, 'utf8')).pid === process.pid) {
            fs.unlinkSync(lockPath);
        }
    } catch (e) {
    }
});
// Output to a tray that has exited is dropped; the server keeps running.
process.stdout.on('error', () => {});
process.stderr.on('error', () => {});
process.on('SIGTERM', () => process.exit(0));
process.on('SIGINT', () => process.exit(0));
