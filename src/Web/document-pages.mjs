import { el, loadImage } from '/ui.mjs';
import { withEpoch } from '/library-session.mjs';

// A document's pages as /render images, loaded one after another (the host runs one at a time). Its
// sourcePages, when given, are the only pages the host serves. Adding stops once another document or
// board has replaced this one's heading.
export function pageNumbers(doc) {
  return doc.sourcePages || doc.pages.map((_, i) => i + 1);
}

export async function showPages(container, boardId, doc, prepare) {
  const heading = el('h2', { textContent: doc.displayName || doc.id });
  container.replaceChildren(heading);
  for (const page of pageNumbers(doc)) {
    if (!heading.isConnected) return;
    const img = el('img', { alt: `Page ${page}`, draggable: false });
    const frame = el('figure', { className: 'page' }, img);
    frame.dataset.page = page;
    container.append(el('div', {}, el('h3', { textContent: `Page ${page}` }), frame));
    prepare(frame, page);
    try {
      await loadImage(img, withEpoch(`/render/${boardId}/${doc.id}/${page}`));
    } catch (error) {
      frame.replaceWith(el('p', { className: 'note', textContent: error.message }));
    }
  }
}
