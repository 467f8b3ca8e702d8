// Workspace views: the tabs in the header, table, report, species, log and cite views, the
// resizable panes, the graph's print sheet, rasters and the graph and report copies.
(() => {
  'use strict';
  const $ = id => document.getElementById(id);
  const VIEWS = { graph: 'Graph', table: 'Table', report: 'Report', species: 'Species', log: 'Log', cite: 'Cite' };
  const esc = value => String(value == null ? '' : value).replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
  const num = (value, digits = 2) => Number.isFinite(Number(value)) && value !== null && value !== '' ? Number(value).toFixed(digits) : '—';
  const host = () => window.chrome && window.chrome.webview;
  const post = message => host() && window.chrome.webview.postMessage(message);
  const changed = () => typeof window.vasiSessionChanged === 'function' && window.vasiSessionChanged();
  const analysis = () => typeof window.vasiCurrentAnalysis === 'function' ? window.vasiCurrentAnalysis() : null;
  const appName = () => (document.querySelector('header .brand') || {}).textContent || document.title;
  const version = () => ($('appVersion') || {}).textContent || '';
  const theme = () => { const a = window.VasipAppearance; return (a && a.state && (a.state.palette || a.state.theme)) || 'light'; };
  const color = hex => window.VasipAppearance && typeof VasipAppearance.color === 'function' ? VasipAppearance.color(hex) : hex;
  const html = (tag, attributes, inner) => { const node = document.createElement(tag); Object.assign(node, attributes); if (inner != null) node.innerHTML = inner; return node; };

  // Replies to copy requests arrive as web messages carrying the request id they answer.
  const waiting = new Map();
  let requests = 0;
  const request = (type, body) => new Promise(resolve => {
    const requestId = type + '-' + Date.now() + '-' + (++requests);
    const timer = setTimeout(() => { waiting.delete(requestId); resolve({ error: 'The application did not answer.' }); }, 20000);
    waiting.set(requestId, reply => { clearTimeout(timer); resolve(reply); });
    post(Object.assign({ type, requestId }, body));
  });
  if (host()) window.chrome.webview.addEventListener('message', event => {
    const data = event.data || {};
    if (waiting.has(data.requestId)) { const done = waiting.get(data.requestId); waiting.delete(data.requestId); done(data); }
    if (data.type === 'activity-exported' && $('logStatus')) $('logStatus').textContent = data.error ? 'Log not saved: ' + data.error : data.cancelled ? 'Save log canceled.' : 'Log saved.';
  });

  // SVG markup → root element with a view box, so it scales to any pixel size. Copies placed in
  // the page lose their data attributes and get their own ids, so the live chart's queries and
  // references still find only the live chart.
  const svgRoot = markup => {
    const holder = document.createElement('template');
    holder.innerHTML = markup;
    const svg = holder.content.querySelector('svg');
    if (!svg) throw new Error('there is no graph: enter a valid reference age and height.');
    if (!svg.getAttribute('viewBox')) svg.setAttribute('viewBox', '0 0 ' + parseFloat(svg.getAttribute('width')) + ' ' + parseFloat(svg.getAttribute('height')));
    return svg;
  };
  const scrub = (svg, prefix) => {
    for (const node of [svg, ...svg.querySelectorAll('*')]) for (const { name, value } of [...node.attributes]) {
      if (name.startsWith('data-')) node.removeAttribute(name);
      else if (name === 'id') node.setAttribute('id', prefix + value);
      else if (value.includes('url(#')) node.setAttribute(name, value.replace(/url\(#/g, 'url(#' + prefix));
      else if (/href$/.test(name) && value[0] === '#') node.setAttribute(name, '#' + prefix + value.slice(1));
    }
    return svg;
  };
  const serialize = svg => new XMLSerializer().serializeToString(svg);
  const sizeOf = svg => { const box = svg.getAttribute('viewBox').trim().split(/[\s,]+/).map(Number); return { width: box[2], height: box[3] }; };
  const raster = (markup, width, type = 'image/png', background = color('#ffffff')) => new Promise((resolve, reject) => {
    const svg = svgRoot(markup), size = sizeOf(svg), height = Math.round(width * size.height / size.width);
    svg.setAttribute('width', width); svg.setAttribute('height', height);
    const image = new Image();
    image.onload = () => {
      const canvas = html('canvas', { width, height }), context = canvas.getContext('2d');
      context.fillStyle = background; context.fillRect(0, 0, width, height); context.drawImage(image, 0, 0, width, height);
      resolve(canvas);
    };
    image.onerror = () => reject(new Error('The graph could not be drawn as an image.'));
    image.src = 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(serialize(svg));
  });
  const blobOf = (canvas, type) => new Promise((resolve, reject) => canvas.toBlob(blob => blob ? resolve(blob) : reject(new Error('The image could not be encoded.')), type, 0.92));
  const download = (blob, name) => {
    const link = html('a', { href: URL.createObjectURL(blob), download: name });
    document.body.append(link); link.click(); link.remove();
    setTimeout(() => URL.revokeObjectURL(link.href), 60000);
  };
  const livePlot = () => JSON.parse($('chart').querySelector('svg').dataset.plot).g;

  // ---------------------------------------------------------------- layout built at load
  let built = false;
  const build = () => {
    if (built) return; built = true;
    const pane = document.querySelector('section.workspace'), header = document.querySelector('header');
    const tabs = html('nav', { className: 'workspace-tabs' });
    tabs.setAttribute('role', 'tablist'); tabs.setAttribute('aria-label', 'Workspace views');
    for (const [name, label] of Object.entries(VIEWS)) {
      const tab = html('button', { type: 'button', id: 'tab-' + name, textContent: label });
      tab.setAttribute('role', 'tab'); tab.setAttribute('aria-controls', 'view-' + name); tab.setAttribute('aria-selected', 'false');
      tab.addEventListener('click', () => VasipWorkspace.select(name, true));
      tabs.append(tab);
    }
    header.append(tabs);
    const graph = html('div', { id: 'view-graph', className: 'ws-view' });
    graph.append(html('div', { className: 'ws-tools' },
      '<button type="button" id="copyGraphButton">Copy graph</button><span class="ws-menu"><button type="button" id="exportMenuButton" aria-haspopup="menu" aria-expanded="false">Export ▾</button>' +
      '<span id="exportMenu" role="menu" hidden><button type="button" data-export="svg">Graph as SVG</button><button type="button" data-export="png">Graph as PNG</button>' +
      '<button type="button" data-export="jpeg">Graph as JPEG</button><button type="button" data-export="pdf">Graph as PDF…</button><button type="button" data-export="print">Print graph…</button>' +
      '<button type="button" data-export="csv">Table as CSV</button><button type="button" data-export="html">Report as HTML</button></span></span><span id="clipboardStatus" role="status"></span>'),
      ...pane.children);
    const view = (name, inner) => { const node = html('div', { id: 'view-' + name, className: 'ws-view', hidden: true }, inner); node.setAttribute('role', 'tabpanel'); return node; };
    pane.append(graph,
      view('table', '<div class="ws-tools"><button type="button" data-export="csv">Export CSV</button></div><table class="ws-table"><caption id="tableCaption"></caption><thead id="tableHead"></thead><tbody id="tableBody"></tbody></table>'),
      view('report', '<div class="ws-tools"><button type="button" id="copyReportButton">Copy report</button><button type="button" data-export="html">Save report as HTML</button><span id="reportStatus" role="status"></span></div>' +
        '<article id="reportDocument" class="ws-report"><h2 id="reportTitle"></h2><div id="reportSummary"></div><div id="reportFigures"></div><div id="reportTables"></div><div id="reportResultsSummary"></div><div id="reportDiscussionPredictions"></div></article>'),
      view('species', '<div id="speciesSummary"></div>'),
      view('log', '<div class="ws-tools"><button type="button" id="saveLogButton">Save log…</button><span id="logStatus" role="status"></span></div><ol id="activityLog" reversed></ol>'),
      view('cite', '<h2>How to cite</h2><p id="citeReference"></p><h2>Example in a report</h2><p id="citeReportExample"></p><section id="credits"><h2>Credits</h2><ul id="creditsList"></ul></section>'));
    document.body.append(html('div', { id: 'graphPrintSheet' }));
    graph.querySelector('.ws-menu').addEventListener('click', event => {
      if (event.target.id === 'exportMenuButton') { menu(!!$('exportMenu').hidden); event.stopPropagation(); }
    });
    document.addEventListener('click', event => {
      const action = event.target.closest && event.target.closest('[data-export]');
      menu(false);
      if (action) exportAs(action.dataset.export);
    });
    document.addEventListener('keydown', event => { if (event.key === 'Escape') menu(false); });
    $('copyGraphButton').addEventListener('click', () => VasipWorkspace.copyGraph());
    $('copyReportButton').addEventListener('click', () => VasipReport.copy());
    $('saveLogButton').addEventListener('click', () => { $('logStatus').textContent = ''; if (host()) post({ type: 'activity-export' }); else download(new Blob([VasipAudit.records.map(row => JSON.stringify(row)).join('\n')], { type: 'application/x-ndjson' }), 'VASIP-2-activity.jsonl'); });
    panes.init();
    window.addEventListener('vasi-state-changed', () => render(current));
    window.addEventListener('vasi-audit-changed', () => current === 'log' && render('log'));
    window.addEventListener('beforeprint', () => { if (!$('graphPrintSheet').innerHTML) VasipWorkspace.preparePrint(theme()); });
    window.addEventListener('afterprint', () => { $('graphPrintSheet').innerHTML = ''; });
    VasipWorkspace.select(current, false);
  };
  const menu = open => {
    const list = $('exportMenu');
    if (!list) return;
    list.hidden = !open; $('exportMenuButton').setAttribute('aria-expanded', String(open));
  };
  const status = text => { $('clipboardStatus').textContent = text; };
  const exportAs = async kind => {
    const click = id => $(id) && $(id).click();
    try {
      if (kind === 'svg') click('exportSvg');
      else if (kind === 'csv') click('exportCsv');
      else if (kind === 'html') download(new Blob([VasipReport.documentHtml()], { type: 'text/html' }), 'vasip2-report.html');
      else if (kind === 'png' || kind === 'jpeg') download(await VasipWorkspace.graphRaster(kind), 'vasip2-graph.' + (kind === 'png' ? 'png' : 'jpg'));
      else {
        VasipWorkspace.preparePrint(theme());
        if (host()) post({ type: 'graph-print', action: kind, theme: theme() }); else window.print();
      }
    } catch (error) { status(error.message); }
  };

  // ---------------------------------------------------------------- views
  const tableOf = (rows, caption, head, number) => {
    const table = html('table', { className: 'ws-table' },
      '<caption>' + (number ? 'Table ' + number + '. ' : '') + esc(caption) + '</caption><thead><tr>' + head.map(h => '<th scope="col">' + esc(h) + '</th>').join('') + '</tr></thead><tbody>' +
      rows.map(row => '<tr>' + row.map((cell, i) => (i ? '<td>' : '<th scope="row">') + esc(cell) + (i ? '</td>' : '</th>')).join('') + '</tr>').join('') + '</tbody>');
    table.setAttribute('border', '1'); table.setAttribute('cellpadding', '4'); table.setAttribute('cellspacing', '0');
    return table;
  };
  const years = value => num(value, 1).replace(/\.0$/, '');
  const range = pair => pair ? num(pair[0]) + ' – ' + num(pair[1]) : '—';
  const heightHead = ['Age (years)', 'Height (m)', 'Combined ±1 SD (m)', 'Combined ±2 SD (m)', 'Combined ±3 SD (m)', 'Measurement ±1 SD (m)', 'Parameter ±1 SD (m)'];
  const heightRows = a => a.rows.map(row => [num(row.age, 0), num(row.height), ...[0, 1, 2].map(k => range(row.bounds.combined[k])), range(row.bounds.measurement[0]), range(row.bounds.parameter[0])]);
  const rowAt = (a, age) => a.rows.find(row => Math.abs(row.age - age) < 1e-9);
  const method = () => ($('uncertaintyMethod') && $('uncertaintyMethod').selectedOptions[0] || {}).textContent || '';
  const collectionName = a => ($('dataset') && $('dataset').selectedOptions[0] || {}).textContent || a.collection;
  const missing = text => '<p class="ws-note">' + esc(text) + '</p>';
  const invalid = 'Enter a valid reference age and height to compute this view.';

  const renderers = {
    table() {
      const a = analysis();
      $('tableHead').innerHTML = '<tr>' + heightHead.map(h => '<th scope="col">' + esc(h) + '</th>').join('') + '</tr>';
      $('tableCaption').textContent = a ? a.speciesName + ': heights and bounds every ' + a.inputs.tableStep + ' years' : invalid;
      $('tableBody').replaceChildren(...(a ? tableOf(heightRows(a), '', heightHead).tBodies[0].children : []));
    },
    report() {
      const a = analysis(), i = a && a.inputs;
      $('reportTitle').textContent = (a ? a.speciesName + ' — ' : '') + 'Height growth report';
      for (const id of ['reportSummary', 'reportFigures', 'reportTables', 'reportResultsSummary', 'reportDiscussionPredictions']) $(id).replaceChildren();
      if (!a) { $('reportSummary').innerHTML = missing(invalid); return; }
      const prediction = rowAt(a, Number(i.predAge));
      $('reportSummary').innerHTML = '<h3>Summary</h3><p>Measurement: a ' + esc(a.speciesName) + ' stand ' + num(i.refHeight) + ' m tall at ' + years(i.refAge) + ' years, with a measurement error bound of ±' + num(i.errorBound) + ' m. ' +
        'Model: ' + esc(collectionName(a)) + ', species ' + esc(a.species) + '; uncertainty propagated by ' + esc(method()) + ' with a confidence factor of ' + esc(i.seFactor) + '.</p>' +
        '<p>The site curve through the measurement gives a site index of ' + num(a.si, 1) + ' m at ' + years(i.siAge) + ' years and a predicted height of ' + num(a.prediction) + ' m at ' + years(i.predAge) + ' years' +
        (Number.isFinite(Number(a.thinningAge)) && a.thinningAge !== null ? '; the stand reaches the 1st thinning height of ' + num(i.targetHeight) + ' m at ' + years(a.thinningAge) + ' years.' : '.') + '</p>';
      const figures = [['height', 'absolute', 'Height trajectories through the measurement with the combined error envelopes at 1, 2 and 3 standard deviations.'],
        ['deviations', 'absolute', 'Horizontal errors and bias of the height trajectories, absolute (m).'], ['deviations', 'relative', 'Horizontal errors and bias of the height trajectories, relative (%).']];
      figures.forEach(([mode, units, caption], n) => {
        const figure = html('figure');
        figure.append(scrub(svgRoot(window.vasiChartSvg({ mode, units, explained: true, theme: 'light' })), 'figure' + (n + 1) + '-'));
        figure.append(html('figcaption', { textContent: 'Figure ' + (n + 1) + '. ' + caption }));
        $('reportFigures').append(figure);
      });
      $('reportTables').append(html('h3', { textContent: 'Heights by age' }), tableOf(heightRows(a), 'Heights and bounds of ' + a.speciesName + ' every ' + i.tableStep + ' years.', heightHead, 1));
      $('reportResultsSummary').append(html('h3', { textContent: 'Results' }), tableOf([
        ['Site index', num(a.si, 1) + ' m', 'at ' + years(i.siAge) + ' years'],
        ['Predicted height', num(a.prediction) + ' m', 'at ' + years(i.predAge) + ' years'],
        ['1st thinning age', years(a.thinningAge) + ' years', 'at ' + num(i.targetHeight) + ' m'],
        ['Measurement', num(i.refHeight) + ' m ± ' + num(i.errorBound) + ' m', 'at ' + years(i.refAge) + ' years']], 'Results of the analysis.', ['Result', 'Value', 'Condition'], 2));
      const discussion = html('div', {}, '<h3>Discussion of the predictions</h3><p>The bounds widen with the distance from the reference age: the measurement error moves the whole curve, while the global parameters of the model bend it. ' +
        'At ' + years(i.predAge) + ' years the combined bounds are:</p>');
      discussion.append(tableOf(prediction ? [0, 1, 2].map(k => {
        const [lo, hi] = prediction.bounds.combined[k];
        return ['±' + (k + 1) + ' SD', num(lo), num(hi), num(hi - lo), num(100 * (hi - lo) / prediction.height, 1)];
      }) : [], 'Predicted height at ' + years(i.predAge) + ' years by confidence level.', ['Level', 'Lower (m)', 'Upper (m)', 'Width (m)', 'Width (%)'], 3));
      $('reportDiscussionPredictions').append(...discussion.childNodes);
    },
    species() {
      const a = analysis(), model = a && a.model;
      if (!model) { $('speciesSummary').innerHTML = missing(invalid); return; }
      const params = Object.entries(model).filter(([, value]) => typeof value === 'number'), se = model.se || {};
      $('speciesSummary').replaceChildren(html('h2', { textContent: a.speciesName }), html('p', {}, 'Model collection ' + esc(collectionName(a)) + ', species code ' + esc(a.species) + '. The global parameters shape every site curve of the species; the curve through the measurement fixes its own site parameter.'),
        tableOf(params.map(([name, value]) => ['Global ' + name, String(value), se[name] == null ? '—' : String(se[name])]), 'Global parameters of the model.', ['Parameter', 'Value', 'Standard error']));
    },
    log() {
      const records = (window.VasipAudit && VasipAudit.records) || [];
      const list = $('activityLog'), shown = records.slice(-500).reverse();
      list.replaceChildren(...shown.map(row => {
        const p = row.parameters || row.details || {}, name = row.action || String(row.title || '').replace(/&(.)/g, '$1'), time = row.time ? new Date(row.time).toLocaleString() : '';
        const field = id => ((p.fields || {})[id] || {}).value, r = p.results;
        const detail = r ? 'age ' + field('refAge') + ', height ' + field('refHeight') + ' ± ' + field('errorBound') + ' m → SI ' + num(r.si, 1) + ' m @' + r.siAge + ' yrs, Ht ' + num(r.prediction) + ' m @' + r.predAge + ' yrs' + (p.reason ? ' (' + p.reason + ')' : '')
          : Object.entries(p).filter(([key, value]) => key !== 'action' && value !== null && typeof value !== 'object').map(([key, value]) => key + ' ' + value).join(', ');
        return html('li', {}, (time ? '<span class="ws-time">' + esc(time) + '</span> ' : '') + '<strong>' + esc(name) + '</strong> ' + esc(detail.slice(0, 240)));
      }));
      if (!records.length) list.append(html('li', { textContent: 'No activity recorded yet.' }));
      else if (records.length > shown.length) list.append(html('li', { textContent: (records.length - shown.length) + ' older records are kept in the saved log.' }));
    },
    cite() {
      const a = analysis(), i = a && a.inputs, name = appName().trim(), year = new Date().getFullYear();
      $('citeReference').textContent = name + ' (version ' + version() + ') [computer software]. ' + year + '. Height growth of forest stands from one measurement with error envelopes.';
      $('citeReportExample').textContent = 'Heights were analysed with ' + name + ' version ' + version() + ', which produced the following analysis: ' + (a
        ? 'a ' + a.speciesName + ' stand measured at ' + num(i.refHeight) + ' m (±' + num(i.errorBound) + ' m) at ' + years(i.refAge) + ' years has a site index of ' + num(a.si, 1) + ' m at ' + years(i.siAge) + ' years and a predicted height of ' + num(a.prediction) + ' m at ' + years(i.predAge) + ' years.'
        : 'a stand of the selected species with its site index and predicted height.');
      $('creditsList').innerHTML = '<li>Model coefficients: ' + esc(a ? collectionName(a) : '') + ' (the model collection selected in the controls).</li>' +
        '<li>' + esc(name) + ' ' + esc(version()) + ': plain HTML, CSS and JavaScript, with no third-party libraries.</li><li>Uncertainty: the global parameters of the model vary while the entered measurement error stays fixed at every level.</li>';
    }
  };
  let current = 'graph';
  const render = name => { if (built && renderers[name]) renderers[name](); };

  // ---------------------------------------------------------------- panes
  const panes = {
    dragging: false, initial: 0,
    main: () => document.querySelector('main'),
    width() { return parseFloat(this.main().style.getPropertyValue('--controls-width')) || document.querySelector('main>aside').getBoundingClientRect().width; },
    set(width) {
      const max = Math.max(240, this.main().getBoundingClientRect().width - 320);
      this.main().style.setProperty('--controls-width', Math.round(Math.min(max, Math.max(240, width)) * 10) / 10 + 'px');
    },
    init() {
      const style = this.main().style, restored = style.getPropertyValue('--controls-width');
      style.removeProperty('--controls-width');
      this.initial = Math.round(this.width()); this.set(parseFloat(restored) || this.initial);
      const divider = $('mainDivider');
      divider.setAttribute('role', 'separator'); divider.setAttribute('aria-orientation', 'vertical'); divider.title = 'Drag to resize the panes';
      let start = null;
      divider.addEventListener('pointerdown', event => {
        if (event.button !== 0) return;
        start = { x: event.clientX, width: this.width(), id: event.pointerId };
        divider.setPointerCapture(event.pointerId); this.dragging = true; event.preventDefault();
        document.body.classList.add('ws-resizing');
      });
      divider.addEventListener('pointermove', event => { if (start && event.pointerId === start.id) this.set(start.width + event.clientX - start.x); });
      const end = event => {
        if (!start || event.pointerId !== start.id) return;
        if (divider.hasPointerCapture(event.pointerId)) divider.releasePointerCapture(event.pointerId);
        start = null; this.dragging = false; document.body.classList.remove('ws-resizing'); changed();
      };
      divider.addEventListener('pointerup', end); divider.addEventListener('pointercancel', end);
    }
  };
  window.VasipPanes = {
    get dragging() { return panes.dragging; },
    capture: () => ({ controlsWidth: panes.width() }),
    restore(state) { if (state && Number(state.controlsWidth) > 0) panes.set(Number(state.controlsWidth)); },
    reset() { panes.set(panes.initial); changed(); }
  };

  // ---------------------------------------------------------------- public API
  window.VasipWorkspace = {
    get view() { return current; },
    select(name, save) {
      if (!VIEWS[name]) name = 'graph';
      current = name;
      if (!built) return;
      for (const view of Object.keys(VIEWS)) {
        $('view-' + view).hidden = view !== name;
        $('tab-' + view).setAttribute('aria-selected', String(view === name));
        $('tab-' + view).tabIndex = view === name ? 0 : -1;
      }
      menu(false); render(name);
      if (save) changed();
    },
    innerGraphSvg() {
      const g = livePlot();
      return { width: 1600, height: 1600, plot: { x: g.L, y: g.T, width: g.W - g.L - g.R, height: g.H - g.T - g.B }, svg: window.vasiChartSvg({ inner: true, width: 1600, height: 1600 }) };
    },
    async copyGraph() {
      status('Copying the graph…');
      try {
        const canvas = await raster(this.innerGraphSvg().svg, 1600);
        let reply;
        if (host()) reply = await request('copy-graph', { image: canvas.toDataURL('image/png') });
        else { await navigator.clipboard.write([new ClipboardItem({ 'image/png': await blobOf(canvas, 'image/png') })]); reply = { width: 1600, height: 1600 }; }
        if (reply.error) throw new Error(reply.error);
        status('Graph copied to the clipboard (' + reply.width + ' × ' + reply.height + ' pixels).');
        return true;
      } catch (error) { status('The graph was not copied: ' + error.message); return false; }
    },
    preparePrint(printTheme) {
      const svg = scrub(svgRoot(window.vasiChartSvg({ theme: printTheme || theme() })), 'print-'), size = sizeOf(svg);
      svg.setAttribute('width', size.width); svg.setAttribute('height', size.height);
      $('graphPrintSheet').innerHTML = serialize(svg);
      return true;
    },
    async graphRaster(format) {
      const jpeg = format === 'jpeg' || format === 'jpg', type = jpeg ? 'image/jpeg' : 'image/png';
      return blobOf(await raster(window.vasiChartSvg({}), 1600, type), type);
    }
  };

  // ---------------------------------------------------------------- report copies
  const reportText = root => [...root.children].map(node => {
    if (node.tagName === 'TABLE') return [node.caption ? node.caption.textContent : '', ...[...node.rows].map(row => [...row.cells].map(cell => cell.textContent).join('\t'))].join('\n');
    if (node.tagName === 'FIGURE') return node.querySelector('figcaption').textContent;
    return node.children.length && !/^(P|H\d|LI)$/.test(node.tagName) ? reportText(node) : node.textContent.trim();
  }).filter(Boolean).join('\n\n');
  window.VasipReport = {
    async copy() {
      renderers.report();
      const note = $('reportStatus');
      note.textContent = 'Copying the report…';
      try {
        const copy = $('reportDocument').cloneNode(true);
        copy.removeAttribute('id'); copy.querySelectorAll('[id]').forEach(node => node.removeAttribute('id'));
        for (const figure of copy.querySelectorAll('figure')) {
          const svg = figure.querySelector('svg'), canvas = await raster(serialize(svg), 1280, 'image/png', '#ffffff');
          const image = html('img', { src: canvas.toDataURL('image/png'), alt: figure.querySelector('figcaption').textContent });
          image.setAttribute('width', '640');
          svg.replaceWith(image);
        }
        const text = reportText($('reportDocument'));
        let reply;
        if (host()) reply = await request('copy-report', { html: copy.outerHTML, text });
        else { await navigator.clipboard.write([new ClipboardItem({ 'text/html': new Blob([copy.outerHTML], { type: 'text/html' }), 'text/plain': new Blob([text], { type: 'text/plain' }) })]); reply = { ok: true }; }
        if (!reply.ok) throw new Error(reply.error || 'The report was not copied.');
        note.textContent = 'Report copied to the clipboard with its three graphs and tables.';
        return true;
      } catch (error) { note.textContent = 'The report was not copied: ' + error.message; return false; }
    },
    documentHtml() {
      renderers.report();
      const copy = $('reportDocument').cloneNode(true);
      return '<!DOCTYPE html>\n<html lang="en"><head><meta charset="utf-8"><title>' + esc($('reportTitle').textContent) + '</title><style>' +
        'body{font:16px/1.45 system-ui,sans-serif;max-width:60rem;margin:2rem auto;padding:0 1rem;color:#1d2733;background:#fff}h2,h3{font-size:1.15em}' +
        'table{border-collapse:collapse;margin:1rem 0}caption{text-align:left;font-weight:600;padding:.25rem 0}th,td{border:1px solid #b9c2cc;padding:.25rem .5rem;text-align:right}' +
        'figure{margin:1.5rem 0}figure svg{width:100%;max-width:40rem;height:auto}</style></head><body>' + copy.innerHTML + '</body></html>';
    }
  };

  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', build); else build();
})();
