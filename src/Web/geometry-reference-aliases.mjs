import { getJSON } from '/ui.mjs';

// Boards whose geometry names parts differently: /api/geometry-aliases maps a board ref to its geometry ref.
let records = null;

export async function loadAliases() {
  records = records || (await getJSON('/api/geometry-aliases')).records;
  return records;
}

export function geometryRef(boardId, ref) {
  const record = (records || []).find((item) => item.boardId === boardId && item.ref === ref);
  return record ? record.geometryRef : ref;
}
