// The Quran page shows the list and opens a surah, in both themes (headless Chromium).
const http = require('http'), fs = require('fs'), os = require('os'), path = require('path');
const { execFile } = require('child_process');
const ui = path.join(__dirname, '..', 'src', 'ui');
const json = path.join(ui, 'node_modules', 'quran-json', 'dist', 'quran.json');
const surah = JSON.parse(fs.readFileSync(json, 'utf8'))[1];
let theme;
// Opens the second surah by a click on its list item once the list is there.
const probe = () => `<script>show('quran', '${theme}', false);
var t = setInterval(function () {
  var li = document.querySelectorAll('#list li')[1];
  if (li) { clearInterval(t); li.dispatchEvent(new MouseEvent('click', { bubbles: true })); }
}, 50);</script></body>`;

const server = http.createServer((req, res) => {
  if (req.url === '/ui/web.html') {
    const html = fs.readFileSync(path.join(ui, 'web.html'), 'utf8').replace('</body>', probe);
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }).end(html);
  } else if (req.url === '/ui/quran.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' }).end(fs.readFileSync(json));
  } else res.writeHead(404).end();
});

function chromium(url) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'miqat-web-'));
  const args = ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
    '--disable-background-networking', '--disable-component-update', '--disable-sync',
    '--user-data-dir=' + dir, '--virtual-time-budget=10000', '--dump-dom', url];
  return new Promise((ok, fail) => execFile('chromium', args, { maxBuffer: 64 << 20, timeout: 90000 },
    (err, out) => { fs.rmSync(dir, { recursive: true, force: true }); err ? fail(err) : ok(out); }));
}

function check(dom) {
  const items = (dom.match(/<li class="s"/g) || []).length;
  if (items !== 114) return `${items} surahs listed, not 114`;
  if (!new RegExp(`<h1 id="title">[^<]*${surah.name}</h1>`).test(dom)) return 'surah heading missing';
  if (!dom.includes(surah.verses[0].text)) return 'first verse missing';
  if (!dom.includes(`data-theme="${theme}"`)) return 'theme not applied';
}

server.listen(0, '127.0.0.1', async () => {
  const url = `http://127.0.0.1:${server.address().port}/ui/web.html`;
  let failed = null;
  try {
    for (theme of ['dark', 'light']) {
      const why = check(await chromium(url));
      if (why) { failed = `${theme}: ${why}`; break; }
    }
  } catch (e) { failed = 'chromium: ' + e.message; }
  server.close();
  if (failed) { console.error('web.test.js failed: ' + failed); process.exit(1); }
  console.log('ok - web page lists 114 surahs and opens one, dark and light');
});
