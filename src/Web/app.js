import { getJSON, setStatus } from '/ui.mjs';
import { initNavigation, show } from '/navigation.mjs';
import { region, toggleFullscreen } from '/workspace-layout.mjs';
import { showLibrary } from '/library-display.mjs';
import { openBoard } from '/board-workspace.mjs';
import { loadColors } from '/bitmap-appearance.mjs';

// Starts the page: the host's runtime for this document, then the library.
async function start() {
  initNavigation();
  const fullscreen = region('fullscreen');
  fullscreen.addEventListener('click', () => toggleFullscreen().catch((error) => setStatus(error.message)));
  document.addEventListener('fullscreenchange', () => {
    fullscreen.textContent = document.fullscreenElement ? 'Leave full screen' : 'Full screen';
  });
  if (globalThis.__lannevoAuthenticated !== true) {
    setStatus('Log in to open your library.');
    return;
  }
  const runtime = await getJSON(`/api/library-runtime?document=${globalThis.__lannevoLibraryDocument}`);
  setStatus(`Loading library (${runtime.mode})…`);
  loadColors().catch(() => setStatus('Saved bitmap colours are unavailable; using the defaults.'));
  await showLibrary(region('library'), (phoneKey, boardId) => openBoard(phoneKey, boardId).catch((error) => setStatus(error.message)));
  show('library');
  setStatus('Choose a board.');
}

start().catch((error) => setStatus(error.message));
