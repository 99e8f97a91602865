// The page's regions by id, and full screen for the whole workspace with its bar (the host makes the
// window borderless while an element is full screen, and restores it after).
export function region(id) {
  return document.getElementById(id);
}

export function toggleFullscreen() {
  return document.fullscreenElement ? document.exitFullscreen() : document.body.requestFullscreen();
}
