import { el, loadImage } from '/ui.mjs';
import { session, withEpoch } from '/library-session.mjs';
import { selectRegion, markRegion, clamp } from '/interaction.mjs';

// A PDF page with a zoomed region beside it. The region is fetched as a /tile image in page units, at the
// largest scale that keeps each side within 2048 pixels.
export function tileURL(boardId, documentId, page, size, region) {
  const floor = (value, step) => Math.floor(value * step) / step;
  const x = floor(Math.min(region.x, size.width - 0.01), 100), y = floor(Math.min(region.y, size.height - 0.01), 100);
  const w = Math.max(floor(Math.min(region.width, size.width - x), 100), 0.01);
  const h = Math.max(floor(Math.min(region.height, size.height - y), 100), 0.01);
  const scale = floor(Math.min(2048 / w, 2048 / h, 256), 1000);
  return `/tile/${boardId}/${documentId}/${page}?x=${x}&y=${y}&w=${w}&h=${h}&scale=${scale}&epoch=${session.epoch}`;
}

export async function showDetail(container, boardId, doc, page, bbox) {
  const size = doc.pages[page - 1];
  const img = el('img', { alt: `Page ${page}`, draggable: false });
  const frame = el('figure', { className: 'page' }, img);
  const tile = el('div', { className: 'tile' }, el('p', { className: 'note', textContent: 'Drag across the page to zoom into a region.' }));
  container.replaceChildren(el('h1', { textContent: `${doc.displayName || doc.id} · page ${page}` }),
    el('div', { className: 'detail' }, frame, tile));
  const zoom = async (region) => {
    markRegion(frame, size, region);
    const image = el('img', { alt: 'Zoomed region' });
    tile.replaceChildren(image);
    try {
      await loadImage(image, tileURL(boardId, doc.id, page, size, region));
    } catch (error) {
      tile.replaceChildren(el('p', { className: 'note', textContent: error.message }));
    }
  };
  selectRegion(frame, size, zoom);
  await loadImage(img, withEpoch(`/render/${boardId}/${doc.id}/${page}`));
  if (bbox) {
    const margin = Math.max(bbox[2] - bbox[0], bbox[3] - bbox[1]) / 2;
    await zoom(clamp({ x: bbox[0] - margin, y: bbox[1] - margin, width: bbox[2] - bbox[0] + 2 * margin, height: bbox[3] - bbox[1] + 2 * margin }, size));
  }
}
