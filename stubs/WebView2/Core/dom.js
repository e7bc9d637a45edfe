// Part of the WebView2 stand-in's play mode (not the product): runs one ExecuteScriptAsync script
// against a page of the stand-in server the way the page's own document would answer it. Reads
// {"html", "url", "script"} on stdin, builds a document from the markup (no layout: an element is
// visible unless it or an ancestor is hidden, display:none or in head/script/style/template), runs
// the script with document, location and window, and prints the result as JSON ("null" for
// undefined or when the script throws, as the runtime does).
'use strict';
const vm = require('vm');
const input = JSON.parse(require('fs').readFileSync(0, 'utf8'));
const VOID = new Set('area base br col embed hr img input link meta source track wbr'.split(' '));
const RAW = new Set(['script', 'style', 'textarea', 'title']);
const BLOCK = new Set('address article aside blockquote dd div dl dt fieldset figure footer form h1 h2 h3 h4 h5 h6 header hr li main nav ol p pre section table tbody thead tr ul'.split(' '));
const ENT = { amp: '&', lt: '<', gt: '>', quot: '"', apos: "'", nbsp: '\u00a0' };
const decode = s => s.replace(/&(#x[0-9a-f]+|#[0-9]+|[a-z]+);/gi, (m, e) => e[0] !== '#' ? ENT[e.toLowerCase()] ?? m
  : String.fromCodePoint(e[1] === 'x' || e[1] === 'X' ? parseInt(e.slice(2), 16) : +e.slice(1)));

class Text { constructor(data, parent) { this.data = data; this.parentNode = parent; } get textContent() { return this.data; } }
class Element {
  constructor(tag, attrs, parent) { this.localName = tag; this.attrs = attrs; this.childNodes = []; this.parentNode = parent; }
  get tagName() { return this.localName.toUpperCase(); }
  get children() { return this.childNodes.filter(n => n instanceof Element); }
  get parentElement() { return this.parentNode instanceof Element && this.parentNode.localName !== '#document' ? this.parentNode : null; }
  get nextElementSibling() { const s = this.parentNode ? this.parentNode.children : []; return s[s.indexOf(this) + 1] || null; }
  get id() { return this.attrs.id || ''; }
  get className() { return this.attrs.class || ''; }
  getAttribute(name) { return this.attrs[name.toLowerCase()] ?? null; }
  hasAttribute(name) { return name.toLowerCase() in this.attrs; }
  address(name) { const v = this.attrs[name]; if (v === undefined) return ''; try { return new URL(v, input.url).href; } catch { return v; } }
  get href() { return this.address('href'); }
  get src() { return this.address('src'); }
  get alt() { return this.attrs.alt ?? ''; }
  get value() { return this.attrs.value ?? (this.localName === 'textarea' ? this.textContent : ''); }
  get textContent() { return this.childNodes.map(n => n.textContent).join(''); }
  get innerText() {
    const flow = n => n instanceof Text ? n.data.replace(/[ \t\n\r\f]+/g, ' ') : n.localName === 'br' ? '\u0001' : hidden(n) ? ''
      : BLOCK.has(n.localName) ? '\u0001' + n.childNodes.map(flow).join('') + '\u0001' : n.childNodes.map(flow).join('');
    return this.childNodes.map(flow).join('').replace(/ *\u0001[\u0001 ]*/g, '\n').replace(/^\n+|\n+$/g, '').replace(/^ +| +$/gm, '');
  }
  querySelectorAll(selector) { const groups = compile(selector), out = []; walk(this, el => { if (groups.some(g => chain(el, g, g.length - 1))) out.push(el); }); return out; }
  querySelector(selector) { return this.querySelectorAll(selector)[0] || null; }
  matches(selector) { return compile(selector).some(g => chain(this, g, g.length - 1)); }
  closest(selector) { for (let n = this; n instanceof Element; n = n.parentElement) if (n.matches(selector)) return n; return null; }
  getClientRects() { for (let n = this; n instanceof Element; n = n.parentNode) if (hidden(n)) return []; return [{}]; }
  click() { } scrollIntoView() { } focus() { }
}
const hidden = n => n.localName === 'head' || n.localName === 'script' || n.localName === 'style' || n.localName === 'template' || 'hidden' in n.attrs
  || (n.localName === 'input' && n.attrs.type === 'hidden') || /(^|;)\s*(display\s*:\s*none|visibility\s*:\s*hidden)/i.test(n.attrs.style || '');
const walk = (n, f) => { for (const k of n.children) { f(k); walk(k, f); } };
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
function chain(el, parts, i) {
  const c = parts[i], ok = (!c.tag || c.tag === '*' || el.localName === c.tag) && (!c.id || el.attrs.id === c.id) &&
    c.classes.every(k => (el.attrs.class || '').split(/\s+/).includes(k)) &&
    c.attrs.every(([n, op, v]) => { const a = el.attrs[n]; return a !== undefined && (!op || (op === '=' ? a === v : op === '~=' ? a.split(/\s+/).includes(v)
      : op === '^=' ? a.startsWith(v) : op === '$=' ? a.endsWith(v) : a.includes(v))); });
  if (!ok) return false; if (i === 0) return true;
  for (let p = el.parentElement; p; p = p.parentElement) if (chain(p, parts, i - 1)) return true;
  return false;
}
function parse(html) {
  const root = new Element('#document', {}, null), re = /<!--[\s\S]*?-->|<![^>]*>|<\/([a-z][a-z0-9-]*)\s*>|<([a-z][a-z0-9-]*)((?:\s+[^\s"'>\/=]+(?:\s*=\s*(?:"[^"]*"|'[^']*'|[^\s"'>]+))?)*)\s*\/?>/gi;
  let cur = root, at = 0, m;
  const text = t => { if (t) cur.childNodes.push(new Text(decode(t), cur)); };
  while ((m = re.exec(html))) {
    text(html.slice(at, m.index)); at = re.lastIndex;
    if (m[1]) { for (let n = cur; n !== root; n = n.parentNode) if (n.localName === m[1].toLowerCase()) { cur = n.parentNode; break; } continue; }
    if (!m[2]) continue;
    const attrs = {};
    for (const a of m[3].matchAll(/([^\s"'>\/=]+)(?:\s*=\s*("[^"]*"|'[^']*'|[^\s"'>]+))?/g))
      attrs[a[1].toLowerCase()] = a[2] === undefined ? '' : decode(a[2].replace(/^(["'])([\s\S]*)\1$/, '$2'));
    const el = new Element(m[2].toLowerCase(), attrs, cur);
    cur.childNodes.push(el);
    if (RAW.has(el.localName)) {
      const end = html.toLowerCase().indexOf('</' + el.localName, at), stop = end < 0 ? html.length : end;
      if (stop > at) el.childNodes.push(new Text(el.localName === 'script' || el.localName === 'style' ? html.slice(at, stop) : decode(html.slice(at, stop)), el));
      at = re.lastIndex = stop;
    } else if (!VOID.has(el.localName) && !m[0].endsWith('/>')) cur = el;
  }
  text(html.slice(at)); return root;
}

const document = parse(input.html), url = new URL(input.url);
document.body = document.querySelector('body') || document;
const location = { href: url.href, origin: url.origin, protocol: url.protocol, host: url.host, hostname: url.hostname, pathname: url.pathname, search: url.search, hash: url.hash, toString() { return url.href; } };
const context = vm.createContext({ document, location, URL, URLSearchParams, console: { log() { }, error() { } }, scrollBy() { }, scrollTo() { } });
context.window = context;
(async () => {
  let result = null;
  try { result = vm.runInContext(input.script, context, { timeout: 5000 }); if (result && typeof result.then === 'function') result = await result; }
  catch (e) { process.stderr.write(String(e && e.stack || e)); result = null; }
  process.stdout.write(JSON.stringify(result === undefined ? null : result) ?? 'null');
})();
