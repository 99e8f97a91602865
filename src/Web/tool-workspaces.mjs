import { el, getJSON } from '/ui.mjs';

// Local tool actions go through the host's localTools bridge; its reply arrives as the
// lannevo-tool-result event. Chip candidates come from /api/chip/candidates.
const output = el('pre');
window.addEventListener('lannevo-tool-result', (event) => {
  const result = event.detail;
  output.textContent = `${result.action}: ${result.state}. ${result.message}`;
});
const post = (body) => window.webkit.messageHandlers.localTools.postMessage(body);

async function candidates() {
  try {
    output.textContent = JSON.stringify(await getJSON('/api/chip/candidates'));
  } catch (error) {
    output.textContent = `Chip candidates: ${error.message}`;
  }
}

export function showTools(container, boardId) {
  container.replaceChildren(el('div', { className: 'list' },
    el('button', { type: 'button', textContent: 'Tool status', onclick: () => post('status') }),
    el('button', { type: 'button', textContent: 'Open board in tool', onclick: () => post({ action: 'open', handle: boardId }) }),
    el('button', { type: 'button', textContent: 'Chip candidates', onclick: candidates })), output);
}
