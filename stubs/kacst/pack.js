// Stand-in for KACST's official Umm al-Qura tables: computes them with the adhan package
// and writes ../../src/official.bin in the UMQ1 format that Official.Load reads.
// Run: npm install && node pack.js
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');
const { Coordinates, CalculationMethod, PrayerTimes } = require('adhan');

const FIRST = [2026, 0, 1];
const LAST = [2028, 11, 31];
const OFFSET = 180; // the tables are in Saudi local time, UTC+3
const PRAYERS = ['fajr', 'sunrise', 'dhuhr', 'asr', 'maghrib', 'isha'];

// the Saudi cities of the program's data: `id|name|lat|lng` lines under `* السعودية|...`
const cities = [];
let saudi = false;
for (const line of fs.readFileSync(path.join(__dirname, '../../src/cities.txt'), 'utf8').split(/\r?\n/)) {
  if (line.startsWith('*')) saudi = line.startsWith('* السعودية|');
  else if (saudi && line.trim() && !line.startsWith('#')) {
    const [id, name, lat, lng] = line.split('|');
    cities.push({ id: +id, name, lat: +lat, lng: +lng });
  }
}
if (!cities.length) throw new Error('no Saudi cities in cities.txt');

const start = Date.UTC(...FIRST);
const days = (Date.UTC(...LAST) - start) / 86400000 + 1;
const month = new Intl.DateTimeFormat('en-u-ca-islamic-umalqura', { month: 'numeric', timeZone: 'UTC' });
const ramadan = [];
for (let i = 0; i < days; i++) ramadan.push(month.format(new Date(start + i * 86400000 + 43200000)) === '9');

const params = CalculationMethod.UmmAlQura(); // standard (Shafi) Asr by default
const parts = [];
const int32 = (v) => { const b = Buffer.alloc(4); b.writeInt32LE(v); parts.push(b); };
parts.push(Buffer.from('UMQ1', 'ascii'));
int32(FIRST[0] * 10000 + (FIRST[1] + 1) * 100 + FIRST[2]);
int32(days);
int32(cities.length);

for (const c of cities) {
  const where = new Coordinates(c.lat, c.lng);
  const rows = [];
  for (let i = 0; i < days; i++) {
    const t = new PrayerTimes(where, new Date(FIRST[0], FIRST[1], FIRST[2] + i), params);
    const m = PRAYERS.map((p) => Math.round((t[p].getTime() - start) / 60000) - i * 1440 + OFFSET);
    if (ramadan[i]) m[5] = m[4] + 120;
    rows.push(m);
  }
  int32(c.id);
  for (let p = 0; p < 6; p++) {
    const col = Buffer.alloc(2 + days - 1);
    col.writeInt16LE(rows[0][p]);
    for (let i = 1; i < days; i++) {
      const d = rows[i][p] - rows[i - 1][p];
      if (d < -128 || d > 127) throw new Error(`${c.name} ${PRAYERS[p]} day ${i}: delta ${d} does not fit a byte`);
      col.writeInt8(d, 1 + i);
    }
    parts.push(col);
  }
}

fs.writeFileSync(path.join(__dirname, '../../src/official.bin'), zlib.gzipSync(Buffer.concat(parts), { level: 9 }));
console.log(`${cities.length} cities, ${days} days`);
