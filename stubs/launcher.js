// Stand-in for the DRAVETO CRM local engine (launcher.js), which can't be had here.
// It only keeps its caller's contract: serve HTTP on 127.0.0.1 at the configured port,
// or write startup_error.txt and exit with code 1 when listening fails.
const fs = require('fs');
const os = require('os');
const path = require('path');
const http = require('http');

const appDataDir = path.join(process.env.APPDATA || process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config'), 'DRAVETO CRM');

function readConfiguredPort() {
  try {
    for (const rawLine of fs.readFileSync(path.join(appDataDir, '.env.production'), 'utf8').split('\n')) {
      const line = rawLine.trim();
      if (line.startsWith('PORT=')) {
        const parsedPort = Number(line.substring(5).trim());
        if (Number.isInteger(parsedPort) && parsedPort > 0) return parsedPort;
      }
    }
  } catch (e) {
  }
  return 3000;
}

const server = http.createServer(function (req, res) {
  res.writeHead(200, { 'Content-Type': 'text/plain; charset=utf-8' });
  res.end('DRAVETO CRM (stand-in)\n');
});

server.on('error', function (err) {
  fs.mkdirSync(appDataDir, { recursive: true });
  fs.writeFileSync(path.join(appDataDir, 'startup_error.txt'), 'Errore di avvio del motore locale\n' + err.message + '\n', 'utf8');
  process.exit(1);
});

server.listen(readConfiguredPort(), '127.0.0.1');
