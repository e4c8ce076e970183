// Runs the page script read from stdin twice in a minimal fake page and prints, as JSON, the ✕
// count and the message types posted by each action.
const vm = require('vm');
const script = require('fs').readFileSync(0, 'utf8');

const messages = [];
const listeners = {};
function el(tag) {
  return { tagName: tag.toUpperCase(), id: '', style: {}, children: [],
           appendChild(c) { this.children.push(c); } };
}
function all(node) { return [node].concat(...node.children.map(all)); }
const body = el('body'), card = el('div');
body.appendChild(card);
const document = {
  body,
  createElement: el,
  getElementById: id => all(body).find(n => n.id === id) || null,
  querySelector: sel => (sel === '.card' ? card : null),
  addEventListener: (type, fn) => (listeners[type] = listeners[type] || []).push(fn),
};
const window = { document, chrome: { webview: { postMessage: m => messages.push(JSON.parse(m).type) } } };
const context = vm.createContext({ window, document, JSON });
const fire = (type, ev) => (listeners[type] || []).forEach(fn => fn(ev));
const take = () => messages.splice(0);
const closes = () => all(body).filter(n => n.id === '__hostClose');

vm.runInContext(script, context);
const result = { inCard: card.children.filter(n => n.id === '__hostClose').length };
closes()[0].onclick();
result.click = take();
fire('keydown', { key: 'Escape' });
result.esc = take();
fire('mousedown', { button: 0, target: card });
result.blank = take();
fire('mousedown', { button: 0, target: el('button') });
result.button = take();
vm.runInContext(script, context);
result.afterSecondRun = closes().length;
console.log(JSON.stringify(result));
