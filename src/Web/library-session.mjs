import { getJSON } from '/ui.mjs';

// The selected phone and its epoch. Each selection sends a rising intent; the host answers a fresh epoch
// that every board, geometry, render and tile request must carry.
let intent = 0;
export const session = { phoneKey: null, epoch: null };

export async function selectPhone(phoneKey) {
  intent += 1;
  const reply = await getJSON(`/api/library-session/${phoneKey}?document=${globalThis.__lannevoLibraryDocument}&intent=${intent}`);
  session.phoneKey = reply.phoneKey;
  session.epoch = reply.epoch;
  return reply;
}

export function withEpoch(path) {
  return `${path}?epoch=${session.epoch}`;
}
