// The S-curves workspace: inputs, chart, results, session, activity journal, appearance, the
// desktop bridge (window.vasip2Native), imports and exports.
'use strict';
(() => {
const $ = id => document.getElementById(id), VERSION = '2.0.21';
const webview = window.chrome && window.chrome.webview, desktop = window.vasiDesktopHost === true, noSession = window.vasiSessionDisabled === true;
const post = message => { if (webview) webview.postMessage(message); };
const fire = name => window.dispatchEvent(new Event(name));
const collections = [JSON.parse(JSON.stringify(window.VASI_BUILTIN))];
const fields = ['dataset', 'species', 'refAge', 'refHeight', 'errorBound', 'predAge', 'maxHeight', 'siHeight', 'siAge', 'targetHeight', 'targetFeet', 'fixedAxes', 'seFactor', 'uncertaintyMethod', 'band', 'tableStep', 'graphMode', 'errorUnits', 'graphExplanation'];
const defaults = { dataset: 'ALTAVASI', species: 'ALTAVASI:lP', refAge: '50', refHeight: '13.83', errorBound: '0.1', predAge: '100', maxHeight: '40', siAge: '50', targetHeight: '12.19', targetFeet: '40', fixedAxes: false, seFactor: '1', uncertaintyMethod: 'delta', band: 'combined', tableStep: '10', graphMode: 'height', errorUnits: 'absolute', graphExplanation: true };
const digits = { refAge: 1, refHeight: 2, errorBound: 2, predAge: 1, siAge: 1, maxHeight: 1, targetHeight: 2, targetFeet: 0, seFactor: 2, tableStep: 1 };
let observations = [], cur = null, lastState = '';
document.documentElement.classList.toggle('desktop-host', desktop);

// Each field's display format: the SI keeps exactly one decimal, the others drop trailing zeros.
window.vasiFormatInputValue = (id, value) => id === 'siHeight' ? Number(value).toFixed(1) : String(Number(Number(value).toFixed(digits[id] ?? 2)));
const num = id => $(id).value.trim() === '' ? NaN : Number($(id).value);
const model = () => { const [c] = $('species').value.split(':'), col = collections.find(x => x.id === c); return col && col.models.find(m => m.id === $('species').value); };
window.vasiModelForFitting = () => { const m = model(); return m && { a: m.a, b: m.b, c: m.c, se: Object.assign({}, m.se) }; };

function fillCollections() {
  const keep = $('dataset').value;
  $('dataset').replaceChildren(...collections.map(c => new Option(c.name, c.id)));
  $('dataset').value = collections.some(c => c.id === keep) ? keep : collections[0].id;
}
function fillSpecies(select) {
  const col = collections.find(c => c.id === $('dataset').value);
  $('species').replaceChildren(...col.models.map(m => new Option(m.name, m.id)));
  if (col.models.some(m => m.id === select)) $('species').value = select;
}
function setFields(values) {
  if (values.dataset) { $('dataset').value = values.dataset; if (!$('dataset').value) $('dataset').value = collections[0].id; fillSpecies(values.species); }
  for (const id of fields) if (id in values && id !== 'dataset' && id !== 'species') $(id).type === 'checkbox' ? $(id).checked = values[id] : $(id).value = values[id];
}

// ---- Computation -------------------------------------------------------------------------
function problem(v) {
  if (!v.model) return 'Choose a species.';
  if (isNaN(v.refAge)) return 'Enter the reference age.';
  if (!(v.refAge >= 1 && v.refAge <= 300)) return 'The reference age must be between 1 and 300 years.';
  if (isNaN(v.refHeight)) return 'Enter the reference height.';
  if (!(v.refHeight > 0.1 && v.refHeight <= 80)) return 'The reference height must be above 0.1 m and at most 80 m.';
  if (!(v.errorBound >= 0 && v.errorBound < v.refHeight / 2)) return 'The error bound must be at least 0 and below half the reference height.';
  if (!(v.predAge >= 1 && v.predAge <= 300)) return 'The prediction age must be between 1 and 300 years.';
  if (!(v.siAge >= 1 && v.siAge <= 300)) return 'The SI base age must be between 1 and 300 years.';
  if (v.fixedAxes && !(v.maxHeight >= 5 && v.maxHeight <= 100)) return 'The maximum height must be between 5 and 100 m.';
  if (!(v.seFactor >= 0 && v.seFactor <= 10)) return 'The SE factor must be between 0 and 10.';
  if (!(v.tableStep >= 1 && v.tableStep <= 100)) return 'The table step must be between 1 and 100 years.';
  if (!isNaN(v.targetHeight) && !(v.targetHeight > 0)) return 'The thinning height must be above 0 m.';
  return null;
}
function compute() {
  const v = { model: model() };
  for (const id of ['refAge', 'refHeight', 'errorBound', 'predAge', 'siAge', 'maxHeight', 'targetHeight', 'seFactor', 'tableStep']) v[id] = num(id);
  v.fixedAxes = $('fixedAxes').checked;
  const message = problem(v);
  if (message) return { message };
  const m = v.model, g = window.vasiModelForFitting(), base = Vasi.curve(g, v.refAge, v.refHeight), lim = m.limits || {};
  const analysis = Vasi.conditionalAnalysis(g, v.refAge, v.refHeight, v.errorBound, $('uncertaintyMethod').value === 'extremes' ? 1 : 0, v.seFactor);
  const baseAge = m.baseAge || (collections.find(c => c.id === m.id.split(':')[0]) || {}).baseAge || 50;
  const guides = [lim.maxSI, (lim.maxSI + lim.minSI) / 2, lim.minSI].map(si => si > 0 ? Vasi.curve(g, baseAge, si) : null);
  let maxAge = 140, ymax = v.maxHeight;
  if (!v.fixedAxes && dragId !== null && cur) ({ maxAge, ymax } = cur); // the axes hold still while dragging
  else if (!v.fixedAxes) { // the data limits, the entered ages and the curves fit inside
    maxAge = Math.ceil(Math.max(lim.maxAge || 100, v.predAge, v.refAge, v.siAge) / 10) * 10 + 10;
    ymax = Math.max(20, Math.ceil(Math.max(...guides.map(c => c ? c.at(maxAge) : 0), base.at(maxAge), v.refHeight * 1.1) / 5) * 5);
  }
  const si = base.at(v.siAge), thin = isNaN(v.targetHeight) ? NaN : base.ageAt(v.targetHeight);
  return { v, model: m, g, base, analysis, guides, lim, maxAge, ymax, si, prediction: base.at(v.predAge), thinAge: thin > 0 && isFinite(thin) ? thin : NaN };
}
// Ages sampled along the age axis, with the reference age itself and no other sample next to it.
function ages(s, from) {
  const list = [];
  for (let a = from; a <= s.maxAge + 1e-9; a += s.maxAge / 280) if (Math.abs(a - s.v.refAge) > s.maxAge / 2000) list.push(a);
  if (s.v.refAge <= s.maxAge) list.push(s.v.refAge);
  return list.sort((a, b) => a - b);
}
const bounds = (row, source) => source === 'measurement' ? [row[1], row[2]] : source === 'parameter' ? [row[3], row[4]] : [row[5], row[6]];

// ---- Chart ---------------------------------------------------------------------------------
const envelopeFill = { 3: '#dbe9f4', 2: '#b9d4ea', 1: '#93bddf' };
const palettes = {
  light: {},
  dark: { '#ffffff': '#1f333b', '#17382f': '#e3eee8', '#52645c': '#a9bab3', '#c9d3cc': '#3c5560', '#b7b7b7': '#6c7f86', '#1d6b55': '#7fd0b4', '#c0392b': '#ff8a7a', '#7a4f9a': '#c9a6e8', '#dbe9f4': '#24445a', '#b9d4ea': '#2d5877', '#93bddf': '#3a6f96', '#d98c1f': '#f0b35a' },
  blue: { '#17382f': '#12304a', '#1d6b55': '#1c5a94', '#dbe9f4': '#e2ecf6', '#b9d4ea': '#c2d8ee', '#93bddf': '#9cc0e4' },
  contrast: { '#17382f': '#000000', '#52645c': '#000000', '#c9d3cc': '#000000', '#b7b7b7': '#8a8a8a', '#1d6b55': '#0000c0', '#c0392b': '#c00000', '#dbe9f4': '#e4e4e4', '#b9d4ea': '#c4c4c4', '#93bddf': '#a0a0a0' }
};
const paint = (theme, hex) => (palettes[theme] || {})[hex] || hex;
const esc = text => String(text).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/"/g, '&quot;');

function chartSvg(o = {}) {
  const s = cur;
  if (!s || !s.v) return '';
  const mode = o.mode || $('graphMode').value, units = o.units || $('errorUnits').value, explained = o.explained ?? $('graphExplanation').checked;
  const theme = o.theme || appearance.palette, col = hex => paint(theme, hex), k = appearance.size === 'large' ? 1.25 : 1, source = $('band').value;
  const W = 700, H = 680, L = 70, R = 30, T = 20, B = 60, P = H - T - B, maxAge = s.maxAge, v = s.v;
  const rel = units === 'relative', dev = (value, h) => rel ? (value - h) / h * 100 : value - h;
  let ymin = 0, ymax = s.ymax;
  const xs = ages(s, mode === 'deviations' ? Math.max(1, maxAge / 28) : maxAge / 280), rows = [3, 2, 1].map(level => xs.map(a => s.analysis.at(a, level)));
  if (mode === 'deviations') {
    const span = Math.max(...rows[0].filter(r => r[0] >= maxAge / 14).map(r => Math.max(...bounds(r, source).map(b => Math.abs(dev(b, r[7]))))));
    const step = span > 20 ? 10 : span > 5 ? 2 : span > 2 ? 1 : span > 1 ? .5 : .2;
    ymax = Math.max(step, Math.ceil(span / step) * step); ymin = -ymax;
  }
  const X = age => L + age / maxAge * P, Y = h => T + (ymax - h) / (ymax - ymin) * P, clampY = y => Math.min(H - B, Math.max(T, y));
  const plot = { g: { W, H, L, R, T, B, k }, ymin, ymax, maxAge, mode, units };
  const font = `font-family="${esc(fontStack(appearance.font))}" font-size="${15 * k}" fill="${col('#17382f')}"`;
  const text = (x, y, content, anchor = 'middle', extra = '') => `<text x="${x}" y="${y}" text-anchor="${anchor}"${extra}>${esc(content)}</text>`;
  const label = (name, x, y, content, tx, ty, anchor) => `<g data-label="${name}" data-anchor-x="${x}" data-anchor-y="${y}">${text(tx, ty, content, anchor)}</g>`;
  const line = (d, x1, y1, x2, y2, extra = '') => `<line${d ? ` data-coordinate="${d}"` : ''} x1="${x1}" y1="${y1}" x2="${x2}" y2="${y2}"${extra}/>`;
  const path = points => points.map((p, i) => (i ? 'L' : 'M') + p[0] + ',' + p[1]).join('');
  const out = [];
  // Axes, ticks and grid.
  const xStep = maxAge > 150 ? 25 : maxAge > 60 ? 10 : 5, yStep = mode === 'deviations' ? (ymax > 20 ? 10 : ymax > 5 ? 2 : ymax > 2 ? 1 : ymax > 1 ? .5 : .2) : ymax > 60 ? 10 : 5;
  out.push(`<rect x="${L}" y="${T}" width="${P}" height="${P}" fill="${col('#ffffff')}" stroke="${col('#52645c')}"/>`, `<g stroke="${col('#c9d3cc')}" stroke-width="${k}">`);
  for (let a = xStep; a < maxAge; a += xStep) out.push(line('', X(a), T, X(a), H - B));
  for (let h = ymin + yStep; h < ymax - 1e-9; h += yStep) out.push(line('', L, Y(h), L + P, Y(h)));
  out.push('</g>', `<g ${font}>`);
  for (let a = 0; a <= maxAge; a += xStep) out.push(text(X(a), H - B + 18 * k, a));
  for (let h = ymin; h <= ymax + 1e-9; h += yStep) out.push(text(L - 8 * k, Y(h) + 4 * k, +h.toFixed(1), 'end'));
  out.push(`<g data-label="x-axis">${text(L + P, H - 12 * k, 'Age (yrs)', 'end')}</g>`);
  const yLabel = mode === 'deviations' ? `Deviation from the curve (${rel ? '%' : 'm'})` : 'Height (m)';
  out.push(`<g data-label="y-axis">${text(0, 0, yLabel, 'middle', ` transform="translate(${18 * k},${T + P / 2}) rotate(-90)"`)}</g>`);
  // Envelopes 3, 2, 1 SD: upper bound left to right, lower bound back.
  rows.forEach((list, i) => {
    const level = 3 - i, pts = list.map(r => [bounds(r, source), r[7], r[0]]);
    const upper = pts.map(([b, h, a]) => [X(a), clampY(Y(mode === 'deviations' ? dev(b[1], h) : b[1]))]), lower = pts.map(([b, h, a]) => [X(a), clampY(Y(mode === 'deviations' ? dev(b[0], h) : b[0]))]).reverse();
    out.push(`<path data-envelope-sd="${level}" fill="${col(envelopeFill[level])}" stroke="none" d="${path(upper.concat(lower))}Z"/>`);
  });
  if (mode === 'deviations') {
    out.push(`<path data-curve="zero" fill="none" stroke="${col('#1d6b55')}" stroke-width="${2 * k}" d="M${L},${Y(0)}L${L + P},${Y(0)}"/>`);
    const bias = rows[2].map(r => { const b = bounds(r, source); return [X(r[0]), clampY(Y(dev((b[0] + b[1]) / 2, r[7])))]; });
    out.push(`<path data-curve="bias" fill="none" stroke="${col('#c0392b')}" stroke-width="${2 * k}" d="${path(bias)}"/>`);
    if (explained) {
      out.push(`<g stroke="${col('#52645c')}" stroke-width="${2.5 * k}" stroke-dasharray=".1 4" stroke-linecap="round">${line('reference-age', X(v.refAge), H - B, X(v.refAge), T)}</g>`);
      out.push(label('bias', L + P - 6 * k, Y(0), 'bias (1 SD midpoint)', L + P - 6 * k, Y(0) - 8 * k, 'end'), label('envelopes', L + 8 * k, T + 18 * k, `±1, 2, 3 SD · ${source}`, L + 8 * k, T + 18 * k, 'start'));
    }
    out.push('</g>');
  } else {
    // Site guide curves through the data limits, drawn over the ages of the data and cut at the top.
    s.guides.forEach((c, i) => {
      if (!c) return;
      const top = c.ageAt(ymax), end = Math.min(s.lim.maxAge || maxAge, maxAge, top > 0 ? top : Infinity), start = Math.min(s.lim.minAge || 1, end);
      const pts = []; for (let j = 0; j <= 60; j++) { const a = start + (end - start) * j / 60; pts.push([X(a), Y(c.at(a))]); }
      out.push(`<path data-curve="guide-${i}" fill="none" stroke="${col('#b7b7b7')}" stroke-width="3" d="${path(pts)}"/>`);
      const last = pts[pts.length - 1];
      if (explained && i !== 1) out.push(label('guide-' + i, last[0], last[1], i ? 'Min.Site Data' : 'Max.Site Data', last[0], last[1] - 6 * k, 'end'));
    });
    const top = s.base.ageAt(ymax), end = Math.min(maxAge, top > 0 ? top : Infinity);
    out.push(`<path data-curve="site" fill="none" stroke="${col('#1d6b55')}" stroke-width="${2.5 * k}" d="${path(xs.filter(a => a <= end).map(a => [X(a), Y(s.base.at(a))]))}"/>`);
    for (const [a, h] of observations) if (a <= maxAge && h <= ymax) out.push(`<circle data-observation="" cx="${X(a)}" cy="${Y(h)}" r="${3 * k}" fill="none" stroke="${col('#7a4f9a')}" stroke-width="${1.5 * k}"/>`);
    const cx = X(v.refAge), cy = Y(v.refHeight), bx = X(v.siAge), sy = Y(s.si), px = X(v.predAge), py = Y(s.prediction), tx = X(s.thinAge), ty = Y(v.targetHeight), thin = !isNaN(s.thinAge);
    if (explained) {
      out.push(`<g stroke="${col('#52645c')}" stroke-width="${2.5 * k}" stroke-dasharray=".1 4" stroke-linecap="round" fill="none">`,
        line('prediction-age', px, H - B, px, py), line('base-age', bx, H - B, bx, sy), line('si-height', L, sy, bx, sy, ' stroke-dasharray=".1 4"'),
        line('reference-age', cx, H - B, cx, cy), line('reference-height', L, cy, cx, cy));
      if (thin) out.push(line('thinning-age', tx, H - B, tx, ty), line('thinning-height', L, ty, tx, ty));
      out.push('</g>', label('base', bx, H - B, 'SI Base-Age', bx, H - B + 36 * k, 'middle'), label('si', L, sy, `SI = ${$('siHeight').value} m`, L + 6 * k, sy - 6 * k, 'start'));
      if (thin) out.push(label('thinning', tx, H - B, '1st Thinning', tx, H - B - 9 * k, 'middle'));
    }
    out.push(`<circle data-prediction-point="" cx="${px}" cy="${py}" r="${3.5 * k}" fill="${col('#1d6b55')}"/>`);
    if (thin) out.push(`<circle data-thinning-point="" data-thinning-age="${s.thinAge}" cx="${tx}" cy="${ty}" r="${2.5 * k}" fill="${col('#d98c1f')}"/>`);
    out.push('</g>', `<circle data-reference-point="" cx="${cx}" cy="${cy}" r="${7 * k}" fill="${col('#c0392b')}" stroke="${col('#ffffff')}" stroke-width="${2 * k}"/>`);
  }
  const box = o.inner ? `${L} ${T} ${P} ${P}` : `0 0 ${W} ${H}`;
  return `<svg xmlns="http://www.w3.org/2000/svg" viewBox="${box}"${o.width ? ` width="${o.width}"` : ''}${o.height ? ` height="${o.height}"` : ''} data-plot='${JSON.stringify(plot)}' role="img" aria-label="${esc(cur.model.name)} S-curve"><rect x="0" y="0" width="${W}" height="${H}" fill="${col('#ffffff')}"/>${out.join('')}</svg>`;
}
window.vasiChartSvg = chartSvg;

// ---- Results -------------------------------------------------------------------------------
function update(reason) {
  const s = compute();
  cur = s.message ? null : s;
  $('error').textContent = s.message || ''; $('error').hidden = !s.message;
  const m = model(), siAge = $('siAge').value, predAge = $('predAge').value;
  $('chartTitle').textContent = m ? m.name : '';
  $('siLabel').textContent = 'SI @' + siAge + ' yrs'; $('predictionLabel').textContent = 'Ht @' + predAge + ' yrs';
  if (cur) {
    $('siHeight').value = window.vasiFormatInputValue('siHeight', cur.si);
    $('siValue').textContent = $('siHeight').value + ' m';
    $('predictionValue').textContent = cur.prediction.toFixed(1) + ' m';
    $('targetValue').textContent = isNaN(cur.thinAge) ? '—' : cur.thinAge.toFixed(1) + ' yrs';
  } else for (const id of ['siValue', 'predictionValue', 'targetValue']) $(id).textContent = '—';
  $('chart').innerHTML = chartSvg();
  if (reason && !['restore', 'appearance', 'release'].includes(reason)) {
    if (cur) VasipAudit.record('Result', { reason, fields: uiState(), model: Object.assign({ id: m.id, name: m.name }, window.vasiModelForFitting()), results: { si: cur.si, siAge: cur.v.siAge, prediction: cur.prediction, predAge: cur.v.predAge, thinningAge: isNaN(cur.thinAge) ? null : cur.thinAge } });
    if (reason !== 'drag') sessionChanged();
  }
  const state = JSON.stringify(window.vasip2Native.state());
  if (state !== lastState) { lastState = state; post(Object.assign({ type: 'workbench-state' }, JSON.parse(state))); }
  fire('vasi-state-changed');
}

window.vasiCurrentAnalysis = () => {
  const s = cur;
  if (!s) return null;
  const v = s.v, step = v.tableStep, rows = [];
  for (let a = step; a <= s.maxAge + 1e-9; a += step) rows.push(+a.toFixed(6));
  for (const a of [v.refAge, v.predAge]) if (a <= s.maxAge && !rows.includes(a)) rows.push(a);
  rows.sort((a, b) => a - b);
  const inputs = {};
  for (const id of ['refAge', 'refHeight', 'errorBound', 'predAge', 'siAge', 'siHeight', 'maxHeight', 'targetHeight', 'seFactor', 'uncertaintyMethod', 'tableStep', 'band']) inputs[id] = $(id).value;
  return {
    collection: $('dataset').value, species: s.model.id, speciesName: s.model.name, model: s.g, inputs, si: s.si, prediction: s.prediction, thinningAge: isNaN(s.thinAge) ? null : s.thinAge,
    rows: rows.map(age => {
      const levels = [1, 2, 3].map(k => s.analysis.at(age, k));
      return { age, height: levels[0][7], bounds: { measurement: levels.map(r => [r[1], r[2]]), parameter: levels.map(r => [r[3], r[4]]), combined: levels.map(r => [r[5], r[6]]) } };
    })
  };
};

// ---- Reference drag: pointer capture on #chart, inputs and results follow every move ---------
const chart = $('chart');
let dragId = null;
chart.addEventListener('pointerdown', event => {
  if (event.button !== 0 || !event.target.closest('[data-reference-point]')) return;
  event.preventDefault();
  chart.setPointerCapture(event.pointerId); dragId = event.pointerId; chart.classList.add('reference-dragging');
});
chart.addEventListener('pointermove', event => {
  if (event.pointerId !== dragId || !cur) return;
  const svg = chart.querySelector('svg'), { g, ymin, ymax, maxAge } = JSON.parse(svg.dataset.plot), P = g.H - g.T - g.B;
  const p = new DOMPoint(event.clientX, event.clientY).matrixTransform(svg.getScreenCTM().inverse());
  const age = Math.min(maxAge, Math.max(1, (p.x - g.L) / P * maxAge)), height = Math.min(ymax, Math.max(Number($('errorBound').value) * 2 + .02, ymax - (p.y - g.T) / P * (ymax - ymin)));
  const a = window.vasiFormatInputValue('refAge', age), h = window.vasiFormatInputValue('refHeight', height);
  if (a === $('refAge').value && h === $('refHeight').value) return;
  $('refAge').value = a; $('refHeight').value = h;
  update('drag');
});
const endDrag = event => {
  if (event.pointerId !== dragId) return;
  dragId = null; chart.classList.remove('reference-dragging');
  update('release'); sessionChanged();
};
for (const type of ['pointerup', 'pointercancel', 'lostpointercapture']) chart.addEventListener(type, endDrag);

// ---- Inputs --------------------------------------------------------------------------------
document.querySelector('aside').addEventListener('change', event => {
  const id = event.target.id;
  if (!fields.includes(id) && id !== 'graphDetails') return;
  if (id === 'dataset') fillSpecies();
  if (id === 'targetHeight') $('targetFeet').value = $('targetHeight').value.trim() === '' ? '' : window.vasiFormatInputValue('targetFeet', num('targetHeight') / .3048);
  if (id === 'targetFeet') $('targetHeight').value = $('targetFeet').value.trim() === '' ? '' : window.vasiFormatInputValue('targetHeight', num('targetFeet') * .3048);
  update(id);
});
$('graphDetails').addEventListener('toggle', () => sessionChanged());
$('graphMenu').addEventListener('click', event => {
  const button = event.target.closest('button');
  if (!button) return;
  if (button.dataset.graphDesign) { const [mode, style] = button.dataset.graphDesign.split('-'); $('graphMode').value = mode; $('graphExplanation').checked = style === 'explained'; }
  else $('errorUnits').value = button.dataset.errorUnits;
  update('graphDesign');
});

// ---- Imports -------------------------------------------------------------------------------
function parseLegacy(files) {
  const pick = ext => files.find(f => f.name.toLowerCase().endsWith(ext)), def = pick('.def'), lim = pick('.lim');
  if (files.length !== 2 || !def || !lim) throw new Error('Select one .DEF and one .LIM file together.');
  const stem = name => name.replace(/\.[^.]*$/, '');
  if (stem(def.name).toLowerCase() !== stem(lim.name).toLowerCase()) throw new Error('The .DEF and .LIM files must have the same name.');
  const lines = text => String(text).split(/\r?\n/).map(l => l.trim()).filter(l => l && !l.startsWith('#')).map(l => l.split(';').map(x => x.trim()));
  const id = stem(def.name).toUpperCase().replace(/[^A-Z0-9_-]/g, '_'), col = { id, name: id, baseAge: 50, models: [] }, limits = {};
  for (const f of lines(lim.text)) {
    const n = f.slice(1).map(Number);
    if (f.length !== 5 || n.some(isNaN) || !(n[0] < n[1] && n[2] < n[3])) throw new Error('LIM line needs code;min age;max age;min SI;max SI: ' + f.join(';'));
    limits[f[0]] = { minAge: n[0], maxAge: n[1], minSI: n[2], maxSI: n[3] };
  }
  for (const f of lines(def.text)) {
    const key = f[0].toUpperCase();
    if (key === 'NAME') { col.name = f.slice(1).join(';'); continue; }
    if (key === 'BASE') { col.baseAge = Number(f[1]); if (!(col.baseAge > 0)) throw new Error('BASE needs a positive age.'); continue; }
    const n = f.slice(2).map(Number);
    if (f.length !== 8 || n.some(isNaN) || !(n[0] > 0 && n[2] > 0) || n.slice(3).some(x => x < 0)) throw new Error('DEF line needs code;name;a;b;c;SE a;SE b;SE c with a, c > 0: ' + f.join(';'));
    if (!limits[f[0]]) throw new Error('The .LIM file has no limits for ' + f[0] + '.');
    col.models.push({ id: id + ':' + f[0], name: f[1] || f[0], a: n[0], b: n[1], c: n[2], se: { a: n[3], b: n[4], c: n[5] }, limits: limits[f[0]] });
  }
  if (!col.models.length) throw new Error('The .DEF file has no species lines.');
  if (id === window.VASI_BUILTIN.id) throw new Error('The built-in collection ' + id + ' cannot be replaced.');
  return col;
}
function addCollection(col) {
  const i = collections.findIndex(c => c.id === col.id);
  if (i >= 0) collections[i] = col; else collections.push(col);
}
function parseObservations(text) {
  const rows = [];
  for (const line of String(text).split(/\r?\n/)) {
    const cells = line.split(/[,;\t]/).map(c => c.trim().replace(/^"|"$/g, ''));
    if (!line.trim() || isNaN(Number(cells[0])) || cells[0] === '') continue;
    const a = Number(cells[0]), h = Number(cells[1]);
    if (!(a > 0 && h > 0)) throw new Error('Each observation needs a positive age and height: ' + line);
    rows.push([a, h]);
  }
  if (!rows.length) throw new Error('The CSV has no age,height rows.');
  return rows;
}
async function importFiles(kind, files) {
  try {
    if (!Array.isArray(files) || !files.length) throw new Error('No file was given.');
    if (kind === 'legacy') {
      const col = parseLegacy(files);
      addCollection(col); fillCollections(); $('dataset').value = col.id; fillSpecies();
    } else if (kind === 'observations') {
      if (files.length !== 1) throw new Error('Select one CSV file.');
      observations = parseObservations(files[0].text);
    } else if (kind === 'project') {
      if (files.length !== 1) throw new Error('Select one project file.');
      const project = JSON.parse(files[0].text);
      if (!project || !/^vasip2-(project|session)$/.test(project.format) || project.version !== 1) throw new Error('This is not a VASIP 2 curve project.');
      await VasiSession.restore(project);
    } else throw new Error('Unknown import kind.');
    VasipAudit.record('Import', { kind, files: files.map(f => ({ name: f.name, size: f.size })) });
    update('import');
    return { ok: true };
  } catch (error) {
    VasipAudit.record('Import failed', { kind, error: error.message });
    return { ok: false, error: 'Import failed: ' + error.message };
  }
}
let importKind = null;
$('importMenu').addEventListener('click', event => {
  const button = event.target.closest('[data-import]');
  if (!button) return;
  importKind = button.dataset.import;
  $('importFile').multiple = importKind === 'legacy'; $('importFile').accept = importKind === 'legacy' ? '.def,.lim' : importKind === 'observations' ? '.csv' : '.json'; $('importFile').value = '';
  $('importFile').click();
});
$('importFile').addEventListener('change', async () => {
  const files = await Promise.all([...$('importFile').files].map(async f => ({ name: f.name, size: f.size, text: await f.text() })));
  const result = await importFiles(importKind, files);
  if (!result.ok) { $('error').textContent = result.error; $('error').hidden = false; }
});

// ---- Exports -------------------------------------------------------------------------------
function download(name, text, type) {
  const a = document.createElement('a');
  a.href = URL.createObjectURL(new Blob([text], { type })); a.download = name;
  document.body.append(a); a.click(); a.remove();
  const url = a.href; setTimeout(() => URL.revokeObjectURL(url), 60000);
  VasipAudit.record('Export', { file: name });
}
const stem = () => (cur ? cur.model.name : 'S-curves').replace(/[^A-Za-z0-9]+/g, '-');
$('exportSvg').addEventListener('click', () => { if (cur) download(`vasip2-${stem()}.svg`, '<?xml version="1.0" encoding="UTF-8"?>\n' + chartSvg({ width: 700, height: 680 }), 'image/svg+xml'); });
$('exportCsv').addEventListener('click', () => {
  const analysis = window.vasiCurrentAnalysis();
  if (!analysis) return;
  const head = ['age', 'height_m'];
  for (const source of ['measurement', 'parameter', 'combined']) for (const k of [1, 2, 3]) head.push(`${source}_${k}sd_lower_m`, `${source}_${k}sd_upper_m`);
  const lines = [head].concat(analysis.rows.map(r => [r.age, r.height].concat(...['measurement', 'parameter', 'combined'].map(source => [].concat(...r.bounds[source])))));
  download(`vasip2-${stem()}.csv`, lines.map(cells => cells.map(c => '"' + String(c).replace(/"/g, '""') + '"').join(',')).join('\r\n') + '\r\n', 'text/csv');
});
$('saveProject').addEventListener('click', () => download(`vasip2-${stem()}.vasip2.json`, JSON.stringify(Object.assign(VasiSession.capture(), { format: 'vasip2-project' }), null, 1), 'application/json'));

// ---- Session -------------------------------------------------------------------------------
function uiState() {
  const ui = {};
  for (const id of fields) ui[id] = $(id).type === 'checkbox' ? { checked: $(id).checked } : { value: $(id).value };
  ui.graphDetails = { open: $('graphDetails').open };
  return ui;
}
let saveQueued = false;
function sessionChanged() {
  if (noSession || !VasiSession.loaded || saveQueued) return;
  saveQueued = true;
  queueMicrotask(() => { saveQueued = false; save(VasiSession.capture()); });
}
function save(session) {
  window.vasip2HandoverSaved = session;
  try { sessionStorage.setItem('vasip2-handover', JSON.stringify(session)); } catch (error) { /* the guide then has no copy to hand back */ }
  if (webview) post({ type: 'session-save', session });
  else try { localStorage.setItem('vasip2-session', JSON.stringify(session)); } catch (error) { VasiSession.error = 'Session could not be saved: ' + error.message; }
}
// The saved workspace view changes only when the view is picked in the page (E's tabs call
// vasiSessionChanged); the banner link and Help show the citation without changing it.
let savedView = 'graph';
// The older product's name, while the setup came from its session (the app's baseline).
let setupOrigin = '';
window.vasiSessionChanged = () => { if (window.VasipWorkspace) savedView = window.VasipWorkspace.view; sessionChanged(); };
window.persistSession = async () => { if (!noSession) save(VasiSession.capture()); };
const VasiSession = window.VasiSession = {
  loaded: false, restored: false, error: '',
  capture() {
    const [collection, species] = [$('dataset').value, $('species').value];
    return { format: 'vasip2-session', version: 1, appVersion: VERSION, curves: { collection, species, collections: JSON.parse(JSON.stringify(collections)) }, ui: uiState(), observations: observations.slice(), appearance: Object.assign({}, appearance), workspaceView: savedView, panes: window.VasipPanes ? window.VasipPanes.capture() : null, ...(setupOrigin ? { setupOrigin } : {}) };
  },
  async restore(session) {
    if (!session || typeof session !== 'object') return;
    const curves = session.curves || {}, ui = session.ui || {};
    for (const col of Array.isArray(curves.collections) ? curves.collections : []) if (col && col.id !== window.VASI_BUILTIN.id && Array.isArray(col.models) && col.models.every(m => m && m.id && isFinite(m.a) && isFinite(m.b) && isFinite(m.c))) addCollection(col);
    fillCollections();
    const values = {};
    for (const id of fields) if (ui[id]) values[id] = 'checked' in ui[id] ? !!ui[id].checked : String(ui[id].value ?? '');
    values.dataset = curves.collection || values.dataset || $('dataset').value; values.species = curves.species || values.species || $('species').value;
    setFields(values);
    if (ui.graphDetails) $('graphDetails').open = !!ui.graphDetails.open;
    if (Array.isArray(session.observations)) observations = session.observations.filter(r => Array.isArray(r) && r[0] > 0 && r[1] > 0);
    if (session.appearance) VasipAppearance.apply(session.appearance, false);
    update('restore');
    if (session.workspaceView && window.VasipWorkspace) { window.VasipWorkspace.select(session.workspaceView, false); savedView = window.VasipWorkspace.view; }
    if (session.panes && window.VasipPanes) window.VasipPanes.restore(session.panes);
  }
};

// ---- Activity journal ----------------------------------------------------------------------
let unsent = [], inFlight = null, flushTimer = 0, batchSerial = 0;
const VasipAudit = window.VasipAudit = {
  records: [],
  get pending() { return unsent.length + (inFlight ? inFlight.entries.length : 0); },
  record(action, parameters) {
    const entry = { format: 'vasip2-activity', version: 1, id: crypto.randomUUID ? crypto.randomUUID() : Date.now() + '-' + Math.random(), time: new Date().toISOString(), action, parameters: parameters || {} };
    this.records.push(entry); unsent.push(entry);
    if (this.records.length > 2000) this.records.splice(0, this.records.length - 2000);
    clearTimeout(flushTimer); flushTimer = setTimeout(() => this.flush(), 400);
    fire('vasi-audit-changed');
    return entry;
  },
  flush() {
    if (inFlight || !unsent.length) return;
    if (!webview) { // standalone: the newest records stay in this browser
      try { localStorage.setItem('vasip2-activity', JSON.stringify(this.records.slice(-500))); } catch (error) { /* storage full: records stay in memory */ }
      unsent = []; return;
    }
    inFlight = { batchId: 'b' + Date.now() + '-' + ++batchSerial, entries: unsent.splice(0, 100) };
    post({ type: 'activity-append', batchId: inFlight.batchId, entries: inFlight.entries });
  }
};

window.addEventListener('pagehide', () => VasipAudit.flush());

// ---- Appearance ----------------------------------------------------------------------------
const fonts = ['Segoe UI', 'Arial', 'Calibri', 'Verdana', 'Georgia', 'Times New Roman', 'Consolas'];
// The generic family follows the font's kind, so a serif or monospace pick stays so where it is not installed.
const fontStack = font => `"${font}", ${/^(Georgia|Times)/.test(font) ? 'serif' : font === 'Consolas' ? 'monospace' : 'sans-serif'}`;
const appearance = { palette: 'light', font: 'Segoe UI', size: 'standard', density: 'comfortable', motion: 'full' };
const allowed = { palette: Object.keys(palettes), font: fonts, size: ['standard', 'large'], density: ['comfortable', 'compact'], motion: ['full', 'reduced'] };
const VasipAppearance = window.VasipAppearance = {
  get state() { return Object.assign({}, appearance); },
  color: hex => paint(appearance.palette, String(hex).toLowerCase()),
  apply(state, save) {
    for (const key in allowed) if (state && allowed[key].includes(state[key])) appearance[key] = state[key];
    const root = document.documentElement;
    root.dataset.palette = appearance.palette; root.dataset.density = appearance.density; root.dataset.motion = appearance.motion;
    root.style.setProperty('--font', fontStack(appearance.font));
    post({ type: 'appearance', theme: appearance.palette, fontFamily: appearance.font });
    if (cur) update('appearance');
    if (save) { VasipAudit.record('Appearance', this.state); sessionChanged(); }
  }
};

// ---- Desktop bridge ------------------------------------------------------------------------
window.vasip2Native = {
  state: () => ({ canSvg: !!cur, canCsv: !!cur, canSave: true }),
  command(id, argument) {
    const w = window.VasipWorkspace, panes = window.VasipPanes;
    VasipAudit.record('Command', { command: id });
    if (['saveProject', 'exportSvg', 'exportCsv'].includes(id)) return void $(id).click();
    if (id === 'cite' || id === 'credits' || id === 'report') { if (w) w.select(id === 'report' ? 'report' : 'cite', id === 'report'); if (id === 'credits' && $('credits')) $('credits').scrollIntoView(); return; }
    if (id === 'save-graph') return w ? w.copyGraph() : undefined;
    if (id === 'prepare-print') { if (w) w.preparePrint(appearance.palette); return true; }
    if (id === 'reset-layout') { if (panes) panes.reset(); sessionChanged(); return; }
    if (id === 'apply-appearance') return void VasipAppearance.apply(typeof argument === 'string' ? JSON.parse(argument) : argument, true);
    throw new Error('Unknown command ' + id);
  },
  importFiles
};

if (webview) webview.addEventListener('message', event => {
  const m = event.data || {};
  if (m.type === 'session-loaded') {
    VasiSession.error = m.error || '';
    const session = m.session || m.baseline;
    setupOrigin = !m.session && m.baseline ? 'VasiPred' : '';
    Promise.resolve(session ? VasiSession.restore(session) : null).catch(error => { VasiSession.error = 'Previous session could not be restored: ' + error.message; })
      .then(() => { VasiSession.restored = !!session && !VasiSession.error; VasiSession.loaded = true; sessionChanged(); });
  } else if (m.type === 'session-saved') {
    if (m.error) VasiSession.error = m.error;
  } else if (m.type === 'activity-saved') {
    if (inFlight && inFlight.batchId === m.batchId) {
      if (m.error) unsent = inFlight.entries.concat(unsent);
      inFlight = null;
      if (!m.error) VasipAudit.flush(); else setTimeout(() => VasipAudit.flush(), 2000);
    }
  } else if (m.type === 'activity-loaded') {
    const ids = new Set(VasipAudit.records.map(r => r.id));
    VasipAudit.records.unshift(...(m.records || []).filter(r => !ids.has(r.id)));
    VasipAudit.warning = m.warning || ''; fire('vasi-audit-changed');
  } else if (m.type === 'activity-native-record' && m.entry) { VasipAudit.records.push(m.entry); fire('vasi-audit-changed'); }
});

// ---- Start ---------------------------------------------------------------------------------
fillCollections(); setFields(defaults);
VasipAppearance.apply(window.vasipAppearanceInitial || {}, false);
update();
document.addEventListener('DOMContentLoaded', () => {
  post({ type: 'publication', text: `Copyright © VASIP 2 contributors · S-curves workspace ${VERSION} · MCFNS · CC BY-NC-ND 4.0` });
  if (webview) post({ type: 'activity-load' });
  else try { VasipAudit.records.push(...JSON.parse(localStorage.getItem('vasip2-activity') || '[]')); } catch (error) { /* unreadable local journal: start empty */ }
  if (noSession) VasiSession.loaded = true;
  else if (webview) post({ type: 'session-load' });
  else {
    let saved = null;
    try { saved = JSON.parse(localStorage.getItem('vasip2-session') || 'null'); } catch (error) { VasiSession.error = 'Previous session could not be read: ' + error.message; }
    VasiSession.restore(saved).then(() => { VasiSession.restored = !!saved; VasiSession.loaded = true; });
  }
});
})();
