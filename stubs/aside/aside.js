#!/usr/bin/env node
// Stand-in for the Aside browser-automation CLI (not the product and not a real browser). The start
// command and tests/run.sh install it as LocalApplicationData/Aside/CLI/current/aside.exe, where
// NaverGateway.AsidePath looks (~/.local/share under Mono).
//   aside.exe URL         opens a tab on URL and prints its target id
//   aside.exe repl CODE   runs CODE (top-level await) with the globals the program and the web/*.js
//                         scripts use: pwd (~/.aside/ws), fs (fs/promises), Buffer, console,
//                         openTab(url), listBrowserTabs(), attachBrowserTab(id), closeTab(tab).
// A tab loads pages over HTTP with a cookie jar and no JavaScript: it reads the markup, fills form
// fields and clicks links and submit buttons. With THREADS_WRITER_OUTSIDE set (or remembered from the
// last call that had it), every request goes to that origin with the meant host in X-Outside-Host
// (the stand-in sites of stubs/server).
// Tabs and cookies live in ~/.aside/browser, so they outlast one call, as in a running browser.
'use strict';
const fsp = require('fs/promises'), fs = require('fs'), os = require('os'), path = require('path'), crypto = require('crypto');
const home = path.join(os.homedir(), '.aside'), store = path.join(home, 'browser'), ws = path.join(home, 'ws');

function load(name, empty) { try { return JSON.parse(fs.readFileSync(path.join(store, name), 'utf8')); } catch { return empty; } }
function save(name, value) { const f = path.join(store, name), t = f + '.' + process.pid; fs.writeFileSync(t, JSON.stringify(value)); fs.renameSync(t, f); }
// The origin of the last run that had the setting is kept, so a shell without it reaches the same sites.
const ORIGIN = (process.env.THREADS_WRITER_OUTSIDE || load('origin.json', '')).replace(/\/+$/, '');

