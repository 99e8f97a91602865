import { el, getJSON, label, setStatus } from '/ui.mjs';
import { pane } from '/pane.mjs';
import { session, selectPhone, withEpoch } from '/library-session.mjs';
import { showPages } from '/document-pages.mjs';
import { drawConnections } from '/bitmap-connections.mjs';
import { colors, showAppearance } from '/bitmap-appearance.mjs';
import { showDetail } from '/pdf-detail.mjs';
import { showElectrical } from '/electrical.mjs';
import { loadGeometry, drawGeometry } from '/geometry.mjs';
import { loadAliases, geometryRef } from '/geometry-reference-aliases.mjs';
import { loadOrientation } from '/orientation.mjs';
import { showTools } from '/tool-workspaces.mjs';
import { clear, show } from '/navigation.mjs';
import { region } from '/workspace-layout.mjs';

// One board: its documents, pages, references, geometry, bitmap colours and tools. Opening a board of
// another phone selects that phone first, so the board carries the current epoch. Only the last asked
// board's reply is shown, and only the open board's geometry is drawn; the previous page view is emptied.
const view = { boardId: null, board: null, doc: null, ref: null, geometry: undefined, parts: null };
let asked = null;

export async function openBoard(phoneKey, boardId) {
  asked = boardId;
  setStatus('Opening board…');
  clear('detail');
  if (session.phoneKey !== phoneKey) await selectPhone(phoneKey);
  const board = await getJSON(withEpoch(`/api/board/${boardId}`));
  if (asked !== boardId) return;
  const parts = {
    documents: pane('Documents'), reference: pane('Reference'), geometry: pane('Geometry'),
    appearance: pane('Bitmap colours'), tools: pane('Tools'), pages: el('div'),
  };
  Object.assign(view, { boardId, board, doc: null, ref: null, geometry: undefined, parts });
  parts.documents.body.className = 'list';
  parts.documents.body.append(...board.documents.map((doc) =>
    el('button', { type: 'button', textContent: `${doc.displayName || doc.id} (${doc.kind.toLowerCase()})`, onclick: () => openDocument(doc) })));
  const refs = el('select', { onchange: () => selectRef(refs.value) },
    el('option', { value: '', textContent: 'Choose a reference' }),
    board.links.map((link) => el('option', { value: link.ref, textContent: link.ref })));
  parts.reference.body.append(refs, el('div', { className: 'list' }));
  region('board').replaceChildren(el('h1', { textContent: label(board.identity) }),
    el('div', { className: 'columns' },
      el('div', {}, ['documents', 'reference', 'geometry', 'appearance', 'tools'].map((name) => parts[name].node)),
      parts.pages));
  show('board');
  showAppearance(parts.appearance.body, redraw);
  showTools(parts.tools.body, boardId);
  setStatus(label(board.identity));
  if (board.documents.length) openDocument(board.documents[0]).catch((error) => setStatus(error.message));
  try {
    await Promise.all([loadAliases(), loadOrientation()]);
    const geometry = await loadGeometry(boardId);
    if (view.boardId !== boardId) return;
    view.geometry = geometry;
    redraw();
  } catch (error) {
    parts.geometry.body.replaceChildren(el('p', { className: 'note', textContent: error.message }));
  }
}

function openDocument(doc) {
  view.doc = doc;
  view.parts.pages.style.background = doc.kind === 'BITMAP' ? colors.background : '';
  return showPages(view.parts.pages, view.boardId, doc, (frame, page) => {
    if (doc.kind === 'BITMAP') drawConnections(frame, view.board, doc, page, view.ref, selectRef);
    else frame.addEventListener('click', () => openDetail(doc, page));
  });
}

function openDetail(doc, page, bbox) {
  show('detail');
  showDetail(region('detail'), view.boardId, doc, page, bbox).catch((error) => setStatus(error.message));
}

function selectRef(ref) {
  view.ref = ref || null;
  const [refs, list] = view.parts.reference.body.children;
  refs.value = ref;
  if (ref) showElectrical(list, view.board, ref, openDetail);
  else list.replaceChildren();
  redraw();
}

function redraw() {
  const { board, doc, ref, parts } = view;
  if (doc && doc.kind === 'BITMAP') {
    parts.pages.style.background = colors.background;
    for (const frame of parts.pages.querySelectorAll('figure.page')) drawConnections(frame, board, doc, Number(frame.dataset.page), ref, selectRef);
  }
  if (view.geometry === undefined) return;
  const link = board.links.find((item) => item.ref === ref);
  const keys = new Set(link ? (link.sourceComponents || []).map((part) => part.renderKey) : []);
  const name = ref && geometryRef(view.boardId, ref);
  drawGeometry(parts.geometry.body, view.boardId, view.geometry, (part) => keys.has(part.renderKey) || part.ref === name);
}
