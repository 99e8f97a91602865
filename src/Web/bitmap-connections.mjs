import { colors } from '/bitmap-appearance.mjs';

// The board's links drawn over a bitmap page: one box per bitmap location, coloured by kind, and lines
// joining the selected ref's locations.
const svgNS = 'http://www.w3.org/2000/svg';

function shape(name, attributes) {
  const node = document.createElementNS(svgNS, name);
  for (const [key, value] of Object.entries(attributes)) node.setAttribute(key, value);
  return node;
}

function padColor(link, selectedRef) {
  if (link.ref === selectedRef) return colors.selectedPad;
  if (/^GND/i.test(link.ref)) return colors.groundPad;
  if (/^NC/i.test(link.ref)) return colors.ncPad;
  return link.layout || link.schematic || link.layoutOccurrences || link.schematicOccurrences ? colors.connectedPad : colors.defaultPad;
}

export function drawConnections(frame, board, doc, page, selectedRef, onRef) {
  const size = doc.pages[page - 1];
  const svg = shape('svg', { viewBox: `0 0 ${size.width} ${size.height}`, preserveAspectRatio: 'none' });
  const centres = [];
  for (const link of board.links) {
    for (const place of link.bitmap || []) {
      if (place.documentId !== doc.id || place.page !== page) continue;
      const [x0, y0, x1, y1] = place.bbox;
      const color = padColor(link, selectedRef);
      const box = shape('rect', { x: x0, y: y0, width: x1 - x0, height: y1 - y0, fill: color, 'fill-opacity': 0.4, stroke: color });
      const title = shape('title', {});
      title.textContent = link.ref;
      box.append(title);
      box.addEventListener('click', () => onRef(link.ref));
      svg.append(box);
      if (link.ref === selectedRef) centres.push([(x0 + x1) / 2, (y0 + y1) / 2]);
    }
  }
  for (let i = 1; i < centres.length; i++) {
    const [[x1, y1], [x2, y2]] = [centres[i - 1], centres[i]];
    svg.append(shape('line', { x1, y1, x2, y2, stroke: colors.connectionLine, 'stroke-width': Math.max(size.width, size.height) / 300 }));
  }
  const old = frame.querySelector('svg');
  if (old) old.remove();
  frame.append(svg);
}
