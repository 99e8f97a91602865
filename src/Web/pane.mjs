import { el } from '/ui.mjs';

// A titled box; the body is returned so callers can fill it later.
export function pane(title, ...children) {
  const body = el('div', {}, ...children);
  return { node: el('section', { className: 'pane' }, el('h2', { textContent: title }), body), body };
}