// ---- markup: a tolerant parser, CSS selectors (tag #id .class [attr op value], descendants, commas), text
const VOID = new Set('area base br col embed hr img input link meta source track wbr'.split(' '));
const RAW = new Set(['script', 'style', 'textarea', 'title']);
const BLOCK = new Set('address article aside blockquote dd div dl dt fieldset figure footer form h1 h2 h3 h4 h5 h6 header hr li main nav ol p pre section table tbody thead tr ul'.split(' '));
const ENT = { amp: '&', lt: '<', gt: '>', quot: '"', apos: "'", nbsp: '\u00a0' };
const decode = s => s.replace(/&(#x[0-9a-f]+|#[0-9]+|[a-z]+);/gi, (m, e) => e[0] !== '#' ? ENT[e.toLowerCase()] ?? m
  : String.fromCodePoint(e[1] === 'x' || e[1] === 'X' ? parseInt(e.slice(2), 16) : +e.slice(1)));
function parse(html) {
  const root = { tag: '#root', attrs: {}, children: [] }, re = /<!--[\s\S]*?-->|<![^>]*>|<\/([a-z][a-z0-9-]*)\s*>|<([a-z][a-z0-9-]*)((?:\s+[^\s"'>\/=]+(?:\s*=\s*(?:"[^"]*"|'[^']*'|[^\s"'>]+))?)*)\s*\/?>/gi;
  let cur = root, at = 0, m;
  const text = t => { if (t) cur.children.push({ text: decode(t), parent: cur }); };
  while ((m = re.exec(html))) {
    text(html.slice(at, m.index)); at = re.lastIndex;
    if (m[1]) { for (let n = cur; n !== root; n = n.parent) if (n.tag === m[1].toLowerCase()) { cur = n.parent; break; } continue; }
    if (!m[2]) continue;
    const el = { tag: m[2].toLowerCase(), attrs: {}, children: [], parent: cur };
    for (const a of m[3].matchAll(/([^\s"'>\/=]+)(?:\s*=\s*("[^"]*"|'[^']*'|[^\s"'>]+))?/g))
      el.attrs[a[1].toLowerCase()] = a[2] === undefined ? '' : decode(a[2].replace(/^(["'])([\s\S]*)\1$/, '$2'));
    cur.children.push(el);
    if (RAW.has(el.tag)) {
      const end = html.toLowerCase().indexOf('</' + el.tag, at), stop = end < 0 ? html.length : end, raw = html.slice(at, stop);
      if (raw) el.children.push({ text: el.tag === 'script' || el.tag === 'style' ? raw : decode(raw.replace(/^\r?\n/, '')), parent: el });
      at = re.lastIndex = stop;
    } else if (!VOID.has(el.tag) && !m[0].endsWith('/>')) cur = el;
  }
  text(html.slice(at)); return root;
}
function compile(selector) {
  return selector.split(',').map(group => group.trim().split(/\s+(?![^\[]*\])/).map(part => {
    const c = { tag: '', id: '', classes: [], attrs: [] };
    for (const t of part.matchAll(/^([a-z][a-z0-9-]*|\*)|#([\w-]+)|\.([\w-]+)|\[([\w-]+)(?:([~^$*]?=)\s*("[^"]*"|'[^']*'|[^\]]*?)\s*)?\]/gi)) {
      if (t[1]) c.tag = t[1].toLowerCase(); else if (t[2]) c.id = t[2]; else if (t[3]) c.classes.push(t[3]);
      else c.attrs.push([t[4].toLowerCase(), t[5], (t[6] || '').replace(/^(["'])([\s\S]*)\1$/, '$2')]);
    }
    return c;
  }));
}
function matches(el, c) {
  return (!c.tag || c.tag === '*' || el.tag === c.tag) && (!c.id || el.attrs.id === c.id) &&
    c.classes.every(k => (el.attrs.class || '').split(/\s+/).includes(k)) &&
    c.attrs.every(([n, op, v]) => { const a = el.attrs[n]; return a !== undefined && (!op || (op === '=' ? a === v : op === '~=' ? a.split(/\s+/).includes(v)
      : op === '^=' ? a.startsWith(v) : op === '$=' ? a.endsWith(v) : a.includes(v))); });
}
function chain(el, parts, i) {
  if (!matches(el, parts[i])) return false; if (i === 0) return true;
  for (let p = el.parent; p && p.tag !== '#root'; p = p.parent) if (chain(p, parts, i - 1)) return true;
  return false;
}
function all(scope, selector) {
  const groups = compile(selector), out = [];
  const walk = n => { for (const k of n.children) if (k.tag) { if (groups.some(g => chain(k, g, g.length - 1))) out.push(k); walk(k); } };
  walk(scope); return out;
}
const closest = (el, tag) => { for (let n = el; n; n = n.parent) if (n.tag === tag) return n; return null; };
// Text as rendered: blocks break lines, <br> is a line break (a last one in a block adds no line),
// white space collapses except under <pre>, <textarea> or a white-space:pre* style.
function flow(n, pre) {
  if (n.text !== undefined) return pre ? n.text : n.text.replace(/\s+/g, '\u0002');
  if (n.tag === 'br') return '\n';
  if (n.tag === 'script' || n.tag === 'style' || n.tag === 'head') return '';
  pre = pre || n.tag === 'pre' || n.tag === 'textarea' || /white-space\s*:\s*pre/.test(n.attrs.style || '');
  let kids = n.children;
  if (BLOCK.has(n.tag)) { const last = kids.filter(k => k.tag || k.text.trim()).pop(); if (last && last.tag === 'br') kids = kids.filter(k => k !== last); }
  const inner = kids.map(k => flow(k, pre)).join('');
  return BLOCK.has(n.tag) ? '\u0001' + inner + '\u0001' : inner;
}
const innerText = el => flow(el, false).replace(/^[\u0001\u0002]+|[\u0001\u0002]+$/g, '')
  .replace(/\u0002*\u0001[\u0001\u0002]*/g, '\n').replace(/\u0002+/g, ' ');
const optionValue = o => o.attrs.value ?? innerText(o);
const isChecked = el => el.checked ?? ('checked' in el.attrs);
function fieldValue(el) {
  if (el.value !== undefined) return el.value;
  if (el.tag === 'textarea') return el.children.map(k => k.text).join('');
  if (el.tag === 'select') { const opts = all(el, 'option'), o = opts.find(x => 'selected' in x.attrs) || opts[0]; return o ? optionValue(o) : ''; }
  return el.attrs.value ?? '';
}
const kind = el => (el.attrs.type || (el.tag === 'button' ? 'submit' : 'text')).toLowerCase();
function formData(form, submitter) {
  const pairs = [];
  for (const el of all(form, 'input, textarea, select')) {
    const name = el.attrs.name, type = kind(el);
    if (!name || 'disabled' in el.attrs || ['submit', 'button', 'image', 'reset', 'file'].includes(type)) continue;
    if (type === 'radio' || type === 'checkbox') { if (isChecked(el)) pairs.push([name, el.attrs.value ?? 'on']); }
    else pairs.push([name, fieldValue(el)]);
  }
  if (submitter && submitter.attrs.name) pairs.push([submitter.attrs.name, submitter.attrs.value ?? '']);
  return new URLSearchParams(pairs).toString();
}
// A read-only view of an element: tag, attrs, text, value and $ / $$ inside it.
function view(el) {
  return el ? { tag: el.tag, attrs: { ...el.attrs }, text: innerText(el), value: fieldValue(el), checked: isChecked(el),
    $: s => view(all(el, s)[0]), $$: s => all(el, s).map(view) } : null;
}

// ---- network: cookies by domain and path, redirects followed by hand so every hop keeps its cookies
function cookiesFor(u) {
  return load('cookies.json', []).filter(c => (c.hostOnly ? u.hostname === c.domain : u.hostname === c.domain || u.hostname.endsWith('.' + c.domain)) &&
    u.pathname.startsWith(c.path)).map(c => c.name + '=' + c.value).join('; ');
}
function keepCookies(u, lines) {
  if (!lines.length) return; let jar = load('cookies.json', []);
  for (const line of lines) {
    const [pair, ...rest] = line.split(';'), eq = pair.indexOf('='); if (eq < 1) continue;
    const c = { name: pair.slice(0, eq).trim(), value: pair.slice(eq + 1).trim(), domain: u.hostname, hostOnly: true, path: '/' }; let gone = false;
    for (const a of rest) {
      const i = a.indexOf('='), k = (i < 0 ? a : a.slice(0, i)).trim().toLowerCase(), v = i < 0 ? '' : a.slice(i + 1).trim();
      if (k === 'domain' && v) { c.domain = v.replace(/^\./, '').toLowerCase(); c.hostOnly = false; }
      else if (k === 'path' && v.startsWith('/')) c.path = v;
      else if (k === 'max-age') gone = +v <= 0; else if (k === 'expires') gone = Date.parse(v) <= Date.now();
    }
    if (!c.hostOnly && u.hostname !== c.domain && !u.hostname.endsWith('.' + c.domain)) continue;
    jar = jar.filter(x => !(x.name === c.name && x.domain === c.domain && x.path === c.path)); if (!gone) jar.push(c);
  }
  save('cookies.json', jar);
}
async function request(url, method = 'GET', body = null) {
  for (let hop = 0; hop < 10; hop++) {
    const u = new URL(url), headers = { Accept: 'text/html,*/*', 'User-Agent': 'Mozilla/5.0 (Aside stand-in)' }, cookie = cookiesFor(u);
    if (cookie) headers.Cookie = cookie;
    if (body !== null) headers['Content-Type'] = 'application/x-www-form-urlencoded';
    let target = url;
    if (ORIGIN) { target = ORIGIN + u.pathname + u.search; headers['X-Outside-Host'] = u.host; headers['X-Outside-Scheme'] = u.protocol.slice(0, -1); }
    const r = await fetch(target, { method, body, headers, redirect: 'manual' });
    keepCookies(u, r.headers.getSetCookie()); const loc = r.headers.get('location');
    if (r.status >= 300 && r.status < 400 && loc) { url = new URL(loc, url).href; if (r.status !== 307 && r.status !== 308) { method = 'GET'; body = null; } continue; }
    return { url, status: r.status, html: await r.text() };
  }
  throw new Error('Too many redirects: ' + url);
}

// ---- tabs
const tabs = () => load('tabs.json', []);
function persist(rec) { const list = tabs(), i = list.findIndex(t => t.targetId === rec.targetId); if (i < 0) list.push(rec); else list[i] = rec; save('tabs.json', list); }
class Tab {
  constructor(rec) { this.targetId = rec.targetId; this.rec = rec; this.dom = parse(rec.html); }
  url() { return this.rec.url; }
  status() { return this.rec.status; }
  title() { const t = all(this.dom, 'title')[0]; return t ? innerText(t) : ''; }
  html() { return this.rec.html; }
  show(r) { Object.assign(this.rec, r); this.dom = parse(r.html); persist(this.rec); return this; }
  one(sel) { const el = all(this.dom, sel)[0]; if (!el) throw new Error('No element matches ' + sel + ' on ' + this.rec.url); return el; }
  async goto(url) { return this.show(await request(new URL(url, this.rec.url).href)); }
  async reload() { return this.goto(this.rec.url); }
  $(sel) { return view(all(this.dom, sel)[0]); }
  $$(sel) { return all(this.dom, sel).map(view); }
  async text(sel) { const el = sel ? all(this.dom, sel)[0] : all(this.dom, 'body')[0] || this.dom; return el ? innerText(el) : null; }
  async value(sel) { return fieldValue(this.one(sel)); }
  async fill(sel, value) {
    const el = this.one(sel), type = kind(el); value = String(value);
    if (el.tag === 'select') { if (!all(el, 'option').some(o => optionValue(o) === value)) throw new Error('No option ' + value + ' in ' + sel); }
    else if (el.tag !== 'textarea' && (el.tag !== 'input' || ['radio', 'checkbox', 'submit', 'button', 'image', 'reset', 'file', 'hidden'].includes(type)) || 'disabled' in el.attrs || 'readonly' in el.attrs)
      throw new Error('Not a field to fill: ' + sel);
    el.value = value; return this;
  }
  async check(sel, on = true) {
    const el = this.one(sel), type = kind(el);
    if (el.tag !== 'input' || (type !== 'radio' && type !== 'checkbox')) throw new Error('Not a radio or check box: ' + sel);
    if (type === 'radio' && on) for (const o of all(closest(el, 'form') || this.dom, 'input[type=radio]')) if (o.attrs.name === el.attrs.name) o.checked = false;
    el.checked = on; return this;
  }
  async click(sel) {
    const el = this.one(sel), type = kind(el);
    if (closest(el, 'a') && closest(el, 'a').attrs.href !== undefined) return this.goto(closest(el, 'a').attrs.href);
    if ((el.tag === 'button' || el.tag === 'input') && type === 'submit' && !('disabled' in el.attrs) && closest(el, 'form')) {
      const form = closest(el, 'form'), action = new URL(form.attrs.action || this.rec.url, this.rec.url), data = formData(form, el);
      if ((form.attrs.method || 'get').toLowerCase() === 'post') return this.show(await request(action.href, 'POST', data));
      action.search = data; return this.show(await request(action.href));
    }
    if (el.tag === 'input' && (type === 'radio' || type === 'checkbox')) return this.check(sel, type === 'radio' || !isChecked(el));
    return this;
  }
}
async function openTab(url) {
  const tab = new Tab({ targetId: crypto.randomBytes(16).toString('hex').toUpperCase(), url: 'about:blank', status: 0, html: '' });
  persist(tab.rec); return url ? tab.goto(url) : tab;
}
async function listBrowserTabs() { return tabs().map(t => ({ targetId: t.targetId, url: t.url, title: new Tab(t).title() })); }
async function attachBrowserTab(id) { const rec = tabs().find(t => t.targetId === id); if (!rec) throw new Error('No tab ' + id); return new Tab(rec); }
async function closeTab(tab) { const id = typeof tab === 'string' ? tab : tab.targetId; save('tabs.json', tabs().filter(t => t.targetId !== id)); }

async function main(args) {
  fs.mkdirSync(store, { recursive: true }); fs.mkdirSync(ws, { recursive: true }); process.chdir(ws);
  if (process.env.THREADS_WRITER_OUTSIDE) save('origin.json', ORIGIN);
  if (args[0] === 'repl' && args.length === 2) {
    Object.assign(globalThis, { pwd: ws, fs: fsp, Buffer, openTab, listBrowserTabs, attachBrowserTab, closeTab });
    await new (async () => {}).constructor(args[1])();
  } else if (args.length === 1 && /^https?:\/\//i.test(args[0])) console.log((await openTab(args[0])).targetId);
  else { console.error('usage: aside URL | aside repl CODE'); process.exitCode = 2; }
}
main(process.argv.slice(2)).catch(e => { console.error(e && e.stack || String(e)); process.exitCode = 1; });
