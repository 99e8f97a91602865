import { getJSON } from '/ui.mjs';

// How each face of a board is turned for viewing, from /api/orientation.
let records = null;

export async function loadOrientation() {
  records = records || (await getJSON('/api/orientation')).records;
  return records;
}

export function orientationFor(boardId, face) {
  return (records || []).find((item) => item.boardId === boardId && item.face === face) || { rotation: 0, mirrored: false };
}
