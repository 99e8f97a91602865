import { el } from '/ui.mjs';

// Where a ref occurs across the board's layout and schematic documents.
export function occurrences(board, ref) {
  const link = board.links.find((item) => item.ref === ref);
  if (!link) return [];
  return [link.layout, ...(link.layoutOccurrences || []), link.schematic, ...(link.schematicOccurrences || [])].filter(Boolean);
}

export function showElectrical(container, board, ref, open) {
  const documents = new Map(board.documents.map((doc) => [doc.id, doc]));
  const found = occurrences(board, ref);
  container.replaceChildren(...found.map((place) => {
    const doc = documents.get(place.documentId);
    return el('button', {
      type: 'button',
      textContent: `${doc.displayName || doc.id} · page ${place.page}`,
      onclick: () => open(doc, place.page, place.bbox),
    });
  }));
  if (!found.length) container.append(el('span', { className: 'note', textContent: `${ref} has no layout or schematic occurrence.` }));
}
