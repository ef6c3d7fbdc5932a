// Stand-in for Lantetia's local helper: a small HTTP server on ConfigHelper.LantetiaHost's port.
// It serves the flyout's page, logs what NodeProcess sends as "KEYWORD message" lines on stdout,
// and exits when its stdin closes, since its parent is then gone.
const fs = require('fs');
const http = require('http');

const PORT = 28437;

const page = '<!DOCTYPE html><html><head><meta charset="utf-8"><title>Lantetia</title></head>' +
    '<body><p>Lantetia is running. Drop, paste or pick files to share them.</p></body></html>';

function drop(items) {
    for (const item of items) {
        let line = `LOG drop ${item.source} ${item.type} ${item.path}`;
        if (item.type === 'file' && fs.existsSync(item.path)) {
            line += ` ${fs.statSync(item.path).size} bytes`;
        }
        if (item.screenshot) line += ' screenshot';
        if (item.generated) line += ' generated';
        console.log(line);
    }
}

const server = http.createServer((req, res) => {
    let body = '';
    req.on('data', chunk => { body += chunk; });
    req.on('end', () => {
        try {
            if (req.method === 'POST' && req.url === '/drop') {
                drop(JSON.parse(body));
            } else if (req.method === 'POST' && (req.url === '/settings' || req.url === '/display/focus')) {
                console.log(`LOG ${req.url.slice(1)} requested`);
            } else if (req.method !== 'GET') {
                res.writeHead(404);
                return res.end();
            }
        } catch (e) {
            console.log(`WARN ${req.url}: ${e.message}`);
            res.writeHead(400);
            return res.end();
        }
        res.writeHead(200, { 'Content-Type': req.method === 'GET' ? 'text/html' : 'application/json' });
        res.end(req.method === 'GET' ? page : '{}');
    });
});

server.listen(PORT, 'localhost', () => console.log('READY'));

process.stdin.on('data', () => {});
process.stdin.on('end', () => process.exit(0));
