// Small DOM and request helpers shared by every part of the page.
export function el(tag, props = {}, ...children) {
  const node = document.createElement(tag);
  for (const [key, value] of Object.entries(props)) {
    if (key.startsWith('on')) node.addEventListener(key.slice(2), value);
    else node[key] = value;
  }
  node.append(...children.flat().filter((child) => child != null));
  return node;
}

export function setStatus(text) {
  document.getElementById('status').textContent = text;
}

// Same-origin GET through the host; a non-2xx answer throws with the host's message.
export async function getJSON(url) {
  const response = await fetch(url, { cache: 'no-store' });
  const body = await response.json().catch(() => null);
  if (!response.ok) throw new Error((body && body.message) || `Request failed (${response.status}).`);
  return body;
}

export function loadImage(img, src) {
  return new Promise((resolve, reject) => {
    img.onload = () => resolve(img);
    img.onerror = () => reject(new Error('Reference unavailable.'));
    img.src = src;
  });
}

export function label(identity = {}) {
  return [identity.manufacturer, identity.model, identity.modelCode && `(${identity.modelCode})`, identity.part, identity.revision]
    .filter(Boolean).join(' ') || identity.boardId || 'Board';
}
