import { el } from '/ui.mjs';

// Pointer work on a page picture: a drag picks a region in page units, a click picks a quarter page around
// the point.
export function selectRegion(frame, size, onRegion) {
  let start = null;
  const toPage = (event) => {
    const box = frame.getBoundingClientRect();
    return { x: (event.clientX - box.left) / box.width * size.width, y: (event.clientY - box.top) / box.height * size.height };
  };
  frame.addEventListener('pointerdown', (event) => {
    start = toPage(event);
    frame.setPointerCapture(event.pointerId);
    event.preventDefault();
  });
  frame.addEventListener('pointermove', (event) => {
    if (start) markRegion(frame, size, clamp(span(start, toPage(event)), size));
  });
  frame.addEventListener('pointerup', (event) => {
    if (!start) return;
    const end = toPage(event);
    let region = clamp(span(start, end), size);
    start = null;
    if (region.width < size.width / 100 || region.height < size.height / 100) {
      region = clamp({ x: end.x - size.width / 8, y: end.y - size.height / 8, width: size.width / 4, height: size.height / 4 }, size);
    }
    onRegion(region);
  });
}

function span(a, b) {
  return { x: Math.min(a.x, b.x), y: Math.min(a.y, b.y), width: Math.abs(a.x - b.x), height: Math.abs(a.y - b.y) };
}

export function clamp(region, size) {
  const x = Math.min(Math.max(region.x, 0), size.width), y = Math.min(Math.max(region.y, 0), size.height);
  return {
    x, y,
    width: Math.min(Math.max(region.x + region.width, 0), size.width) - x,
    height: Math.min(Math.max(region.y + region.height, 0), size.height) - y,
  };
}

export function markRegion(frame, size, region) {
  const mark = frame.querySelector('.region') || frame.appendChild(el('div', { className: 'region' }));
  mark.style.left = `${region.x / size.width * 100}%`;
  mark.style.top = `${region.y / size.height * 100}%`;
  mark.style.width = `${region.width / size.width * 100}%`;
  mark.style.height = `${region.height / size.height * 100}%`;
}
