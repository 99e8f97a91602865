import { el } from '/ui.mjs';

// The seven bitmap colours, loaded and saved through the host's bitmapAppearance bridge.
export const colors = {
  background: '#101418', defaultPad: '#9aa7b2', selectedPad: '#ffd400', groundPad: '#3fa95a',
  ncPad: '#6b6b6b', connectedPad: '#3b8ee8', connectionLine: '#ff5a5a',
};
const bridge = () => window.webkit.messageHandlers.bitmapAppearance;

export async function loadColors() {
  const reply = await bridge().postMessage({ action: 'load' });
  if (reply && reply.colors) Object.assign(colors, reply.colors);
  return colors;
}

export async function saveColors(values) {
  const reply = await bridge().postMessage({ action: 'save', colors: values });
  Object.assign(colors, reply.colors);
  return colors;
}

export function showAppearance(container, changed) {
  const message = el('p', { className: 'note' });
  const inputs = Object.keys(colors).map((name) => el('input', { type: 'color', name, value: colors[name] }));
  const save = async () => {
    const values = Object.fromEntries(inputs.map((input) => [input.name, input.value]));
    try {
      await saveColors(values);
      message.textContent = 'Colours saved.';
    } catch (error) {
      Object.assign(colors, values);
      message.textContent = `${error.message} Colours apply to this window only.`;
    }
    changed();
  };
  container.replaceChildren(el('div', { className: 'colors' },
    inputs.map((input) => el('label', {}, input.name, input))),
    el('button', { type: 'button', textContent: 'Save colours', onclick: save }), message);
}
