import { el, getJSON } from '/ui.mjs';
import { withEpoch } from '/library-session.mjs';
import { orientationFor } from '/orientation.mjs';
import { colors } from '/bitmap-appearance.mjs';

// The board geometry from /api/geometry (inside the envelope for alias boards), drawn one canvas per
// face, turned by that face's orientation record.
const faces = { top_l1: 'Top', bottom_l32: 'Bottom' };

export async function loadGeometry(boardId) {
  const reply = await getJSON(withEpoch(`/api/geometry/${boardId}`));
  if (reply.available === false) return null;
  return reply.schemaVersion === 'ym-geometry-response-1' ? reply.geometry : reply;
}

export function drawGeometry(container, boardId, geometry, isSelected) {
  if (!geometry) {
    container.replaceChildren(el('p', { className: 'note', textContent: 'No geometry is catalogued for this board.' }));
    return;
  }
  const xs = geometry.outline.map((point) => point[0]), ys = geometry.outline.map((point) => point[1]);
  const left = Math.min(...xs), top = Math.min(...ys), width = Math.max(...xs) - left, height = Math.max(...ys) - top;
  const selectedKeys = new Set(geometry.components.filter(isSelected).map((part) => part.renderKey));
  container.replaceChildren(...Object.entries(faces).map(([face, title]) => {
    const { rotation, mirrored } = orientationFor(boardId, face);
    const turned = rotation % 180 !== 0;
    const canvas = el('canvas', { width: 640 });
    const scale = canvas.width / (turned ? height : width);
    canvas.height = Math.ceil((turned ? width : height) * scale);
    const context = canvas.getContext('2d');
    context.translate(canvas.width / 2, canvas.height / 2);
    context.rotate(rotation * Math.PI / 180);
    context.scale(mirrored ? -scale : scale, scale);
    context.translate(-(left + width / 2), -(top + height / 2));
    context.lineWidth = 1 / scale;
    context.strokeStyle = colors.defaultPad;
    context.beginPath();
    geometry.outline.forEach(([x, y], i) => (i ? context.lineTo(x, y) : context.moveTo(x, y)));
    context.closePath();
    context.stroke();
    const labels = [];
    for (const part of geometry.components.filter((item) => item.face === face)) {
      context.strokeStyle = selectedKeys.has(part.renderKey) ? colors.selectedPad : colors.connectedPad;
      context.strokeRect(part.x, part.y, part.width, part.height);
      labels.push([part.ref, context.getTransform().transformPoint(new DOMPoint(part.x, part.y))]);
    }
    for (const pad of geometry.pads.filter((item) => item.face === face)) {
      context.fillStyle = selectedKeys.has(pad.component) ? colors.selectedPad
        : pad.net === 'GND' ? colors.groundPad : pad.net ? colors.connectedPad : colors.ncPad;
      context.fillRect(pad.x, pad.y, pad.width, pad.height);
    }
    context.setTransform(1, 0, 0, 1, 0, 0);
    context.fillStyle = '#dde3e8';
    context.font = '12px sans-serif';
    for (const [text, point] of labels) context.fillText(text, point.x + 2, point.y - 2);
    return el('div', {}, el('h3', { textContent: title }), canvas);
  }));
}
