import { el } from '/ui.mjs';
import { region } from '/workspace-layout.mjs';

// Switches views by hiding sections; the page's address never changes.
const views = { library: 'Library', board: 'Board', detail: 'Page' };
const buttons = {};

export function initNavigation() {
  for (const [name, title] of Object.entries(views)) {
    buttons[name] = el('button', { type: 'button', textContent: title, disabled: name !== 'library', onclick: () => show(name) });
  }
  region('nav').append(...Object.values(buttons));
}

// Empties a view and disables its button until the view is shown again.
export function clear(name) {
  region(name).replaceChildren();
  buttons[name].disabled = true;
}

export function show(name) {
  for (const view of Object.keys(views)) {
    region(view).hidden = view !== name;
    buttons[view].classList.toggle('active', view === name);
  }
  buttons[name].disabled = false;
}
