// Stands in for the Node backend that MoaNoteService hosts: it answers each request with the
// settings the service handed it, and quits when a line "stop" arrives on stdin.
import http from 'node:http';
import readline from 'node:readline';

const { HOST, PORT, DATA_DIR, MOA_WINDOWS_SERVICE } = process.env;
const server = http.createServer((req, res) => {
  res.setHeader('Content-Type', 'application/json');
  res.end(JSON.stringify({ HOST, PORT, DATA_DIR, MOA_WINDOWS_SERVICE }));
});
server.listen(Number(PORT), HOST, () => console.log(`Listening on ${HOST}:${PORT}`));
readline.createInterface({ input: process.stdin }).on('line', (line) => {
  if (line.trim() !== 'stop') return;
  server.close(() => {
    console.log('Backend stopped');
    process.exit(0);
  });
});
