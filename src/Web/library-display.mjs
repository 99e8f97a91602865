import { el, getJSON, label } from '/ui.mjs';
import { pane } from '/pane.mjs';

// Devices and their boards from /api/index, with each board's quality record from /api/quality.
export async function showLibrary(container, openBoard) {
  const [index, quality] = await Promise.all([getJSON('/api/index'), getJSON('/api/quality')]);
  const notes = new Map(quality.perBoard.map((record) => [record.boardId, record]));
  const devices = index.devices.map((device) => {
    const { node, body } = pane([device.manufacturer, device.model].filter(Boolean).join(' ') || device.phoneKey);
    body.className = 'list';
    for (const board of device.boards) {
      const note = notes.get(board.id);
      body.append(el('button', { type: 'button', textContent: label(board.identity), onclick: () => openBoard(device.phoneKey, board.id) }));
      if (note) body.append(el('span', { className: 'note', textContent: `${note.documents} documents · ${note.links} links · geometry ${note.geometry}` }));
    }
    return node;
  });
  container.replaceChildren(el('h1', { textContent: 'Library' }),
    el('p', { className: 'note', textContent: `${index.devices.length} devices` }),
    el('div', { className: 'devices' }, devices));
}
